/*
 * Runs one queued send as a resumable state machine. HandleTransfer moves State from Create
 * through Init, Upload and Finishing to Finished, and each stage sets the next State before
 * falling into the next block, so a call that returns early or throws resumes at the stage it
 * left. Init either creates a new Space or duplicates the one being forwarded and prunes its
 * files. Upload pushes each entry of Files into that Space in order, keyed by CurrentFileIndex,
 * and Finishing sends the Space to Recipients. Progress flows from each file's TransferredBytes
 * event into property notifications, which HandlePropertyChanged copies into TransferStats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using SpacesLib;

namespace VelraTix.Transfer
{
    [Serializable]
    public class SendBatch : TransferObject
    {
        [NonSerialized]
        private static readonly ILog Logger = LogManager.GetLogger(typeof(SendBatch));

        public override string Name
        {
            get
            {
                return Subject;
            }
        }

        public string Subject { get; private set; }

        public string Message { get; private set; }

        public List<string> Recipients { get; private set; }

        public string RecipientsText
        {
            get
            {
                return String.Join(", ", Recipients);
            }
        }

        public List<UploadFile> Files { get; private set; }

        public string FilesText
        {
            get
            {
                return String.Join(", ", Files.Select(file => file.Name));
            }
        }


        /// <summary>
        /// Sum of Size over Files. UploadedFile reports a size of zero, so files already in the
        /// Space add nothing to the total.
        /// </summary>
        public long TotalBytes
        {
            get
            {
                return Files.Sum(file => file.Size);
            }
        }

        /// <summary>
        /// Bytes uploaded so far of the file at CurrentFileIndex, or zero once the index has
        /// reached Files.Count after the last file.
        /// </summary>
        public long CurrentFileBytesTransferred
        {
            get
            {
                return CurrentFileIndex < Files.Count ? Files[CurrentFileIndex].BytesUploaded : 0;
            }
        }

        /// <summary>
        /// BytesTransferred holds the bytes of files already completed, added in the upload loop,
        /// so adding the current file's count gives the batch total. Example: with files of 300 and
        /// 700 bytes, the first done and 350 bytes of the second sent, the result is round(100 ×
        /// 650 / 1000) = 65. A TotalBytes of zero, as with an empty list or only already-uploaded
        /// files, returns 0 rather than dividing by zero.
        /// </summary>
        public override int PercentComplete
        {
            get
            {
                if (TotalBytes == 0)
                {
                    return 0;
                }

                return (int) Math.Round(100f * (CurrentFileBytesTransferred + BytesTransferred) / TotalBytes);
            }
        }

        // Send settings.
        public DateTime ExpiresAt { get; private set; }

        public string AccessCode { get; private set; }

        public bool VerifyRecipient { get; private set; }

        public bool DownloadReceiptRequested { get; private set; }
        
        public string SendSpaceId { get; private set; }

        public string SendSpaceUrl { get; private set; }

        /// <summary>
        /// Status text for the upload stage. TransferStats.DetailedStatus compares Status with the
        /// same literal to pick its upload layout.
        /// </summary>
        public const string StatusUploading = "Uploading";
        
        public const string StatusInitializing = "Initializing";
        

        private int _currentFileIndex;

        public int CurrentFileIndex
        {
            get { return _currentFileIndex;}
            set { SetField(ref _currentFileIndex, value, "CurrentFileIndex"); }
        }

        /// <summary>
        /// Space to duplicate when forwarding. Null makes the Init stage create a new Space
        /// instead.
        /// </summary>
        private string _spaceIdToForward;

        /// <summary>
        /// Runs both after deserialization and from the default constructor, so new and loaded
        /// batches alike get the base initialization and one HandlePropertyChanged subscription.
        /// </summary>
        [OnDeserialized]
        public void SendBatchSerializationInitialize(StreamingContext context)
        {
            TransferObjectSerializationInitialize(context);

            PropertyChanged += HandlePropertyChanged;
        }
        

        public TransferStats TransferStats { get; private set; } = new TransferStats();

        public SendBatch() : base()
        {
            SendBatchSerializationInitialize(new StreamingContext());
        }

        public SendBatch(string spaceIdToForward, string subject, string message,
            List<string> recipients,
            List<UploadFile> files, DateTime expiresAt,
            string accessCode, bool verifyRecipient, bool downloadReceiptRequested) : this()
        {
            _spaceIdToForward = spaceIdToForward;
            Subject = subject;
            Message = message;
            Recipients = recipients;
            Files = files;
            ExpiresAt = expiresAt;
            AccessCode = accessCode;
            VerifyRecipient = verifyRecipient;
            DownloadReceiptRequested = downloadReceiptRequested;
            CurrentFileIndex = 0;
            // Starts the stats at file number 1 of Files.Count with the first file's shortened
            // name. TotalBytes and CurrentShortenedFilename read Files, so this has to follow the
            // assignments above.
            TransferStats.Reset(TransferStats.TransferType.SendBatch, TotalBytes, CurrentFileIndex + 1, Files.Count, CurrentShortenedFilename);
        }

        /// <summary>
        /// Clears each file's abort flag before the base reset, so a flag left from an earlier stop
        /// does not keep the upload loop from counting that file as done.
        /// </summary>
        public override void Unabort()
        {
            foreach (UploadFile file in Files)
            {
                file.ShouldAbort = false;
            }

            base.Unabort();
        }

        public UploadFile CurrentFile
        {
            get
            {
                // Null once CurrentFileIndex has reached Files.Count, which is where the upload
                // loop leaves it when every file is done.
                return CurrentFileIndex < Files.Count ? Files[CurrentFileIndex] : null;
            }
        }

        public string CurrentFilename
        {
            get
            {
                return CurrentFile != null ? CurrentFile.Name : "";
            }
        }

        public string CurrentShortenedFilename
        {
            get
            {
                // Names over 20 characters keep their first 20 plus "...", so a 25-character name
                // becomes 23 characters.
                return CurrentFilename.Length > 20 ? CurrentFilename.Substring(0, 20) + "..." : CurrentFilename;
            }
        }
			  
        /// <summary>
        /// Throws before any stage when no user is logged in. Every stage checks IsStopped and
        /// returns without changing State. A failure after a stop is logged and swallowed, so the
        /// next call reruns that stage, while failures without a stop are wrapped and thrown to the
        /// caller.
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

                State = TransferState.Init;
                Status = StatusInitializing;
            }

            if (State == TransferState.Init)
            {
                if (IsStopped)
                {
                    return;
                }
                
                Logger.InfoFormat("Initializing \"{0}\".", Name);

                // With no Space to forward, a fresh Space with status SEND is created, and its id
                // and URL are kept for the upload and send stages.
                if (_spaceIdToForward == null)
                {
                    try
                    {
                        // Wait blocks this thread until the call ends. A failed task throws an
                        // AggregateException from Wait, which is caught below.
                        Task<Space> createTask = Session.CurrentSession.CreateSpaceAsync(new Space(Subject, Message) {Status = "SEND"});
                        createTask.Wait();
                        SendSpaceId = createTask.Result.SpaceId;
                        SendSpaceUrl = createTask.Result.Url;
                        Logger.InfoFormat("Created SEND Space \"{0}\" at \"{1}/receive/{2}\"", Subject, Environments.WebUrl, SendSpaceUrl);
                    }
                    catch (Exception sse)
                    {
                        Logger.ErrorFormat("Spaces not created {0}", sse.Message);

                        if (IsStopped)
                        {
                            return;
                        }

                        throw new Exception("Exception creating Space", sse);
                    }
                    
                }
                else
                {
                    // Forwarding duplicates the source Space, then deletes from the copy every
                    // file that Files does not list as an UploadedFile of the same name. The copy
                    // thus keeps only the files chosen to forward.
                    Space forwardSpace;
                    try
                    {
                        Task<Space> duplicateTask = Session.CurrentSession.DuplicateSpaceAsync(_spaceIdToForward);
                        duplicateTask.Wait();
                        forwardSpace = duplicateTask.Result;
                        SendSpaceId = forwardSpace.SpaceId;
                        SendSpaceUrl = forwardSpace.Url;
                        Logger.InfoFormat("Duplicated Space \"{0}\" at \"{1}/receive/{2}\"", Subject, Environments.WebUrl, SendSpaceUrl);
                    }
                    catch (Exception sse)
                    {
                        Logger.ErrorFormat("Space Not Duplicated {0}", sse.Message);

                        if (IsStopped)
                        {
                            return;
                        }

                        throw new Exception("Exception creating Space", sse);
                    }

                    if (IsStopped)
                    {
                        return;
                    }

                    // The duplicate's file list has to be fetched before it can be walked.
                    forwardSpace.FetchFilesAsync().Wait();
                    foreach (SpaceFile spaceFile in forwardSpace.Files)
                    {
                        bool deleteSpaceFile = true;
                        foreach (UploadFile uploadFile in Files)
                        {
                            // Matching goes by name only and only against UploadedFile entries. A
                            // new upload with the same name does not keep the Space file.
                            if (uploadFile is UploadedFile && uploadFile.Name == spaceFile.Name)
                            {
                                deleteSpaceFile = false;
                                break;
                            }
                        }

                        if (IsStopped)
                        {
                            return;
                        }

                        if (deleteSpaceFile)
                        {
                            try
                            {
                                spaceFile.DeleteAsync().Wait();
                            }
                            catch (Exception dte)
                            {
                                Logger.ErrorFormat("SpaceFile Not Deleted {0}", dte.Message);

                                if (IsStopped)
                                {
                                    return;
                                }

                                throw new Exception("Exception deleting SpaceFile", dte);
                            }
                        }
                    }
                }
                
                // Uploads start from the first entry. Entries already in the Space are skipped in
                // the loop, not removed.
                CurrentFileIndex = 0;
                State = TransferState.Upload;
                Status = StatusUploading;

                OnChanged();
            }

            if (State == TransferState.Upload)
            {
                Logger.InfoFormat("Uploading Files for {0}.", this);

                // The loop ends when the index reaches Files.Count, and only a completed or
                // skipped file advances it.
                while (CurrentFileIndex < Files.Count)
                {
                    if (IsStopped)
                    {
                        return;
                    }

                    // This entry is already in the Space, kept from a forward, so nothing is
                    // uploaded and no bytes are counted.
                    if (CurrentFile is UploadedFile)
                    {
                        CurrentFileIndex++;
                    }
                    else
                    {
                        // The handler is subscribed only for this upload. The finally below
                        // removes it whether the upload succeeds, fails or returns, so a file
                        // never feeds progress into this batch twice or after its turn.
                        CurrentFile.TransferredBytes += UploadFile_TransferredBytes;
                        Status = StatusUploading;

                        try
                        {
                            CurrentFile.UploadToSpaceAsync(SendSpaceId).Wait();
                        }
                        catch (Exception ufe)
                        {
                            Logger.ErrorFormat("File Not Uploaded {0}", ufe.Message);

                            if (IsStopped)
                            {
                                return;
                            }

                            throw new Exception("Exception Uploading SpaceFile", ufe);
                        }
                        finally
                        {
                            CurrentFile.TransferredBytes -= UploadFile_TransferredBytes;
                        }

                        // A file with ShouldAbort set after the upload is not counted: neither the
                        // bytes nor the index advance. The next pass then returns at the IsStopped
                        // check or uploads the same file again.
                        if (!CurrentFile.ShouldAbort)
                        {
                            // The file is now complete.
                            BytesTransferred += CurrentFileBytesTransferred;
                            // This must follow the addition above. Once the index moves,
                            // CurrentFileBytesTransferred reads the next file, and the finished
                            // file's bytes would be missing from BytesTransferred.
                            CurrentFileIndex++;
                        }
                    }
                }

                // Reached when every file has been uploaded or skipped.
                State = TransferState.Finishing;
                Status = "Finishing";

                OnChanged();
            }

            if (State == TransferState.Finishing)
            {
                if (IsStopped)
                {
                    return;
                }

                Logger.InfoFormat("Sending {0}.", this);

                try
                {
                    Space.SendSpaceAsync(SendSpaceId, Recipients, ExpiresAt, AccessCode, VerifyRecipient, true, DownloadReceiptRequested, true).Wait();
                    Logger.InfoFormat("Space \"{0}\" sent to {1}.", SendSpaceId, RecipientsText.Trim());
                }
                catch (Exception sse)
                {
                    Logger.ErrorFormat("Send Failed {0}", sse.Message);

                    if (IsStopped)
                    {
                        return;
                    }

                    throw new Exception("Exception sending Space", sse);
                }

                // Only a send that completes reaches Finished, which TransferManager.Run takes as
                // the signal to drop the batch from its queue.
                State = TransferState.Finished;
                Status = "Finished";
            }
        }

        /// <summary>
        /// Raised by the file being uploaded as bytes go out. It refreshes the progress
        /// notifications, which HandlePropertyChanged forwards to TransferStats, and once the batch
        /// is stopped it hands the stop back to the uploading file through e.Abort.
        /// </summary>
        private void UploadFile_TransferredBytes(object sender, UploadFile.TransferredBytesEventArgs e)
        {
            OnPropertyChanged("CurrentFileBytesTransferred");
            OnPropertyChanged("PercentComplete");

            OnChanged();

            if (IsStopped)
            {
                e.Abort = true;
            }

            Logger.DebugFormat("UPLOAD: {0:N0} CurrentFileBytesTransferred + {1:N0} BytesTransferred = {2:N0} => {3}% of {4:N0}",
                CurrentFileBytesTransferred, BytesTransferred, CurrentFileBytesTransferred + BytesTransferred, PercentComplete, TotalBytes);
        }

        public override string ToString()
        {
            return $"[SendBatch \"{Subject}\" to ({RecipientsText}) : ({FilesText}) - {State}]";
        }

        /// <summary>
        /// Keeps TransferStats in step with this batch. TransferStats.BytesTransferred receives
        /// only the current file's count, and the bytes of finished files are carried in its
        /// CurrentFileBytesTransferred by Update.
        /// </summary>
        private void HandlePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "CurrentFileBytesTransferred")
            {
                TransferStats.BytesTransferred = CurrentFileBytesTransferred;
                OnPropertyChanged("PercentComplete");
            }
            else if (args.PropertyName == "PercentComplete")
            {
                TransferStats.PercentComplete = PercentComplete;
            }
            else if (args.PropertyName == "CurrentFileIndex")
            {
                // When the index reaches Files.Count after the last file, the stats keep the last
                // file's number rather than showing one past the end.
                if (CurrentFileIndex != Files.Count)
                {
                    // TransferStats takes the one-based file number. Update comes first, so the
                    // finished file's bytes are added to the total before the new file's count
                    // replaces them.
                    TransferStats.Update(CurrentFileIndex + 1, CurrentShortenedFilename);
                    // Re-raising this sends the new file's byte count to TransferStats through the
                    // first branch above. Example: after a 300-byte file, Update has made the
                    // carried total 300, and this then sets BytesTransferred to the new file's
                    // count.
                    OnPropertyChanged("CurrentFileBytesTransferred");
                    OnPropertyChanged("CurrentFile");
                }
            }
            else if (args.PropertyName == "Status")
            {
                // DetailedStatus reads this Status to choose between the upload layout and plain
                // status text.
                TransferStats.Status = Status;
            }
        }
    }
}
