/*
 * Exposes the current SyncStatus and an event carrying a SyncStatus.
 */
using Quaverix.SyncClient.Models;

namespace Quaverix.SyncClient.Services;

public interface ISyncStatusProvider
{
    SyncStatus Current { get; }
    event Action<SyncStatus>? StatusChanged;
}
