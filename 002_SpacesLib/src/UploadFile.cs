/*
 * Describes one local file to upload and passes itself to UploadResource, carrying progress and
 * resume state for the transfer. Each BytesUploaded assignment raises TransferredBytes, and the
 * handler's Abort answer becomes ShouldAbort. ResumableId is created on first read and then kept,
 * so a reused or serialized instance keeps the same id. Two instances are equal when their paths
 * resolve to the same full path.
 */
using log4net;
using Newtonsoft.Json;
using SpacesLib.Utilities;
using System;
using System.IO;
using System.Threading.Tasks;

namespace SpacesLib
{
    [Serializable]
    public class UploadFile
    {
        public class TransferredBytesEventArgs : EventArgs
        {
            public bool Abort;
        }

        [NonSerialized]
        private static readonly ILog Logger = LogManager.GetLogger(typeof(UploadFile));

        long bytesUploaded = 0;
        string resumableId = null;

        public virtual string Path { get; set; }
        public string TempPath { get; set; }
        public string Name { get; set; }
        public virtual long Size { get; set; }
        [JsonIgnore]
        public virtual string SizeText { get { return Size.ToStringThousandthByte(); } }
        /// <summary>
        /// Each assignment replaces ShouldAbort with the handler's Abort value, so a report whose
        /// handler leaves Abort false clears an earlier abort request. With no subscribers,
        /// ShouldAbort is left unchanged.
        /// </summary>
        public long BytesUploaded
        {
            set
            {
                bytesUploaded = value;
                if (TransferredBytes != null)
                {
                    TransferredBytesEventArgs e = new TransferredBytesEventArgs();
                    TransferredBytes(this, e);
                    ShouldAbort = e.Abort;
                }
            }
            get { return bytesUploaded; }
        }
        public bool ShouldAbort { set; get; }
        [field: NonSerialized]
        public event EventHandler<TransferredBytesEventArgs> TransferredBytes;
        public string ResumableId
        {
            set
            {
                resumableId = value;
            }
            get
            {
                // Generated lazily as "re-" plus a new Guid. Reading the property during JSON
                // serialization also fixes the id.
                if (resumableId == null)
                {
                    resumableId = string.Format("re-{0}", Guid.NewGuid());
                }
                return resumableId;
            }
        }

        [JsonIgnore]
        public SpaceFile SpaceFile { set; get; }

        public UploadFile()
        { }

        /// <summary>
        /// Reads the name and size once from the file system, so Size is the file's length at
        /// construction. TempPath starts equal to Path.
        /// </summary>
        public UploadFile(string path)
        {
            Path = path;
            TempPath = path;

            FileInfo info = new FileInfo(Path);

            Name = info.Name;
            Size = info.Length;
        }

        public virtual async Task<SpaceFile> UploadToSpaceAsync(string spaceId)
        {
            Logger.InfoFormat("Uploading \"{0}\" ({1}) to {2}...", Path, SizeText, spaceId);

            try
            {
                // ConfigureAwait(false) lets the rest of this method run off the caller's context,
                // so nothing after the await may touch UI objects.
                SpaceFile = await UploadResource.UploadResumableSpacePostAsync(spaceId, this)
                    .ConfigureAwait(continueOnCapturedContext: false);

                if (SpaceFile != null)
                {
                    // Reset after a successful upload so the next transfer starts without a
                    // pending abort.
                    ShouldAbort = false;
                }
                return SpaceFile;
            }
            catch (Exception e)
            {
                string msg = string.Format("Error uploading \"{0}\" to {1}.", Path, spaceId);
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        public virtual async Task<SpaceFile> UploadNewRevisionAsync(string spaceId, string fileId)
        {
            Logger.InfoFormat("Uploading \"{0}\" to {1} / {2}...", Path, spaceId, fileId);

            try
            {
                SpaceFile = await UploadResource.UploadResumableSpacePostByFileIdAsync(spaceId, fileId, this)
                    .ConfigureAwait(continueOnCapturedContext: false);

                if (SpaceFile != null)
                {
                    ShouldAbort = false;
                }
                return SpaceFile;
            }
            catch (Exception e)
            {
                string msg = string.Format("Error uploading \"{0}\" to {1} / {2}.", Path, spaceId, fileId);
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        public override string ToString()
        {
            return string.Format("\"{0}\" ({1})", Name, SizeText);
        }

        public override bool Equals(object obj)
        {
            // Compares resolved full paths with ordinal, case-sensitive equality, so "dir\\a.txt"
            // and ".\\dir\\a.txt" match from the same working directory, while paths differing
            // only in case do not. GetHashCode hashes the same resolved path to stay consistent.
            return obj is UploadFile && System.IO.Path.GetFullPath(Path).Equals(System.IO.Path.GetFullPath(((UploadFile)obj).Path));
        }

        public override int GetHashCode()
        {
            return System.IO.Path.GetFullPath(Path).GetHashCode();
        }
    }
}
