/*
 * Runs queued transfers one at a time on a worker thread, head of the queue first. Queue serves as
 * both the lock and the Monitor signal: adds, resuming the head, cancels and Shutdown pulse it,
 * and the worker waits on it while the queue is empty or its head is paused. A transfer stays at
 * the head until it reaches Finished. The queue is written to a file after adds, cancels,
 * completions and every reported change of the running transfer, so LoadQueue can restore it on
 * the next run. Construct the manager on the UI thread, and call LoadQueue before Start, since
 * LoadQueue does not wake the worker.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using log4net;
using SpacesLib.Utilities;

namespace VelraTix.Transfer
{
    public class TransferManager
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(TransferManager));

        public string Name { get; private set; }

        /// <summary>
        /// Raised on the worker thread when a transfer throws, after that transfer has been paused.
        /// </summary>
        public event EventHandler<TransferManagerErrorEventArgs> ErrorOccurred;

        public class TransferManagerErrorEventArgs : EventArgs
        {
            public TransferObject TransferObject;
            public string ErrorMessage;

            public TransferManagerErrorEventArgs(TransferObject transferObject, string errorMessage)
            {
                TransferObject = transferObject;
                ErrorMessage = errorMessage;
            }
        }

        /// <summary>
        /// Raised on the worker thread with the finished transfer as sender and null event args,
        /// before the transfer leaves the queue.
        /// </summary>
        public event EventHandler TransferObjectFinished;

        /// <summary>
        /// Folder for the saved queue. Left empty, Path.Combine yields just the file name, which
        /// resolves against the current directory.
        /// </summary>
        public static string AppDataPath = String.Empty;

        /// <summary>
        /// When false, queue edits run on the calling thread instead of going through the
        /// dispatcher.
        /// </summary>
        public static bool InvokeQueueChangesOnUIThread = true;

        /// <summary>
        /// -indicates if the transfer queue has been paused
        /// </summary>
        public bool Paused { get; private set; }

        public ObservableCollection<TransferObject> Queue { get; private set; }

        /// <summary>
        /// Monitor locks are reentrant, so the worker can read this while already holding the Queue
        /// lock.
        /// </summary>
        public int QueueCount
        {
            get
            {
                lock (Queue)
                {
                    return Queue.Count;
                }
            }
        }
        
        /// <summary>
        /// One file per manager name, so managers with different names keep separate queues.
        /// </summary>
        public string PersistQueuePath
        {
            get
            {
                return Path.Combine(AppDataPath, Name + ".bin");
            }
        }

        private bool waitWhileUpdatingQueue;

        /// <summary>
        /// While this is true, AddTransferObject neither saves nor wakes the worker, so several
        /// adds act as one update. Setting it to false saves once and pulses.
        /// </summary>
        public bool WaitWhileUpdatingQueue
        {
            get
            {
                return waitWhileUpdatingQueue;
            }
            set
            {
                waitWhileUpdatingQueue = value;
                if (!waitWhileUpdatingQueue)
                {
                    SaveQueue();

                    lock (Queue)
                    {
                        Monitor.Pulse(Queue);
                    }
                }
            }
        }

        private readonly Dispatcher dispatcher;

        public TransferManager(string name)
        {
            Name = name;

            // Dispatcher.CurrentDispatcher returns the dispatcher of the constructing thread,
            // creating one if the thread has none. Queue edits are later invoked on it.
            dispatcher = Dispatcher.CurrentDispatcher;
            Queue = new ObservableCollection<TransferObject>();
        }

        /// <summary>
        /// Restores the saved queue: each entry has its abort state cleared and is re-added with
        /// its event handlers. A missing file leaves the queue as it is, and any failure is logged,
        /// not thrown.
        /// </summary>
        public void LoadQueue()
        {
            try
            {
                if (File.Exists(PersistQueuePath))
                {
                    Logger.DebugFormat("Loading queue from \"" + PersistQueuePath + "\".");

                    ObservableCollection<TransferObject> loadedQueue = ObjectPersister.LoadFromFile<ObservableCollection<TransferObject>>(PersistQueuePath);
                    foreach (TransferObject transferObject in loadedQueue)
                    {
                        transferObject.Unabort();

                        AddAndSubscribe(transferObject);
                    }
                    Logger.DebugFormat("Loaded {0} queue: [{1}]", Name, String.Join(", ", Queue.Select(to => to.Name)).Trim());
                    // used to start the queue here, but the MainWindow constructor has a race condition where
                    // it hangs waiting for this thread to join
                }
            }
            catch (Exception e)
            {
                string msg = String.Format("Failed to load {0} queue from \"{1}\".", Name, PersistQueuePath);
                Logger.Error(msg, e);
            }
        }

        /// <summary>
        /// Unless WaitWhileUpdatingQueue is set, the queue is saved and pulsed so an idle worker
        /// picks the new transfer up.
        /// </summary>
        public void AddTransferObject(TransferObject transferObject)
        {
            AddAndSubscribe(transferObject);

            Logger.InfoFormat(@"""{0}"" added to {1} queue.", transferObject.Name, Name);

            if (!waitWhileUpdatingQueue)
            {
                SaveQueue();

                lock (Queue)
                {
                    Monitor.Pulse(Queue);
                }
            }
        }

        /// <summary>
        /// Only the head matters to the worker's wait, so resuming any other entry needs no pulse.
        /// </summary>
        void TransferObject_Resumed(object sender, EventArgs e)
        {
            lock (Queue)
            {
                if (sender == Queue.ElementAt(0))
                {
                    Monitor.Pulse(Queue);
                }
            }
        }

        /// <summary>
        /// The pulse after removal makes the worker recheck the head, which may now be a different
        /// transfer or none.
        /// </summary>
        void TransferObject_Cancelled(object sender, EventArgs e)
        {
            lock (Queue)
            {
                Trace.Assert(sender is TransferObject);

                RemoveAndUnsubscribe((TransferObject)sender);

                SaveQueue();

                Monitor.Pulse(Queue);
            }
        }

        #region Queue Engine

        /// <summary>
        /// start the queue engine
        /// </summary>
        public void Start()
        {
            // Each call starts another thread running Run. A new Thread is a foreground thread by
            // default, so the process stays up until Shutdown lets Run return.
            Paused = false;
            shutdown = false;

            Thread thread = new Thread(Run)
            {
                Name = $"{Name} thread"
            };

            thread.Start();
        }

        /// <summary>
        /// stop the queue engine and shutdown the thread
        /// </summary>
        public void Shutdown(bool clear)
        {
            // The flag is set before the pulse, so the worker sees it whether it is waiting or
            // between transfers. With clear set, the worker's final SaveQueue finds the queue
            // empty and deletes the saved file.
            shutdown = true;

            // Read once, as the worker may clear it at any moment.
            currentTransferObject?.Abort();

            lock (Queue)
            {
                if (clear)
                {
                    Queue.Clear();
                }

                Monitor.Pulse(Queue);
            }
        }

        private bool shutdown;
        /// <summary>
        /// The transfer being run, set and cleared by the worker thread.
        /// </summary>
        private TransferObject currentTransferObject;

        /// <summary>
        /// Takes the head under the lock and runs it outside the lock, so queue edits are not
        /// blocked during a transfer. An entry is dropped only if it finished; an unfinished,
        /// unpaused head is taken again on the next pass.
        /// </summary>
        private void Run()
        {
            while (true)
            {
                if (shutdown)
                {
                    OnRunThreadShutdown();

                    return;
                }

                lock (Queue)
                {
                    while (QueueCount == 0 ||
                           Queue.ElementAt(0).IsPaused)
                    {
                        // Checked under the lock before waiting as well, so a Shutdown that
                        // pulsed before this wait is not missed.
                        if (!shutdown)
                            Monitor.Wait(Queue);

                        if (shutdown)
                        {
                            OnRunThreadShutdown();

                            return;
                        }
                    }

                    currentTransferObject = Queue.ElementAt(0);
                }

                Logger.InfoFormat("Processing {0}.", currentTransferObject);

                try
                {
                    // Changed is observed only while this transfer runs, so each change it reports
                    // saves the queue. The finally removes the handler even when Transfer throws.
                    currentTransferObject.Changed += CurrentTransferObject_Changed;

                    currentTransferObject.Transfer();
                }
                catch (Exception e)
                {
                    Logger.Error($"Pausing transfer of \"{currentTransferObject.Name}\" due to an exception.  Please resume to retry.", e);
                    // A paused head is waited on, not retried at once.
                    currentTransferObject.Pause();

                    if (ErrorOccurred != null)
                    {
                        string errorMessage = $"Pausing transfer of \"{currentTransferObject.Name}\" due to an exception." +
                            $"\n{e.Message}\nSee log for more details.\n\nPlease resume to retry.";
                        ErrorOccurred(this, new TransferManagerErrorEventArgs(currentTransferObject, errorMessage));
                    }
                }
                finally
                {
                    currentTransferObject.Changed -= CurrentTransferObject_Changed;
                }

                // Only Finished removes an entry, and any other state keeps it at the head.
                if (currentTransferObject.State == TransferObject.TransferState.Finished)
                {
                    if (TransferObjectFinished != null)
                    {
                        TransferObjectFinished(currentTransferObject, null);
                    }

                    RemoveAndUnsubscribe(currentTransferObject);

                    Logger.InfoFormat("Completed \"{0}\".", currentTransferObject.Name);

                    SaveQueue();
                }

                currentTransferObject = null;
            }
        }

        private void OnRunThreadShutdown()
        {
            SaveQueue();

            Logger.DebugFormat("Shutdown {0}.", Name);
        }

        /// <summary>
        /// SendBatch reports a change on every upload progress event, so the queue file is
        /// rewritten that often.
        /// </summary>
        void CurrentTransferObject_Changed(object sender, EventArgs e)
        {
            SaveQueue();
        }

        #endregion

        #region Helper Methods

        private void AddAndSubscribe(TransferObject transferObject)
        {
            transferObject.Resumed += TransferObject_Resumed;
            transferObject.Cancelled += TransferObject_Cancelled;

            AddToQueueUsingUIThread(transferObject);
        }

        /// <summary>
        /// Edits to the ObservableCollection go through the dispatcher so that its
        /// CollectionChanged handlers run on the dispatcher's thread.
        /// </summary>
        private void AddToQueueUsingUIThread(TransferObject transferObject)
        {
            if (InvokeQueueChangesOnUIThread)
            {
                // The lock is taken on the UI thread, inside Invoke: a thread that held it while
                // waiting for Invoke would block a UI thread waiting for the lock, and both hang.
                dispatcher.Invoke(() =>
                {
                    lock (Queue)
                    {
                        Queue.Add(transferObject);
                    }
                });
            }
            else
            {
                lock (Queue)
                {
                    Queue.Add(transferObject);
                }
            }
        }

        private void RemoveAndUnsubscribe(TransferObject transferObject)
        {
            transferObject.Resumed -= TransferObject_Resumed;
            transferObject.Cancelled -= TransferObject_Cancelled;

            RemoveFromQueueUsingUIThread(transferObject);
        }

        private void RemoveFromQueueUsingUIThread(TransferObject transferObject)
        {
            if (InvokeQueueChangesOnUIThread)
            {
                // As in AddToQueueUsingUIThread, the lock is taken inside Invoke.
                dispatcher.Invoke(() =>
                {
                    lock (Queue)
                    {
                        Queue.Remove(transferObject);
                    }
                });
            }
            else
            {
                lock (Queue)
                {
                    Queue.Remove(transferObject);
                }
            }
        }

        /// <summary>
        /// An empty queue deletes the file instead of writing it, so LoadQueue then finds nothing
        /// to restore. Otherwise the whole queue is written under the lock, so it cannot change
        /// mid-write.
        /// </summary>
        private void SaveQueue()
        {
            lock (Queue)
            {
                if (Queue.Count == 0)
                {
                    if (File.Exists(PersistQueuePath))
                    {
                        File.Delete(PersistQueuePath);
                    }
                }
                else
                {
                    ObjectPersister.WriteToFile(PersistQueuePath, Queue);
                }
            }
        }


        #endregion
    }
}
