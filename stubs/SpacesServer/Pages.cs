// Stand-in for the pages of the Spaces web app (logout-redirect, secure-forward, space, receive),
// of the corporate (SAML) sign-in service (corp-login) and of the Google sign-in service (oauth
// authorize), which SamlLoginWindow, OAuthWindow, GoogleOauth, Space.BrowseAsync and a share's Link
// open. Plain HTML forms.
using System.Net;

namespace SpacesServer;

internal static class Pages
{
    public static void Map(WebApplication app, State st)
    {
        app.MapGet("/logout-redirect", (string? redirectUrl) => Results.Redirect(string.IsNullOrEmpty(redirectUrl) ? "/" : redirectUrl));

        app.MapGet("/corp-login", (string? email) => CorpForm(email, null, 200));

        // Registers a one-time token for the corporate user and forwards to the page whose address
        // SamlLoginWindow reads.
        app.MapPost("/corp-login", async (HttpContext ctx) =>
        {
            var email = (await Form(ctx))["email"].ToString().Trim();
            lock (st)
            {
                var user = st.UserByEmail(email);
                if (user == null || st.SamlOrgFor(email) == null) return CorpForm(email, "No corporate account has this email.", 400);
                var token = Guid.NewGuid().ToString();
                st.OneTimeTokens[token] = user.Id;
                return Results.Redirect("/secure-forward/" + user.Id + "/" + token);
            }
        });

        // With a redirectUrl, as Session.GetAuthedUrlForUrlAsync makes it, the token signs the
        // browser in, once, and sends it there. Without one the page shows who the link is for, and
        // the token stays unused for the program to sign in with.
        app.MapGet("/secure-forward/{userId}/{token}", (HttpContext ctx, string userId, string token, string? redirectUrl) =>
        {
            lock (st)
            {
                if (!st.OneTimeTokens.TryGetValue(token, out var owner) || owner != userId)
                    return Page("Sign-in link", "<p>This sign-in link is unknown or used.</p>", 404);
                if (string.IsNullOrEmpty(redirectUrl))
                    return Page("Signed in", $"<p>Signed in as {Enc(st.UserById(userId)!.Email)}. You can return to the application.</p>", 200);
                st.OneTimeTokens.Remove(token);
                ctx.Response.Cookies.Append("sessionId", st.NewSession(userId).Id, new CookieOptions { HttpOnly = true });
                return Results.Redirect(redirectUrl);
            }
        });

        // A space's own page, shown to its owner whose browser a secure-forward link signed in.
        app.MapGet("/space/{url}", (HttpContext ctx, string url) =>
        {
            lock (st)
            {
                var user = st.Sessions.TryGetValue(ctx.Request.Cookies["sessionId"] ?? "", out var session) ? st.UserById(session.UserId) : null;
                if (user == null) return Page("Sign in", "<p>Open this space from the application to sign in.</p>", 401);
                var space = st.Spaces.Values.FirstOrDefault(s => s.Url == url && s.Status != "DELETED");
                if (space == null || space.OwnerId != user.Id) return Page("Not found", "<p>You have no space at this address.</p>", 404);
                return Page(space.Name ?? "Space", $"<p>{Enc(space.Description ?? "")}</p>{FileList(space)}", 200);
            }
        });

        app.MapGet("/oauth/{provider}/authorize", (string provider, string? redirect_uri, string? inletType) =>
            AuthorizeForm(provider, redirect_uri, inletType, null, null, 200));

        // Issues a one-use code for the chosen account and sends it to redirect_uri, or else to the
        // provider's own redirect address.
        app.MapPost("/oauth/{provider}/authorize", async (HttpContext ctx, string provider) =>
        {
            var form = await Form(ctx);
            string email = form["email"].ToString().Trim(), redirect = form["redirect_uri"].ToString(), inletType = form["inletType"].ToString();
            provider = provider.ToLowerInvariant();
            lock (st)
            {
                var user = st.UserByEmail(email);
                // Google signs in its own accounts; any other provider signs in corporate ones.
                if (user == null || user.SignIn != (provider == "google" ? "google" : "saml"))
                    return AuthorizeForm(provider, redirect, inletType, email, "No account of this provider has this email.", 400);
                var code = Guid.NewGuid().ToString("N");
                st.AuthCodes[code] = (provider, user.Id);
                if (string.IsNullOrEmpty(redirect))
                    redirect = st.Seed.OauthProviders.FirstOrDefault(p => p.Key.ToLowerInvariant() == provider).Value?.RedirectUri ?? $"{Http.Self(ctx)}/oauth/{provider}/callback";
                var target = redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code;
                if (!string.IsNullOrEmpty(inletType)) target += "&inletType=" + Uri.EscapeDataString(inletType);
                return Results.Redirect(target);
            }
        });

        app.MapGet("/oauth/{provider}/callback", (string provider, string? code) =>
            Page("Signed in", string.IsNullOrEmpty(code) ? "<p>Sign in did not complete.</p>" : $"<p>Signed in with {Enc(provider)}. You can return to the application.</p>", 200));

        // A share's Link: the files of the space at that address.
        app.MapGet("/receive/{url}", (string url, string? accessCode) =>
        {
            lock (st)
            {
                var space = st.Spaces.Values.FirstOrDefault(s => s.Url == url);
                if (space == null) return Page("Not found", "<p>Nothing was sent at this address.</p>", 404);
                if (space.Status == "DELETED") return Page("Deleted", "<p>These files were deleted by their sender.</p>", 410);
                if (space.AccessCode != null && space.AccessCode != accessCode)
                    return Page("Access code", $"<form method=\"get\"><label>Access code <input name=\"accessCode\" type=\"password\"></label> <button type=\"submit\">Open</button></form>", 403);
                foreach (var share in st.Shares.Where(sh => sh.SpaceId == space.Id)) share.Views++;
                return Page(space.Name ?? "Files", $"<p>{Enc(space.Description ?? "")}</p>{FileList(space)}", 200);
            }
        });

        app.MapGet("/branding/{name}", (string name) =>
        {
            lock (st)
                return st.Seed.Organizations.Any(o => o.Branding.Any(b => b.Value?.ToString().EndsWith("/branding/" + name) == true))
                    ? Results.Bytes(SpacesApi.BlankPng, "image/png") : Results.NotFound();
        });
    }

    private static async Task<IFormCollection> Form(HttpContext ctx) =>
        ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : FormCollection.Empty;

    private static string Enc(string s) => WebUtility.HtmlEncode(s);

    private static string FileList(SpaceRec space) =>
        "<ul>" + string.Concat(space.Files.Select(f => $"<li>{Enc(f.Name)} ({f.Versions.Last().Size} bytes)</li>")) + "</ul>";

    private static IResult Page(string title, string body, int status) =>
        Results.Content($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{Enc(title)}</title></head><body><h1>{Enc(title)}</h1>{body}</body></html>",
            "text/html; charset=utf-8", null, status);

    private static IResult CorpForm(string? email, string? error, int status) =>
        Page("Corporate sign-in", (error == null ? "" : $"<p class=\"error\">{Enc(error)}</p>") +
            $"<form method=\"post\" action=\"/corp-login\"><label>Corporate email <input name=\"email\" type=\"email\" value=\"{Enc(email ?? "")}\"></label> <button type=\"submit\">Sign in</button></form>", status);

    private static IResult AuthorizeForm(string provider, string? redirect, string? inletType, string? email, string? error, int status) =>
        Page("Sign in with " + provider, (error == null ? "" : $"<p class=\"error\">{Enc(error)}</p>") +
            $"<form method=\"post\" action=\"/oauth/{Enc(Uri.EscapeDataString(provider))}/authorize\">" +
            $"<input type=\"hidden\" name=\"redirect_uri\" value=\"{Enc(redirect ?? "")}\"><input type=\"hidden\" name=\"inletType\" value=\"{Enc(inletType ?? "")}\">" +
            $"<label>Account email <input name=\"email\" type=\"email\" value=\"{Enc(email ?? "")}\"></label> <button type=\"submit\">Continue</button></form>", status);
}
