// Stand-in for the Spaces service's start-up, sign-in, session and account calls (under /api):
// base URLs and config, password, one-time-token, corporate (SAML) and OAuth sign-in, sessions,
// subscription, contacts and branding.
using static SpacesServer.Http;

namespace SpacesServer;

internal static class AuthApi
{
    private record LoginBody(string? Email, string? Password, string? RequestToken);
    private record TokenBody(string? UserId, string? OneTimeUseToken);

    public static void Map(RouteGroupBuilder api, State st)
    {
        api.MapGet("/v1/info/baseUrl", (HttpContext ctx) =>
            Json(new { web = Self(ctx), api = Self(ctx), content = Self(ctx), preview = Self(ctx) }));

        // The anti-abuse service is not rebuilt, so it is reported off.
        api.MapGet("/v1/info/config", (HttpContext ctx) =>
            Json(new { baseUrl = new { web = Self(ctx) }, clientVersion = st.Seed.ClientVersion, castle = new { enabled = false } }));

        api.MapPost("/v3/auth/login", async (HttpContext ctx) =>
        {
            var body = await Body<LoginBody>(ctx.Request);
            var email = body?.Email?.Trim() ?? "";
            lock (st)
            {
                st.Failures.TryGetValue(email, out var failed);
                if (failed >= st.Seed.FailedLoginLimit)
                    return Error(429, "Too many failed sign-in attempts: exceed limit. Try again later.");
                var user = st.UserByEmail(email);
                if (user == null || user.Password != body?.Password)
                {
                    st.Failures[email] = failed + 1;
                    return Error(401, "Wrong email or password.");
                }
                st.Failures.Remove(email);
                if (user.SignIn == "saml") return Error(401, "This account signs in with its corporate sign-in.");
                if (user.SignIn == "google") return Error(401, "This account signs in with Google.");
                if (user.SignIn == "twoFactor") return Error(417, "TWO_FACTOR_AUTH_REQUIRED");
                return Json(st.LoginJson(st.NewSession(user.Id)));
            }
        });

        api.MapGet("/v1/auth/sessionInfo", (HttpContext ctx) =>
        {
            lock (st) return Json(st.LoginJson(Session(st, ctx) ?? st.NewSession(null)));
        });

        api.MapPost("/v1/auth/logout", (HttpContext ctx) =>
        {
            var id = ctx.Request.Cookies["sessionId"];
            lock (st)
            {
                if (string.IsNullOrEmpty(id) || !st.Sessions.Remove(id)) return Error(401, "No session to end.");
                return Json(new { });
            }
        });

        api.MapPost("/v1/auth/registerOneTimeUseToken", async (HttpContext ctx) =>
        {
            var body = await Body<TokenBody>(ctx.Request);
            lock (st)
            {
                var user = User(st, ctx);
                if (user == null) return NotSignedIn();
                if (body?.UserId != user.Id) return Error(403, "A token can only be registered for the signed-in user.");
                if (string.IsNullOrEmpty(body.OneTimeUseToken)) return Error(400, "oneTimeUseToken is missing.");
                st.OneTimeTokens[body.OneTimeUseToken] = user.Id;
                return Json(new { userId = user.Id, oneTimeUseToken = body.OneTimeUseToken });
            }
        });

        api.MapPost("/v1/auth/loginWithOneTimeUseToken", async (HttpContext ctx) =>
        {
            var body = await Body<TokenBody>(ctx.Request);
            var id = ctx.Request.Cookies["sessionId"];
            lock (st)
            {
                if (string.IsNullOrEmpty(id) || !st.Sessions.TryGetValue(id, out var session)) return Error(401, "Unknown session.");
                var token = body?.OneTimeUseToken ?? "";
                if (!st.OneTimeTokens.TryGetValue(token, out var userId) || userId != body?.UserId)
                    return Error(401, "Unknown or used one-time token.");
                st.OneTimeTokens.Remove(token);
                session.UserId = userId;
                return Json(st.LoginJson(session));
            }
        });

        api.MapGet("/v1/auth/loginTypes", (string? email) =>
        {
            lock (st) return Json(new { userAuthType = st.SamlOrgFor(email) != null ? "saml" : st.UserByEmail(email)?.SignIn ?? "none" });
        });

        api.MapGet("/v1/auth/isEmailSAML", (string? email) =>
        {
            lock (st) return Json(st.SamlOrgFor(email) != null);
        });

        api.MapGet("/v1/saml/loginSSO", (HttpContext ctx, string? email) =>
        {
            lock (st)
            {
                if (st.SamlOrgFor(email) == null) return Error(404, "No corporate sign-in for this email.");
                return Results.Redirect(Self(ctx) + "/corp-login?email=" + Uri.EscapeDataString(email!));
            }
        });

        api.MapGet("/v1/auth/oAuthProviders", () => Json(st.Seed.OauthProviders));

        api.MapPost("/v1/oauth/{provider}", (string provider, string? authCode) => Exchange(st, provider, authCode));
        api.MapGet("/v1/auth/{provider}", (string provider, string? authCode) => Exchange(st, provider, authCode));

        api.MapGet("/v1/users/current", (HttpContext ctx) =>
        {
            lock (st) return User(st, ctx) is { } user ? Json(State.UserJson(user)) : NotSignedIn();
        });

        api.MapGet("/v1/subscription", (HttpContext ctx) =>
        {
            lock (st)
            {
                var user = User(st, ctx);
                if (user == null) return NotSignedIn();
                var plan = st.PlanOf(user);
                return Json(new
                {
                    entitlements = plan?.Entitlements,
                    subscription = new { goodStanding = user.GoodStanding },
                    plan = plan == null ? null : new { id = plan.Id, name = plan.Name, price = plan.Price, priceYearly = plan.PriceYearly },
                });
            }
        });

        api.MapGet("/v1/contacts", (HttpContext ctx, int? limit) =>
        {
            lock (st)
            {
                var user = User(st, ctx);
                if (user == null) return NotSignedIn();
                return Json(user.Contacts.Take(limit ?? int.MaxValue).Select(c => new
                {
                    id = c.Id, email = c.Email, firstName = c.FirstName, lastName = c.LastName, fullName = c.FirstName + " " + c.LastName,
                }));
            }
        });

        api.MapGet("/v1/branding/{organizationId}", (HttpContext ctx, string organizationId) =>
        {
            lock (st)
            {
                if (User(st, ctx) == null) return NotSignedIn();
                var org = st.OrgById(organizationId);
                return org == null ? Error(404, "No such organization.") : Json(org.Branding);
            }
        });
    }

    /// <summary>
    /// A code that the sign-in page issued for this provider signs its user in, once.
    /// </summary>
    private static IResult Exchange(State st, string provider, string? code)
    {
        lock (st)
        {
            // Provider names match ignoring case, as OAuthProvider looks them up.
            if (code == null || !st.AuthCodes.TryGetValue(code, out var issued) || !string.Equals(issued.Provider, provider, StringComparison.OrdinalIgnoreCase))
                return Error(401, "Unknown or used authorization code.");
            st.AuthCodes.Remove(code);
            return Json(st.LoginJson(st.NewSession(issued.UserId)));
        }
    }
}
