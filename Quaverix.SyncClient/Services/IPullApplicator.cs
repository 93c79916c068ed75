using Quaverix.SyncClient.Models;

namespace Quaverix.SyncClient.Services;

/// <summary>
/// Applies a batch of inbound sync changes to the local database.
/// </summary>
public interface IPullApplicator
{
    /// <summary>
    /// EF Core saves made while IsSyncApplying is true skip outbox capture in
    /// SyncSaveChangesInterceptor.
    /// </summary>
    Task<int> ApplyChangesAsync(IReadOnlyList<PullChangeDto> changes, CancellationToken ct = default);
}
