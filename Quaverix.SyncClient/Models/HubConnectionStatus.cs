namespace Quaverix.SyncClient.Models;

/// <summary>
/// Connection data the hub reports for this app (GET api/sync/status).
/// </summary>
public sealed record HubConnectionStatus
{
    public static readonly HubConnectionStatus Unknown = new();

    public string Status { get; init; } = "Unknown";
    public string? AppName { get; init; }
    public string? AppVersion { get; init; }
    public DateTime? LastHeartbeatAt { get; init; }
    public DateTime? ServerTime { get; init; }
}
