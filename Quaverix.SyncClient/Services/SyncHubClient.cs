/*
 * Talks to the sync hub over HTTP on behalf of the sync agent: heartbeats, pushing and pulling
 * record changes since a timestamp, listing the syncable tables, reading hub status, and pushing,
 * listing and downloading files. Each call takes a client from the factory and uses web-default
 * JSON. Most methods turn any failure other than the caller's cancellation into a neutral value:
 * false, an empty list, Unknown, or an empty file list that keeps the given since. Pull returns
 * null instead, and download deletes any partial file before reporting failure.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Quaverix.SyncClient.Models;

namespace Quaverix.SyncClient.Services;

/// <summary>
/// ISyncHubClient over the named HttpClient "SyncHub" (base address, X-Api-Key and timeout are set
/// in DependencyInjection). Push and heartbeat report a down or refusing hub as failure, not as an
/// exception, so the agent can count retries.
/// </summary>
public class SyncHubClient : ISyncHubClient
{
    /// <summary>
    /// Web defaults give camelCase property names when writing and case-insensitive matching when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpFactory;
    private readonly SyncClientOptions _options;
    private readonly ILogger<SyncHubClient> _logger;

    public SyncHubClient(IHttpClientFactory httpFactory, IOptions<SyncClientOptions> options, ILogger<SyncHubClient> logger)
    {
        _httpFactory = httpFactory;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// A new HttpClient on each access is the usual IHttpClientFactory pattern; the factory pools
    /// the handlers underneath.
    /// </summary>
    private HttpClient Http => _httpFactory.CreateClient("SyncHub");

    // The stored since is parsed back as Local time; send it as UTC "o", URL-escaped, so a
    // "+hh:mm" offset never turns into a space.
    private static string Since(DateTime since) =>
        Uri.EscapeDataString((since == DateTime.MinValue ? since : since.ToUniversalTime()).ToString("o"));

    public async Task<HeartbeatResult> SendHeartbeatAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync("api/heartbeat", new { appVersion = _options.AppVersion }, Json, ct);
            if (!resp.IsSuccessStatusCode) return new HeartbeatResult(false, false);
            var body = await resp.Content.ReadFromJsonAsync<JsonElement>(Json, ct);
            // Only the JSON literal true asks for a reseed; a missing field, the string "true" or
            // a body that is not an object all mean no reseed.
            var reseed = body.ValueKind == JsonValueKind.Object
                && body.TryGetProperty("reseedRequired", out var r) && r.ValueKind == JsonValueKind.True;
            return new HeartbeatResult(true, reseed);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // The filter lets cancellation by the caller's token propagate, while a timeout (a
            // cancellation not caused by ct) is swallowed as a failed heartbeat.
            _logger.LogDebug(ex, "Heartbeat failed");
            return new HeartbeatResult(false, false);
        }
    }

    public async Task<bool> PushChangesAsync(IReadOnlyList<PushChangeDto> changes, CancellationToken ct = default)
    {
        try
        {
            // Returns true only for a success status; the caller decides whether and when to
            // retry.
            using var resp = await Http.PostAsJsonAsync("api/sync/push", new PushRequestDto(changes), Json, ct);
            if (!resp.IsSuccessStatusCode)
                _logger.LogWarning("Hub refused push: {Status}", (int)resp.StatusCode);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Push to hub failed");
            return false;
        }
    }

    public async Task<PullResponseDto> PullChangesAsync(DateTime since, CancellationToken ct = default)
    {
        // A down or refusing hub gives null (nothing pulled), so the cycle still reaches outbox
        // cleanup and failed pushes can move to the dead letter table.
        try
        {
            using var resp = await Http.GetAsync($"api/sync/pull?since={Since(since)}", ct);
            if (!resp.IsSuccessStatusCode)
                _logger.LogWarning("Hub refused pull: {Status}", (int)resp.StatusCode);
            // null! hides the null from the non-nullable return type, so callers must check for
            // it. Only HttpRequestException is caught here, so a timeout or a malformed body
            // throws instead of giving null.
            return resp.IsSuccessStatusCode ? (await resp.Content.ReadFromJsonAsync<PullResponseDto>(Json, ct))! : null!;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Pull from hub failed");
            return null!;
        }
    }

    public async Task<IReadOnlyList<string>> GetSyncableTablesAsync(CancellationToken ct = default)
    {
        try
        {
            // A non-success status makes GetFromJsonAsync throw, and the catch turns that into an
            // empty list.
            var body = await Http.GetFromJsonAsync<JsonElement>("api/sync/schema", Json, ct);
            // A bare array, {"tables":[…]}, or the first array-valued property, as MassSyncPage reads it.
            if (body.ValueKind == JsonValueKind.Object)
                body = body.TryGetProperty("tables", out var t) ? t
                    : body.EnumerateObject().Select(p => p.Value).FirstOrDefault(v => v.ValueKind == JsonValueKind.Array);
            // JSON nulls in the array are dropped by OfType, while a number or an object makes
            // GetString throw, which empties the whole result through the catch.
            return body.ValueKind == JsonValueKind.Array
                ? body.EnumerateArray().Select(e => e.GetString()).OfType<string>().ToList()
                : [];
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Could not fetch syncable tables");
            return [];
        }
    }

    public async Task<HubConnectionStatus> GetConnectionStatusAsync(CancellationToken ct = default)
    {
        try
        {
            // A JSON null body also gives Unknown.
            return await Http.GetFromJsonAsync<HubConnectionStatus>("api/sync/status", Json, ct) ?? HubConnectionStatus.Unknown;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "Could not fetch hub status");
            return HubConnectionStatus.Unknown;
        }
    }

    public async Task<bool> PushFileAsync(FilePushMetadata metadata, string filePath, CancellationToken ct = default)
    {
        try
        {
            // The file is opened before the request is built, so a missing or locked file lands in
            // the catch and returns false.
            await using var stream = File.OpenRead(filePath);
            using var file = new StreamContent(stream);
            file.Headers.ContentType = new MediaTypeHeaderValue(metadata.MimeType);
            // The request has two parts: the metadata as JSON under "metadata", and the raw file
            // under "file" with its name and the metadata's MIME type.
            using var form = new MultipartFormDataContent
            {
                { JsonContent.Create(metadata, options: Json), "metadata" },
                { file, "file", metadata.FileName },
            };
            using var resp = await Http.PostAsync("api/sync/files/push", form, ct);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "File push failed for {File}", filePath);
            return false;
        }
    }

    public async Task<FilePullResponse> PullFileListAsync(DateTime since, CancellationToken ct = default)
    {
        try
        {
            using var resp = await Http.GetAsync($"api/sync/files/pull?since={Since(since)}", ct);
            // On every failure path the since passed in is echoed back with an empty list.
            if (!resp.IsSuccessStatusCode) return new FilePullResponse([], since);
            return await resp.Content.ReadFromJsonAsync<FilePullResponse>(Json, ct) ?? new FilePullResponse([], since);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "File list pull failed");
            return new FilePullResponse([], since);
        }
    }

    public async Task<bool> DownloadFileAsync(int fileId, string destinationPath, CancellationToken ct = default)
    {
        try
        {
            using var resp = await Http.GetAsync($"api/sync/files/{fileId}/download", ct);
            if (!resp.IsSuccessStatusCode) return false;
            // The output stream is closed before true is returned, so the file is complete on disk
            // when the caller sees success.
            await using (var output = File.Create(destinationPath))
                await resp.Content.CopyToAsync(output, ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Download of file {Id} failed", fileId);
            // Leave no partial file behind.
            try { File.Delete(destinationPath); } catch { }
            // Cancellation also deletes the partial file first and then rethrows; any other
            // failure returns false.
            if (ct.IsCancellationRequested) throw;
            return false;
        }
    }
}
