/*
 * Starts the desktop client and owns its two app-wide transfer managers, one for uploads and one
 * for downloads. The constructor runs first and prepares settings, the app data path, logging,
 * proxy, user agent and a persistent client ID. Startup then initialises environments, session
 * config and notifications, checks for updates and opens the main window unless a forced update is
 * required. Errors raised by either transfer manager pause that transfer and are reported on the
 * UI thread, and exit disconnects notifications before shutting logging down.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Web;
using System.Windows;
using log4net;
using SpacesLib;
using SpacesLib.Utilities;
using SpacesLib.Proxy;
using VelraTix.Transfer;

namespace Express
{
    public partial class App : Application
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(App));
        private AssemblyName assembly;

        public App()
        {
            // Upgrade is called only while the flag is set; clearing and saving the flag means
            // later starts skip it.
            if (Express.Properties.Settings.Default.CallUpgrade)
            {
                Express.Properties.Settings.Default.Upgrade();
                Express.Properties.Settings.Default.CallUpgrade = false;
                Express.Properties.Settings.Default.Save();
            }
            var configPath = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            // The directory holding the per-user config file is found, then its parent is taken.
            // That path is stored in TransferManager.AppDataPath and used for the log file.
            string appDataDirPath = TransferManager.AppDataPath = Directory.GetParent(configPath.FilePath).Parent.FullName;                        

            //Set up logging
            log4net.GlobalContext.Properties["LogFilePath"] = Path.Combine(appDataDirPath, "Express.log");
            // The log path property is set before Configure runs, so it is already in place when
            // the configuration is read.
            log4net.Config.XmlConfigurator.Configure();
            LoggingManager.Startup();

            //Setup proxy configuration
            ApplicationProxyConfiguration.SetConfiguration(
                new ProxyConfiguration()
                {
                    UseDefaultCredentials = Express.Properties.Settings.Default.UseDefaultCredentials,
                    Proxy = Express.Properties.Settings.Default.Proxy,
                    PacFile = Express.Properties.Settings.Default.PacFile
                }
            );
            assembly = Assembly.GetExecutingAssembly().GetName();

            //Setup user agent
            SpacesLib.API.SetUserAgent(assembly.Version, Environment.OSVersion.VersionString, "Express");
                        
            //Setup client ID
            if (string.IsNullOrEmpty(Express.Properties.Settings.Default.ClientId))
            {
                Express.Properties.Settings.Default.ClientId = Guid.NewGuid().ToString();
                Express.Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Static fields, so both managers exist before the constructor body runs and are shared by
        /// every control.
        /// </summary>
        public static TransferManager SendTransferManager = new TransferManager("Uploads");
        public static TransferManager DownloadTransferManager = new TransferManager("Downloads");

        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {                
                SendTransferManager.ErrorOccurred += TransferManager_ErrorOccurred;
                DownloadTransferManager.ErrorOccurred += TransferManager_ErrorOccurred;
                
                Environments.Init(Express.Properties.Settings.Default.Environment);
                // Each step is awaited in turn, so session config is only retrieved after base
                // URLs have been initialised.
                await Environments.InitBaseUrlsAsync();
                await Session.RetrieveConfigAsync();
                Notifications.Connect();

                // Check for Updates 
                var checkForUpdates = new CheckForUpdates();
                MessageBoxResult updateAlert = MessageBoxResult.Cancel;
                if (checkForUpdates.showForce)
                {
                    updateAlert = MessageBox.Show(ErrorMessageHelper.FORCE_UPDATE, "Update Now", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk);
                    if (Session.IsUserLoggedIn)
                    {
                        await Session.CurrentSession.EndAsync();
                    }
                    // Code after Shutdown still runs, so choosing OK still opens Session.url, and
                    // the showForce check below keeps the main window from being created.
                    Current.Shutdown();
                }
                else if (checkForUpdates.showRecommended)
                {
                    updateAlert = MessageBox.Show(ErrorMessageHelper.RECOMMENDED_UPDATE, "Update Recommended", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk);
                }
                if (updateAlert == MessageBoxResult.OK)
                {
                    // Either prompt ends here: OK on the forced or the recommended update opens
                    // Session.url, while Cancel or no prompt leaves updateAlert at Cancel.
                    System.Diagnostics.Process.Start(Session.url);
                }

                if (!checkForUpdates.showForce)
                {
                    MainWindow window = new MainWindow();
                    window.Show();
                    await window.StartAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in Application_Startup", ex);

                MessageBox.Show("Melbelix Express is experiencing a technical issue and we are working on fixing it. Please try opening the application later.", "Technical issue", MessageBoxButton.OK, MessageBoxImage.Stop);
                // Any failure during startup, including in the window's StartAsync, ends the
                // application after the message.
                Current.Shutdown();
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            Notifications.Disconnect();
            // Logging is shut down last, after notifications have been disconnected.
            LoggingManager.Shutdown();
        }

        private void TransferManager_ErrorOccurred(object sender, TransferManager.TransferManagerErrorEventArgs e)
        {
            // The event may be raised off the UI thread; Invoke runs the pause and message box on
            // the dispatcher and blocks the raising thread until the box is dismissed.
            Application.Current.Dispatcher.Invoke(() =>
            {
                e.TransferObject.Pause();
                MessageBox.Show(e.ErrorMessage, "Pausing transfer due to an exception", MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }
    }
}
