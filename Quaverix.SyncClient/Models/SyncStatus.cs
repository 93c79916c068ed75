/*
 * An immutable snapshot of the sync agent's health: its state, whether the hub is reachable, the
 * last activity times, outbox and dead-letter counts, and error tracking. Because the properties
 * are init-only, an update must build a new copy.
 */
namespace Quaverix.SyncClient.Models;

public sealed record SyncStatus
{
    public SyncState State { get; init; }
    public bool IsReady { get; init; }
    public bool HubReachable { get; init; }
    public DateTime? LastHeartbeat { get; init; }
    public DateTime? LastSync { get; init; }
    public DateTime? LastPush { get; init; }
    public DateTime? LastPull { get; init; }
    public int PendingOutboxCount { get; init; }
    public int DeadLetterCount { get; init; }
    public bool InitialSeedDone { get; init; }
    public string? LastError { get; init; }
    public int ConsecutiveErrors { get; init; }
    public HubConnectionStatus HubStatus { get; init; }
}
