/*
 * Fetches the subscription record and deserializes it into SubscriptionResponse with its
 * entitlements, subscription standing and plan.
 */
using System;
using System.Threading.Tasks;
using RestSharp;

namespace SpacesLib
{
    // GET: /v1/subscription
    internal class GET_Subscription : API
    {
        public const string ResourceURL = "/v1/subscription";

        private IRestResponse<SubscriptionResponse> response;

        public override IRestResponse Response { get { return this.response; } }

        /// <summary>
        /// Reads the stored response directly, so it is usable only after ExecuteAsync has stored a
        /// response.
        /// </summary>
        public SubscriptionResponse ResponseData { get { return this.response.Data; } }

        public GET_Subscription()
        {
            this.Request = new RestRequest(ResourceURL, Method.GET);
        }

        protected async override Task ExecuteRequestAsync()
        {
            this.response = await RestClient.ExecuteTaskAsync<SubscriptionResponse>(this.Request).ConfigureAwait(false);
        }
    }
}
