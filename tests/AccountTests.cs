/*
 * Checks the account data that SpacesLib loads after a password sign-in: the subscription plan and
 * standing, the send expiration policy, contact lookup, branding and a one-time signed link. Each
 * test signs in through TestServer first. ServerTest signs out after it, because SpacesLib holds
 * the session in static state.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using SpacesLib;
using Xunit;

namespace Express.Tests
{
    public class AccountTests : ServerTest
    {
        [Fact]
        public async Task SubscriptionGivesPlanAndStanding()
        {
            await TestServer.SignInAsync(Alice);

            // RetrieveSubscriptionAsync is called on the Session type and fills Session.Plan and
            // Session.GoodStanding, so the asserts below can read them only after this await.
            await Session.RetrieveSubscriptionAsync();

            Assert.Equal(Plan.PlanLevels.Pro, Session.Plan.PlanLevel);
            Assert.True(Session.GoodStanding);
        }

        [Fact]
        public async Task ExpirationPolicyComesFromTheSignedInOrganization()
        {
            await TestServer.SignInAsync(Alice);
            Assert.Equal(7, Policies.GetSendExpirationPolicy());

            // Ending the session shows that the policy follows the signed-in organization. With
            // nobody signed in, GetSendExpirationPolicy gives NoExpirationPolicy.
            await Session.CurrentSession.EndAsync();
            Assert.Equal(Policies.NoExpirationPolicy, Policies.GetSendExpirationPolicy());
        }

        [Fact]
        public async Task ContactsMatchByTrimmedEmailStartIgnoringCase()
        {
            await TestServer.SignInAsync(Alice);

            await Session.CurrentSession.RetrieveContactsAsync();

            // A blank query becomes an empty prefix, which every contact's email starts with, so
            // the expected 3 is every contact the server returns for this account.
            Assert.Equal(3, Session.CurrentSession.FindMatchingContacts(" ").Count);
            // " B " matches, ignoring case, the two emails that start with b. Sorting makes the
            // comparison independent of the order the lookup returns them in.
            Assert.Equal(new[] { "barbara@partner.test", "bob@melbelix.test" },
                Session.CurrentSession.FindMatchingContacts(" B ").Select(c => c.Email).OrderBy(e => e));
        }

        [Fact]
        public async Task BrandingIsTheSignedInOrganizations()
        {
            await TestServer.SignInAsync(Alice);
            // RetrieveInfoAsync must succeed first, because the branding asked for is that of the
            // signed-in organization.
            Assert.True(await Session.CurrentSession.RetrieveInfoAsync());

            BrandingResponse branding = await BrandingResource.GetBrandingAsync();

            Assert.Equal(TestServer.Url + "/branding/acme-logo.png", branding.logoUrl);
        }

        /// <summary>
        /// The link keeps the server's port, and its one-time token opens the page.
        /// </summary>
        [Fact]
        public async Task AuthedUrlOpensThisServersSecureForwardPage()
        {
            await TestServer.SignInAsync(Alice);

            string link = await Session.CurrentSession.GetAuthedUrlForUrlAsync(TestServer.Url + "/space/abc");

            Assert.StartsWith(TestServer.Url + "/secure-forward/u-alice/", link);
            var request = (HttpWebRequest)WebRequest.Create(link);
            // Redirects are not followed, so the status checked is the secure-forward page's own
            // answer. Any status below 400 counts as the token being accepted.
            request.AllowAutoRedirect = false;
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                Assert.True((int)response.StatusCode < 400);
            }
        }
    }
}
