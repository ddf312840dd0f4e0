// Stand-in for the PusherClient package (not served by NuGet): only the members that
// SpacesLib.Notifications calls, speaking Pusher's wire protocol over a ClientWebSocket.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PusherClient
{
    public delegate void ConnectedEventHandler(object sender);

    public delegate void ErrorEventHandler(object sender, PusherException error);

    public class PusherException : Exception
    {
        public PusherException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public class Channel
    {
        private readonly Pusher pusher;

        internal Channel(Pusher pusher, string name)
        {
            this.pusher = pusher;
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// An unsubscribed channel stays in Pusher.Channels, so callers may unsubscribe while they
        /// walk that collection; it is not subscribed again on reconnect.
        /// </summary>
        internal bool IsSubscribed { get; set; }

        public void Unsubscribe()
        {
            pusher.Unsubscribe(Name);
        }
    }

    /// <summary>
    /// Connects to ws://HOST/app/{applicationKey}?protocol=7, HOST being the environment variable
    /// PUSHER_HOST, or localhost:8080 when it is unset.
    /// </summary>
    public class Pusher
    {
        private const string DefaultHost = "localhost:8080";

        private readonly string applicationKey;
        private readonly object sendLock = new object();
        private ClientWebSocket socket;
        private CancellationTokenSource cancellation;
        private Action<string, object> allEventsCallback;
        private bool connected;

        public event ConnectedEventHandler Connected;
        public event ErrorEventHandler Error;

        /// <summary>
        /// Channel name to channel. A channel subscribed before the connection is up is sent once
        /// it is.
        /// </summary>
        public Dictionary<string, Channel> Channels { get; } = new Dictionary<string, Channel>();

        public Pusher(string applicationKey)
        {
            this.applicationKey = applicationKey;
        }

        public void BindAll(Action<string, object> callback)
        {
            allEventsCallback = callback;
        }

        public void Connect()
        {
            string host = Environment.GetEnvironmentVariable("PUSHER_HOST");
            var uri = new Uri(string.Format("ws://{0}/app/{1}?protocol=7", string.IsNullOrEmpty(host) ? DefaultHost : host, applicationKey));

            socket = new ClientWebSocket();
            cancellation = new CancellationTokenSource();
            Task.Run(() => RunAsync(socket, uri, cancellation.Token));
        }

        public void Disconnect()
        {
            connected = false;
            if (socket == null)
            {
                return;
            }

            cancellation.Cancel();
            try
            {
                if (socket.State == WebSocketState.Open)
                {
                    socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait(TimeSpan.FromSeconds(5));
                }
            }
            catch (Exception)
            {
                // The connection is being dropped either way.
            }
            socket.Dispose();
            socket = null;
        }

        public Channel Subscribe(string channelName)
        {
            Channel channel;
            lock (Channels)
            {
                if (!Channels.TryGetValue(channelName, out channel))
                {
                    channel = new Channel(this, channelName);
                    Channels[channelName] = channel;
                }
                channel.IsSubscribed = true;
            }

            if (connected)
            {
                Send("pusher:subscribe", channelName);
            }
            return channel;
        }

        internal void Unsubscribe(string channelName)
        {
            lock (Channels)
            {
                Channels[channelName].IsSubscribed = false;
            }

            if (connected)
            {
                Send("pusher:unsubscribe", channelName);
            }
        }

        private async Task RunAsync(ClientWebSocket webSocket, Uri uri, CancellationToken token)
        {
            try
            {
                await webSocket.ConnectAsync(uri, token).ConfigureAwait(false);

                var buffer = new byte[8192];
                var message = new StringBuilder();
                while (!token.IsCancellationRequested && webSocket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }

                    message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    if (result.EndOfMessage)
                    {
                        HandleMessage(message.ToString());
                        message.Clear();
                    }
                }
            }
            catch (Exception e)
            {
                if (!token.IsCancellationRequested)
                {
                    RaiseError(new PusherException("Connection to " + uri + " failed.", e));
                }
            }
            // When the receive loop ends or fails, the socket stays closed and nothing connects
            // again until Connect is called once more. The PusherClient library instead tries to
            // reconnect by itself and subscribes its channels again.
            connected = false;
        }

        private void HandleMessage(string text)
        {
            JObject message = JObject.Parse(text);
            string eventName = (string)message["event"];
            JToken data = message["data"];
            object value = data == null ? null : data.Type == JTokenType.String ? (string)data : (object)data.ToString(Formatting.None);

            if (eventName == "pusher:connection_established")
            {
                connected = true;
                List<string> channelNames;
                lock (Channels)
                {
                    channelNames = Channels.Values.Where(channel => channel.IsSubscribed).Select(channel => channel.Name).ToList();
                }
                foreach (string channelName in channelNames)
                {
                    Send("pusher:subscribe", channelName);
                }
                Connected?.Invoke(this);
            }
            else if (eventName == "pusher:error")
            {
                RaiseError(new PusherException(Convert.ToString(value)));
            }
            else
            {
                // Protocol events other than the two handled above, such as pusher:ping, go to the
                // BindAll callback and get no reply here. The PusherClient library answers a ping
                // with pusher:pong itself.
                allEventsCallback?.Invoke(eventName, value);
            }
        }

        private void Send(string eventName, string channelName)
        {
            var message = new JObject { ["event"] = eventName, ["data"] = new JObject { ["channel"] = channelName } };
            byte[] bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            try
            {
                lock (sendLock)
                {
                    socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                }
            }
            catch (Exception e)
            {
                RaiseError(new PusherException("Sending " + eventName + " failed.", e));
            }
        }

        private void RaiseError(PusherException error)
        {
            Error?.Invoke(this, error);
        }
    }
}
