// Stand-in for the Spaces service's space, file, upload, download, send and activity calls
// (under /api), for the signed-in user of the Authorization header's session.
using System.Text.Json;
using System.Text.RegularExpressions;
using static SpacesServer.Http;

namespace SpacesServer;

internal static class SpacesApi
{
    private record SpaceBody(string? Status, string? Name, string? Description, string? AccessCode, long ExpiresAt);
    private record SendBody(List<string>? Emails, string? Subject, string? Message, bool SendReceiptRequested,
        bool DownloadReceiptRequested, bool VerifyRecipient, long ExpiresAt, string? AccessCode, string? ShareType, bool SendEmail);

    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    /// <summary>A 1×1 transparent PNG: previews and logos are not rebuilt.</summary>
    public static readonly byte[] BlankPng = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    public static void Map(RouteGroupBuilder api, State st)
    {
        api.MapPost("/v1/spaces", async (HttpContext ctx) =>
        {
            var body = await Body<SpaceBody>(ctx.Request);
            lock (st)
            {
                var user = User(st, ctx);
                if (user == null) return NotSignedIn();
                var space = new SpaceRec
                {
                    OwnerId = user.Id, Status = body?.Status ?? "ACTIVE", Name = body?.Name, Description = body?.Description,
                    AccessCode = NullIfEmpty(body?.AccessCode), ExpiresAt = body?.ExpiresAt ?? 0,
                };
                st.Spaces[space.Id] = space;
                return Json(State.SpaceJson(space, user));
            }
        });

        api.MapGet("/v1/spaces", (HttpContext ctx) =>
        {
            lock (st)
            {
                var user = User(st, ctx);
                if (user == null) return NotSignedIn();
                return Json(st.Spaces.Values.Where(s => s.OwnerId == user.Id && s.Status != "DELETED")
                    .OrderByDescending(s => s.ActiveAt).Select(s => State.SpaceJson(s, user)));
            }
        });

        api.MapGet("/v1/spaces/{id}", (HttpContext ctx, string id, string? status) =>
        {
            lock (st)
            {
                var session = Session(st, ctx);
                var user = st.UserById(session?.UserId);
                if (user == null) return NotSignedIn();
                if (!st.Spaces.TryGetValue(id, out var space) || (status != null && space.Status != status)) return Error(404, "No such space.");
                if (!st.CanSee(space, user)) return Error(403, "This space is not yours nor sent to you.");
                if (space.AccessCode != null && !session!.AccessCodes.Contains(space.Id)) return Error(412, "This space needs its access code.");
                return Json(State.SpaceJson(space, user));
            }
        });

        api.MapPut("/v1/spaces/{id}", async (HttpContext ctx, string id) =>
        {
            var body = await Body<SpaceBody>(ctx.Request);
            lock (st)
            {
                if (Owned(st, ctx, id, out var user, out var space) is { } fail) return fail;
                space.Name = body?.Name;
                space.Description = body?.Description;
                space.AccessCode = NullIfEmpty(body?.AccessCode);
                space.ExpiresAt = body?.ExpiresAt ?? 0;
                if (body?.Status != null) space.Status = body.Status;
                space.UpdateTime = State.Now();
                return Json(State.SpaceJson(space, user));
            }
        });

        api.MapDelete("/v1/spaces/{id}", (HttpContext ctx, string id) =>
        {
            lock (st)
            {
                if (Owned(st, ctx, id, out var user, out var space) is { } fail) return fail;
                space.Status = "DELETED";
                space.UpdateTime = State.Now();
                return Json(State.SpaceJson(space, user));
            }
        });

        // A copy with the files, owned by the caller, which may be the owner or a recipient.
        api.MapPost("/v1/spaces/{id}/duplicate", (HttpContext ctx, string id) =>
        {
            lock (st)
            {
                var user = User(st, ctx);
                if (user == null) return NotSignedIn();
                if (!st.Spaces.TryGetValue(id, out var source) || source.Status == "DELETED") return Error(404, "No such space.");
                if (!st.CanSee(source, user)) return Error(403, "This space is not yours nor sent to you.");
                var copy = new SpaceRec { OwnerId = user.Id, Status = "SEND", Name = source.Name, Description = source.Description };
                foreach (var f in source.Files)
                {
                    var v = f.Versions.Last();
                    copy.Files.Add(new FileRec
                    {
                        Name = f.Name, CreatorId = user.Id,
                        Versions = { new VersionRec { Size = v.Size, Content = v.Content } },
                    });
                }
                st.Spaces[copy.Id] = copy;
                return Json(State.SpaceJson(copy, user));
            }
        });

        api.MapPost("/v1/spaces/{id}/accessCode", async (HttpContext ctx, string id) =>
        {
            var code = await Body<string>(ctx.Request);
            lock (st)
            {
                var session = Session(st, ctx);
                var user = st.UserById(session?.UserId);
                if (user == null) return NotSignedIn();
                if (!st.Spaces.TryGetValue(id, out var space)) return Error(404, "No such space.");
                if (!st.CanSee(space, user)) return Error(403, "This space is not yours nor sent to you.");
                if (space.AccessCode != null && space.AccessCode != code) return Error(403, "Wrong access code.");
                session!.AccessCodes.Add(space.Id);
                return Json(new { });
            }
        });

        api.MapGet("/v2/users/spaces", (HttpContext ctx, string? type, int? limit) =>
        {
            lock (st)
            {
                var user = User(st, ctx);
                if (user == null) return NotSignedIn();
                var spaces = st.Spaces.Values.Where(s => s.Status != "DELETED" && (type switch
                {
                    "Created" => s.OwnerId == user.Id,
                    "SharedWith" => s.OwnerId != user.Id && st.IsRecipient(s, user),
                    _ => st.CanSee(s, user),
                }));
                return Json(spaces.OrderByDescending(s => s.ActiveAt).Take(limit > 0 ? limit.Value : int.MaxValue).Select(s => new
                {
                    spaceId = s.Id, spaceUrl = s.Url, spaceName = s.Name, sampleFileName = s.Files.FirstOrDefault()?.Name,
                    filesMacroType = "files", numberFiles = s.Files.Count, numberComments = 0, numberAnnotations = 0,
                    createdAt = s.CreationTime, activeAt = s.ActiveAt, hasAccessCode = s.AccessCode != null, isObfuscated = false,
                    creator = State.UserJson(st.UserById(s.OwnerId)!),
                    fileSampling = s.Files.Take(3).Select(f => State.FileJson(s, f)),
                    previewUrl = Self(ctx) + "/api/v1/previews/" + s.Id,
                }));
            }
        });

        // Open without a session, as an image element fetches it.
        api.MapGet("/v1/previews/{id}", (string id) =>
        {
            lock (st) return st.Spaces.ContainsKey(id) ? Results.Bytes(BlankPng, "image/png") : Error(404, "No such space.");
        });

        api.MapGet("/v1/files/{spaceId}", (HttpContext ctx, string spaceId) =>
        {
            lock (st)
            {
                var user = User(st, ctx);
                if (user == null) return NotSignedIn();
                if (!st.Spaces.TryGetValue(spaceId, out var space)) return Error(404, "No such space.");
                return st.CanSee(space, user) ? Json(State.SpaceJson(space, user)) : Error(403, "This space is not yours nor sent to you.");
            }
        });

        api.MapDelete("/v1/files/{spaceId}/{fileId}", (HttpContext ctx, string spaceId, string fileId) =>
        {
            lock (st)
            {
                if (Owned(st, ctx, spaceId, out _, out var space) is { } fail) return fail;
                if (space.Files.RemoveAll(f => f.Id == fileId) == 0) return Error(404, "No such file.");
                space.UpdateTime = State.Now();
                return Json(new { });
            }
        });

        api.MapPost("/v1/upload/resumable/{spaceId}/{fileId?}", Upload(st));

        api.MapGet("/v1/download/{spaceId}/{fileId}/{versionId}", (HttpContext ctx, string spaceId, string fileId, string versionId) =>
        {
            lock (st)
            {
                var user = User(st, ctx);
                if (user == null) return NotSignedIn();
                if (!st.Spaces.TryGetValue(spaceId, out var space) || space.Status == "DELETED") return Error(404, "No such space.");
                if (!st.CanSee(space, user)) return Error(403, "This space is not yours nor sent to you.");
                var file = space.Files.FirstOrDefault(f => f.Id == fileId);
                var version = file?.Versions.FirstOrDefault(v => v.Id == versionId);
                if (version == null) return Error(404, "No such file version.");
                if (version.Content == null) return Error(409, "The upload of this version is not complete.");
                // A whole download by a recipient counts for the shares that reached them.
                if (!ctx.Request.Headers.ContainsKey("Range"))
                    foreach (var share in st.Shares.Where(sh => sh.SpaceId == space.Id && sh.Recipients.Contains(user.Email, StringComparer.OrdinalIgnoreCase)))
                        share.Downloads++;
                return Results.File(version.Content, "application/octet-stream", file!.Name, enableRangeProcessing: true);
            }
        });

        api.MapPost("/v1/spaces/{id}/send", async (HttpContext ctx, string id) =>
        {
            var body = await Body<SendBody>(ctx.Request);
            List<(string Channel, string Data)> notices = new();
            IResult answer;
            lock (st)
            {
                answer = Send(st, ctx, id, body, notices);
            }
            foreach (var (channel, data) in notices) await PusherHub.PublishAsync(channel, "sendDirect", data);
            return answer;
        });

        api.MapGet("/v1/insights/share/summary/sent", (HttpContext ctx, int? limit, int? offset, string[]? shareTypes) =>
            Shares(st, ctx, limit, offset, shareTypes, sent: true));
        api.MapGet("/v1/insights/share/summary/received", (HttpContext ctx, int? limit, int? offset, string[]? shareTypes) =>
            Shares(st, ctx, limit, offset, shareTypes, sent: false));
        api.MapGet("/v1/insights/share/summary", (HttpContext ctx, string[]? shareTypes) =>
        {
            lock (st)
            {
                var user = User(st, ctx);
                if (user == null) return NotSignedIn();
                return Json(new
                {
                    sent = Pick(st, user, null, null, shareTypes, true).Select(st.ShareJson).ToList(),
                    received = Pick(st, user, null, null, shareTypes, false).Select(st.ShareJson).ToList(),
                });
            }
        });
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>Null when the caller owns the space; otherwise the error to answer.</summary>
    private static IResult? Owned(State st, HttpContext ctx, string id, out UserRec user, out SpaceRec space)
    {
        user = User(st, ctx)!;
        space = null!;
        if (user == null) return NotSignedIn();
        if (!st.Spaces.TryGetValue(id, out space!) || space.Status == "DELETED") return Error(404, "No such space.");
        return space.OwnerId == user.Id ? null : Error(403, "Only the owner of this space may do that.");
    }

    /// <summary>
    /// One chunk of a resumable upload (multipart form fields as POST_UploadResumableSpaceIdFileIdAPI
    /// sends them); chunks are joined in order into the file, or with a fileId into its new version.
    /// </summary>
    private static Func<HttpContext, string, string?, Task<IResult>> Upload(State st) => async (ctx, spaceId, fileId) =>
    {
        lock (st)
        {
            if (Owned(st, ctx, spaceId, out _, out _) is { } fail) return fail;
        }
        IFormCollection form;
        try { form = await ctx.Request.ReadFormAsync(); }
        catch (Exception e) when (e is InvalidDataException or IOException) { return Error(400, "Expected a multipart form."); }
        var part = form.Files["file"];
        if (part == null
            || !int.TryParse(form["resumableChunkNumber"], out var number) || number < 1
            || !int.TryParse(form["resumableCurrentChunkSize"], out var current)
            || !int.TryParse(form["resumableChunkSize"], out var chunkSize) || chunkSize < 1
            || !long.TryParse(form["resumableTotalSize"], out var total)
            || string.IsNullOrEmpty(form["resumableIdentifier"]) || string.IsNullOrEmpty(form["resumableFilename"]))
            return Error(400, "A chunk needs the resumable fields and a file.");
        var bytes = new byte[part.Length];
        using (var stream = part.OpenReadStream()) await stream.ReadExactlyAsync(bytes);
        if (bytes.Length != current || (long)(number - 1) * chunkSize + current > total)
            return Error(400, "The chunk does not fit the sizes given.");

        lock (st)
        {
            if (Owned(st, ctx, spaceId, out var user, out var space) is { } fail) return fail;
            if (total > user.Quotas.SendUploadBytes)
                return Error(413, JsonSerializer.Serialize(new { type = "FILE_SIZE_EXCEEDED", fileSizeLimit = user.Quotas.SendUploadBytes.ToString() }, State.Options));
            FileRec? existing = null;
            if (!string.IsNullOrEmpty(fileId))
            {
                existing = space.Files.FirstOrDefault(f => f.Id == fileId);
                if (existing == null) return Error(404, "No such file.");
                if (st.PlanOf(user)?.Entitlements["versionsEnabled"]?.GetValue<bool>() != true)
                    return Error(403, "Your plan does not keep file versions.");
            }
            var key = spaceId + "/" + fileId + "/" + form["resumableIdentifier"];
            if (!st.Uploads.TryGetValue(key, out var upload))
            {
                upload = new UploadRec { TotalSize = total };
                if (existing != null) upload.File = existing;
                else
                {
                    upload.File.CreatorId = user.Id;
                    space.Files.Add(upload.File);
                }
                upload.File.Versions.Add(upload.Version);
                st.Uploads[key] = upload;
            }
            upload.File.Name = form["resumableFilename"]!;
            upload.Chunks[number] = bytes;
            upload.Version.Size = upload.Chunks.Values.Sum(c => (long)c.Length);
            upload.File.UpdatedAt = space.UpdateTime = State.Now();
            if (upload.Version.Size == upload.TotalSize)
            {
                upload.Version.Content = upload.Chunks.Values.SelectMany(c => c).ToArray();
                st.Uploads.Remove(key);
            }
            return Json(State.FileJson(space, upload.File));
        }
    };

    /// <summary>
    /// Records a share of the space to its valid recipients and queues a "sendDirect" notice for
    /// each of them who has an account.
    /// </summary>
    private static IResult Send(State st, HttpContext ctx, string id, SendBody? body, List<(string, string)> notices)
    {
        if (Owned(st, ctx, id, out var user, out var space) is { } fail) return fail;
        var recipients = (body?.Emails ?? new()).Select(e => e.Trim()).Where(e => EmailPattern.IsMatch(e))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (recipients.Count == 0) return Error(422, "No valid recipient found.");
        var today = DateTime.UtcNow.Date;
        var sentToday = st.Shares.Count(sh => sh.SenderId == user.Id && DateTimeOffset.FromUnixTimeMilliseconds(sh.TimeStamp).UtcDateTime.Date == today);
        // Not 429 nor 417: the client counts those as success.
        if (sentToday >= user.Quotas.DailyShares)
            return Error(403, JsonSerializer.Serialize(new { type = "EMAIL_QUOTA_EXCEEDED_REPEATEDLY", dailyShares = user.Quotas.DailyShares }, State.Options));

        var share = new ShareRec
        {
            SpaceId = space.Id, SenderId = user.Id, Recipients = recipients, Files = space.Files.ToList(),
            ShareType = body!.ShareType ?? "FORM_SEND", ExpiresAt = body.ExpiresAt, AccessCode = NullIfEmpty(body.AccessCode),
            Subject = body.Subject, Message = body.Message, VerifyRecipient = body.VerifyRecipient,
            SendReceiptRequested = body.SendReceiptRequested, DownloadReceiptRequested = body.DownloadReceiptRequested, SendEmail = body.SendEmail,
        };
        st.Shares.Add(share);
        space.ExpiresAt = share.ExpiresAt;
        if (share.AccessCode != null) space.AccessCode = share.AccessCode;
        space.ActiveAt = space.UpdateTime = share.TimeStamp;

        var data = JsonSerializer.Serialize(new { spaceId = space.Id, url = space.Url, sender = user.Email }, State.Options);
        foreach (var email in recipients)
            if (st.UserByEmail(email) is { } recipient) notices.Add((recipient.Id, data));
        return Json(new { shareId = share.Id, recipients });
    }

    private static IEnumerable<ShareRec> Pick(State st, UserRec user, int? limit, int? offset, string[]? shareTypes, bool sent)
    {
        var types = (shareTypes ?? Array.Empty<string>()).SelectMany(t => t.Split(',', StringSplitOptions.RemoveEmptyEntries)).ToList();
        return st.Shares
            .Where(sh => sent ? sh.SenderId == user.Id : sh.Recipients.Contains(user.Email, StringComparer.OrdinalIgnoreCase))
            .Where(sh => types.Count == 0 || types.Contains(sh.ShareType))
            .OrderByDescending(sh => sh.TimeStamp)
            .Skip(offset ?? 0).Take(limit > 0 ? limit.Value : int.MaxValue);
    }

    private static IResult Shares(State st, HttpContext ctx, int? limit, int? offset, string[]? shareTypes, bool sent)
    {
        lock (st)
        {
            var user = User(st, ctx);
            if (user == null) return NotSignedIn();
            return Json(Pick(st, user, limit, offset, shareTypes, sent).Select(st.ShareJson).ToList());
        }
    }
}
