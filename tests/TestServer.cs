using System;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SpacesLib;

namespace Express.Tests
{
    /// <summary>
    /// Joins SpacesLib to the stand-in server as Express's App does, and makes through the
    /// server's own API what a test can't make through SpacesLib under Mono (spaces and sends).
    /// </summary>
    internal static class TestServer
    {
        public const string Url = "http://localhost:8080";
        public const string Password = "Passw0rd!";

        /// <summary>
        /// Environments.Init("LOCAL"), InitBaseUrlsAsync and RetrieveConfigAsync, as App starts.
        /// </summary>
        public static async Task StartAsync()
        {
            API.SetUserAgent(Assembly.GetExecutingAssembly().GetName().Version, Environment.OSVersion.VersionString, "Express");
            Environments.Init("LOCAL");
            await Environments.InitBaseUrlsAsync();
            await Session.RetrieveConfigAsync();
        }

        /// <summary>
        /// Starts the client and signs in with a password, as LoginWindow does with the
        /// anti-abuse check off.
        /// </summary>
        public static async Task SignInAsync(string email, string password = Password)
        {
            await StartAsync();
            if (!await Session.BeginNativeAsync(email, password, "default"))
            {
                throw new Exception("Sign-in of " + email + " failed.");
            }
        }

        /// <summary>
        /// Calls the server's API with the current session and returns the answer's JSON.
        /// </summary>
        public static JToken Call(string method, string resource, object body = null, string sessionToken = null)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Authorization] = sessionToken ?? Session.CurrentSession.SessionToken;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.Encoding = Encoding.UTF8;
                string answer = client.UploadString(Url + "/api" + resource, method, body == null ? "" : JToken.FromObject(body).ToString());
                return string.IsNullOrEmpty(answer) ? null : JToken.Parse(answer);
            }
        }

        /// <summary>
        /// Creates a SEND space as SendBatch does, and returns its id.
        /// </summary>
        public static string CreateSpace(string name, string sessionToken = null)
        {
            return (string)Call("POST", "/v1/spaces", new { name, status = "SEND" }, sessionToken)["id"];
        }
    }
}
