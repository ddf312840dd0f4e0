using System;
using System.Windows;
using System.Windows.Controls;
using log4net;
using VelraTix.Transfer;

namespace Express
{
    /// <summary>
    /// The Transfers tab: the upload and download queues, each item with its progress and its
    /// Pause, Resume and Cancel buttons.
    /// </summary>
    public partial class TransferControl : UserControl
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(TransferControl));

        public TransferControl()
        {
            InitializeComponent();
            // The managers add and remove items on the dispatcher, so the lists follow the queues.
            lstUploads.ItemsSource = App.SendTransferManager.Queue;
            lstDownloads.ItemsSource = App.DownloadTransferManager.Queue;
        }

        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            Apply(sender, transferObject => transferObject.Pause(), "pausing");
        }

        private void btnResume_Click(object sender, RoutedEventArgs e)
        {
            Apply(sender, transferObject => transferObject.Resume(), "resuming");
        }

        /// <summary>
        /// The manager removes a cancelled item from its queue.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Apply(sender, transferObject => transferObject.Cancel(), "cancelling");
        }

        /// <summary>
        /// Each button sits in an item's template, so its DataContext is that item.
        /// </summary>
        private static void Apply(object sender, Action<TransferObject> action, string doing)
        {
            try
            {
                action((TransferObject)((FrameworkElement)sender).DataContext);
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception {doing} transfer.", ex);
                MessageBox.Show(ex.Message, $"Exception {doing} transfer");
            }
        }
    }
}
