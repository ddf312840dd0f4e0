/*
 * Describes one file in a space, with download, upload-new-revision and delete actions. Setting
 * BytesDownloaded raises TransferredBytes, and a handler that sets Abort on the event args marks
 * this file as aborted. DownloadAsync uses that flag to tell an abort, which returns null and
 * resets it, from a failure, which throws. The copy constructors build new instances with the same
 * file data, optionally numbered within a batch, without event subscribers or abort state.
 */
using log4net;
using RestSharp.Deserializers;
using SpacesLib.Utilities;
using System;
using System.IO;
using System.Threading.Tasks;

namespace SpacesLib
{
    [Serializable]
    public class SpaceFile
    {
        [NonSerialized]
        private static readonly ILog Logger = LogManager.GetLogger(typeof(SpaceFile));

        public string Name { get; set; }
        public string SpaceId { get; set; }
        public string FileId { get; set; }
        public string VersionId { get; set; }
        public long Size { get; set; }
        public string SizeText { get { return Size.ToStringThousandthByte(false); } }
        public long CreationTime { get; set; }
        public DateTime CreationDate { get { return CreationTime.ToDateTime(); } }
        public long UpdatedAt { get; set; }
        public DateTime UpdatedDate { get { return UpdatedAt.ToDateTime(); } }
        public string CreatorId { get; set; }

        public string NameAndSize
        {
            get { return string.Format("{0} [{1}]", Name, SizeText); }
        }

        private long bytesDownloaded;
        /// <summary>
        /// The event fires on every set; a handler that sets Abort latches the file's Abort to
        /// true, and a later handler that leaves it false does not clear it.
        /// </summary>
        public long BytesDownloaded
        {
            get { return bytesDownloaded; }
            set
            {
                bytesDownloaded = value;
                if (TransferredBytes != null)
                {
                    var args = new TransferredBytesEventArgs();
                    TransferredBytes(this, args);
                    if (args.Abort) Abort = true;
                }
            }
        }

        /// <summary>
        /// Cleared only by DownloadAsync after it reports an abort.
        /// </summary>
        public bool Abort = false;
        /// <summary>
        /// Kept out of serialization so subscribers are not serialized with the file.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler<TransferredBytesEventArgs> TransferredBytes;

        /// <summary>
        /// Null FileNumber and TotalFiles mean the file is not numbered within a batch.
        /// </summary>
        public SpaceFile()
        {
            this.FileNumber = null;
            this.TotalFiles = null;
        }

        /// <summary>
        /// Copies only the data fields; Abort, BytesDownloaded and event subscribers start fresh.
        /// </summary>
        public SpaceFile(SpaceFile spaceFile) : this()
        {
            Name = spaceFile.Name;
            SpaceId = spaceFile.SpaceId;
            FileId = spaceFile.FileId;
            VersionId = spaceFile.VersionId;
            Size = spaceFile.Size;
            CreationTime = spaceFile.CreationTime;
            UpdatedAt = spaceFile.UpdatedAt;
            CreatorId = spaceFile.CreatorId;
        }

        /// <summary>
        /// The numbers are stored as given, with no check that fileNumber lies within totalFiles.
        /// </summary>
        public SpaceFile(SpaceFile spaceFile, int fileNumber, int totalFiles) : this(spaceFile)
        {
            FileNumber = fileNumber;
            TotalFiles = totalFiles;
        }

        public int? FileNumber { get; private set; }
        public int? TotalFiles { get; private set; }

        /// <summary>
        /// Exceptions from the path check or the download are logged and swallowed. A null result
        /// then returns null if Abort is set, resetting it, and otherwise throws a plain Exception
        /// without the original as InnerException.
        /// </summary>
        public async Task<FileInfo> DownloadAsync(string directory)
        {
            var start = DateTime.Now;

            Logger.DebugFormat("Downloading \"{0}\" ({1}) to \"{2}\\\"...", Name, SizeText, directory);

            FileInfo fileInfo = null;
            try
            {
                // The path is checked before any download starts, so a name that escapes the
                // directory never reaches DownloadResource.
                var path = CombineWithinDirectory(directory, Name);
                fileInfo = await DownloadResource.DownloadFileByVersionIdAsync(this, path).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Failed to download \"{0}\" after {1:0.00} seconds.", Name, (DateTime.Now - start).TotalSeconds), ex);
            }
            
            if (fileInfo != null)
            {
                Logger.DebugFormat("Downloaded \"{0}\" to \"{1}\\\" in {2:0.00} seconds.", Name, directory, (DateTime.Now - start).TotalSeconds);
                return fileInfo;
            }

            if (Abort)
            {
                Logger.InfoFormat("Aborted download of \"{0}\".", Name);
                Abort = false;
                return null;
            }

            throw new Exception("Failed to download File.");
        }

        /// <summary>
        /// Both paths are made absolute and compared with a trailing separator, so "C:\\dl2\\x"
        /// does not pass for "C:\\dl". Example: directory "C:\\dl" with name "..\\x.txt" resolves
        /// to "C:\\x.txt", which lacks the prefix "C:\\dl\\", so IOException is thrown. An empty
        /// directory is checked against the current directory. The returned value is the plain
        /// Path.Combine result, not the resolved full path.
        /// </summary>
        private static string CombineWithinDirectory(string directory, string name)
        {
            var path = Path.Combine(directory, name);
            var baseDir = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
            var prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(baseDir, name));
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(string.Format("File name \"{0}\" resolves outside of \"{1}\".", name, baseDir));
            }
            return path;
        }

        public async Task UploadNewRevisionAsync(string path)
        {
            var start = DateTime.Now;

            // SizeText here is the size stored on this object, not the size of the local file
            // being uploaded.
            Logger.InfoFormat("Uploading \"{0}\" ({1}) to \"{2}\"...", path, SizeText, SpaceId);

            try
            {
                await new UploadFile(path).UploadNewRevisionAsync(SpaceId, FileId);

                Logger.InfoFormat("Uploaded \"{0}\" to \"{1}\" in {2:0.00} seconds.", path, SpaceId, (DateTime.Now - start).TotalSeconds);
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to upload {0} after {1:0.00} seconds.", this, (DateTime.Now - start).TotalSeconds);
                // The original exception is logged without its details but kept as InnerException
                // of the rethrown one.
                Logger.Error(msg);
                throw new Exception(msg, e);
            }
        }

        /// <summary>
        /// Removes this file from its space by SpaceId and FileId; failures are wrapped and
        /// rethrown.
        /// </summary>
        public async Task DeleteAsync()
        {
            try
            {
                Logger.DebugFormat("Deleting File \"{0}\" from {1}...", Name, SpaceId);

                await FilesystemResource.DeleteSpaceFileAsync(SpaceId, FileId);
            }
            catch (Exception e)
            {
                var msg = "Failed to delete SpaceFile from Space.";
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        public override string ToString()
        {
            return string.Format("SpaceFile [name=\"{0}\", spaceId=\"{1}\", fileId=\"{2}\", versionId=\"{3}\", size=\"{4}\", createTime=\"{5}\", updatedAt=\"{6}\"",
                Name,
                SpaceId,
                FileId,
                VersionId,
                Size,
                CreationDate.ToStringFormattedLocalDateTime(),
                UpdatedDate.ToStringFormattedLocalDateTime());
        }

        /// <summary>
        /// A new instance is made for each TransferredBytes event, so Abort always starts false for
        /// each handler call.
        /// </summary>
        public class TransferredBytesEventArgs : EventArgs
        {
            public bool Abort = false;
        }
    }
}
