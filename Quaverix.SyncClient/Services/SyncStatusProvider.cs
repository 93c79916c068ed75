using Quaverix.SyncClient.Models;

namespace Quaverix.SyncClient.Services;

/// <summary>
/// Holds the current sync status snapshot. Update swaps in a new snapshot under a lock and raises
/// StatusChanged when it differs from the old one.
/// </summary>
public class SyncStatusProvider : ISyncStatusProvider
{
    private readonly object _lock = new();

    public SyncStatus Current { get; private set; } = new() { HubStatus = HubConnectionStatus.Unknown };

    public event Action<SyncStatus>? StatusChanged;

    public void Update(Func<SyncStatus, SyncStatus> mutate)
    {
        SyncStatus old, updated;
        lock (_lock)
        {
            old = Current;
            updated = mutate(old);
            Current = updated;
        }

        if (updated != old)
            StatusChanged?.Invoke(updated);
    }
}
