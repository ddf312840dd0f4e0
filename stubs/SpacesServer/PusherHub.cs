// Stand-in for Pusher: a WebSocket at /app/{key} speaking the part of Pusher's protocol that
// stubs/PusherClient uses (connection_established, subscribe, unsubscribe, ping, and events).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SpacesServer;

internal static class PusherHub
{
    private class Connection
    {
        public required WebSocket Socket;
        public readonly ConcurrentDictionary<string, bool> Channels = new();
        public readonly SemaphoreSlim SendLock = new(1, 1);
    }

    private static readonly ConcurrentDictionary<Connection, bool> Connections = new();

    public static void Map(WebApplication app)
    {
        // The {key} segment is never checked in this stub, so any app key connects, whereas Pusher
        // refuses an unknown key with an error.
        app.Map("/app/{key}", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest("A WebSocket connection is expected here.");
            var connection = new Connection { Socket = await ctx.WebSockets.AcceptWebSocketAsync() };
            Connections[connection] = true;
            try
            {
                var socketId = $"{Random.Shared.Next(100000, 999999)}.{Random.Shared.Next(100000, 999999)}";
                await SendAsync(connection, "pusher:connection_established", null, JsonSerializer.Serialize(new { socket_id = socketId, activity_timeout = 120 }, State.Options));
                await ReceiveAsync(connection, ctx.RequestAborted);
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally { Connections.TryRemove(connection, out _); }
            return Results.Empty;
        });
    }

    /// <summary>Sends the event to every connection subscribed to the channel.</summary>
    public static async Task PublishAsync(string channel, string eventName, string data)
    {
        foreach (var connection in Connections.Keys.Where(c => c.Channels.ContainsKey(channel)))
        {
            try { await SendAsync(connection, eventName, channel, data); }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
        }
    }

    private static async Task ReceiveAsync(Connection connection, CancellationToken token)
    {
        var buffer = new byte[8192];
        var text = new StringBuilder();
        while (connection.Socket.State == WebSocketState.Open)
        {
            var result = await connection.Socket.ReceiveAsync(buffer, token);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await connection.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return;
            }
            text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            if (!result.EndOfMessage) continue;
            string? eventName = null, channel = null;
            try
            {
                var message = JsonNode.Parse(text.ToString());
                eventName = message?["event"]?.GetValue<string>();
                // data may come as an object or, as Pusher also allows, as a JSON string.
                var data = message?["data"];
                if (data is JsonValue value && value.TryGetValue<string>(out var inner)) data = JsonNode.Parse(inner);
                channel = (data as JsonObject)?["channel"]?.GetValue<string>();
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException) { }
            text.Clear();
            switch (eventName)
            {
                // Any channel is joined here without an auth signature, unlike Pusher, which
                // requires one to subscribe to private- and presence- channels.
                case "pusher:subscribe" when !string.IsNullOrEmpty(channel):
                    connection.Channels[channel] = true;
                    await SendAsync(connection, "pusher_internal:subscription_succeeded", channel, "{}");
                    break;
                case "pusher:unsubscribe" when !string.IsNullOrEmpty(channel):
                    connection.Channels.TryRemove(channel, out _);
                    break;
                case "pusher:ping":
                    await SendAsync(connection, "pusher:pong", null, "{}");
                    break;
                default:
                    await SendAsync(connection, "pusher:error", null, JsonSerializer.Serialize(new { code = 4200, message = "Unsupported message." }, State.Options));
                    break;
            }
        }
    }

    /// <summary>Pusher's event frame: data is itself a JSON string.</summary>
    private static async Task SendAsync(Connection connection, string eventName, string? channel, string data)
    {
        var frame = new JsonObject { ["event"] = eventName, ["data"] = data };
        if (channel != null) frame["channel"] = channel;
        var bytes = Encoding.UTF8.GetBytes(frame.ToJsonString(State.Options));
        await connection.SendLock.WaitAsync();
        try { await connection.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { connection.SendLock.Release(); }
    }
}
