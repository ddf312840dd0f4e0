using Newtonsoft.Json;
using SpacesLib.Model;
using SpacesLib.Utilities;
using log4net;
using System;
using System.IO;
using System.Threading.Tasks;
using File = System.IO.File;

namespace SpacesLib
{
    /// <summary>Class for the API SpacesFiles resource.</summary>
    internal class UploadResource
    {
        // Multipart uploads need chunks of at least 5 MB (the last chunk can be smaller).
        //
        // For large files the chunk size grows so that there are no more than MAX_CHUNK_COUNT chunks.
        //
        // MAX_ATTEMPTS (3) is the number of times a chunk is tried before throwing an exception.
        //


        private const int MIN_CHUNK_SIZE = 5242880;     //  5 MB (5 × 2^20)
        /// <summary>
        /// With 5 MB chunks, files up to 10000 × 5 MB (about 52.4 GB) keep the minimum chunk size.
        /// </summary>
        private const int MAX_CHUNK_COUNT = 10000;
        private const int MAX_ATTEMPTS = 3;
        private const long BYTES_IN_GB = 1073741824;    // 2^30

        private static readonly ILog Logger = LogManager.GetLogger(typeof(UploadResource));

        /// <summary>
        /// Holds the last upload-limit message; it is shared by all uploads.
        /// </summary>
        public static string uploadString = null;


        /// <summary>
        /// Uploads a file to Space API v2, part by part.
        /// </summary>
        /// <param name="spaceId">The ID for the space being updating.</param>
        /// <param name="uploadFile">
        /// The UploadFile container class for the file to be uploaded.
        /// If the file is not a new file it will also contain the fileId, bytesUpload, and originalStream.
        /// </param>
        /// <returns></returns>
        internal static async Task<SpaceFile> UploadResumableSpacePostAsync(string spaceId, UploadFile uploadFile)
        {
            // An empty fileId marks this as a new file rather than an update.
            return await UploadAsync(spaceId, string.Empty, uploadFile);
        }




        /// <summary>
        /// Uploads a file to Space API v2, part by part.
        /// </summary>
        /// <param name="spaceId">The ID for the space being updating.</param>
        /// <param name="fileId">The ID for the file being updated.</param>
        /// <param name="uploadFile">
        /// The UploadFile container class for the file to be uploaded.
        /// If the file is not a new file it will also contain the fileId, bytesUpload, and originalStream.
        /// </param>
        /// <returns></returns>
        internal static async Task<SpaceFile> UploadResumableSpacePostByFileIdAsync(string spaceId, string fileId, UploadFile uploadFile)
        {
            return await UploadAsync(spaceId, fileId, uploadFile);
        }




        /// <summary>
        /// Uploads a file to Space API v2, part by part.
        /// </summary>
        /// <param name="spaceId">The ID for the space being updating.</param>
        /// <param name="fileId">The ID for the file being updated.  New files (those to be uploaded to the Space) should be passed an empty string for this value.</param>
        /// <param name="uploadFile">
        /// The UploadFile container class for the file to be uploaded.
        /// If the file is not a new file it will also contain the fileId, bytesUpload, and originalStream.
        /// </param>
        /// <returns></returns>
        private static async Task<SpaceFile> UploadAsync(string spaceId, string fileId, UploadFile uploadFile)
        {
            int chunkSize = MIN_CHUNK_SIZE;

            // The cast to long avoids int overflow; 10000 × 5242880 does not fit in an int.
            if (uploadFile.Size > (long)MAX_CHUNK_COUNT * MIN_CHUNK_SIZE)
            {
                // For example, a 60 GB file (64424509440 bytes) / 10000 gives chunks of 6442451
                // bytes, which keeps the count at 10000.
                chunkSize = (int)Math.Ceiling((1.0 * uploadFile.Size) / MAX_CHUNK_COUNT);
            }


            try
            {
                // One buffer is reused for every chunk; only the first bytesRead bytes of it count
                // as real data.
                byte[] buffer = new byte[chunkSize];

                using (FileStream fileStream = new FileStream(uploadFile.Path, FileMode.Open, FileAccess.Read))
                {
                    // The resume offset counts only if it is a whole number of chunks at the
                    // current chunk size; otherwise the upload starts again from 0.
                    if (uploadFile.BytesUploaded > 0)
                    {
                        // We'll only accept resuming from a bytesUploaded that is in exact chunk-sized increments.
                        if (uploadFile.BytesUploaded % chunkSize == 0)
                        {
                            Logger.InfoFormat("Resuming uploading File \"{0}\" from offset {1:N0}.", uploadFile.Name, uploadFile.BytesUploaded);
                            fileStream.Seek(uploadFile.BytesUploaded, SeekOrigin.Begin);
                        }
                        else
                        {
                            uploadFile.BytesUploaded = 0;
                        }
                    }

                    int bytesRead = 0;
                    // Chunk numbers start at 1, so resuming at 2 chunks already sent gives chunk
                    // 3.
                    int resumableChunkNumber = (int)((uploadFile.BytesUploaded / chunkSize) + 1);

                    SpaceFile spaceFile = null;

                    // Read one chunk at a time until we hit the end, then upload it.
                    while ((bytesRead = await fileStream.ReadAsync(buffer, 0, buffer.Length)) != 0)
                    {
                        // Abort is checked after the read but before the post, so a chunk that has
                        // been read may never be sent.
                        if (uploadFile.ShouldAbort)
                        {
                            Logger.InfoFormat("Aborted upload of \"{0}\".", uploadFile.Name);
                            return null;
                        }

                        POST_UploadResumableSpaceIdFileIdAPI api = new POST_UploadResumableSpaceIdFileIdAPI(
                            spaceId, fileId, resumableChunkNumber, bytesRead, chunkSize, uploadFile.Size, uploadFile.ResumableId, uploadFile.Name, buffer);

                        int attempt = 1;
                        bool chunkUploaded = false;

                        // If it doesn't make it in MAX_ATTEMPTS tries, then throw an exception.
                        do
                        {
                            // ExecuteAsync(1) is passed 1; this loop does its own retries, up to
                            // MAX_ATTEMPTS.
                            if (await api.ExecuteAsync(1).ConfigureAwait(false))
                            {
                                uploadFile.BytesUploaded += bytesRead;
                                Logger.DebugFormat("UPLOAD: Uploaded {0:N0} byte chunk of \"{1}\".  Total = {2:N0} of {3:N0} bytes.", bytesRead, uploadFile.Name, uploadFile.BytesUploaded, uploadFile.Size);
                                resumableChunkNumber++;
                                spaceFile = api.SpaceFile;
                                chunkUploaded = true;
                                break;
                            }
                            // check daily upload size limit, if fails break the api execution and throw error.
                            string content = api.Response.Content;
                            // The error body holds a nested JSON string in errorMessage, so it is
                            // parsed twice to get the type. An empty body, or any other, such as a
                            // proxy's error page, leaves the type unknown and the chunk is retried.
                            FileUploadLimit.FileSize fileSizeError = null;
                            try
                            {
                                FileUploadLimit fileUploadLimit = JsonConvert.DeserializeObject<FileUploadLimit>(content);
                                string errorMessage = fileUploadLimit?.errorMessage;
                                fileSizeError = JsonConvert.DeserializeObject<FileUploadLimit.FileSize>(errorMessage ?? string.Empty);
                            }
                            catch (JsonException)
                            {
                            }
                            // Size-limit errors are not retried and are raised straight away.
                            if (fileSizeError?.type == "FILE_SIZE_EXCEEDED")
                            {
                                // Whole-GB division rounds down; for example, 5368709120 bytes
                                // gives 5 GB.
                                long size = long.Parse(fileSizeError.fileSizeLimit) / BYTES_IN_GB;
                                ErrorMessageHelper.EXCEPTION_UPLOAD = uploadString = "Upload size exceeds maximum " + Convert.ToString(size) + " GB limit.\nPlease reduce the upload file size to " + Convert.ToString(size) + " GB or less.";
                                // InvalidOperationException is caught below and rethrown with
                                // its message.
                                throw new System.InvalidOperationException(uploadString);
                            }
                            // here failed attempts are greater than MAX_ATTEMPTS
                            if (attempt == MAX_ATTEMPTS)
                            {
                                Logger.ErrorFormat("Uploading chunk #{0} failed after {1} attempts.", resumableChunkNumber, attempt);
                                // This throws, so a chunk is tried at most MAX_ATTEMPTS times.
                                api.ThrowExceptionWithResponseContent();
                            }

                            Logger.WarnFormat("Uploading chunk #{0} failed on attempt #{1}.  Retrying chunk.", resumableChunkNumber, attempt);
                            attempt++;
                            uploadFile.BytesUploaded = uploadFile.BytesUploaded;
                        } while (!uploadFile.ShouldAbort);

                        // Reached only when ShouldAbort ended the retry loop without a successful
                        // upload.
                        if (!chunkUploaded)
                        {
                            Logger.InfoFormat("Aborted upload of \"{0}\".", uploadFile.Name);
                            return null;
                        }
                    }

                    // Returns the SpaceFile from the last successful chunk, or null when the file
                    // is empty because nothing was read.
                    return spaceFile;
                }
            }
            catch (InvalidOperationException e)
            {
                //packing the required exception message
                throw new Exception(e.Message, e);
            }
            catch (Exception ex)
            {
                string msg = string.Format("Exception uploading file \"{0}\".", uploadFile.Path);
                Logger.Error(msg, ex);
                throw new Exception(msg, ex);
            }
        }
    }
}
