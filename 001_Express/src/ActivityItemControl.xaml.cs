/*
 * Shows one share in the activity list and handles the actions on it: opening or copying its link,
 * downloading its files, forwarding it and deleting its space. The owner calls SetupData to bind a
 * share and a refresh callback; until then SelectedShare is null and the link, copy, download and
 * forward handlers do nothing. Downloads go to the app-wide download transfer manager, and
 * forwarding hands the share to the main window's send control. Deleting awaits the space deletion
 * and then the parent refresh, publishing the space ID in a static field while that runs.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using log4net;
using SpacesLib;
using static SpacesLib.ShareResponse;
using VelraTix.Transfer;
using Express.Models;

namespace Express
{
    public partial class ActivityItemControl : UserControl
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ActivityItemControl));
        /// <summary>
        /// Static, so it is shared by every item control: it holds the ID of the space whose
        /// deletion is in progress and is null at all other times.
        /// </summary>
        public static string spaceIdToDelete = null;

        private ShareModel _shareModel;
        /// <summary>
        /// Refresh callback supplied by the owner; the delete handler awaits it with false once the
        /// space is gone.
        /// </summary>
        private Func<bool, Task> _updateParentAsync;

        public Share SelectedShare
        {
            get { return _shareModel?.Share; }
        }

        /// <summary>
        /// The model object is created once and then reused, so calling this again for another
        /// share swaps the share inside the same DataContext object.
        /// </summary>
        public void SetupData(Share share, Func<bool, Task> updateParentAsync)
        {
            _updateParentAsync = updateParentAsync;
            if (_shareModel == null)
            {
                _shareModel = new ShareModel();
            }
            _shareModel.Share = share;
            this.DataContext = _shareModel;
        }

        public ActivityItemControl()
        {
            InitializeComponent();
        }

        private async void txbLink_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (SelectedShare != null)
                {
                    Logger.DebugFormat("Navigating to link \"{0}\"...", SelectedShare.Link);
                    Uri linkUri;
                    // Only absolute http or https URIs reach Process.Start, which hands them to
                    // the system's default handler; any other scheme or an unparsable string gets
                    // a message instead.
                    if (Uri.TryCreate(SelectedShare.Link, UriKind.Absolute, out linkUri)
                        && (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps))
                    {
                        System.Diagnostics.Process.Start(linkUri.AbsoluteUri);
                    }
                    else
                    {
                        Logger.WarnFormat("Link \"{0}\" is not a web address.", SelectedShare.Link);
                        MessageBox.Show("The link is not a valid web address.", "Exception navigating to link");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception navigating to link.", ex);
                MessageBox.Show(ex.Message, "Exception navigating to link");
            }
        }

        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedShare != null)
                {
                    Clipboard.SetDataObject(SelectedShare.Link);
                }
            }        
            catch (Exception ex)
            {
                Logger.Error("Exception copying link.", ex);
                MessageBox.Show(ex.Message, "Exception copying link");
            }
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedShare != null)
                {
                    // The flag stays set while files are queued one by one and is cleared in
                    // finally, which also runs after the catch returns, so the transfer tab is
                    // shown even when queuing fails.
                    App.DownloadTransferManager.WaitWhileUpdatingQueue = true;
                    // Selected files in the list take priority; with nothing selected the whole
                    // share is downloaded.
                    var selectedItems = lstFiles.SelectedItems.Count > 0 ? lstFiles.SelectedItems : SelectedShare.files;
                    
                    int i = 1;
                    foreach (SpaceFile file in selectedItems)
                    {
                        // Each copy carries its 1-based position and the total, e.g. three files
                        // become (1,3), (2,3) and (3,3).
                        var newFile = new SpaceFile(file, i, selectedItems.Count);
                        App.DownloadTransferManager.AddTransferObject(new DownloadFile(newFile));
                        i++;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception downloading.", ex);
                MessageBox.Show(ex.Message, "Exception downloading");
                return;
            }
            finally
            {
                App.DownloadTransferManager.WaitWhileUpdatingQueue = false;
                MainWindow.Instance.SelectTransferTab();
            }
        }

        private void btnForward_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedShare != null)
                {
                    // The send tab is selected before the share is passed to the send control's
                    // Forward.
                    MainWindow.Instance.SelectSendTab();
                    MainWindow.Instance.SendControl.Forward(SelectedShare);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception forwarding.", ex);
                MessageBox.Show(ex.Message, "Exception forwarding");
            }
        }

        private async void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The flag is set before the confirmation and awaits, so clicks that arrive while
                // a delete is pending return here instead of starting a second one.
                if (_shareModel.IsDeleting)
                {
                    return;
                }
                _shareModel.IsDeleting = true;

                if (SelectedShare != null)
                {
                    if (MessageBox.Show("Are you sure you want to delete?", "Confirm", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        // Declining must clear the flag here as well, since the early return skips
                        // the rest of the delete.
                        _shareModel.IsDeleting = false;
                        return;
                    }
                   
                    // The ID stays set across both the deletion and the parent refresh and is
                    // cleared only after the refresh completes.
                    spaceIdToDelete = _shareModel.Share.space.SpaceId;
                    await _shareModel.Share.space.DeleteAsync();
                    await _updateParentAsync(false);
                    spaceIdToDelete = null;
                }
            }
            catch (Exception ex)
            {
                // A failed delete or refresh clears the ID too, so the space is not treated as
                // being deleted from then on.
                spaceIdToDelete = null;
                Logger.Error("Exception deleting", ex);
                MessageBox.Show(ex.Message, "Exception deleting");
            }
            finally
            {
                _shareModel.IsDeleting = false;
            }
        }
    }
}
