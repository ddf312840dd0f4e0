/*
 * Downloads one version of a space file to a local path. It first retries the GET request until a
 * 2xx response arrives, then streams the body into the file in 16 KB reads. As it copies, it
 * updates spaceFile.BytesDownloaded for progress and checks spaceFile.Abort so the caller can
 * cancel. At the end the byte total must match the response ContentLength, or the call throws.
 */
using SpacesLib.Utilities;
using log4net;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace SpacesLib
{
    /// <summary>Class for the API SpacesFiles resource.</summary>
    internal class DownloadResource
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DownloadResource));


        private const int CHUNK_SIZE = 5 * 1024 * 1024; // 5 MB
        private const int MAX_ATTEMPTS = 3;


        internal static async Task<FileInfo> DownloadFileByVersionIdAsync(SpaceFile spaceFile, string path)
        {
            spaceFile.BytesDownloaded = 0;

            // Example: SpaceId "s1", FileId "f2" and VersionId "v3" give contentBaseUrl +
            // "/v1/download/s1/f2/v3".
            string url = Environments.contentBaseUrl + string.Format("/v1/download/{0}/{1}/{2}",
                spaceFile.SpaceId, spaceFile.FileId, spaceFile.VersionId);

            int attempt = 1;
            HttpWebResponse response;

            while (true)
            {
                // A request is sent only once, so each attempt makes its own.
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
                request.Method = "GET";
                request.UserAgent = API.UserAgent;
                // The raw session token is sent as the Authorization header value.
                request.Headers.Add("Authorization", API.SessionToken);

                LoggingManager.RESTRequest(request);

                try
                {
                    response = (HttpWebResponse)await request.GetResponseAsync();

                    LoggingManager.RESTResponse(response, false);

                    // Only statuses from 200 up to 299 end the loop, because Ambiguous is 300.
                    // HttpWebRequest reports most error statuses by throwing, and the catch below
                    // logs that and falls through to a retry.
                    if (response != null && response.StatusCode >= HttpStatusCode.OK && response.StatusCode < HttpStatusCode.Ambiguous) break;
                }
                catch (Exception ex)
                {
                    Logger.Warn("GET File threw an exception.", ex);
                }

                // Attempt starts at 1 and goes up once per failure, so the method throws on the
                // sixth failed attempt (3 + 3).
                if (attempt == MAX_ATTEMPTS + 3) // We'll try an extra couple times.
                {
                    throw new Exception("DownloadFileByVersionIdAsync() failed.");
                }

                Logger.WarnFormat("GET File failed on attempt #{0}.  Retrying...", attempt++);
                spaceFile.BytesDownloaded = spaceFile.BytesDownloaded; // Reset.
                // Abort is checked between attempts, so cancelling during retries returns null
                // before any file is created.
                if (spaceFile.Abort) return null;

                // Waits two seconds between attempts.
                await Task.Delay(2000);
            }

            using (Stream responseStream = response.GetResponseStream())
            {
                Logger.InfoFormat("Starting download of \"{0}\".", spaceFile.Name);

                // Pipe the response stream to the file stream.
                byte[] buffer = new byte[1024 * 16];

                // FileMode.Create truncates any existing file at the path.
                using (FileStream fileStream = File.Open(path, FileMode.Create, FileAccess.Write))
                {
                    int bytesRead;
                    int bytesSinceFlush = 0;

                    // Write the downloaded data to the file
                    while ((bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead);

                        bytesSinceFlush += bytesRead;
                        // Example: with full 16 KB reads, the count first passes 20 MB (20,971,520
                        // bytes) after 1,281 reads, and then it resets.
                        if (bytesSinceFlush > 20 * 1024 * 1024)
                        {
                            fileStream.Flush(true); // Write to disk, and release memory.

                            bytesSinceFlush = 0;
                        }

                        spaceFile.BytesDownloaded += bytesRead;

                        // Cancelling mid-copy returns null and leaves the partly written file at
                        // the path.
                        if (spaceFile.Abort) return null;
                    }

                    // Any difference between bytes written and the declared length throws after
                    // logging. The incomplete file stays on disk.
                    if (spaceFile.BytesDownloaded != response.ContentLength)
                    {
                        string msg = string.Format("Only downloaded {0:N0} of {1:N0} bytes.", spaceFile.BytesDownloaded, response.ContentLength);

                        Logger.Error(msg);
                        throw new Exception(msg);
                    }
                }
            }

            return new FileInfo(path);
        }
    }
}
