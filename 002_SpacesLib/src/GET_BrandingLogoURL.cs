/*
 * Requests branding data for the session's organization and deserializes it into BrandingResponse
 * for BrandingResource.
 */
using System;
using System.Threading.Tasks;
using RestSharp;

namespace SpacesLib
{
    internal class GET_BrandingLogoURL : API
    {
        public const string ResourceURL = "/v1/branding/{0}";
        private IRestResponse<BrandingResponse> response;

        public override IRestResponse Response
        {
            get { return response; }
        }
        public BrandingResponse ResponseData { get { return this.response.Data; } }

        public GET_BrandingLogoURL()
        {
            Request = new RestRequest(Method.GET);
            // The organization id is read once here, so a later change to the session does not
            // alter an already built request; id "org7" gives /v1/branding/org7.
            Request.Resource = string.Format(ResourceURL, Session.organization_id);
        }

        protected async override Task ExecuteRequestAsync()
        {
            response = await RestClient.ExecuteTaskAsync<BrandingResponse>(this.Request).ConfigureAwait(false);
        }
    }
}
