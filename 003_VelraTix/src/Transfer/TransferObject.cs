using System;
using System.Runtime.Serialization;
using SpacesLib.Models;

namespace VelraTix.Transfer
{
    /// <summary>
    /// One item of a TransferManager queue. The manager's thread calls Transfer, which runs the
    /// subclass's HandleTransfer from the persisted State; the stop flags are read by HandleTransfer
    /// at each check, so a pause, cancel or abort ends the run early and leaves the item where it
    /// was. Events are left out of the serialized state, so a saved queue holds only the items.
    /// </summary>
    [Serializable]
    public abstract class TransferObject : NotifyPropertyChanged
    {
        public enum TransferState
        {
            Create,
            Init,
            Upload,
            Download,
            Finishing,
            Finished,
        }

        /// <summary>
        /// Raised by Resume; the manager wakes its thread when the item is the head of the queue.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler Resumed;

        /// <summary>
        /// Raised by Cancel; the manager removes the item from the queue.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler Cancelled;

        /// <summary>
        /// Raised through OnChanged; the manager saves the queue while the item is running.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler Changed;

        public abstract string Name { get; }

        public abstract int PercentComplete { get; }

        private TransferState _state;

        public TransferState State
        {
            get { return _state; }
            protected set { SetField(ref _state, value, "State"); }
        }

        private string _status = "";

        public string Status
        {
            get { return _status; }
            protected set { SetField(ref _status, value, "Status"); }
        }

        private long _bytesTransferred;

        /// <summary>
        /// Bytes of the finished part of the transfer; PercentComplete is raised with it.
        /// </summary>
        public long BytesTransferred
        {
            get { return _bytesTransferred; }
            protected set { SetField(ref _bytesTransferred, value, "BytesTransferred"); }
        }

        private bool _paused;
        private bool _cancelled;
        private bool _aborted;

        public bool IsPaused
        {
            get { return _paused; }
        }

        /// <summary>
        /// True once the item is paused, cancelled or aborted.
        /// </summary>
        public bool IsStopped
        {
            get { return _paused || _cancelled || _aborted; }
        }

        /// <summary>
        /// A failure is not caught here, so it reaches the manager, which reports it.
        /// </summary>
        public void Transfer()
        {
            HandleTransfer();
        }

        public abstract void HandleTransfer();

        /// <summary>
        /// Raises Changed as well, so a running item's pause is saved with the queue.
        /// </summary>
        public void Pause()
        {
            _paused = true;
            OnPropertyChanged("IsPaused");

            OnChanged();
        }

        /// <summary>
        /// Clears what Unabort clears as well, so an upload or download that the pause stopped
        /// inside goes on from where it stopped.
        /// </summary>
        public void Resume()
        {
            _paused = false;
            Unabort();
            OnPropertyChanged("IsPaused");

            Resumed?.Invoke(this, EventArgs.Empty);
        }

        public void Cancel()
        {
            _cancelled = true;

            Cancelled?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stops the item as the manager shuts down. Unlike a pause, the flag is cleared by Unabort
        /// when the queue is loaded again, so the item runs at the next start.
        /// </summary>
        public void Abort()
        {
            _aborted = true;
        }

        public virtual void Unabort()
        {
            _aborted = false;
        }

        protected void OnChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Called by the subclasses' own initializers, which run from their constructors and after
        /// deserialization.
        /// </summary>
        public void TransferObjectSerializationInitialize(StreamingContext context)
        {
            PropertyChanged += HandleTransferObjectPropertyChanged;
        }

        private void HandleTransferObjectPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "BytesTransferred")
            {
                OnPropertyChanged("PercentComplete");
            }
        }
    }
}
