/*
 * Fetches contacts as a list of Contact objects in a single request.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RestSharp;

namespace SpacesLib
{
    internal class GET_ContactsAPI : API
    {
        /// <summary>
        /// The limit is fixed in the path and no offset is sent, so one call asks for at most 2500
        /// contacts.
        /// </summary>
        public const string ResourceURL = "/v1/contacts?limit=2500";

        private IRestResponse<List<Contact>> response;

        public override IRestResponse Response { get { return this.response; } }
        public List<Contact> ResponseData { get { return this.response.Data; } }

        public GET_ContactsAPI()
        {
            // No method is set, so RestSharp's default GET is used.
            this.Request = new RestRequest(GET_ContactsAPI.ResourceURL);
        }

        protected override async Task ExecuteRequestAsync()
        {
            this.response = await this.RestClient.ExecuteTaskAsync<List<Contact>>(this.Request).ConfigureAwait(false);
        }
    }
}
