/*
 * Runs a background sync loop between a local SQLite database and a remote hub. After checking for
 * an API key and creating its bookkeeping tables, it seeds the hub once with every existing row.
 * It then repeatedly sends heartbeats, pushes queued outbox rows, pulls remote changes and, when
 * configured, moves file attachments both ways. Every database step opens its own short-lived
 * SqliteConnection, and progress is kept in the _SyncMeta key/value table (pull high-water marks,
 * seed flag) and in the shared SyncStatusProvider, which each step updates through record `with`
 * copies. Outbox events feed a debounce timer that wakes the loop early through a one-slot
 * semaphore, and each cycle runs inside SafeExecuteAsync, so a failing step ends only that cycle.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Quaverix.SyncClient.Models;
using Quaverix.SyncClient.Interceptors;
using Quaverix.SyncClient.NaturalKeys;

namespace Quaverix.SyncClient.Services;

/// <summary>
/// Background service that manages the sync lifecycle:
/// 1. Sends heartbeats to the hub
/// 2. Pushes outbox entries to the hub
/// 3. Pulls changes from the hub and applies them locally
/// 
/// Runs as an IHostedService inside each desktop app.
/// All database operations go through direct SQLite connections
/// (bypassing EF Core) to avoid conflicts with the desktop app's
/// own DbContext lifetimes.
/// </summary>
public class SyncAgent : BackgroundService
{
    /// <summary>
    /// Hub transport used for heartbeats, record and file pushes, pulls and downloads; every call
    /// here passes the host's stopping token.
    /// </summary>
    private readonly ISyncHubClient _hub;
    /// <summary>
    /// Writes pulled changes into local tables; PullAndApplyAsync uses its return value only for
    /// the applied count it logs.
    /// </summary>
    private readonly IPullApplicator _applicator;
    private readonly SyncClientOptions _options;
    private readonly ILogger<SyncAgent> _logger;
    /// <summary>
    /// Shared status snapshot; every update in this class replaces fields through a `with` copy of
    /// the current state.
    /// </summary>
    private readonly SyncStatusProvider _status;

    /// <summary>
    /// Debounce delay before reacting to outbox changes. When bulk inserts
    /// (e.g. 200 products from a CSV import) fire hundreds of outbox writes
    /// in rapid succession, this timer collapses them into a single sync
    /// trigger after 3 seconds of quiet.
    /// </summary>
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Created in ExecuteAsync with infinite due time and period, so it never fires until
    /// OnOutboxChanged arms it; it stays null until then.
    /// </summary>
    private System.Threading.Timer? _debounceTimer;
    /// <summary>
    /// MinValue makes the first loop pass treat the heartbeat as due. Only a successful heartbeat
    /// moves it forward, so a failed one is retried on every wake.
    /// </summary>
    private DateTime _lastHeartbeat = DateTime.MinValue;
    /// <summary>
    /// MinValue makes the first pass push and pull; TriggerSyncNow resets it to MinValue to force
    /// the next pass to do so again.
    /// </summary>
    private DateTime _lastSync = DateTime.MinValue;
    /// <summary>
    /// Initial count 0 and maximum 1: at most one pending wake-up is stored, so many triggers
    /// between two waits collapse into one early cycle.
    /// </summary>
    private readonly SemaphoreSlim _syncSignal = new(0, 1);
    /// <summary>
    /// Incremented by SafeExecuteAsync on each failed cycle and set back to 0 only after a full
    /// push/pull pass completes, so it counts failures in a row.
    /// </summary>
    private int _consecutiveErrors;

    /// <summary>
    /// Maximum number of push attempts before an outbox entry is moved
    /// to the dead letter table.
    /// </summary>
    private const int MaxRetryCount = 10;

    /// <summary>
    /// Reads the options value once; the agent keeps that snapshot for its lifetime.
    /// </summary>
    public SyncAgent(
        ISyncHubClient hub,
        IPullApplicator applicator,
        IOptions<SyncClientOptions> options,
        ILogger<SyncAgent> logger,
        SyncStatusProvider status)
    {
        _hub = hub;
        _applicator = applicator;
        _options = options.Value;
        _logger = logger;
        _status = status;

        // Subscribe to outbox change events so we push immediately
        // instead of waiting for the next SyncInterval poll cycle.
        SyncSaveChangesInterceptor.OutboxChanged += OnOutboxChanged;
    }

    /// <summary>
    /// Forces an immediate sync cycle. Resets the last sync time and
    /// fires a sync signal so the agent re-evaluates immediately.
    /// </summary>
    public void TriggerSyncNow()
    {
        // MinValue makes `now - _lastSync` exceed any SyncInterval, so the woken loop pushes and
        // pulls instead of only heartbeating.
        _lastSync = DateTime.MinValue;
        // The debounce timer and the UI can both get here at once; the signal is set either way.
        if (_syncSignal.CurrentCount == 0)
            try { _syncSignal.Release(); } catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Each call moves the single due time out to DebounceDelay with repetition disabled; for
    /// events at 0 s, 1 s and 2 s the timer fires once, at 5 s. Before ExecuteAsync creates the
    /// timer, the null check makes the event a no-op.
    /// </summary>
    private void OnOutboxChanged()
    {
        // Reset the debounce timer on each outbox event. The sync will only
        // trigger after DebounceDelay passes with no new events.
        _debounceTimer?.Change(DebounceDelay, System.Threading.Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Timer callback on a thread-pool thread; it only releases the semaphore through
    /// TriggerSyncNow, so the sync work itself still runs in the ExecuteAsync loop.
    /// </summary>
    private void OnDebounceElapsed(object? state)
    {
        _logger.LogDebug("Debounce elapsed -- triggering sync push");
        TriggerSyncNow();
    }

    public override void Dispose()
    {
        // The event is static, so without this the interceptor would keep a reference to this
        // agent and keep calling into it after disposal.
        SyncSaveChangesInterceptor.OutboxChanged -= OnOutboxChanged;
        _debounceTimer?.Dispose();

        // Leaves Stopped in the shared status so readers do not see the last working state after
        // the host disposes the service.
        _status.Update(s => s with
        {
            State = Models.SyncState.Stopped,
        });

        base.Dispose();
    }

    /// <summary>
    /// Order matters: tables must exist before seeding, the seed flag is read only after the seed
    /// attempt, and the timer is created before the loop so outbox events from then on can wake it.
    /// A missing key or a table-creation failure ends the method with the status left at Disabled
    /// or Stopped.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With no key nothing below runs: no tables, no timer, no loop, and the status stays
        // Disabled.
        if (string.IsNullOrWhiteSpace(_options.ApiKey))
        {
            _logger.LogWarning("SyncAgent: no API key configured -- sync disabled");
            _status.Update(s => s with { State = Models.SyncState.Disabled });
            return;
        }

        // Starting stays visible through the three-second delay below; a stop request during that
        // delay cancels Task.Delay and ends the method with an OperationCanceledException.
        _status.Update(s => s with { State = Models.SyncState.Starting });

        // Brief startup delay to let the host finish initializing
        await Task.Delay(3000, stoppingToken);

        _logger.LogInformation(
            "SyncAgent starting -- hub: {HubUrl}, db: {DbPath}",
            _options.HubUrl, _options.DatabasePath);

        if (_options.ExcludedTables.Count > 0)
            _logger.LogInformation(
                "SyncAgent: excluded tables: {Tables}",
                string.Join(", ", _options.ExcludedTables));

        if (_options.SkipFieldsOnPull.Count > 0)
        {
            foreach (var (table, fields) in _options.SkipFieldsOnPull)
                _logger.LogInformation(
                    "SyncAgent: SkipFieldsOnPull[{Table}] = {Fields}",
                    table, string.Join(", ", fields));
        }

        // Ensure sync tables exist in all consuming app databases.
        // These are created by the consuming apps' EF migrations, but if the
        // sync package is added to an existing app without re-running migrations,
        // the tables may not exist. This ensures the agent works from day one.
        try
        {
            // Runs before anything that reads or writes the sync tables; if it throws, the agent
            // stays stopped for the rest of the host's life instead of retrying.
            await EnsureTablesAsync(stoppingToken);
            _logger.LogInformation("SyncAgent: _SyncOutbox and _SyncMeta tables ready");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SyncAgent: failed to create sync tables in {DbPath}", _options.DatabasePath);
            _status.Update(s => s with { State = Models.SyncState.Stopped, LastError = ex.Message });
            return;
        }

        // Start the debounce timer (idle until first outbox event)
        _debounceTimer = new System.Threading.Timer(
            OnDebounceElapsed, null,
            System.Threading.Timeout.InfiniteTimeSpan,
            System.Threading.Timeout.InfiniteTimeSpan);

        // Check initial seed status
        _status.Update(s => s with { State = Models.SyncState.Seeding });
        // Seed failures are absorbed here, so a hub that cannot be reached at startup does not
        // keep the regular loop from starting.
        await SafeExecuteAsync(async () => await InitialSeedAsync(stoppingToken));
        // Read back from the database rather than assumed, because InitialSeedAsync may have
        // deferred or stopped part-way without setting the flag.
        var seedDone = await CheckSeedDoneAsync(stoppingToken);
        _status.Update(s => s with { InitialSeedDone = seedDone });

        // Each pass runs one guarded cycle and then sleeps until the semaphore is released or five
        // seconds pass; a SyncInterval under five seconds therefore acts as about five seconds
        // unless triggers arrive.
        while (!stoppingToken.IsCancellationRequested)
        {
            await SafeExecuteAsync(async () =>
            {
                // One timestamp is taken for the whole cycle and stored as both heartbeat and sync
                // time, so intervals are measured from the start of a cycle, not its end.
                var now = DateTime.UtcNow;

                // Heartbeat
                if (now - _lastHeartbeat >= _options.HeartbeatInterval)
                {
                    _status.Update(s => s with { State = Models.SyncState.Heartbeating });
                    var heartbeat = await _hub.SendHeartbeatAsync(stoppingToken);
                    // Only on success does the agent fetch connection quality and record
                    // LastHeartbeat; a failure flips HubReachable off without throwing, so push
                    // and pull below still run in the same cycle.
                    if (heartbeat.Success)
                    {
                        _lastHeartbeat = now;
                        // Fetch latest connection quality data from the hub
                        var hubStatus = await _hub.GetConnectionStatusAsync(stoppingToken);
                        _status.Update(s => s with
                        {
                            HubReachable = true,
                            LastHeartbeat = now,
                            HubStatus = hubStatus,
                        });

                        // Hub is requesting a full re-seed (e.g. timestamp bug fix deployed)
                        if (heartbeat.ReseedRequired)
                        {
                            _logger.LogInformation("Hub requested re-seed -- clearing InitialSeedDone");
                            // InitialSeedDone is cleared in the status before the database flag so
                            // the status stops reporting a finished seed while the re-push runs.
                            _status.Update(s => s with { State = Models.SyncState.Seeding, InitialSeedDone = false });
                            // The flag row must go first, because InitialSeedAsync skips all work
                            // whenever that row exists.
                            await ClearSeedFlagAsync(stoppingToken);
                            await InitialSeedAsync(stoppingToken);
                        }
                    }
                    else
                    {
                        _status.Update(s => s with { HubReachable = false, State = Models.SyncState.Disconnected });
                    }
                }

                // Push + Pull
                if (now - _lastSync >= _options.SyncInterval)
                {
                    // Push runs before pull so local edits reach the hub before remote changes are
                    // applied in the same cycle.
                    _status.Update(s => s with { State = Models.SyncState.Pushing });
                    await PushOutboxAsync(stoppingToken);

                    _status.Update(s => s with { State = Models.SyncState.Pulling });
                    await PullAndApplyAsync(stoppingToken);

                    // File sync (only when file storage is configured)
                    if (_options.FileStorageDirectory is not null && _options.FilePathFields.Count > 0)
                    {
                        // Files are pushed before the remote file list is pulled; both need a
                        // storage directory and at least one configured table/field pair.
                        await PushPendingFilesAsync(stoppingToken);
                        await PullNewFilesAsync(stoppingToken);
                    }

                    // Set only after push, pull and file sync all return; if any throws,
                    // SafeExecuteAsync catches it, _lastSync keeps its old value and the next wake
                    // tries the whole pass again.
                    _lastSync = now;

                    // Prune pushed entries from the outbox and move dead letters
                    await CleanupOutboxAsync(stoppingToken);

                    // Gather telemetry counts for the ViewModel
                    var (pending, deadLetter) = await GetOutboxCountsAsync(stoppingToken);

                    // Reaching here means every step of the pass succeeded, so the error streak
                    // resets in the field and the status together. The counts were taken after
                    // cleanup, so rows just moved to _SyncDeadLetter are not also reported as
                    // pending.
                    _consecutiveErrors = 0;
                    _status.Update(s => s with
                    {
                        State = Models.SyncState.Idle,
                        IsReady = true,
                        LastSync = now,
                        PendingOutboxCount = pending,
                        DeadLetterCount = deadLetter,
                        LastError = null,
                        ConsecutiveErrors = 0,
                    });
                }
                else
                {
                    // A pass with no sync due still sets Idle, which replaces a Heartbeating state
                    // left by the heartbeat step.
                    _status.Update(s => s with { State = Models.SyncState.Idle });
                }
            });

            // Wait for either the normal poll interval (5s) or an immediate
            // signal from an outbox change. This gives ~5s worst-case latency
            // for non-UI writes without polling faster.
            await _syncSignal.WaitAsync(TimeSpan.FromSeconds(5), stoppingToken)
                .ConfigureAwait(false);
        }

        // Reached only when the loop sees cancellation between passes; a cancellation that
        // interrupts the semaphore wait ends the method by exception instead.
        _status.Update(s => s with { State = Models.SyncState.Stopped });
    }

    /// <summary>
    /// Creates the sync tables if they don't already exist.
    /// </summary>
    private async Task EnsureTablesAsync(CancellationToken ct)
    {
        // Every method builds its connection string from options the same way, so all sync tables
        // live in the same database file as the app's data.
        var connStr = _options.BuildConnectionString();
        await using var conn = new SqliteConnection(connStr);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // Every statement uses IF NOT EXISTS, so running this on each start leaves existing tables
        // and rows untouched. The unique (TableName, NaturalKey, FieldName) on _SyncFiles is what
        // the file upserts' ON CONFLICT targets, and _SyncMeta's primary key on Key does the same
        // for SetMetaAsync.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS _SyncOutbox (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                TableName TEXT NOT NULL,
                NaturalKey TEXT NOT NULL,
                Operation TEXT NOT NULL,
                RecordData TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL,
                IsPushed INTEGER NOT NULL DEFAULT 0,
                PushedAt TEXT,
                RetryCount INTEGER NOT NULL DEFAULT 0
            );

            CREATE TABLE IF NOT EXISTS _SyncMeta (
                Key TEXT PRIMARY KEY,
                Value TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS _SyncDeadLetter (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                TableName TEXT NOT NULL,
                NaturalKey TEXT NOT NULL,
                Operation TEXT NOT NULL,
                RecordData TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL,
                FailedAt TEXT NOT NULL,
                RetryCount INTEGER NOT NULL,
                FailureReason TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS _SyncConflicts (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                TableName TEXT NOT NULL,
                NaturalKey TEXT NOT NULL,
                LocalData TEXT NOT NULL DEFAULT '{}',
                IncomingData TEXT NOT NULL DEFAULT '{}',
                LocalUpdatedAt TEXT NOT NULL,
                IncomingUpdatedAt TEXT NOT NULL,
                SourceAppName TEXT NOT NULL DEFAULT '',
                DetectedAt TEXT NOT NULL,
                IsResolved INTEGER NOT NULL DEFAULT 0,
                Resolution TEXT,
                ResolvedAt TEXT
            );

            CREATE TABLE IF NOT EXISTS _SyncFiles (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                TableName TEXT NOT NULL,
                NaturalKey TEXT NOT NULL,
                FieldName TEXT NOT NULL,
                FileName TEXT NOT NULL,
                Sha256 TEXT NOT NULL,
                LocalPath TEXT NOT NULL,
                IsPushed INTEGER NOT NULL DEFAULT 0,
                RemoteId INTEGER,
                LastSyncedAt TEXT,
                UNIQUE(TableName, NaturalKey, FieldName)
            );
            """;
        // Microsoft.Data.Sqlite runs each statement of a multi-statement CommandText in turn, so
        // one call creates all five tables.
        await cmd.ExecuteNonQueryAsync(ct);

        // Add RetryCount column to existing _SyncOutbox tables that predate it
        await using var retryCmd = conn.CreateCommand();
        retryCmd.CommandText = """
            SELECT COUNT(*) FROM pragma_table_info('_SyncOutbox') WHERE name='RetryCount'
            """;
        var hasRetryCount = Convert.ToInt64(await retryCmd.ExecuteScalarAsync(ct)) > 0;
        if (!hasRetryCount)
        {
            await using var addRetryCol = conn.CreateCommand();
            // NOT NULL with a DEFAULT lets SQLite add the column to a table that already has rows;
            // existing entries start at zero retries.
            addRetryCol.CommandText = "ALTER TABLE _SyncOutbox ADD COLUMN RetryCount INTEGER NOT NULL DEFAULT 0";
            await addRetryCol.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Reads all unpushed outbox entries and sends them to the hub.
    /// Deduplicates to only the latest operation per entity.
    /// Marks entries as pushed after successful send.
    /// </summary>
    private async Task PushOutboxAsync(CancellationToken ct)
    {
        // Work is split into three phases so no SQLite connection is open while the hub push is in
        // flight.
        var connStr = _options.BuildConnectionString();

        List<SyncOutboxEntry> entries;

        // Phase 1: Read and close -- do NOT hold a connection during HTTP
        await using (var conn = new SqliteConnection(connStr))
        {
            await conn.OpenAsync(ct);

            entries = new List<SyncOutboxEntry>();
            await using var cmd = conn.CreateCommand();
            // Rows at or past MaxRetryCount are left out, so they wait for CleanupOutboxAsync
            // instead of being pushed again. Oldest rows come first and at most 500 are read, so a
            // larger backlog drains over several cycles.
            cmd.CommandText = """
                SELECT Id, TableName, NaturalKey, Operation, RecordData, UpdatedAt
                FROM _SyncOutbox
                WHERE IsPushed = 0 AND RetryCount < @maxRetry
                ORDER BY Id
                LIMIT 500
                """;
            cmd.Parameters.AddWithValue("@maxRetry", MaxRetryCount);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                entries.Add(new SyncOutboxEntry
                {
                    Id = reader.GetInt64(0),
                    TableName = reader.GetString(1),
                    NaturalKey = reader.GetString(2),
                    Operation = reader.GetString(3),
                    RecordData = reader.GetString(4),
                    UpdatedAt = DateTime.Parse(reader.GetString(5)),
                });
            }
        } // connection closed, freed to pool

        // An empty outbox ends the push without calling the hub or touching _SyncMeta or LastPush.
        if (entries.Count == 0)
            return;

        // Deduplicate: keep only the latest operation per entity.
        // Key: TableName + NaturalKey. Latest Id wins.
        var deduped = entries
            .GroupBy(e => (e.TableName, e.NaturalKey))
            .Select(g => g.OrderByDescending(e => e.Id).First())
            .ToList();

        // Only the highest Id per table and natural key is sent. Example: Id 10 updates Products
        // key A, Id 11 deletes it, Id 12 inserts key B; the hub receives 11 and 12, and all three
        // rows are marked pushed below.
        if (deduped.Count < entries.Count)
            _logger.LogDebug(
                "Outbox deduplication: {Original} entries collapsed to {Deduped}",
                entries.Count, deduped.Count);

        // Transform to hub DTO format
        var changes = deduped.Select(e => new PushChangeDto(
            e.TableName,
            e.NaturalKey,
            e.Operation,
            System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(e.RecordData),
            e.UpdatedAt)).ToList();

        // Phase 2: HTTP call -- not holding a DB connection
        var success = await _hub.PushChangesAsync(changes, ct);

        // Phase 3: Open fresh connection to mark as pushed
        if (success)
        {
            // Uses every id read, not only the deduplicated ones, so superseded entries are closed
            // out together with the entry that replaced them.
            var allIds = string.Join(",", entries.Select(e => e.Id));

            await using var conn = new SqliteConnection(connStr);
            await conn.OpenAsync(ct);

            await using var cmd = conn.CreateCommand();
            // The IN list is built from the Int64 ids read in phase 1, so one statement covers up
            // to 500 rows.
            cmd.CommandText = $"UPDATE _SyncOutbox SET IsPushed = 1, PushedAt = @now WHERE Id IN ({allIds})";
            // Stored in round-trip format so CleanupOutboxAsync can compare PushedAt as text
            // against a cutoff in the same format.
            cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
            await cmd.ExecuteNonQueryAsync(ct);

            // A second clock reading, taken after the update, is what both _SyncMeta and the
            // status record as the push time.
            var pushTime = DateTime.UtcNow;

            await using var metaCmd = conn.CreateCommand();
            // Upsert: the first successful push inserts the row and later ones overwrite its
            // value.
            metaCmd.CommandText = """
                INSERT INTO _SyncMeta (Key, Value) VALUES ('LastPushTimestamp', @val)
                ON CONFLICT(Key) DO UPDATE SET Value = @val
                """;
            metaCmd.Parameters.AddWithValue("@val", pushTime.ToString("o"));
            await metaCmd.ExecuteNonQueryAsync(ct);

            _status.Update(s => s with { LastPush = pushTime });

            // Logs the number read, which includes entries collapsed by deduplication.
            _logger.LogInformation("Pushed {Count} changes to hub", entries.Count);
        }
        else
        {
            // Increment retry count. Entries that exceed MaxRetryCount
            // will be excluded from future push queries and moved to
            // the dead letter table by CleanupOutboxAsync.
            var ids = string.Join(",", entries.Select(e => e.Id));

            // A failed push counts against every row read in phase 1, superseded ones included.
            // Example: a row that fails ten cycles in a row reaches RetryCount 10, drops out of
            // the `RetryCount < @maxRetry` query and is moved by the next cleanup.
            await using var conn = new SqliteConnection(connStr);
            await conn.OpenAsync(ct);

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = $"UPDATE _SyncOutbox SET RetryCount = RetryCount + 1 WHERE Id IN ({ids})";
            await cmd.ExecuteNonQueryAsync(ct);

            _logger.LogWarning(
                "Push failed -- incremented retry count for {Count} outbox entries",
                entries.Count);
        }
    }

    /// <summary>
    /// Pulls changes from the hub since the last pull timestamp,
    /// applies them to the local database, and updates the high-water mark.
    /// </summary>
    private async Task PullAndApplyAsync(CancellationToken ct)
    {
        // The same connection reads the high-water mark before the pull and writes the new one
        // after applying.
        await using var conn = new SqliteConnection(_options.BuildConnectionString());
        await conn.OpenAsync(ct);

        var lastTimestampStr = await GetMetaAsync(conn, "LastPullTimestamp", ct);
        // With no stored mark the pull starts from DateTime.MinValue, so the first pull asks the
        // hub for everything after that point.
        var since = lastTimestampStr is not null
            ? DateTime.Parse(lastTimestampStr)
            : DateTime.MinValue;

        var response = await _hub.PullChangesAsync(since, ct);

        // A null response or empty change list leaves the mark unchanged, so the next pull asks
        // again from the same point.
        if (response is null || response.Changes.Count == 0)
            return;

        // If applying throws, the mark below is never written and the same changes are pulled
        // again next cycle; an applied count below the total still advances the mark.
        var applied = await _applicator.ApplyChangesAsync(response.Changes, ct);

        // The new mark is the hub's SyncedAt rather than the local clock, so the next request uses
        // the time the hub reported.
        await SetMetaAsync(conn, "LastPullTimestamp", response.SyncedAt.ToString("o"), ct);

        _status.Update(s => s with { LastPull = response.SyncedAt });

        _logger.LogInformation(
            "Pulled and applied {Applied}/{Total} changes from hub",
            applied, response.Changes.Count);
    }

    /// <summary>
    /// Checks the _SyncMeta table for the InitialSeedDone flag.
    /// If missing, scans all syncable tables and pushes existing records
    /// to the hub so it gets a baseline snapshot.
    /// Idempotent -- only runs once per database.
    /// </summary>
    private async Task InitialSeedAsync(CancellationToken ct)
    {
        // Connection 1: Check if seed already done
        await using (var conn = new SqliteConnection(_options.BuildConnectionString()))
        {
            // The stored value is a timestamp, but only the row's presence is tested; any value
            // counts as done.
            await conn.OpenAsync(ct);
            var seedDone = await GetMetaAsync(conn, "InitialSeedDone", ct);
            if (seedDone is not null)
            {
                _logger.LogDebug("Initial seed already completed, skipping");
                return;
            }
        }

        _logger.LogInformation("Starting initial seed -- pushing all existing data to hub");

        // Get syncable tables from hub
        var syncableTables = await _hub.GetSyncableTablesAsync(ct);
        // Returns without setting the flag, so the seed runs again on the next start or reseed
        // request.
        if (syncableTables is null || syncableTables.Count == 0)
        {
            _logger.LogWarning("Could not fetch syncable tables from hub, deferring initial seed");
            return;
        }

        // Get actual table names from the database
        List<string> dbTables;
        await using (var conn = new SqliteConnection(_options.BuildConnectionString()))
        {
            await conn.OpenAsync(ct);
            dbTables = new List<string>();
            await using var cmd = conn.CreateCommand();
            // Tables whose names start with an underscore, such as _SyncOutbox, are skipped; the
            // ESCAPE clause is needed because a bare _ in LIKE matches any character. SQLite's own
            // tables and the EF migrations history are left out too.
            cmd.CommandText =
                "SELECT name FROM sqlite_master WHERE type='table' " +
                "AND name NOT LIKE '\\_%' ESCAPE '\\' AND name NOT LIKE 'sqlite_%' AND name != '__EFMigrationsHistory'";
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                dbTables.Add(reader.GetString(0));
        } // connection closed

        // A table is seeded only if it exists locally, the hub lists it (ignoring case),
        // NaturalKeyMap knows its key columns and ExcludedTables does not contain it.
        var matchedTables = dbTables
            .Where(t => syncableTables.Contains(t, StringComparer.OrdinalIgnoreCase))
            .Where(t => NaturalKeyMap.GetKeyColumns(t) is not null)
            .Where(t => !_options.ExcludedTables.Contains(t))
            .ToList();

        // Counts rows in batches the hub accepted, used only for the final log line.
        var totalPushed = 0;

        foreach (var table in matchedTables)
        {
            // Cancellation is checked between tables; inside a table the reads and pushes take the
            // token themselves.
            ct.ThrowIfCancellationRequested();

            var changes = new List<PushChangeDto>();
            await using (var conn = new SqliteConnection(_options.BuildConnectionString()))
            {
                await conn.OpenAsync(ct);
                await using var cmd = conn.CreateCommand();
                // Names come from sqlite_master and passed the hub-list match; brackets let names
                // with spaces or reserved words through.
                cmd.CommandText = $"SELECT * FROM [{table}]";
                await using var reader = await cmd.ExecuteReaderAsync(ct);

                while (await reader.ReadAsync(ct))
                {
                    // Build dictionary for natural key resolution
                    var row = new Dictionary<string, object?>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Every column, the local primary key included, goes into the payload;
                        // DBNull becomes null so it serializes as JSON null.
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }

                    // Rows for which no natural key can be built are skipped and never reach the
                    // hub.
                    var naturalKey = await NaturalKeyMap.BuildNaturalKeyResolvedAsync(table, row, conn, ct);
                    if (naturalKey is null)
                        continue;

                    // Falls back to the current UTC time when the row has no UpdatedAt column,
                    // holds null there, or holds text DateTime.TryParse rejects.
                    var updatedAt = row.TryGetValue("UpdatedAt", out var ua)
                        && ua is not null
                        && DateTime.TryParse(ua.ToString(), out var parsed)
                            ? parsed
                            : DateTime.UtcNow;

                    // Every seeded row is sent as an Insert. Serializing the dictionary and
                    // parsing it back turns the row into the JsonElement the DTO carries.
                    changes.Add(new PushChangeDto(
                        table,
                        naturalKey,
                        "Insert",
                        System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(
                            System.Text.Json.JsonSerializer.Serialize(row)),
                        updatedAt));

                    // Push in batches of 200 to avoid overwhelming the hub
                    if (changes.Count >= 200)
                    {
                        // Example: a table of 450 keyed rows goes out as 200, 200 and then 50 in
                        // the remainder push below. A failed batch returns at once without setting
                        // the flag, so batches already accepted are sent again on the next seed
                        // attempt.
                        var ok = await _hub.PushChangesAsync(changes, ct);
                        if (!ok)
                        {
                            _logger.LogWarning("Initial seed push failed for {Table}, will retry next startup", table);
                            return;
                        }
                        totalPushed += changes.Count;
                        // Clearing reuses the list for the next batch of the same table.
                        changes.Clear();
                    }
                }

                // Push remaining batch
                if (changes.Count > 0)
                {
                    var ok = await _hub.PushChangesAsync(changes, ct);
                    if (!ok)
                    {
                        _logger.LogWarning("Initial seed push failed for {Table}, will retry next startup", table);
                        return;
                    }
                    totalPushed += changes.Count;
                }
            }

            _logger.LogInformation("Initial seed: pushed {Table} to hub", table);
        }

        // Mark seed as done
        await using (var conn = new SqliteConnection(_options.BuildConnectionString()))
        {
            await conn.OpenAsync(ct);
            // Written only after every matched table has been pushed in full; any early return
            // above leaves the seed open.
            await SetMetaAsync(conn, "InitialSeedDone", DateTime.UtcNow.ToString("o"), ct);
        }

        // Status and database flag now agree, matching what CheckSeedDoneAsync would read.
        _status.Update(s => s with { InitialSeedDone = true });
        _logger.LogInformation(
            "Initial seed complete -- pushed {Total} records across {Tables} tables",
            totalPushed, matchedTables.Count);
    }

    /// <summary>
    /// Clears the InitialSeedDone flag so that InitialSeedAsync runs again,
    /// re-pushing all existing records to the hub.
    /// </summary>
    private async Task ClearSeedFlagAsync(CancellationToken ct)
    {
        await using var conn = new SqliteConnection(_options.BuildConnectionString());
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // Deleting the row is enough, since both InitialSeedAsync and CheckSeedDoneAsync test only
        // whether the key exists.
        cmd.CommandText = "DELETE FROM _SyncMeta WHERE Key = 'InitialSeedDone'";
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Removes pushed entries older than 7 days and moves entries that
    /// exceed <see cref="MaxRetryCount"/> to the dead letter table. This
    /// prevents the outbox from growing unbounded.
    /// </summary>
    private async Task CleanupOutboxAsync(CancellationToken ct)
    {
        // Runs after every full sync pass; the purge and the dead-letter move share one
        // connection.
        await using var conn = new SqliteConnection(_options.BuildConnectionString());
        await conn.OpenAsync(ct);

        // Purge old pushed entries
        var cutoff = DateTime.UtcNow.AddDays(-7).ToString("o");
        await using var purgeCmd = conn.CreateCommand();
        // PushedAt and the cutoff both come from DateTime.UtcNow.ToString("o"), so their text
        // sorts in time order and a string comparison finds rows pushed more than seven days ago.
        // Unpushed rows are never purged here.
        purgeCmd.CommandText = "DELETE FROM _SyncOutbox WHERE IsPushed = 1 AND PushedAt < @cutoff";
        purgeCmd.Parameters.AddWithValue("@cutoff", cutoff);
        await purgeCmd.ExecuteNonQueryAsync(ct);

        // Move entries that have exceeded the retry limit to dead letter
        await using var deadReadCmd = conn.CreateCommand();
        // Selects exactly the rows the push query excludes: unpushed, with RetryCount at or above
        // the limit.
        deadReadCmd.CommandText = """
            SELECT Id, TableName, NaturalKey, Operation, RecordData, UpdatedAt, RetryCount
            FROM _SyncOutbox
            WHERE IsPushed = 0 AND RetryCount >= @maxRetry
            """;
        deadReadCmd.Parameters.AddWithValue("@maxRetry", MaxRetryCount);

        // Ids are collected so the outbox rows are deleted only after they have been copied and
        // the reader is closed.
        var deadIds = new List<long>();
        await using (var deadReader = await deadReadCmd.ExecuteReaderAsync(ct))
        {
            // One timestamp is shared by every row moved in this pass.
            var failedAt = DateTime.UtcNow.ToString("o");
            while (await deadReader.ReadAsync(ct))
            {
                var id = deadReader.GetInt64(0);
                deadIds.Add(id);

                // Inserts run on the same connection while the reader is still open; each
                // dead-letter row copies the outbox columns as stored and keeps the retry count.
                await using var insertDeadLetterCmd = conn.CreateCommand();
                insertDeadLetterCmd.CommandText = """
                    INSERT INTO _SyncDeadLetter (TableName, NaturalKey, Operation, RecordData, UpdatedAt, FailedAt, RetryCount, FailureReason)
                    VALUES (@table, @key, @op, @data, @updatedAt, @failedAt, @retryCount, @reason)
                    """;
                insertDeadLetterCmd.Parameters.AddWithValue("@table", deadReader.GetString(1));
                insertDeadLetterCmd.Parameters.AddWithValue("@key", deadReader.GetString(2));
                insertDeadLetterCmd.Parameters.AddWithValue("@op", deadReader.GetString(3));
                insertDeadLetterCmd.Parameters.AddWithValue("@data", deadReader.GetString(4));
                insertDeadLetterCmd.Parameters.AddWithValue("@updatedAt", deadReader.GetString(5));
                insertDeadLetterCmd.Parameters.AddWithValue("@failedAt", failedAt);
                insertDeadLetterCmd.Parameters.AddWithValue("@retryCount", deadReader.GetInt64(6));
                // Every moved row gets the same reason text, built from the limit constant.
                insertDeadLetterCmd.Parameters.AddWithValue("@reason", $"Exceeded {MaxRetryCount} push retries -- hub unreachable or rejecting");
                await insertDeadLetterCmd.ExecuteNonQueryAsync(ct);
            }
        }

        // When no row reached the limit, no delete runs and nothing is logged.
        if (deadIds.Count > 0)
        {
            var ids = string.Join(",", deadIds);
            await using var deleteCmd = conn.CreateCommand();
            deleteCmd.CommandText = $"DELETE FROM _SyncOutbox WHERE Id IN ({ids})";
            await deleteCmd.ExecuteNonQueryAsync(ct);

            _logger.LogWarning(
                "Moved {Count} dead-letter entries to _SyncDeadLetter (exceeded {MaxRetry} retries)",
                deadIds.Count, MaxRetryCount);
        }
    }

    /// <summary>
    /// Called once after the startup seed attempt to fill the status; true means the flag row
    /// exists, whatever its value.
    /// </summary>
    private async Task<bool> CheckSeedDoneAsync(CancellationToken ct)
    {
        await using var conn = new SqliteConnection(_options.BuildConnectionString());
        await conn.OpenAsync(ct);
        var seedDone = await GetMetaAsync(conn, "InitialSeedDone", ct);
        return seedDone is not null;
    }

    /// <summary>
    /// Returns the count of pending (unpushed) outbox entries and
    /// the total count of dead letter entries.
    /// </summary>
    private async Task<(int Pending, int DeadLetter)> GetOutboxCountsAsync(CancellationToken ct)
    {
        await using var conn = new SqliteConnection(_options.BuildConnectionString());
        await conn.OpenAsync(ct);

        await using var pendingCmd = conn.CreateCommand();
        // Counts every unpushed row; it runs after cleanup, so in the normal flow these are rows
        // still below the retry limit.
        pendingCmd.CommandText = "SELECT COUNT(*) FROM _SyncOutbox WHERE IsPushed = 0";
        var pending = Convert.ToInt32(await pendingCmd.ExecuteScalarAsync(ct));

        await using var deadCmd = conn.CreateCommand();
        deadCmd.CommandText = "SELECT COUNT(*) FROM _SyncDeadLetter";
        // No code in this class deletes dead-letter rows, so this count only grows.
        var deadLetter = Convert.ToInt32(await deadCmd.ExecuteScalarAsync(ct));

        return (pending, deadLetter);
    }

    /// <summary>
    /// Reads a value from the sync metadata table.
    /// </summary>
    private static async Task<string?> GetMetaAsync(
        SqliteConnection conn, string key, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM _SyncMeta WHERE Key = @key";
        cmd.Parameters.AddWithValue("@key", key);
        // Returns null when the key is missing; a value that is not text also comes back null
        // because of the `as string` cast.
        return (await cmd.ExecuteScalarAsync(ct)) as string;
    }

    /// <summary>
    /// Upserts a value in the sync metadata table.
    /// </summary>
    private static async Task SetMetaAsync(
        SqliteConnection conn, string key, string value, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        // Relies on Key being the primary key so ON CONFLICT turns a repeated key into an update.
        cmd.CommandText = """
            INSERT INTO _SyncMeta (Key, Value) VALUES (@key, @value)
            ON CONFLICT(Key) DO UPDATE SET Value = @value
            """;
        cmd.Parameters.AddWithValue("@key", key);
        cmd.Parameters.AddWithValue("@value", value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // ============================================================
    // ── File Sync ───────────────────────────────────────────────
    // ============================================================

    /// <summary>
    /// Scans configured <see cref="SyncClientOptions.FilePathFields"/> for
    /// local file paths that haven't been pushed to the hub yet.
    /// For each unpushed file: computes SHA-256, uploads via multipart,
    /// and updates the _SyncFiles tracking table.
    /// </summary>
    private async Task PushPendingFilesAsync(CancellationToken ct)
    {
        // One connection serves the scan, natural-key building and tracking upserts for every
        // configured table/field pair.
        await using var conn = new SqliteConnection(_options.BuildConnectionString());
        await conn.OpenAsync(ct);

        foreach (var (tableName, fieldNames) in _options.FilePathFields)
        {
            foreach (var fieldName in fieldNames)
            {
                // Find records that have a non-empty file path in this field
                // and are either not yet tracked or haven't been pushed; at most 50 files a cycle,
                // counting only files that exist here, so rows naming missing files never crowd out the rest
                await using var scanCmd = conn.CreateCommand();
                // Table and field names from configuration are bracketed into the SQL; only the
                // tracking filters are parameters. The LEFT JOIN matches on the current path, so a
                // record is picked when its path has no tracking row or that row is unpushed, and
                // a changed path makes the record eligible again. Column 0 is the tracking id,
                // column 1 the path, and the table's own columns start at index 2.
                scanCmd.CommandText = $"""
                    SELECT sf.Id, t.[{fieldName}], t.*
                    FROM [{tableName}] t
                    LEFT JOIN _SyncFiles sf ON sf.TableName = @table AND sf.FieldName = @field
                        AND sf.LocalPath = t.[{fieldName}]
                    WHERE t.[{fieldName}] IS NOT NULL AND t.[{fieldName}] != ''
                        AND (sf.Id IS NULL OR sf.IsPushed = 0)
                    """;
                scanCmd.Parameters.AddWithValue("@table", tableName);
                scanCmd.Parameters.AddWithValue("@field", fieldName);

                // Collect files to push first, then push them once the reader is closed.
                var filesToPush = new List<(string localPath, string naturalKey, string fileName, string sha256)>();

                try
                {
                    await using var reader = await scanCmd.ExecuteReaderAsync(ct);
                    // The count test runs before ReadAsync, so reading stops as soon as 50 files
                    // are queued for this field.
                    while (filesToPush.Count < 50 && await reader.ReadAsync(ct))
                    {
                        var localPath = reader.GetString(1);
                        // Missing files are skipped without a tracking row, so they are checked
                        // again on every cycle.
                        if (!File.Exists(localPath))
                            continue;

                        // Build natural key from the record
                        var row = new Dictionary<string, object?>();
                        // Starting at 2 leaves out the join columns, so the dictionary holds only
                        // the table's own fields for key building.
                        for (int i = 2; i < reader.FieldCount; i++)
                            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);

                        var naturalKey = await NaturalKeys.NaturalKeyMap.BuildNaturalKeyResolvedAsync(tableName, row, conn, ct);
                        if (naturalKey is null)
                            continue;

                        // Compute SHA-256 while the file is accessible; a file that can't be read now
                        // (locked, say) is left for a later cycle and the others still go
                        string sha256;
                        try { sha256 = await ComputeSha256Async(localPath, ct); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            _logger.LogWarning(ex, "Could not read {Path}, pushing it later", localPath);
                            continue;
                        }
                        // Only the file name is sent; the directory part of the local path stays
                        // on this machine.
                        var fileName = Path.GetFileName(localPath);
                        filesToPush.Add((localPath, naturalKey, fileName, sha256));
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during the scan, such as a missing table or column, drops the
                    // files queued so far for this pair and moves on to the next field.
                    _logger.LogDebug(ex, "File scan failed for {Table}.{Field} (table may not exist)",
                        tableName, fieldName);
                    continue;
                }

                // Now push files -- the reader is already closed
                foreach (var (localPath, naturalKey, fileName, sha256) in filesToPush)
                {
                    // Cancellation is checked before each upload.
                    ct.ThrowIfCancellationRequested();

                    // The size comes from a fresh FileInfo at upload time, and the MIME type is
                    // picked from the extension.
                    var metadata = new FilePushMetadata(
                        tableName,
                        naturalKey,
                        fieldName,
                        fileName,
                        sha256,
                        new FileInfo(localPath).Length,
                        MimeType(fileName));

                    var pushed = await _hub.PushFileAsync(metadata, localPath, ct);
                    // A failed upload writes nothing, so the next scan finds the file again and
                    // retries it.
                    if (pushed)
                    {
                        // Record push in _SyncFiles
                        await using var upsertCmd = conn.CreateCommand();
                        // Keyed on table, natural key and field, so a new file for the same field
                        // replaces the tracking row instead of adding one; IsPushed = 1 keeps it
                        // out of later scans while its path stays the same.
                        upsertCmd.CommandText = """
                            INSERT INTO _SyncFiles (TableName, NaturalKey, FieldName, FileName, Sha256, LocalPath, IsPushed, LastSyncedAt)
                            VALUES (@table, @nk, @field, @fileName, @sha256, @localPath, 1, @now)
                            ON CONFLICT(TableName, NaturalKey, FieldName) DO UPDATE SET
                                FileName = @fileName, Sha256 = @sha256, LocalPath = @localPath, IsPushed = 1, LastSyncedAt = @now
                            """;
                        upsertCmd.Parameters.AddWithValue("@table", tableName);
                        upsertCmd.Parameters.AddWithValue("@nk", naturalKey);
                        upsertCmd.Parameters.AddWithValue("@field", fieldName);
                        upsertCmd.Parameters.AddWithValue("@fileName", fileName);
                        upsertCmd.Parameters.AddWithValue("@sha256", sha256);
                        upsertCmd.Parameters.AddWithValue("@localPath", localPath);
                        upsertCmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                        await upsertCmd.ExecuteNonQueryAsync(ct);

                        _logger.LogInformation("Pushed file: {Table}/{NK}/{Field} ({FileName})",
                            tableName, naturalKey, fieldName, fileName);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Downloads file attachments from the hub that don't exist locally
    /// or have a different hash. Used for cross-app file sharing.
    /// </summary>
    private async Task PullNewFilesAsync(CancellationToken ct)
    {
        await using var conn = new SqliteConnection(_options.BuildConnectionString());
        await conn.OpenAsync(ct);

        // Kept apart from LastPullTimestamp, so file and record pulls advance independently.
        var lastFilePull = await GetMetaAsync(conn, "LastFilePullTimestamp", ct);
        var since = lastFilePull is not null ? DateTime.Parse(lastFilePull) : DateTime.MinValue;

        // After the loop the mark is set to the hub's SyncedAt; an exception inside the loop skips
        // that, so the whole list is requested again next cycle.
        var response = await _hub.PullFileListAsync(since, ct);
        // An empty list returns before the storage directory is created or the mark is moved.
        if (response is null || response.Files.Count == 0)
            return;

        // The null-forgiving operator rests on the caller's check that FileStorageDirectory is
        // set.
        var storageDir = _options.FileStorageDirectory!;
        Directory.CreateDirectory(storageDir);

        foreach (var file in response.Files)
        {
            ct.ThrowIfCancellationRequested();

            // Check if we already have this exact version locally
            await using var checkCmd = conn.CreateCommand();
            checkCmd.CommandText = """
                SELECT Sha256, LocalPath FROM _SyncFiles
                WHERE TableName = @table AND NaturalKey = @nk AND FieldName = @field
                """;
            checkCmd.Parameters.AddWithValue("@table", file.TableName);
            checkCmd.Parameters.AddWithValue("@nk", file.NaturalKey);
            checkCmd.Parameters.AddWithValue("@field", file.FieldName);

            // Stays null when no tracking row exists, so the comparison below fails and the file
            // is downloaded.
            string? existingSha256 = null;
            await using (var reader = await checkCmd.ExecuteReaderAsync(ct))
            {
                if (await reader.ReadAsync(ct))
                    existingSha256 = reader.GetString(0);
            }

            // Ordinal, case-sensitive comparison against the hub's hash; hashes computed in this
            // class are lowercase hex.
            if (existingSha256 == file.Sha256)
            {
                _logger.LogDebug("File already up-to-date: {Table}/{NK}/{Field}",
                    file.TableName, file.NaturalKey, file.FieldName);
                continue;
            }

            // Build local path: storage/{tableName}/{fileName}, kept inside the storage folder
            var tableStorageDir = Path.Combine(storageDir, file.TableName);
            var localPath = Path.Combine(tableStorageDir, file.FileName);
            // Both paths are made absolute and the root gets exactly one trailing separator, so a
            // table or file name with ".." parts, or a rooted name, that resolves outside the root
            // is refused. The added separator also stops a sibling folder whose name merely starts
            // with the root's name from passing.
            if (!Path.GetFullPath(localPath).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(storageDir)) + Path.DirectorySeparatorChar))
            {
                _logger.LogWarning("Skipping file {Table}/{FileName}: its path leads out of the storage folder", file.TableName, file.FileName);
                continue;
            }
            Directory.CreateDirectory(tableStorageDir);

            // Handle name collisions (same original name, different content)
            if (File.Exists(localPath))
            {
                var ext = Path.GetExtension(file.FileName);
                var nameOnly = Path.GetFileNameWithoutExtension(file.FileName);
                // Example: if photo.jpg already exists, the download goes to "photo_" plus the
                // first eight characters of the hub's hash plus ".jpg", so the existing file is
                // not overwritten.
                localPath = Path.Combine(tableStorageDir, $"{nameOnly}_{file.Sha256[..8]}{ext}");
            }

            var downloaded = await _hub.DownloadFileAsync(file.Id, localPath, ct);
            if (downloaded)
            {
                // IsPushed = 1 marks a downloaded file as already on the hub, so
                // PushPendingFilesAsync does not upload it back; RemoteId keeps the hub's id.
                await using var upsertCmd = conn.CreateCommand();
                upsertCmd.CommandText = """
                    INSERT INTO _SyncFiles (TableName, NaturalKey, FieldName, FileName, Sha256, LocalPath, IsPushed, RemoteId, LastSyncedAt)
                    VALUES (@table, @nk, @field, @fileName, @sha256, @localPath, 1, @remoteId, @now)
                    ON CONFLICT(TableName, NaturalKey, FieldName) DO UPDATE SET
                        FileName = @fileName, Sha256 = @sha256, LocalPath = @localPath, IsPushed = 1, RemoteId = @remoteId, LastSyncedAt = @now
                    """;
                upsertCmd.Parameters.AddWithValue("@table", file.TableName);
                upsertCmd.Parameters.AddWithValue("@nk", file.NaturalKey);
                upsertCmd.Parameters.AddWithValue("@field", file.FieldName);
                upsertCmd.Parameters.AddWithValue("@fileName", file.FileName);
                upsertCmd.Parameters.AddWithValue("@sha256", file.Sha256);
                upsertCmd.Parameters.AddWithValue("@localPath", localPath);
                upsertCmd.Parameters.AddWithValue("@remoteId", file.Id);
                upsertCmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                await upsertCmd.ExecuteNonQueryAsync(ct);

                // Update the record's file path column to the new local path
                if (_options.FilePathFields.TryGetValue(file.TableName, out var pathFields)
                    && pathFields.Contains(file.FieldName))
                {
                    // Only fields listed in FilePathFields are rewritten to point at the
                    // downloaded copy; any other field gets only the tracking row.
                    await UpdateEntityFilePathAsync(conn, file.TableName, file.NaturalKey, file.FieldName, localPath, ct);
                }

                _logger.LogInformation("Downloaded file: {Table}/{NK}/{Field} → {LocalPath}",
                    file.TableName, file.NaturalKey, file.FieldName, localPath);
            }
        }

        // Update the file sync timestamp
        await SetMetaAsync(conn, "LastFilePullTimestamp", response.SyncedAt.ToString("o"), ct);
    }

    /// <summary>
    /// Helper to update the entity's file path column after downloading a file.
    /// </summary>
    private async Task UpdateEntityFilePathAsync(
        SqliteConnection conn, string tableName, string naturalKey,
        string fieldName, string localPath, CancellationToken ct)
    {
        // Without known key columns no row can be matched, so nothing is updated.
        var keyCols = NaturalKeys.NaturalKeyMap.GetKeyColumns(tableName);
        if (keyCols is null) return;

        // Keys are '|'-joined and carry parent business keys in FK parts; resolve those to local ids.
        var (localKey, _) = await NaturalKeys.NaturalKeyMap.ResolveNaturalKeyForPullAsync(tableName, naturalKey, conn, ct);
        // A null resolution yields an empty array, which then fails the length check below.
        var naturalKeyParts = localKey is null ? [] : NaturalKeys.NaturalKeyMap.SplitKey(localKey);
        // Parts must match key columns one to one. Example: key columns [OrderId, LineNo] with
        // resolved parts ["42", "3"] give WHERE [OrderId] = @k0 AND [LineNo] = @k1.
        if (naturalKeyParts.Length != keyCols.Length) return;

        var whereClauses = string.Join(" AND ", keyCols.Select((col, i) => $"[{col}] = @k{i}"));

        await using var updateCmd = conn.CreateCommand();
        // Table, field and key column names are bracketed into the SQL, while the path and key
        // values go in as parameters; when no row matches, nothing changes.
        updateCmd.CommandText = $"UPDATE [{tableName}] SET [{fieldName}] = @path WHERE {whereClauses}";
        updateCmd.Parameters.AddWithValue("@path", localPath);
        for (int i = 0; i < keyCols.Length; i++)
            updateCmd.Parameters.AddWithValue($"@k{i}", naturalKeyParts[i]);

        await updateCmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Hashes the whole file; PushPendingFilesAsync handles the IOException and
    /// UnauthorizedAccessException this can raise.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct)
    {
        // FileShare.Read lets other readers keep the file open but fails while another handle has
        // it open for writing; the 64 KiB buffer and async flag suit streaming large files.
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct);
        // A SHA-256 digest is 32 bytes, giving 64 lowercase hex characters, the form compared
        // against hub hashes in PullNewFilesAsync.
        return Convert.ToHexStringLower(hash);
    }

    private static string MimeType(string fileName)
    {
        // Lower-casing makes the match ignore case, so REPORT.PDF maps like report.pdf; a name
        // without an extension gives an empty string and falls to the default.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext switch
        {
            ".pdf" => "application/pdf",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".csv" => "text/csv",
            ".txt" => "text/plain",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// Wraps an operation in error handling so the background service
    /// never crashes -- failures are logged and retried next cycle.
    /// </summary>
    private async Task SafeExecuteAsync(Func<Task> action)
    {
        // Catching here keeps one failed step from ending ExecuteAsync and with it the hosted
        // service. Any OperationCanceledException, TaskCanceledException included, returns without
        // touching the error count or status.
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            // Shutting down -- nothing to report
            return;
        }
        catch (Exception ex)
        {
            // Example: three failing cycles in a row show ConsecutiveErrors = 3 until a full pass
            // resets it to 0.
            _consecutiveErrors++;
            // Disconnected is set for every error, local database failures included, and the
            // exception message becomes LastError.
            _status.Update(s => s with
            {
                State = Models.SyncState.Disconnected,
                LastError = ex.Message,
                ConsecutiveErrors = _consecutiveErrors,
            });
            _logger.LogWarning(ex, "SyncAgent cycle error (will retry)");
        }
    }
}
