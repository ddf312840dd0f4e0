using System;
using System.IO;
using System.Runtime.Serialization;
using log4net;
using SpacesLib;

namespace VelraTix.Transfer
{
    /// <summary>
    /// One file of a share, downloaded into the user's Downloads folder. It runs Create, Download
    /// and Finished; a download that is stopped stays in Download and starts the file again on the
    /// next run, because the download writes the file from the beginning.
    /// </summary>
    [Serializable]
    public class DownloadFile : TransferObject
    {
        [NonSerialized]
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DownloadFile));

        public const string StatusDownloading = "Downloading";

        /// <summary>
        /// Carries its number among the share's files, which TransferStats shows.
        /// </summary>
        public SpaceFile SpaceFile { get; private set; }

        public override string Name
        {
            get
            {
                return SpaceFile.Name;
            }
        }

        /// <summary>
        /// Example: 250 of 1000 bytes gives 25. An empty file gives 0 until it is finished.
        /// </summary>
        public override int PercentComplete
        {
            get
            {
                if (State == TransferState.Finished)
                {
                    return 100;
                }

                if (SpaceFile.Size == 0)
                {
                    return 0;
                }

                return (int) Math.Round(100f * BytesTransferred / SpaceFile.Size);
            }
        }

        /// <summary>
        /// The Downloads folder under the user's profile.
        /// </summary>
        private static string DownloadsPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
        }

        public TransferStats TransferStats { get; private set; } = new TransferStats();

        /// <summary>
        /// Runs after deserialization and from the constructor, so both new and restored downloads
        /// feed TransferStats through HandlePropertyChanged.
        /// </summary>
        [OnDeserialized]
        public void DownloadFileSerializationInitialize(StreamingContext context)
        {
            TransferObjectSerializationInitialize(context);

            PropertyChanged += HandlePropertyChanged;
        }

        /// <summary>
        /// A file queued on its own, without a number among the share's files, counts as 1 of 1.
        /// </summary>
        public DownloadFile(SpaceFile spaceFile)
        {
            SpaceFile = spaceFile;

            DownloadFileSerializationInitialize(new StreamingContext());

            TransferStats.Reset(TransferStats.TransferType.DownloadFile, spaceFile.Size, spaceFile.FileNumber ?? 1, spaceFile.TotalFiles ?? 1, spaceFile.Name);
        }

        /// <summary>
        /// Clears the file's abort flag as well, in case it was saved while a stop was being
        /// reported.
        /// </summary>
        public override void Unabort()
        {
            SpaceFile.Abort = false;

            base.Unabort();
        }

        /// <summary>
        /// Blocks on the download. A stop returns quietly and leaves the state at Download, while a
        /// real failure is rethrown so the queue pauses the download.
        /// </summary>
        public override void HandleTransfer()
        {
            if (!Session.IsUserLoggedIn)
            {
                throw new Exception("User not logged in.");
            }

            if (State == TransferState.Create)
            {
                if (IsStopped)
                {
                    return;
                }

                State = TransferState.Download;
            }

            if (State == TransferState.Download)
            {
                if (IsStopped)
                {
                    return;
                }

                Logger.InfoFormat("Downloading \"{0}\" to \"{1}\".", Name, DownloadsPath);

                Status = StatusDownloading;

                // Attached for this one download only, like SendBatch's upload handler.
                SpaceFile.TransferredBytes += SpaceFile_TransferredBytes;

                FileInfo fileInfo;
                try
                {
                    fileInfo = SpaceFile.DownloadAsync(DownloadsPath).Result;
                }
                catch (Exception dfe)
                {
                    Logger.ErrorFormat("File Not Downloaded {0}", dfe.Message);

                    if (IsStopped)
                    {
                        return;
                    }

                    throw new Exception("Exception downloading SpaceFile", dfe);
                }
                finally
                {
                    SpaceFile.TransferredBytes -= SpaceFile_TransferredBytes;
                }

                // A null result means the download was aborted by a stop.
                if (fileInfo == null)
                {
                    return;
                }

                State = TransferState.Finished;
                Status = "Finished";
            }
        }

        /// <summary>
        /// Called for each block written. Setting e.Abort when the download is stopped is how a stop
        /// interrupts a download in progress.
        /// </summary>
        private void SpaceFile_TransferredBytes(object sender, SpaceFile.TransferredBytesEventArgs e)
        {
            BytesTransferred = SpaceFile.BytesDownloaded;

            if (IsStopped)
            {
                e.Abort = true;
            }
        }

        public override string ToString()
        {
            return $"[DownloadFile \"{Name}\" ({SpaceFile.FileNumber} of {SpaceFile.TotalFiles}) - {State}]";
        }

        private void HandlePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "BytesTransferred")
            {
                TransferStats.BytesTransferred = BytesTransferred;
            }
            else if (args.PropertyName == "PercentComplete" || args.PropertyName == "State")
            {
                TransferStats.PercentComplete = PercentComplete;
            }
            else if (args.PropertyName == "Status")
            {
                TransferStats.Status = Status;
            }
        }
    }
}
