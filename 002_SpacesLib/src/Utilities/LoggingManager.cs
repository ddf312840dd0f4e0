/*
 * Writes log4net debug and error entries describing HTTP traffic, for RestSharp requests and
 * responses and for plain WebRequest/WebResponse objects, plus banner lines marking application
 * start and end. Every request and response method wraps its work in a try/catch that logs any
 * failure as an error, so a logging problem never reaches the caller's HTTP code. The class keeps
 * no state besides its logger, and its methods can be called in any order.
 */
using log4net;
using System;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Net;
using System.Reflection;
using System.Linq;
using System.Threading;
using RestSharp;

namespace SpacesLib.Utilities
{
    /// <summary>
    /// Logging Manager for HTTP requests and responses.
    /// </summary>
    public class LoggingManager
    {
        /// <summary>
        /// RESTResponse casts this number to HttpStatusCode and compares against it, logging this
        /// status with a short debug line instead of an error.
        /// </summary>
        private const int HTTP_TOO_MANY_REQUEST = 429;
        private static readonly ILog Logger = LogManager.GetLogger(typeof(LoggingManager));

        /// <summary>
        /// Add json message in logger when the web requests starting.
        /// </summary>
        public static void Startup()
        {
            Logger.Info("*******************");
            Logger.Info("***** Started *****");
            Logger.Debug("OS = " + Environment.OSVersion);
            Logger.Debug("Machine = " + Environment.MachineName);
            Logger.Debug("CommandLine = " + Environment.CommandLine);
            Logger.Debug(".NET Version = " + Environment.Version);

            // GetCallingAssembly names the assembly whose code called Startup, so the logged
            // version is the caller's and not necessarily this library's.
            AssemblyName asm = Assembly.GetCallingAssembly().GetName();

            Logger.Debug(asm.Name + " Version = " + asm.Version);
            // The offset is UtcNow minus Now, so a local zone ten hours ahead of UTC logs about
            // -10:00:00; because the clock is read twice, the result can be off by a few ticks.
            Logger.DebugFormat("UTC Time = {0}, UTC Offset = {1}", DateTime.UtcNow, DateTime.UtcNow - DateTime.Now);
            Logger.DebugFormat("Culture = " + Thread.CurrentThread.CurrentUICulture);
        }

        /// <summary>
        /// Add json message in logger when the web requests ending.
        /// </summary>
        public static void Shutdown()
        {
            Logger.Info("***** Ended *****");
            Logger.Info("*****************");
        }

        /// <summary>
        /// Add request in logger as a json message.
        /// </summary>
        public static void RESTRequest(IRestRequest request, RestClient restClient)
        {
            try
            {
                var parameter = string.Empty;

                // For the login resource the generic parameter dump is replaced: the JSON body is
                // found through the parameter named "application/json", deserialized into
                // AuthRequest, and only its email is logged, with the password masked. If no such
                // parameter exists, nothing is logged for parameters.
                if (request.Resource == "/v3/auth/login" )
                {
                    var paramObj = request.Parameters.Where(param => param.Name == "application/json" ).FirstOrDefault();

                    if (paramObj != null) {
                        
                        JavaScriptSerializer js = new JavaScriptSerializer();
                        var obj = js.Deserialize<AuthRequest>(paramObj.Value.ToString());

                        parameter = String.Format("[PARAMS]: email=\"{0}\", password=\"*******\"", obj.email);
                    }
                }

                else if (request.Parameters.Count > 0)
                {
                    // Each parameter appears through its own ToString, and the parameters are
                    // joined with commas.
                    parameter = " [PARAMS]: " + string.Join(", ", request.Parameters).Trim();
                }

                Logger.DebugFormat("<Request> {0} {1} {2} {3}",
                    request.Method,
                    request.Resource,
                    restClient.BaseUrl,
                    parameter
                );
            }
            catch (Exception e)
            {
                Logger.Error("Error logging Request: " + e);
            }
        }

        /// <summary>
        /// Add Request in logger as a json message.
        /// </summary>
        public static void RESTRequest(WebRequest request)
        {
            try
            {
                Logger.DebugFormat("<Request> {0} {1}\n[HEADERS]: {2}",
                    request.Method,
                    request.RequestUri,
                    request.Headers
                );
            }
            catch (Exception e)
            {
                Logger.Error("Error logging Request: " + e);
            }
        }

        /// <summary>
        /// Add response in logger as a json message.
        /// </summary>
        public static void RESTResponse(IRestResponse response)
        {
            try
            {
                // A null response is logged as a failed call and nothing else.
                if (response == null)
                {
                    Logger.ErrorFormat("REST call failed.");
                    return;
                }

                string method = string.Empty;

                if (response.Request != null)
                {
                    method = string.Format("{0} {1}  ", response.Request.Method, response.Request.Resource);
                }

                // The RestSharp error text, when present, is appended after the method and
                // resource.
                if (!string.IsNullOrEmpty(response.ErrorMessage))
                {
                    method += String.Format("[ERROR MESSAGE]: {0} ", response.ErrorMessage);
                }

                var content = string.Format("[RESPONSE]: {0}  [STATUS]: {1}  [RESPONSE CONTENT TYPE]: {2}  [RESPONSE CONTENT LENGTH]: {3:N0}",
                     response.StatusCode,
                    response.ResponseStatus,
                    response.ContentType,
                    response.ContentLength
                    );

                // A body is added only when its reported length is under 4096 bytes, which keeps
                // large payloads out of the log.
                if (response.ContentLength < 4096)
                {

                    content += string.Format("  [RESPONSE CONTENT]: {0}",
                        response.Content
                        );

                }

                // Statuses 200 through 399 count as success and go to debug with full detail,
                // while 429 and 417 log only a fixed debug line. Everything else, including status
                // 0, is logged as an error.
                if (response.StatusCode >= HttpStatusCode.OK && response.StatusCode < HttpStatusCode.BadRequest)
                {
                    Logger.Debug("<Response> " + method + content);
                }
                else if(response.StatusCode == (HttpStatusCode)HTTP_TOO_MANY_REQUEST)
                {
                    //status code 429
                    Logger.Debug("ENCOUNTERED 429");
                }
                else if (response.StatusCode == HttpStatusCode.ExpectationFailed)
                {
                    //status code 417
                    Logger.Debug("ENCOUNTERED 417, TWO FACTOR AUTHENTICATION ENABLED");
                }
                else
                {
                    Logger.Error("<Response> " + method + content);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error logging Response: " + e);
            }
        }

        /// <summary>
        /// Add response in logger as a json message.
        /// </summary>
        public static void RESTResponse(WebResponse response, bool logContent = true)
        {
            try
            {
                if (response == null)
                {
                    Logger.ErrorFormat("REST call failed.");
                    return;
                }

                // The headers are logged in full, along with the URI, content type and length.
                var content = string.Format("[RESPONSE URI]: {0}  [RESPONSE CONTENT TYPE]: {1}  [RESPONSE CONTENT LENGTH]: {2}\n[HEADERS]: {3}",
                    response.ResponseUri,
                    response.ContentType,
                    response.ContentLength,
                    response.Headers

                    );

                // The body is read only when logContent is set and the reported length is between
                // 1 and 4095, so a length of -1 for an unknown size skips it. Passing false avoids
                // this read of the response stream, for example when the caller still has to read
                // the body itself.
                if (logContent && response.ContentLength > 0 && response.ContentLength < 4096)
                {
                    byte[] data = new byte[response.ContentLength];
                    response.GetResponseStream().Read(data, 0, data.Length);

                    // ASCIIEncoding turns any byte above 0x7F into '?', so non-ASCII text is
                    // logged lossily.
                    content += string.Format("[RESPONSE CONTENT]: {0}",
                        new ASCIIEncoding().GetString(data)
                        );
                }

                Logger.Debug("<Response> " + content);
            }
            catch (Exception e)
            {
                Logger.Error("Error logging Response: " + e);
            }
        }

        /// <summary>
        /// Add request and response in logger as a json message.
        /// </summary>
        public static void RESTRequestResponse(IRestRequest request, IRestResponse response)
        {
            try
            {
                // Parameters are joined with a comma and a tab before the null check, so a null
                // request throws here and lands in the catch below.
                var parameter = string.Join(",\t", request.Parameters.Select(v => v.ToString())).Trim();

                var method = string.Format("{0} {1}  [PARAMS]: {2}",
                    request.Method,
                    request.Resource,
                    parameter
                );

                if (response == null)
                {
                    Logger.ErrorFormat("REST call failed for {0}", method);
                    return;
                }

                var content = string.Format("[RESPONSE]: {0}  [RESPONSE CONTENT]: {1}",
                    response.StatusCode,
                    response.Content
                    );

                // Only 200, 201 and 202 count as success here, unlike in RESTResponse; a 204 or
                // any 3xx is logged as an error with the request details.
                if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Accepted || response.StatusCode == HttpStatusCode.Created)
                {
                    Logger.Debug("<REST CALL> " + method + "\t" + content);
                }
                else
                {
                    var error = String.Format("REST call failed with status code \"{0}\" for:", response.StatusCode);
                    Logger.Error(error + Environment.NewLine + "\t" + method + Environment.NewLine + "\t" + content);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error logging Request/Response: " + e);
            }
        }

        /// <summary>
        /// Holds the deserialized login body; only its email is ever written to the log.
        /// </summary>
        private class AuthRequest
        {
            public string email { get; set; }

            public string password { get; set; }
        }
    }
}
