// Stand-in for the Spaces service's data store: the seed read from seed.json (users, plans,
// organizations, client versions, OAuth providers) and the in-memory state that the calls build
// (sessions, tokens, codes, spaces, files, uploads, shares), with the JSON shapes that SpacesLib reads.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SpacesServer;

public class Seed
{
    public JsonObject ClientVersion { get; set; } = new();
    /// <summary>
    /// Refused password tries in a row that block the account. SpacesLib tries a refused sign-in
    /// three times, so 15 tries are five sign-ins.
    /// </summary>
    public int FailedLoginLimit { get; set; } = 15;
    public Dictionary<string, Provider> OauthProviders { get; set; } = new();
    public JsonObject DefaultPolicies { get; set; } = new();
    public List<Plan> Plans { get; set; } = new();
    public List<Org> Organizations { get; set; } = new();
    public List<UserRec> Users { get; set; } = new();
}

public class Provider { public string Name { get; set; } = ""; public string AuthUrl { get; set; } = ""; public string RedirectUri { get; set; } = ""; }

public class Plan
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public decimal PriceYearly { get; set; }
    public JsonObject Entitlements { get; set; } = new();
}

public class Org
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
    public string? SamlDomain { get; set; }
    public JsonObject? Policies { get; set; }
    public JsonObject Branding { get; set; } = new();
}

public class Quotas
{
    public long SendUploadBytes { get; set; }
    public int SharesBeforeVerify { get; set; }
    public int BurstEmailQuota { get; set; }
    public int DailyShares { get; set; }
}

public class ContactRec
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
}

public class UserRec
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>How the user signs in: password, saml, google or twoFactor.</summary>
    public string SignIn { get; set; } = "password";
    public bool Verified { get; set; }
    public bool GoodStanding { get; set; }
    public string PlanId { get; set; } = "";
    public Quotas Quotas { get; set; } = new();
    public string? OrganizationId { get; set; }
    public List<ContactRec> Contacts { get; set; } = new();
}

public class SessionRec
{
    public string Id = "se-" + Guid.NewGuid().ToString("N");
    public string? UserId;
    /// <summary>Spaces whose access code this session has given.</summary>
    public HashSet<string> AccessCodes = new();
}

public class VersionRec
{
    public string Id = "ve-" + Guid.NewGuid().ToString("N");
    public long Size;
    public long CreatedAt = State.Now();
    /// <summary>Null until every chunk of the upload has arrived.</summary>
    public byte[]? Content;
}

public class FileRec
{
    public string Id = "fi-" + Guid.NewGuid().ToString("N");
    public string Name = "";
    public string CreatorId = "";
    public long CreationTime = State.Now();
    public long UpdatedAt = State.Now();
    public List<VersionRec> Versions = new();
}

public class SpaceRec
{
    public string Id = "sp-" + Guid.NewGuid().ToString("N");
    public string Url = Guid.NewGuid().ToString("N").Substring(0, 12);
    public string OwnerId = "";
    public string Status = "ACTIVE";
    public string? Name, Description, AccessCode;
    public long ExpiresAt;
    public long CreationTime = State.Now(), UpdateTime = State.Now(), ActiveAt = State.Now();
    public List<FileRec> Files = new();
}

public class UploadRec
{
    public FileRec File = new();
    public VersionRec Version = new();
    public long TotalSize;
    public SortedDictionary<int, byte[]> Chunks = new();
}

public class ShareRec
{
    public string Id = "sh-" + Guid.NewGuid().ToString("N");
    public string SpaceId = "", SenderId = "", ShareType = "FORM_SEND";
    public List<string> Recipients = new();
    public List<FileRec> Files = new();
    public long TimeStamp = State.Now(), ExpiresAt;
    public string? AccessCode, Subject, Message;
    public bool VerifyRecipient, SendReceiptRequested, DownloadReceiptRequested, SendEmail;
    public int Downloads, Views;
}

/// <summary>
/// The whole state; callers lock it while they read or change it.
/// </summary>
public class State
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public Seed Seed = new();
    public Dictionary<string, SessionRec> Sessions = new();
    public Dictionary<string, int> Failures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>One-time token to user id.</summary>
    public Dictionary<string, string> OneTimeTokens = new();
    /// <summary>OAuth code to the provider that issued it and its user id.</summary>
    public Dictionary<string, (string Provider, string UserId)> AuthCodes = new();
    public Dictionary<string, SpaceRec> Spaces = new();
    public Dictionary<string, UploadRec> Uploads = new();
    public List<ShareRec> Shares = new();

    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static State Load(string path) =>
        new() { Seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), Options)! };

    public UserRec? UserByEmail(string? email) =>
        Seed.Users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

    public UserRec? UserById(string? id) => Seed.Users.FirstOrDefault(u => u.Id == id);

    public Org? OrgById(string? id) => Seed.Organizations.FirstOrDefault(o => o.Id == id);

    public Plan? PlanOf(UserRec u) => Seed.Plans.FirstOrDefault(p => p.Id == u.PlanId);

    /// <summary>The organization whose corporate sign-in covers the email's domain.</summary>
    public Org? SamlOrgFor(string? email)
    {
        var at = email?.LastIndexOf('@') ?? -1;
        if (at < 0) return null;
        var domain = email!.Substring(at + 1).Trim();
        return Seed.Organizations.FirstOrDefault(o => !string.IsNullOrEmpty(o.SamlDomain) && string.Equals(o.SamlDomain, domain, StringComparison.OrdinalIgnoreCase));
    }

    public SessionRec NewSession(string? userId)
    {
        var s = new SessionRec { UserId = userId };
        Sessions[s.Id] = s;
        return s;
    }

    public bool IsRecipient(SpaceRec s, UserRec u) =>
        Shares.Any(sh => sh.SpaceId == s.Id && sh.Recipients.Contains(u.Email, StringComparer.OrdinalIgnoreCase));

    public bool CanSee(SpaceRec s, UserRec u) => s.OwnerId == u.Id || IsRecipient(s, u);

    // ---- JSON shapes, named as SpacesLib's classes read them ----

    public static object UserJson(UserRec u) => new
    {
        id = u.Id, email = u.Email, name = u.Name, inletType = (string?)null, authType = u.SignIn,
        native = u.SignIn is "password" or "twoFactor", verified = u.Verified, pictureUrl = (string?)null,
    };

    /// <summary>LoginResponse: the session, and its user's account when it has one.</summary>
    public object LoginJson(SessionRec s)
    {
        var u = UserById(s.UserId);
        if (u == null) return new { sessionId = s.Id };
        var org = OrgById(u.OrganizationId);
        return new
        {
            sessionId = s.Id,
            user = UserJson(u),
            entitlements = PlanOf(u)?.Entitlements,
            quotas = u.Quotas,
            policies = org?.Policies ?? Seed.DefaultPolicies,
            organization = org == null ? null : new { id = org.Id, name = org.Name, status = org.Status },
        };
    }

    public static object FileJson(SpaceRec s, FileRec f)
    {
        var v = f.Versions.Last();
        return new
        {
            name = f.Name, spaceId = s.Id, fileId = f.Id, versionId = v.Id, size = v.Size,
            creationTime = f.CreationTime, updatedAt = f.UpdatedAt, creatorId = f.CreatorId,
        };
    }

    /// <summary>Space, with its files as "children"; the access code is shown to its owner only.</summary>
    public static object SpaceJson(SpaceRec s, UserRec? viewer) => new
    {
        id = s.Id, status = s.Status, name = s.Name, url = s.Url, description = s.Description,
        accessCode = viewer?.Id == s.OwnerId ? s.AccessCode : null,
        creationTime = s.CreationTime, updateTime = s.UpdateTime, activeAt = s.ActiveAt, expiresAt = s.ExpiresAt,
        sampleFileName = s.Files.FirstOrDefault()?.Name, numberFiles = s.Files.Count, filesMacroType = "files",
        children = s.Files.Select(f => FileJson(s, f)).ToList(),
    };

    /// <summary>ShareResponse.Share.</summary>
    public object ShareJson(ShareRec sh)
    {
        var space = Spaces[sh.SpaceId];
        return new
        {
            space = SpaceJson(space, null), hasAccessCode = !string.IsNullOrEmpty(sh.AccessCode),
            downloads = sh.Downloads, views = sh.Views, recipients = sh.Recipients,
            files = sh.Files.Select(f => FileJson(space, f)).ToList(),
            sender = UserJson(UserById(sh.SenderId)!), timeStamp = sh.TimeStamp, shareType = sh.ShareType,
        };
    }
}
