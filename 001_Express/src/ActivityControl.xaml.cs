using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using log4net;
using SpacesLib;
using Express.Utilities;
using static SpacesLib.ShareResponse;

namespace Express
{
    /// <summary>
    /// The Activity tab: the shares the user sent and received, with the one selected in either
    /// list shown in an ActivityItemControl.
    /// </summary>
    public partial class ActivityControl : UserControl
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ActivityControl));

        /// <summary>
        /// The paging values that one list's fetch passes to the service.
        /// </summary>
        public class PagingData
        {
            private const int DefaultLimit = 50;

            public int Limit { get; set; } = DefaultLimit;
            public int Offset { get; set; }

            /// <summary>
            /// Back to the first page, as at sign-in.
            /// </summary>
            public void assignDefaultValues()
            {
                Limit = DefaultLimit;
                Offset = 0;
            }
        }

        public static PagingData sentData = new PagingData();
        public static PagingData receivedData = new PagingData();

        /// <summary>
        /// The shares last fetched, without the deleted ones; the two lists show them. MainWindow
        /// clears them at sign-out.
        /// </summary>
        public static ObservableCollection<Share> updatedSent = new ObservableCollection<Share>();
        public static ObservableCollection<Share> updatedReceived = new ObservableCollection<Share>();

        public ActivityControl()
        {
            InitializeComponent();
            lstSent.ItemsSource = updatedSent;
            lstReceived.ItemsSource = updatedReceived;
        }

        /// <summary>
        /// Fetches both lists and shows them. The transfer and notification threads call this too,
        /// so the work runs on the dispatcher. With showErrors the user is waiting and a failure is
        /// shown; otherwise it is only logged.
        /// </summary>
        public Task UpdateAsync(bool showErrors)
        {
            // MainWindow sets this flag only while this call runs synchronously, so it is read here.
            bool refreshed = MainWindow.ActivityRefreshed;
            return Dispatcher.InvokeAsync(() => FetchAndShowAsync(showErrors, refreshed)).Task.Unwrap();
        }

        private async Task FetchAndShowAsync(bool showErrors, bool refreshed)
        {
            // A refresh the user asked for brings the Activity tab to the front.
            if (refreshed)
            {
                MainWindow.Instance.SelectActivityTab();
            }

            try
            {
                List<Share> sent = await Session.CurrentSession.GetShareSummarySent(sentData.Limit, sentData.Offset);
                List<Share> received = await Session.CurrentSession.GetShareSummaryReceived(receivedData.Limit, receivedData.Offset);

                updatedSent.Clear();
                updatedSent.AddRange(sent.Where(IsShown));
                updatedReceived.Clear();
                updatedReceived.AddRange(received.Where(IsShown));
            }
            catch (Exception ex)
            {
                Logger.Error("Exception updating activity.", ex);
                if (showErrors)
                {
                    MessageBox.Show(ex.Message, "Exception updating activity");
                }
            }
        }

        /// <summary>
        /// Leaves out deleted shares and the one whose space is being deleted, which the service
        /// may still list.
        /// </summary>
        private static bool IsShown(Share share)
        {
            return !share.IsDeleted && share.space.SpaceId != ActivityItemControl.spaceIdToDelete;
        }

        public void Clear()
        {
            updatedSent.Clear();
            updatedReceived.Clear();
        }

        /// <summary>
        /// One ActivityItemControl serves both lists, so selecting in one list clears the other.
        /// With nothing selected in either, the control is hidden.
        /// </summary>
        private void lstShares_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListView list = (ListView)sender;
            if (list.SelectedItem is Share share)
            {
                (list == lstSent ? lstReceived : lstSent).SelectedItem = null;
                ctlActivityItem.SetupData(share, UpdateAsync);
                ctlActivityItem.Visibility = Visibility.Visible;
            }
            else if (lstSent.SelectedItem == null && lstReceived.SelectedItem == null)
            {
                ctlActivityItem.Visibility = Visibility.Collapsed;
            }
        }
    }
}
