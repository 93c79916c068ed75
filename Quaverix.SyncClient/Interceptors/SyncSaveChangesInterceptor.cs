using System.Text.Json;
using Quaverix.SyncClient.NaturalKeys;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Quaverix.SyncClient.Interceptors;

/// <summary>
/// EF Core interceptor that captures all DbContext SaveChanges operations
/// and writes them to the _SyncOutbox staging table.
///
/// Flow:
///   SavingChangesAsync — snapshot the change tracker BEFORE writing
///   SavedChangesAsync  — write outbox entries AFTER the main save succeeds
///   (a synchronous SaveChanges runs the same two phases)
///
/// The interceptor detects sync-applied writes via the IsSyncApplying flag
/// and skips outbox capture to prevent echo loops.
/// </summary>
public class SyncSaveChangesInterceptor : SaveChangesInterceptor
{
    private readonly SyncClientOptions _options;
    private readonly ILogger<SyncSaveChangesInterceptor> _logger;

    /// <summary>
    /// Flows across async boundaries so the captured entity changes from
    /// SavingChangesAsync are still available in SavedChangesAsync.
    /// </summary>
    private readonly AsyncLocal<List<CapturedChange>?> _pendingChanges = new();

    /// <summary>
    /// Fires when new entries are written to the outbox.
    /// </summary>
    internal static event Action? OutboxChanged;

    /// <summary>
    /// Flag used to suppress outbox capture during pull-stage writes.
    /// Must be AsyncLocal so it flows across async boundaries within the same logical
    /// thread of execution but does not leak to unrelated concurrent operations.
    /// </summary>
    internal static readonly AsyncLocal<bool> IsSyncApplying = new();

    public SyncSaveChangesInterceptor(
        IOptions<SyncClientOptions> options,
        ILogger<SyncSaveChangesInterceptor> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    // ── Phase 1: Capture change tracker BEFORE save ─────────────────────

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        // During sync-apply mode, skip outbox capture entirely
        if (IsSyncApplying.Value)
            return ValueTask.FromResult(result);

        if (eventData.Context is null)
            return ValueTask.FromResult(result);

        var changes = new List<CapturedChange>();

        foreach (var entry in eventData.Context.ChangeTracker.Entries())
        {
            // Unchanged and Detached entries produce nothing to sync.
            if (entry.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted))
                continue;

            // Resolve table name from EF metadata
            var tableName = entry.Metadata.GetTableName();
            if (tableName is null)
                continue;

            // Skip excluded tables
            if (_options.ExcludedTables.Contains(tableName))
                continue;

            // Skip tables without a natural key mapping
            if (NaturalKeyMap.GetKeyColumns(tableName) is null)
                continue;

            // Map EntityState to operation string
            var operation = entry.State switch
            {
                EntityState.Added => "Insert",
                EntityState.Modified => "Update",
                EntityState.Deleted => "Delete",
                _ => null,
            };
            if (operation is null)
                continue;

            // Snapshot the entity's property values BEFORE save
            var record = new Dictionary<string, object?>();
            foreach (var prop in entry.Properties)
            {
                // Deleted entries use original values so the snapshot and natural key reflect the
                // row as it was stored.
                if (entry.State == EntityState.Deleted)
                    record[prop.Metadata.GetColumnName()] = prop.OriginalValue;
                else
                    record[prop.Metadata.GetColumnName()] = prop.CurrentValue;
            }

            // Build natural key string from key columns
            string? naturalKey = NaturalKeyMap.BuildNaturalKey(tableName, record);

            // An entry without a natural key is left out of the outbox, but the save itself still
            // goes ahead.
            if (naturalKey is null)
            {
                _logger.LogWarning(
                    "Could not build natural key for {Table}, skipping outbox capture",
                    tableName);
                continue;
            }

            changes.Add(new CapturedChange(tableName, naturalKey, operation, record, entry));
        }

        // This is replaced on every non-applying save, even with an empty list, so an older
        // snapshot is never written for a later save.
        _pendingChanges.Value = changes;
        return ValueTask.FromResult(result);
    }

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
        => SavingChangesAsync(eventData, result).AsTask().GetAwaiter().GetResult();

    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
        => SavedChangesAsync(eventData, result).AsTask().GetAwaiter().GetResult();

    // ── Phase 2: Write to _SyncOutbox AFTER save succeeds ───────────────
    //
    // Only Added entries are re-read here (for their saved keys); the snapshot captured in
    // SavingChangesAsync is taken from the AsyncLocal, which flows across
    // the async boundary.

    public override async ValueTask<int> SavedChangesAsync(
        SaveChangesCompletedEventData eventData,
        int result,
        CancellationToken cancellationToken = default)
    {
        // During sync-apply mode, skip outbox writes ENTIRELY
        if (IsSyncApplying.Value)
            return result;

        var changes = _pendingChanges.Value;
        if (changes is null || changes.Count == 0)
            return result;

        // Clear the pending snapshot immediately to prevent double-writes
        // if SavedChangesAsync is somehow called more than once
        _pendingChanges.Value = [];

        try
        {
            // The outbox is written on its own connection and transaction, separate from the
            // DbContext save that has already completed. A failure here cannot roll back the
            // entity changes; it only loses their outbox entries.
            await using var conn = new SqliteConnection(_options.BuildConnectionString());
            await conn.OpenAsync(cancellationToken);

            await using var tx = await conn.BeginTransactionAsync(cancellationToken);

            try
            {
                // One timestamp is shared by every entry in this batch. The round-trip format of a
                // UTC time has a fixed width, so these strings sort in time order.
                var now = DateTime.UtcNow.ToString("o");

                // Deletes are written first, so a row removed and re-added under the same natural
                // key in one save ends on its Insert, the entry the push keeps as newest for the key.
                foreach (var change in changes.OrderBy(c => c.Operation != "Delete"))
                {
                    // Added rows were snapshotted with EF's temporary keys; re-read the saved values.
                    if (change.Operation == "Insert")
                        foreach (var prop in change.Entry.Properties) change.Record[prop.Metadata.GetColumnName()] = prop.CurrentValue;
                    // Resolve FK natural keys so the outbox uses stable identifiers
                    string finalKey = change.Operation == "Insert" ? NaturalKeyMap.BuildNaturalKey(change.TableName, change.Record) ?? change.NaturalKey : change.NaturalKey;
                    // FK resolution runs here rather than in phase 1 because it queries the
                    // database through the open connection.
                    if (NaturalKeyMap.GetFkResolutions(change.TableName) is not null)
                    {
                        var resolved = await NaturalKeyMap.BuildNaturalKeyResolvedAsync(
                            change.TableName, change.Record, conn, cancellationToken);
                        if (resolved is null)
                        {
                            _logger.LogWarning(
                                "Could not resolve FK natural key for {Table}, skipping outbox entry",
                                change.TableName);
                            // Only this entry is dropped; the rest of the batch is still written
                            // and committed.
                            continue;
                        }
                        finalKey = resolved;
                    }

                    var json = JsonSerializer.Serialize(change.Record);

                    await using var cmd = conn.CreateCommand();
                    cmd.CommandText = """
                        INSERT INTO _SyncOutbox (TableName, NaturalKey, Operation, RecordData, UpdatedAt, IsPushed)
                        VALUES (@table, @key, @op, @data, @updatedAt, 0)
                        """;
                    cmd.Parameters.AddWithValue("@table", change.TableName);
                    cmd.Parameters.AddWithValue("@key", finalKey);
                    cmd.Parameters.AddWithValue("@op", change.Operation);
                    cmd.Parameters.AddWithValue("@data", json);
                    cmd.Parameters.AddWithValue("@updatedAt", now);
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }

                // The event fires only after commit, so subscribers never see uncommitted rows. It
                // is static, so every interceptor instance raises the same event.
                await tx.CommitAsync(cancellationToken);

                // Notify the push worker that outbox has new entries
                OutboxChanged?.Invoke();
            }
            catch
            {
                // Rolls back so a half-written batch is never committed, then rethrows to the
                // outer handler.
                await tx.RollbackAsync(cancellationToken);
                throw;
            }
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed, so the caller's save still reports success while
            // these changes never reach the outbox.
            _logger.LogError(ex,
                "Failed to write {Count} changes to _SyncOutbox — these changes will NOT be synced",
                changes.Count);
        }

        // The row count from the main save is returned unchanged, whatever happened to the outbox.
        return result;
    }

    // ── Captured change record ──────────────────────────────────────────

    /// <summary>
    /// Lightweight record of a single entity change captured during SavingChangesAsync,
    /// carried across the async boundary to SavedChangesAsync.
    /// </summary>
    private record CapturedChange(
        string TableName,
        string NaturalKey,
        string Operation,
        Dictionary<string, object?> Record,
        EntityEntry Entry);
}
