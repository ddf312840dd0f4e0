/*
 * Tracks progress figures for one transfer and derives display values from them: byte counts,
 * elapsed time, rate, time left and a throttled one-line summary. Setting a stored value raises
 * PropertyChanged, and HandlePropertyChanged turns each raw change into notifications for the
 * values that depend on it. For example, a change to BytesTransferred stamps LastUpdateTime, which
 * recomputes TransferDuration, which announces the rate and time left, which in turn announce
 * DetailedStatus. Elapsed time is the gap between DownloadStartTime and LastUpdateTime. After a
 * pause or a reload, the start is moved forward so that idle time is left out.
 */
using System;
using SpacesLib.Models;
using SpacesLib.Utilities;

namespace VelraTix.Transfer
{
    [Serializable]
    public class TransferStats : NotifyPropertyChanged
    {
        #region Properties

        private DateTime _downloadStartTime;
        public DateTime DownloadStartTime
        {
            get { return _downloadStartTime; }
            set { SetField(ref _downloadStartTime, value, "DownloadStartTime"); }
        }

        private DateTime _lastUpdateTime;
        public DateTime LastUpdateTime
        {
            get { return _lastUpdateTime; }
            set { SetField(ref _lastUpdateTime, value, "LastUpdateTime"); }
        }

        /// <summary>
        /// For a SendBatch this holds the current file's count only, and the bytes of finished
        /// files sit in _currentFileBytesTransferred.
        /// </summary>
        private long _bytesTransferred;
        private string _status;

        private long _transferSize;
        private bool _isPaused;
        private int _fileNumber;
        private int _totalFiles;
        private TransferType _transferType;
        private long _currentFileBytesTransferred;

        public int FileNumber
        {
            get { return _fileNumber; }
            set { SetField(ref _fileNumber, value, "FileNumber"); }
        }

        public int TotalFiles
        {
            get { return _totalFiles; }
            set { SetField(ref _totalFiles, value, "TotalFiles"); }
        }

        public long CurrentFileBytesTransferred
        {
            get { return _currentFileBytesTransferred; }
            set { SetField(ref _currentFileBytesTransferred, value, "CurrentFileBytesTransferred"); }
        }

        /// <summary>
        /// The figure a send shows as its total so far: finished files plus the current one.
        /// Example: a finished 300-byte file and 350 bytes of the next give 650.
        /// </summary>
        public long ActualBytesTransferred { get => CurrentFileBytesTransferred + BytesTransferred; }
        public string ActualBytesTransferredFormatted { get => ActualBytesTransferred.ToStringThousandthByte(true); }
        
        private bool Paused
        {
            get
            {
                return _isPaused;
            }
        }

        /// <summary>
        /// Only sets the flag. The time spent paused is taken out when BytesTransferred next
        /// changes.
        /// </summary>
        public void SetToPaused()
        {
            _isPaused = true;
        }

        public enum TransferType
        {
            DownloadFile,
            SendBatch,
        }

        private string _shortenedFileName = "";

        /// <summary>
        /// Setting LastUpdateTime to DownloadStartTime makes TransferDuration zero through the
        /// handler, and the start time itself is set when BytesTransferred next leaves zero. The
        /// size is written to the field, so no TotalBytesToTransfer notification is raised.
        /// </summary>
        public void Reset(TransferType transferType, long transferSize, int fileNumber, int totalFiles, string shortenedFileName = "")
        {
            _shortenedFileName = shortenedFileName;

            _transferType = transferType;

            LastUpdateTime = DownloadStartTime;
            _transferSize = transferSize;
            CurrentFileBytesTransferred = 0;
            BytesTransferred = 0;
            TotalFiles = totalFiles;
            Status = "";
            FileNumber = fileNumber;
        }

        /// <summary>
        /// Called when a send moves to its next file. The finished file's count, still held in
        /// BytesTransferred, is folded into CurrentFileBytesTransferred before the caller replaces
        /// BytesTransferred with the new file's count.
        /// </summary>
        public void Update(int fileNumber, string shortenedFileName)
        {
            CurrentFileBytesTransferred += BytesTransferred;
            _shortenedFileName = shortenedFileName;
            FileNumber = fileNumber;
        }

        private TimeSpan _transferDuration;
        public TimeSpan TransferDuration
        {
            get { return _transferDuration; }
            set { SetField(ref _transferDuration, value, "TransferDuration"); }
        }

        public string TransferDurationFormatted
        {
            get { return TransferDuration.ToStringSansMilliseconds(); }
        }

        public long TotalBytesToTransfer
        {
            get { return _transferSize; }
            set { SetField(ref _transferSize, value, "TotalBytesToTransfer"); }
        }

        public string TotalBytesToTransferFormatted
        {
            get { return _transferSize.ToStringThousandthByte(true); }
        }

        public string Status
        {
            get
            {
                return _status;
            }
            set
            {
                SetField(ref _status, value, "Status");
            }
        }

        public long BytesTransferred
        {
            get { return _bytesTransferred; }
            set
            {
                // Leaving zero marks a start, so DownloadStartTime becomes now. A count that drops
                // to zero and rises again, as at each new file of a send, therefore restarts the
                // timing.
                if (_bytesTransferred == 0 && value != 0)
                {
                    DownloadStartTime = DateTime.UtcNow;
                }

                if (_bytesTransferred != value)
                {
                    DateTime now = DateTime.UtcNow;
                    // After SetToPaused, the gap since the last update is added to the start time
                    // so the pause is not counted. Example: if the last update was 60 s ago, the
                    // start moves 60 s later and TransferDuration resumes from its value before
                    // the pause.
                    if (_isPaused)
                    {
                        _isPaused = false;

                        TimeSpan delay = now - _lastUpdateTime;

                        _downloadStartTime += delay;
                    }

                    // Written to the field without a notification. The handler then sets
                    // LastUpdateTime through the property, and that is what recomputes
                    // TransferDuration.
                    _lastUpdateTime = now;

                    SetField(ref _bytesTransferred, value, "BytesTransferred");
                }
            }
        }

        public string BytesTransferredFormatted
        {
            get { return _bytesTransferred.ToStringThousandthByte(true); }
        }

        public long BytesRemainingToTransfer
        {
            get { return TotalBytesToTransfer - BytesTransferred; }
        }

        public string BytesRemainingToTransferFormatted
        {
            get { return BytesRemainingToTransfer.ToStringThousandthByte(true); }
        }

        public double BytesPerSecond
        {
            get
            {
                // The int cast truncates, so any duration under one whole second, such as 0.9 s,
                // gives a rate of 0 rather than one from a tiny divisor. The rate divides
                // BytesTransferred, not ActualBytesTransferred.
                if ((int) TransferDuration.TotalSeconds == 0)
                {
                    return 0;
                }
                return BytesTransferred / TransferDuration.TotalSeconds;
            }
        }

        public string TransferRate
        {
            get { return ((long)BytesPerSecond).ToStringThousandthBytesPerSecond(true); }
        }

        public TimeSpan TimeRemaining
        {
            get
            {
                // A rate that rounds below 1 byte per second gives zero remaining time instead of
                // a huge estimate. Example: 1,000 bytes left at 250 B/s gives 4 seconds.
                if ((int) Math.Round(BytesPerSecond,2) == 0)
                {
                    return new TimeSpan();
                }

                int estimatedSecondsRemaining = (int) (BytesRemainingToTransfer/BytesPerSecond);

                return new TimeSpan(0,0, estimatedSecondsRemaining);
            }
        }

        public string TimeRemainingFormatted
        {
            get { return TimeRemaining.ToStringSansMilliseconds(); }
        }

        private int _percentComplete;
        public int PercentComplete
        {
            get { return _percentComplete; }
            set
            {
                // Values over 100 are ignored, and the previous percentage is kept.
                if (value > 100) { return; }
                SetField(ref _percentComplete, value, "PercentComplete");
            }
        }

        private const long SecondsBetweenDetailedStatusUpdate = 10;
        private string _detailedStatus = "";
        private DateTime _lastDetailedStatusUpdate = DateTime.MinValue;
        /// <summary>
        /// Rebuilt at most every 10 seconds, and reads in between return the cached text. The first
        /// read rebuilds because the last update starts at DateTime.MinValue. Downloads get the
        /// full line, sends get it only while Status is "Uploading", and other states show Status
        /// alone.
        /// </summary>
        public string DetailedStatus
        {
            get
            {
                DateTime now = DateTime.UtcNow;
                if ((long)(now - _lastDetailedStatusUpdate).TotalSeconds >= SecondsBetweenDetailedStatusUpdate)
                {
                    string detailedStatus;
                    if (_transferType == TransferType.DownloadFile)
                    {
                        detailedStatus = Status + "; " +
                                    $"File {FileNumber} of {TotalFiles}; " +
                                    $"{PercentComplete}% Completed; "+
                                    $"{BytesTransferredFormatted} of {TotalBytesToTransferFormatted}; " +
                                    $"{TimeRemainingFormatted} remaining; " +
                                    $"{TransferRate}";
                    }
                    else if (Status == "Uploading")
                    {
                        detailedStatus = Status + "; " +
                            $"File {FileNumber} of {TotalFiles}; " +
                            $"{PercentComplete}% Completed; " +
                            $"{ActualBytesTransferredFormatted} of {TotalBytesToTransferFormatted}; " +
                            $"{TimeRemainingFormatted} remaining; " +
                            $"{TransferRate}";
                    }
                    else
                    {
                        detailedStatus = Status;
                    }

                    _lastDetailedStatusUpdate = now;
                    // Raises DetailedStatus from inside its own getter. HandlePropertyChanged has
                    // no branch for that name, so this does not loop.
                    SetField(ref _detailedStatus, detailedStatus, "DetailedStatus");
                }

                return _detailedStatus;
            }
        }
#endregion

        public TransferStats() : base()
        {
            TransferStatsSerializationInitialize(new System.Runtime.Serialization.StreamingContext());
        }
        
        /// <summary>
        /// The constructor calls this too, so every instance, new or loaded, subscribes the handler
        /// once.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        public void TransferStatsSerializationInitialize(System.Runtime.Serialization.StreamingContext context)
        {
            // The download start time must be adjusted here or the transfer time will be off by the
            // amount of time since the application was last run
            TimeSpan delay = LastUpdateTime - DownloadStartTime;

            LastUpdateTime = DateTime.UtcNow;

            // Keeps the elapsed gap: a saved 300 s between start and last update becomes a start
            // 300 s before now. For a new instance both times are default, so both become now.
            // These writes come before the subscription below, so they trigger no derived updates.
            DownloadStartTime = LastUpdateTime - delay;

            PropertyChanged += HandlePropertyChanged;
        }


        private void HandlePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "TotalBytesToTransfer")
            {
                OnPropertyChanged("TotalBytesToTransferFormatted");
            }
            else if (args.PropertyName == "BytesTransferred")
            {
                OnPropertyChanged("BytesTransferredFormatted");
                OnPropertyChanged("BytesRemainingToTransfer");
                OnPropertyChanged("BytesRemainingToTransferFormatted");
                OnPropertyChanged("PercentComplete");
                OnPropertyChanged("ActualBytesTransferred");
                // Stamping LastUpdateTime drives the duration branch below, which then refreshes
                // the rate and time left.
                LastUpdateTime = DateTime.UtcNow;
            }
            else if (args.PropertyName == "LastUpdateTime")
            {
                TransferDuration = LastUpdateTime - DownloadStartTime;
            }
            else if (args.PropertyName == "TransferDuration")
            {
                OnPropertyChanged("TransferDurationFormatted");
                OnPropertyChanged("BytesPerSecond");
                OnPropertyChanged("TransferRate");
                OnPropertyChanged("TimeRemaining");
                OnPropertyChanged("TimeRemainingFormatted");
            }
            else if (args.PropertyName == "BytesTransferred" || args.PropertyName == "CurrentFileBytesTransferred")
            {
                // BytesTransferred is already caught by an earlier branch, so only
                // CurrentFileBytesTransferred reaches this one.
                OnPropertyChanged("ActualBytesTransferred");
            }
            else if (args.PropertyName == "ActualBytesTransferred")
            {
                OnPropertyChanged("ActualBytesTransferredFormatted");
            }
            else if (args.PropertyName == "PercentComplete" ||
                     args.PropertyName == "Status" ||
                     args.PropertyName == "TotalBytesToTransferFormatted" ||
                     args.PropertyName == "TimeRemainingFormatted" ||
                     args.PropertyName == "TransferRate" ||
                     args.PropertyName == "FileNumber" ||
                     args.PropertyName == "ActualBytesTransferredFormatted" ||
                     args.PropertyName == "TotalFiles")
            {
                // Each of these feeds the summary line, so DetailedStatus is announced, and its
                // getter decides whether to rebuild.
                OnPropertyChanged("DetailedStatus");
            }
        }
    }
}
