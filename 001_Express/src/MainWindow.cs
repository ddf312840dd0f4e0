/*
 * Hosts the app's main window. It resumes a saved session or forces sign-in through a modal login
 * window, then starts the send and download transfer managers and listens for events that refresh
 * the activity list. StartAsync must run first: it finishes the session step before it wires the
 * transfer-finished handler and starts both managers. Sign-out stops transfers, ends the session,
 * clears the stored token and both views, then demands a new sign-in and restarts the managers.
 * The session token in application settings carries state across runs: it is written after login
 * and emptied at sign-out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using log4net;
using SpacesLib;
using SpacesLib.Utilities;

namespace Express
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private const string mnuSignOutHeader = "Sign _Out";
        private const string mnuSignInHeader = "Sign _In";
        private static readonly ILog Logger = LogManager.GetLogger(typeof(MainWindow));
        /// <summary>
        /// Static flag that other code can read; the Refresh Activity menu handler sets it to true
        /// only for the duration of its UpdateAsync call.
        /// </summary>
        public static bool ActivityRefreshed = false;

        /// <summary>
        /// Set by the constructor, so it refers to the most recently created window and stays null
        /// until one exists.
        /// </summary>
        public static MainWindow Instance { get; private set; }
        public SendControl SendControl { get { return this.ctlSend; } }

        public MainWindow()
        {
            Instance = this;
            InitializeComponent();
        }

        /// <summary>
        /// The session step completes before the handler is attached and before either manager
        /// starts, so transfers never start without a resume or login attempt.
        /// </summary>
        public async Task StartAsync()
        {
            await StartSessionAsync();
            App.SendTransferManager.TransferObjectFinished += SendTransferManager_TransferObjectFinished;
            App.SendTransferManager.Start();
            App.DownloadTransferManager.Start();
            SubscribeToPusherEvents();
        }

        public void SelectSendTab()
        {
            this.tabControl.SelectedItem = this.tabSend;
        }

        public void SelectActivityTab()
        {
            this.tabControl.SelectedItem = this.tabActivity;
        }
        
        public void SelectTransferTab()
        {
            this.tabControl.SelectedItem = this.tabTransfer;
        }

        /// <summary>
        /// Tries the saved token first, and a false or throwing resume falls through to the login
        /// check. On success, the queues saved by the last run are reloaded and the Transfer tab is
        /// shown if either queue has items, e.g. 0 sends and 2 downloads still selects it.
        /// </summary>
        private async Task StartSessionAsync()
        {
            if (!string.IsNullOrEmpty(Properties.Settings.Default.SessionToken))
            {
                try
                {
                    if (await Session.ResumeAsync(Properties.Settings.Default.SessionToken))
                    {
                        OnLoggedIn();
                        App.SendTransferManager.LoadQueue();
                        App.DownloadTransferManager.LoadQueue();
                        if (App.SendTransferManager.QueueCount > 0 || App.DownloadTransferManager.QueueCount > 0)
                            this.tabControl.SelectedItem = this.tabTransfer;
                        return;
                    }
                }
                catch(Exception e)
                {
                    Logger.Error("Exception Resuming Session.", e);
                }
            }

            if(!Session.IsUserLoggedIn)
                RequireAuthenticationUsingLoginWindow();
        }

        private void RequireAuthenticationUsingLoginWindow()
        {
            // Returns without a dialog if any LoginWindow is already open in the application.
            if (IsWindowInstantiated<LoginWindow>())
                return;

            // ShowDialog blocks until the login window closes; if it closes without a session, the
            // application shuts down.
            new LoginWindow { Owner = this }.ShowDialog();
            if (!Session.IsUserLoggedIn)
            {
                App.Current.Shutdown();
                return;
            }

            OnLoggedIn();
        }
        
        private static bool IsWindowInstantiated<T>() where T : Window
        {
            return Application.Current.Windows.Cast<Window>().Any(s => s is T);
        }

        /// <summary>
        /// Because this is async void, callers such as StartSessionAsync continue, for example to
        /// load queues, before the subscription request finishes; the policy and activity updates
        /// below wait for it.
        /// </summary>
        private async void OnLoggedIn()
        {
            this.mnuSignInOut.Header = mnuSignOutHeader + string.Format(" \"{0}\"", Session.CurrentSession.User.Email);
            if(Session.IsUserLoggedIn)
            {
                // Only set this when we know we're logged in again. Otherwise the user can reset the validity of the session.
                Properties.Settings.Default.Email = Session.CurrentSession.User.Email;
                Properties.Settings.Default.SessionToken = Session.CurrentSession.SessionToken;
                Properties.Settings.Default.Save();
                
                await Session.RetrieveSubscriptionAsync();
                
                this.ctlSend.ApplyPoliciesAndPlanAndEntitlementsToUI();
                ActivityControl.sentData.assignDefaultValues();
                ActivityControl.receivedData.assignDefaultValues();
                // Neither call is awaited, so contacts and the activity list load in the
                // background.
                Session.CurrentSession.RetrieveContactsAsync();
                this.ctlActivity.UpdateAsync(true);
            }
        }

        private void SubscribeToPusherEvents()
        {
            Notifications.SpaceEventReceived += Notifications_SpaceEventReceived;
        }

        private void Notifications_SpaceEventReceived(object sender, EventArgs e)
        {
            // The event name arrives as the sender object rather than in the event args; only
            // "sendDirect" refreshes the activity list, and any other name is just logged.
            string eventName = sender.ToString();
            Logger.DebugFormat("Pusher Space event \"{0}\" received.", eventName);

            if (eventName == "sendDirect")
            {
                this.ctlActivity.UpdateAsync(false);
            }
        }

        private void SendTransferManager_TransferObjectFinished(object sender, EventArgs e)
        {           
            this.ctlActivity.UpdateAsync(false);
        }

        private async void mnuSignInOut_Click(object sender, RoutedEventArgs e)
        {
            // If anything is queued, a No answer, which is also the default button, leaves
            // transfers running and the user signed in.
            if(App.SendTransferManager.QueueCount > 0 || App.DownloadTransferManager.QueueCount > 0)
            {
                if(MessageBox.Show("Are you sure you want to cancel transfers that are in progress?", "Transfers in progress", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                    return;
            }

            // Both managers are stopped before the session ends, so no transfer keeps running
            // under the old session.
            App.SendTransferManager.Shutdown(true);
            App.DownloadTransferManager.Shutdown(true);
            
            if (Session.CurrentSession != null)
            {
                ActivityControl.updatedSent.Clear();
                ActivityControl.updatedReceived.Clear();
                await Session.CurrentSession.EndAsync();
            }
            
            this.ctlSend.ClearInputFields();
            this.ctlActivity.Clear();
            // With the token empty, the next launch skips resuming and goes straight to the login
            // window.
            Properties.Settings.Default.SessionToken = string.Empty;
            Properties.Settings.Default.Save();
            // The email setting is not cleared at sign-out, so this logs the account that just
            // signed out.
            Logger.InfoFormat("Signed out \"{0}\".", Properties.Settings.Default.Email);
            this.mnuSignInOut.Header = mnuSignInHeader;

            // Blocks until login succeeds or the application is shut down; the managers restart
            // only after it returns.
            RequireAuthenticationUsingLoginWindow();   

            App.SendTransferManager.Start();
            App.DownloadTransferManager.Start();            
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            App.SendTransferManager.Shutdown(false);
            App.DownloadTransferManager.Shutdown(false);
            
            Logger.Info("***** Express Closed *****");
            Logger.Info("**************************");
        }

        private void mnuAbout_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow { Owner = this }.ShowDialog();
        }

        private void mnuLog_Click(object sender, RoutedEventArgs e)
        {
            // The path is read from log4net's global context properties; Process.Start on a
            // directory opens that folder in the shell.
            FileInfo logFileInfo = new FileInfo(log4net.GlobalContext.Properties["LogFilePath"].ToString());
            Process.Start(logFileInfo.DirectoryName);
        }
        
        private void mnuRefreshActivity_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.ActivityRefreshed = true; //Just used as marker to update its corresponding UI element.
            this.ctlActivity.UpdateAsync(true);
            MainWindow.ActivityRefreshed = false;
        }
        
        private void mnuSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from starting the support message is shown in a dialog instead of
                // escaping the click handler.
                EmailHelper.ContactSupport("Melbelix Express for Windows", "");
            }
            catch(Exception exc)
            {
                MessageBox.Show(exc.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        
    }
}
