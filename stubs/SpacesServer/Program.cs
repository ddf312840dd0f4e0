// Stand-in for the Spaces service that SpacesLib calls: its REST API under /api, the few pages
// of its web app and of the Google and corporate sign-in services at the root, and Pusher's
// WebSocket at /app/{key}. It listens on http://localhost:8080, the LOCAL environment of
// Environments.cs. State is in memory, seeded at start from seed.json beside the program.
using System.Text.Json;
using SpacesServer;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://localhost:8080");
builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);

var app = builder.Build();
var state = State.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));

app.UseWebSockets();
AuthApi.Map(app.MapGroup("/api"), state);
SpacesApi.Map(app.MapGroup("/api"), state);
Pages.Map(app, state);
PusherHub.Map(app);

app.Run();

namespace SpacesServer
{
    /// <summary>
    /// What every handler uses: JSON answers, errors, the caller's session and body.
    /// </summary>
    internal static class Http
    {
        /// <summary>Serialized at once, so the answer is taken while the caller holds the lock.</summary>
        public static IResult Json(object? value, int status = 200) =>
            Results.Content(JsonSerializer.Serialize(value, State.Options), "application/json", null, status);

        public static IResult Error(int status, string message) => Json(new { errorMessage = message }, status);

        public static IResult NotSignedIn() => Error(401, "Not signed in: the session is missing, unknown or ended.");

        /// <summary>This server's own address, as the caller reached it.</summary>
        public static string Self(HttpContext ctx) => ctx.Request.Scheme + "://" + ctx.Request.Host;

        /// <summary>The session whose id is in the Authorization header.</summary>
        public static SessionRec? Session(State st, HttpContext ctx)
        {
            var id = ctx.Request.Headers.Authorization.ToString();
            if (id.StartsWith("Bearer ")) id = id.Substring(7);
            return id.Length > 0 && st.Sessions.TryGetValue(id, out var s) ? s : null;
        }

        /// <summary>The signed-in user of the Authorization header's session.</summary>
        public static UserRec? User(State st, HttpContext ctx) => st.UserById(Session(st, ctx)?.UserId);

        /// <summary>The JSON body, or default when there is none or it does not parse.</summary>
        public static async Task<T?> Body<T>(HttpRequest request)
        {
            try { return await JsonSerializer.DeserializeAsync<T>(request.Body, State.Options); }
            catch (JsonException) { return default; }
        }
    }
}
