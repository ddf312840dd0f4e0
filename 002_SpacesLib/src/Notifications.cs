/*
 * Keeps one static Pusher connection for user notifications. Connect creates the client, hooks its
 * connected and error handlers, binds every event to EventReceived, and opens the connection.
 * Channel subscribe and unsubscribe do nothing until Connect has set the client. EventReceived
 * records and logs each event, then raises SpaceEventReceived for five space-related event names
 * only. Disconnect unhooks the handlers, unsubscribes every channel and closes the connection.
 */
using PusherClient;
using log4net;
using System;

namespace SpacesLib
{
    /// <summary>Manages connection to Pusher for User Notifications.</summary>
    public class Notifications
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(Notifications));

        public const string EVENT_SPACE_MODIFIED = "spaceModified";
        public const string EVENT_SPACE_DELETED = "spaceDeleted";
        public const string EVENT_CREATE_SPACE = "createSpace";
        public const string EVENT_USER_SPACE = "userSpace";
        public const string EVENT_SEND_DIRECT = "sendDirect";

        /// <summary>
        /// Null until Connect runs; the null checks in the other methods rely on this.
        /// </summary>
        private static Pusher Pusher;

        /// <summary>
        /// Raised with the event name string as sender and an empty EventArgs.
        /// </summary>
        public static event EventHandler<EventArgs> SpaceEventReceived;

        private Notifications()
        {
        }

        /// <summary>
        /// Overwritten with the name of every received event, including names that are not
        /// forwarded.
        /// </summary>
        public static string captureEvent = null;

        /// <summary>
        /// When true, the event payload object is logged along with its name.
        /// </summary>
        public static bool VerboseLogging = false;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Naming", "CA1720:Identifier contains type name", MessageId = "object", Justification = "Pusher SDK requires 'object' data param.")]
        private static void EventReceived(string eventName, object o)
        {
            captureEvent = eventName;
            if (VerboseLogging)
            {
                Logger.InfoFormat("Pusher Event \"{0}\" received - {1}", eventName, o);
            }
            else
            {
                Logger.InfoFormat("Pusher Event \"{0}\" received", eventName);
            }
            // Only these five event names reach SpaceEventReceived; all other events are just
            // logged.
            if (eventName == EVENT_SPACE_MODIFIED ||
                eventName == EVENT_SPACE_DELETED ||
                eventName == EVENT_CREATE_SPACE ||
                eventName == EVENT_USER_SPACE ||
                eventName == EVENT_SEND_DIRECT)
            {
                // The null-conditional call skips raising when nothing has subscribed.
                SpaceEventReceived?.Invoke(eventName, new EventArgs());
            }
        }

        public static void Connect()
        {
            Logger.Info("Connecting to Pusher...");

            Pusher = new Pusher(Environments.PusherNotificationsApiKey);
            Pusher.Connected += new ConnectedEventHandler(Pusher_Connected);
            Pusher.Error += new ErrorEventHandler(Pusher_Error);

            // BindAll sends events from every subscribed channel into the single EventReceived
            // handler.
            Pusher.BindAll(EventReceived);

            Pusher.Connect();
        }

        public static void Disconnect()
        {
            if (Pusher != null)
            {
                // Removing with a new delegate works because delegate equality compares the target
                // and method, so these match the ones added in Connect.
                Pusher.Connected -= new ConnectedEventHandler(Pusher_Connected);
                Pusher.Error -= new ErrorEventHandler(Pusher_Error);

                foreach (Channel channel in Pusher.Channels.Values)
                {
                    Logger.InfoFormat("Unsubscribing to Pusher Notifications channel \"{0}\"...", channel.Name);
                    channel.Unsubscribe();
                }

                Logger.Info("Disconnecting from Pusher...");
                Pusher.Disconnect();
            }
        }

        /// <summary>
        /// The channel name is the user id itself.
        /// </summary>
        public static void SubscribeToUserChannel(string userId)
        {
            if (Pusher != null)
            {
                Logger.InfoFormat("Subscribing to Pusher Notifications User channel \"{0}\"...", userId);
                Pusher.Subscribe(userId);
            }
        }

        public static void UnsubscribeFromUserChannel(string userId)
        {
            if (Pusher != null)
            {
                // An unknown user id leaves channel null, so nothing is unsubscribed.
                Pusher.Channels.TryGetValue(userId, out Channel channel);
                if (channel != null)
                {
                    Logger.InfoFormat("Unsubscribing from Pusher Notifications User channel \"{0}\"...", userId);
                    channel.Unsubscribe();
                }
            }
        }

        private static void Pusher_Connected(object sender)
        {
            Logger.Info("Pusher connected.");
        }

        private static void Pusher_Error(object sender, PusherException error)
        {
            // Errors are only logged at info level; nothing is rethrown to callers.
            Logger.InfoFormat("Pusher error: \"{0}\"", error);
        }
    }
}
