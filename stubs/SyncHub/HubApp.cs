// Stands in for the MassSync hub server: routes, API-key check and in-memory ledger/file store.
using System.Globalization;
using System.Text.Json;

namespace SyncHub;

/// <summary>
/// Builds a web app that keeps all sync state in one in-memory HubState. A middleware turns the
/// X-Api-Key header into an app name or answers 401, and every route passes that name on. Pushed
/// changes get a version per table and natural key. Change pulls and file lists leave out the
/// caller's own rows, and the syncedAt each returns can be sent back as the next since.
/// </summary>
public static class HubApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var app = builder.Build();
        var cfg = app.Configuration.GetSection("SyncHub");
        var keys = cfg.GetSection("ApiKeys").GetChildren().ToDictionary(k => k.Key, k => k.Value ?? k.Key);
        var appType = cfg["AppType"] ?? "PridaNor";
        // Comma-separated, so --SyncHub:Tables=... or --SyncHub:ReseedApps=... replace them whole.
        var tables = List(cfg["Tables"]);
        var hub = new HubState(List(cfg["ReseedApps"]));

        // Every route needs a known key; the app name comes from the key, never from the request body.
        app.Use(async (ctx, next) =>
        {
            if (!keys.TryGetValue(ctx.Request.Headers["X-Api-Key"].ToString(), out var appName))
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            ctx.Items["app"] = appName;
            await next();
        });
        static string App(HttpContext ctx) => (string)ctx.Items["app"]!;

        app.MapPost("/api/heartbeat", (HttpContext ctx, HeartbeatRequest? req) =>
            Results.Ok(new { reseedRequired = hub.Heartbeat(App(ctx), req?.AppVersion), serverTime = DateTime.UtcNow }));

        app.MapGet("/api/sync/schema", () => Results.Ok(tables));

        app.MapGet("/api/sync/status", (HttpContext ctx) => Results.Ok(hub.Status(App(ctx))));

        app.MapPost("/api/sync/push", (HttpContext ctx, PushRequest req) =>
        {
            var changes = req.Changes ?? [];
            if (changes.Any(c => string.IsNullOrEmpty(c.TableName) || string.IsNullOrEmpty(c.NaturalKey)
                    || c.Operation is not ("Insert" or "Update" or "Delete")))
                return Results.BadRequest(new { error = "each change needs tableName, naturalKey and operation Insert/Update/Delete" });
            return Results.Ok(new { accepted = hub.Append(App(ctx), appType, changes) });
        });

        app.MapGet("/api/sync/pull", (HttpContext ctx, string? since) =>
        {
            var (changes, syncedAt) = hub.Pull(App(ctx), ParseUtc(since));
            return Results.Ok(new { changes, syncedAt });
        });

        app.MapPost("/api/sync/files/push", async (HttpContext ctx) =>
        {
            if (!ctx.Request.HasFormContentType) return Results.BadRequest();
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files.GetFile("file");
            var meta = form.Files.GetFile("metadata") is { } mf
                ? await JsonSerializer.DeserializeAsync<FileMeta>(mf.OpenReadStream(), JsonSerializerOptions.Web)
                : form.TryGetValue("metadata", out var mv) ? JsonSerializer.Deserialize<FileMeta>(mv.ToString(), JsonSerializerOptions.Web) : null;
            if (file is null || meta is null) return Results.BadRequest();
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            return Results.Ok(new { id = hub.AddFile(App(ctx), meta, ms.ToArray()) });
        });

        app.MapGet("/api/sync/files/pull", (HttpContext ctx, string? since) =>
        {
            var (files, syncedAt) = hub.Files(App(ctx), ParseUtc(since));
            return Results.Ok(new { files, syncedAt });
        });

        app.MapGet("/api/sync/files/{id:int}/download", (int id) =>
            hub.File(id) is { } f ? Results.File(f.Bytes, f.Info.MimeType ?? "application/octet-stream", f.Info.FileName) : Results.NotFound());

        return app;
    }

    private static string[] List(string? csv) => (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Times without an offset are taken as UTC; everything is kept in UTC.</summary>
    internal static DateTime ParseUtc(string? s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
            ? d : DateTime.MinValue;
}

public record HeartbeatRequest(string? AppVersion);
public record PushRequest(List<PushChange>? Changes);
public record PushChange(string TableName, string NaturalKey, string Operation, JsonElement RecordData, JsonElement UpdatedAt);
public record LedgerRow(int LedgerId, string TableName, string NaturalKey, string Operation, string RecordData,
    DateTime SourceUpdatedAt, string SourceAppName, string SourceAppType, int Version, [property: System.Text.Json.Serialization.JsonIgnore] DateTime ReceivedAt);
public record FileMeta(string TableName, string NaturalKey, string FieldName, string FileName, string Sha256, long FileSize, string? MimeType);
public record FileRow(int Id, string TableName, string NaturalKey, string FieldName, string FileName, string Sha256,
    long FileSize, string? MimeType, DateTime UploadedAt, string SourceAppName);

/// <summary>All hub state, in memory, behind one lock. Hub times strictly increase so a pull's
/// syncedAt never equals a later row's receivedAt.</summary>
public class HubState(IEnumerable<string> reseedApps)
{
    private readonly object _lock = new();
    private readonly List<LedgerRow> _ledger = [];
    private readonly Dictionary<(string, string), int> _versions = [];
    private readonly List<(FileRow Info, byte[] Bytes)> _files = [];
    private readonly Dictionary<string, (DateTime At, string? Version)> _heartbeats = [];
    private readonly HashSet<string> _reseed = new(reseedApps);
    private DateTime _clock;

    private DateTime Tick() => _clock = DateTime.UtcNow > _clock ? DateTime.UtcNow : _clock.AddTicks(1);

    public bool Heartbeat(string app, string? version)
    {
        lock (_lock)
        {
            _heartbeats[app] = (Tick(), version);
            return _reseed.Remove(app);
        }
    }

    public object Status(string app)
    {
        lock (_lock)
        {
            var known = _heartbeats.TryGetValue(app, out var hb);
            return new { status = known ? "Connected" : "Unknown", appName = app,
                lastHeartbeatAt = known ? hb.At : (DateTime?)null, appVersion = hb.Version, serverTime = DateTime.UtcNow };
        }
    }

    public int Append(string app, string appType, List<PushChange> changes)
    {
        lock (_lock)
        {
            foreach (var c in changes)
            {
                var key = (c.TableName, c.NaturalKey);
                _versions[key] = _versions.GetValueOrDefault(key) + 1;
                var updatedAt = c.UpdatedAt.ValueKind == JsonValueKind.String ? HubApp.ParseUtc(c.UpdatedAt.GetString()) : default;
                var now = Tick();
                _ledger.Add(new LedgerRow(_ledger.Count + 1, c.TableName, c.NaturalKey, c.Operation, c.RecordData.GetRawText(),
                    updatedAt == default ? now : updatedAt, app, appType, _versions[key], now));
            }
            return changes.Count;
        }
    }

    /// <summary>Rows received after since, leaving out the caller's own changes.</summary>
    public (List<LedgerRow>, DateTime) Pull(string app, DateTime since)
    {
        lock (_lock)
        {
            var syncedAt = Tick();
            return (_ledger.Where(r => r.ReceivedAt > since && r.SourceAppName != app).ToList(), syncedAt);
        }
    }

    public int AddFile(string app, FileMeta m, byte[] bytes)
    {
        lock (_lock)
        {
            var row = new FileRow(_files.Count + 1, m.TableName, m.NaturalKey, m.FieldName, m.FileName, m.Sha256,
                bytes.LongLength, m.MimeType, Tick(), app);
            _files.Add((row, bytes));
            return row.Id;
        }
    }

    public (List<FileRow>, DateTime) Files(string app, DateTime since)
    {
        lock (_lock)
        {
            var syncedAt = Tick();
            return (_files.Select(f => f.Info).Where(f => f.UploadedAt > since && f.SourceAppName != app).ToList(), syncedAt);
        }
    }

    public (FileRow Info, byte[] Bytes)? File(int id)
    {
        lock (_lock)
            return id >= 1 && id <= _files.Count ? _files[id - 1] : null;
    }
}
