/*
 * Chooses and holds the base URLs and notification key the library uses, all in static fields
 * shared across the process. Init takes an environment name, picks fixed API and web URLs, and
 * passes the API URL to API.InitRestClients. InitBaseUrlsAsync can then replace them with URLs the
 * server reports, and it re-points the API, content and preview REST clients.
 */
using log4net;
using System;
using System.Threading.Tasks;

namespace SpacesLib
{
	public class Environments
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(API));

		private static string currentEnvironment;
		private static string apiBaseUrl;

		private static string previewBaseUrl;

		public static string WebUrl;

		/// <summary>
		/// Starts with the debug key. Only the STAGE and fallback branches of Init switch it to the
		/// release key, and nothing switches it back.
		/// </summary>
		public static string PusherNotificationsApiKey = PusherNotificationsApiKey_Debug;

		private const string PusherNotificationsApiKey_Debug = "YOUR_PUSHER_DEBUG_APP_KEY";

		private const string PusherNotificationsApiKey_Release = "YOUR_PUSHER_RELEASE_APP_KEY";

		public static string CurrentEnvironment => currentEnvironment;

		public static string PreviewBaseUrl => previewBaseUrl;

		/// <summary>
		/// Stays null until InitBaseUrlsAsync runs. After that it holds the content URL, or the API
		/// URL when the server reports no content URL.
		/// </summary>
		internal static string contentBaseUrl = null;			

		public static void Init(string environment)
		{
			currentEnvironment = environment;

			// Matching ignores case, so "stage" picks STAGE. Any name not listed, "PRODUCTION"
			// included, takes the default branch, and a null name throws here.
			switch (environment.ToUpper())
			{
				case "LOCAL":
					apiBaseUrl = "http://localhost:8080/api";
					WebUrl = "http://local.filespaces.example:3000/";
					break;
				case "DEV":
					apiBaseUrl = "https://dev-api.sendservice.example/api";
					WebUrl = "https://dev.sendservice.example";
					break;
				case "IND_DEV":
					apiBaseUrl = "https://api.ind-dev.filespaces.example/api";
					WebUrl = "https://spaces.ind-dev.filespaces.example";
					break;
				case "US_DEV":
					apiBaseUrl = "https://api.us-dev.filespaces.example/api";
					WebUrl = "https://web.us-dev.filespaces.example";
					break;
				case "MAJOR_QA":
					apiBaseUrl = "https://api.major-qa.filespaces.example/api";
					WebUrl = "https://web.major-qa.filespaces.example";
					break;
				case "STAGE":
					apiBaseUrl = "https://api.stage.filespaces.example/api";
					WebUrl = "https://spaces.stage.filespaces.example";
					PusherNotificationsApiKey = PusherNotificationsApiKey_Release;
					break;
				default: // "PRODUCTION"
					apiBaseUrl = "https://api.spaces.fileservice.example/api";
					WebUrl = "https://spaces.fileservice.example";
					PusherNotificationsApiKey = PusherNotificationsApiKey_Release;
					break;
			}
			API.InitRestClients(apiBaseUrl);

			Logger.DebugFormat("WebUrl = \"{0}\"", WebUrl);

			// These ServicePointManager settings apply to later connections in the whole process.
			// SecurityProtocol is replaced, not added to, so only TLS 1.2 is offered.
			System.Net.ServicePointManager.Expect100Continue = true;
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
		}


		public static async Task InitBaseUrlsAsync()
        {
            try
            {
                Logger.Debug("Retrieving SysInfo BaseUrls...");
                System.Collections.Generic.Dictionary<string, string> baseUrlsResult = await SysInfoResource.GetBaseUrlsAsync();
                if (baseUrlsResult == null)
                {
                    throw new Exception("Failed to get Base URLs.");
                }

                if (baseUrlsResult.ContainsKey("web"))
                {
                    WebUrl = baseUrlsResult["web"];
                    Logger.DebugFormat("WebUrl = \"{0}\"", WebUrl);
                }

                if (baseUrlsResult.ContainsKey("api"))
                {
                    // Call Init first, because when the reply has no "api" key the URL Init chose
                    // stays in force. A key value X becomes X + "/api".
                    apiBaseUrl = baseUrlsResult["api"] + "/api";
                }
                Logger.DebugFormat("Initing API Rest Client to baseUrl:\"{0}\"", apiBaseUrl);
                API.ApiRestClient.BaseUrl = new Uri(apiBaseUrl);

                // These defaults are set after apiBaseUrl is updated. A missing content or preview
                // key therefore falls back to the API URL just received, not to Init's.
                contentBaseUrl = apiBaseUrl;
                if (baseUrlsResult.ContainsKey("content"))
                {
                    contentBaseUrl = baseUrlsResult["content"] + "/api";
                }
                Logger.DebugFormat("Initing Content Rest Client to baseUrl:\"{0}\"", contentBaseUrl);
                API.ContentRestClient.BaseUrl = new Uri(contentBaseUrl);

                previewBaseUrl = apiBaseUrl;
                if (baseUrlsResult.ContainsKey("preview"))
                {
                    previewBaseUrl = baseUrlsResult["preview"] + "/api";
                }
                Logger.DebugFormat("Initing Preview Rest Client to baseUrl:\"{0}\"", previewBaseUrl);
                API.PreviewRestClient.BaseUrl = new Uri(previewBaseUrl);
            }
            catch (Exception e)
            {
                // Any failure is logged and rethrown wrapped, including a null result or a bad URL
                // rejected by new Uri. Clients already updated before the failure keep their new
                // base URL.
                string msg = string.Format("Failed to retrieve Base Urls");
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
		}
	}
}
