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

        /// <summary>
        /// Each button sits in an item's template, so its DataContext is that item.
        /// </summary>
        private static TransferObject TransferObjectOf(object sender)
        {
            return (TransferObject)((FrameworkElement)sender).DataContext;
        }

        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TransferObjectOf(sender).Pause();
            }
            catch (Exception ex)
            {
                Logger.Error("Exception pausing transfer.", ex);
                MessageBox.Show(ex.Message, "Exception pausing transfer");
            }
        }

        private void btnResume_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TransferObjectOf(sender).Resume();
            }
            catch (Exception ex)
            {
                Logger.Error("Exception resuming transfer.", ex);
                MessageBox.Show(ex.Message, "Exception resuming transfer");
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The manager removes a cancelled item from its queue.
                TransferObjectOf(sender).Cancel();
            }
            catch (Exception ex)
            {
                Logger.Error("Exception cancelling transfer.", ex);
                MessageBox.Show(ex.Message, "Exception cancelling transfer");
            }
        }
    }
}
