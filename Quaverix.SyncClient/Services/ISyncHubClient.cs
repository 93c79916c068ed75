/*
 * Declares the server calls the sync client makes: heartbeats, row-change push and pull, queries
 * for syncable tables and connection status, and file upload, listing and download.
 */
using Quaverix.SyncClient.Models;

namespace Quaverix.SyncClient.Services;

/// <summary>
/// HTTP client for communicating with the SyncHub server.
/// </summary>
public interface ISyncHubClient
{
    Task<HeartbeatResult> SendHeartbeatAsync(CancellationToken ct = default);
    Task<bool> PushChangesAsync(IReadOnlyList<PushChangeDto> changes, CancellationToken ct = default);
    /// <summary>
    /// Pulls row changes after the given time; PullFileListAsync takes the same kind of cutoff for
    /// files.
    /// </summary>
    Task<PullResponseDto> PullChangesAsync(DateTime since, CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetSyncableTablesAsync(CancellationToken ct = default);
    Task<HubConnectionStatus> GetConnectionStatusAsync(CancellationToken ct = default);
    Task<bool> PushFileAsync(FilePushMetadata metadata, string filePath, CancellationToken ct = default);
    Task<FilePullResponse> PullFileListAsync(DateTime since, CancellationToken ct = default);
    /// <summary>
    /// Files are fetched by numeric id into a local destination path.
    /// </summary>
    Task<bool> DownloadFileAsync(int fileId, string destinationPath, CancellationToken ct = default);
}
