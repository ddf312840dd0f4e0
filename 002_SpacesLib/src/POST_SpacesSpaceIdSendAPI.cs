/*
 * Sends a space to recipients. The caller fills a SpaceSendRequest, which becomes the JSON body of
 * a POST to the space's send path, and the status alone decides success.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RestSharp;

namespace SpacesLib
{
    internal class POST_SpacesSpaceIdSendAPI : API
    {
        public const string ResourceURL = "/v1/spaces/{0}/send";
        private IRestResponse response;

        public override IRestResponse Response { get { return this.response; } }

        public POST_SpacesSpaceIdSendAPI(string spaceId, SpaceSendRequest spaceSend)
        {
            this.Request = new RestRequest(string.Format(POST_SpacesSpaceIdSendAPI.ResourceURL, spaceId));
            this.Request.Method = Method.POST;
            this.Request.RequestFormat = DataFormat.Json;
            // The property names of SpaceSendRequest are the JSON field names, so renaming one
            // changes what the server receives.
            this.Request.AddBody(spaceSend);
        }

        protected async override Task ExecuteRequestAsync()
        {
            this.response = await this.RestClient.ExecuteTaskAsync(this.Request).ConfigureAwait(false);
        }

        /// <summary>
        /// Unset fields keep their defaults: bools are false, expiresAt is 0, strings and emails
        /// are null, and shareType is "FORM_SEND" from the constructor.
        /// </summary>
        public class SpaceSendRequest
        {
            public List<string> emails { get; set; }
            public string subject { get; set; }
            public string message { get; set; }
            public bool sendReceiptRequested { get; set; }
            public bool downloadReceiptRequested { get; set; }
            public bool verifyRecipient { get; set; }
            public long expiresAt { get; set; }
            public string accessCode { get; set; }
            public string shareType { get; set; }
            public bool sendEmail { get; set; }

            public SpaceSendRequest()
            {
                this.shareType = "FORM_SEND";
            }
        }
    }
}
