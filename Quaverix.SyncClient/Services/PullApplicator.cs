using System.Globalization;
using System.Text.Json;
using Quaverix.SyncClient.Interceptors;
using Quaverix.SyncClient.Models;
using Quaverix.SyncClient.NaturalKeys;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Quaverix.SyncClient.Services;

/// <summary>
/// Applies pulled changes from the cloud server to the local SQLite database.
/// Apply order: DELETEs in reverse topological order (children first, parents later),
/// then INSERTs/UPDATEs topologically sorted (parents first, children later).
/// Sets IsSyncApplying to prevent the change tracker from re-tracking pulled changes.
/// </summary>
public class PullApplicator : IPullApplicator
{
    /// <summary>
    /// Tables shared across companies (Companies, Users, UserCompanies).
    /// Near-simultaneous edits on these tables are recorded in _SyncConflicts.
    /// </summary>
    private static readonly HashSet<string> SharedTables =
        new(StringComparer.OrdinalIgnoreCase) { "Companies", "Users", "UserCompanies" };

    /// <summary>
    /// Last-write-wins conflict detection window. If an incoming record's timestamp
    /// is within this period of the local record's timestamp on a shared table, it's a
    /// true conflict — log it to _SyncConflicts for user resolution.
    /// </summary>
    private static readonly TimeSpan ConflictWindow = TimeSpan.FromMinutes(10);

    /// <summary>Tables with soft-delete (IsDeleted column exists in schema).</summary>
    private static readonly HashSet<string> SoftDeleteTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "Accounts", "JournalEntries", "Contacts", "Invoices", "Expenses", "Employees"
    };

    private readonly SyncClientOptions _options;
    private readonly ILogger<PullApplicator> _logger;

    public PullApplicator(IOptions<SyncClientOptions> options, ILogger<PullApplicator> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    public async Task<int> ApplyChangesAsync(
        IReadOnlyList<PullChangeDto> changes,
        CancellationToken ct = default)
    {
        if (changes.Count == 0) return 0;

        // Prevent change tracker from re-tracking pulled changes
        SyncSaveChangesInterceptor.IsSyncApplying.Value = true;
        // The flag is reset in finally so an exception cannot leave later local saves untracked.
        try
        {
            return await ApplyCoreAsync(changes, ct);
        }
        finally
        {
            SyncSaveChangesInterceptor.IsSyncApplying.Value = false;
        }
    }

    private async Task<int> ApplyCoreAsync(IReadOnlyList<PullChangeDto> changes, CancellationToken ct)
    {
        var applied = 0;

        // Several changes for one table and natural key in a batch: only the newest (highest
        // LedgerId) is applied, as the push keeps only the latest outbox entry per entity.
        changes = changes.GroupBy(c => (c.TableName, c.NaturalKey)).Select(g => g.MaxBy(c => c.LedgerId)!).ToList();

        // Two-pass apply to respect FK constraints:
        // Pass 1: DELETE in reverse order (children first, parents later)
        // Pass 2: INSERT/UPDATE in dependency order (parents first, children later)
        var upserts = changes
            .Where(c => c.Operation != "Delete")
            .OrderBy(c => TableOrder.GetValueOrDefault(c.TableName, 99))
            .ToList();

        var deletes = changes
            .Where(c => c.Operation == "Delete")
            .OrderByDescending(c => TableOrder.GetValueOrDefault(c.TableName, 99))
            .ToList();

        // All deletes run before any upsert, so a row deleted and re-added in the same batch is
        // re-inserted rather than removed afterwards.
        var ordered = deletes.Concat(upserts).ToList(); // DELETEs first, then UPSERTs

        await using var conn = new SqliteConnection(_options.BuildConnectionString());
        await conn.OpenAsync(ct);

        // Cache local table columns to filter out schema-mismatched fields (avoids N pragma queries)
        var tableColumnsCache = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            var fkSkipped = new List<PullChangeDto>();

            // Each change is applied inside one transaction; a change that fails for a reason
            // other than a constraint is logged and skipped without aborting the batch.
            foreach (var change in ordered)
                applied += await TryApplyChangeAsync(conn, change, tableColumnsCache, fkSkipped, ct);

            // Retry FK-skipped changes — on the first batch, parent records may not exist yet.
            // This second pass retries all FK failures; those that still fail indicate a real
            // missing parent (not just a sort-order issue) and are dropped after the retry.
            if (fkSkipped.Count > 0)
            {
                _logger.LogInformation("Retrying {Count} FK-skipped changes", fkSkipped.Count);
                var retrySkipped = new List<PullChangeDto>();
                // Retries go into a fresh list, so each change is retried at most once; those
                // failing again are only logged, and the log lists at most ten of them.
                foreach (var change in fkSkipped)
                    applied += await TryApplyChangeAsync(conn, change, tableColumnsCache, retrySkipped, ct);

                if (retrySkipped.Count > 0)
                    _logger.LogWarning("{Count} changes still failed after FK retry — parent records may not exist locally: {Tables}",
                        retrySkipped.Count,
                        string.Join(", ", retrySkipped.Select(c => $"{c.TableName}:{c.NaturalKey}").Take(10)));
            }

            // Commit only after both passes; an exception escaping TryApplyChangeAsync, such as
            // cancellation, rolls back every change in the batch.
            await tx.CommitAsync(ct);
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }

        return applied;
    }

    private async Task<int> TryApplyChangeAsync(
        SqliteConnection conn,
        PullChangeDto change,
        Dictionary<string, HashSet<string>> tableColumnsCache,
        List<PullChangeDto> fkSkipped,
        CancellationToken ct)
    {
        try
        {
            var keyColumns = NaturalKeyMap.GetKeyColumns(change.TableName);
            if (keyColumns is null)
            {
                _logger.LogDebug("No natural key mapping for {Table}, skipping", change.TableName);
                return 0;
            }

            var naturalKey = change.NaturalKey;

            // ── FK Resolution: resolve nested natural keys to local integer IDs ──
            Dictionary<string, object?>? fkResolvedIntColumns = null;
            // Tables whose natural key embeds parent keys must have those parents present locally;
            // an unresolved parent defers the change to the retry pass instead of failing it.
            if (NaturalKeyMap.GetFkResolutions(change.TableName) is not null)
            {
                var (resolvedKey, fkInts) = await NaturalKeyMap.ResolveNaturalKeyForPullAsync(
                    change.TableName, naturalKey, conn, ct);

                if (resolvedKey is null)
                {
                    _logger.LogDebug("Could not resolve FK natural key for {Table} key={Key}, parent may not exist locally — deferring",
                        change.TableName, change.NaturalKey);
                    fkSkipped.Add(change);
                    return 0;
                }

                naturalKey = resolvedKey;
                fkResolvedIntColumns = fkInts;
            }

            if (change.Operation == "Delete")
            {
                if (SoftDeleteTables.Contains(change.TableName))
                    await SoftDeleteByNaturalKeyAsync(conn, change.TableName, naturalKey, keyColumns, change.SourceUpdatedAt, ct);
                else
                    await DeleteByNaturalKeyAsync(conn, change.TableName, naturalKey, keyColumns, ct);

                return 1;
            }

            // Parse incoming record data
            var recordDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(change.RecordData);
            // A JSON null payload counts as not applied and is not retried.
            if (recordDict is null) return 0;

            // Get local table columns (cached per sync batch) and filter out fields that don't match
            if (!tableColumnsCache.TryGetValue(change.TableName, out var localColumns))
            {
                localColumns = await GetTableColumnsAsync(conn, change.TableName, ct);
                tableColumnsCache[change.TableName] = localColumns;
            }

            var filteredRecord = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            var newRowOnly = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            var skipFields = _options.SkipFieldsOnPull.TryGetValue(change.TableName, out var skip) ? skip : null;

            foreach (var kvp in recordDict)
            {
                var col = kvp.Key;
                var val = kvp.Value;

                // Never pull the primary key Id — local auto-increment must be preserved
                if (string.Equals(col, "Id", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Skip fields the cloud shouldn't own (sensitive columns like TIN, NRIC, salary, bank).
                // A row new here has no local value, so a number takes the zero a new entity starts
                // with (Users.Role: Business), which a NOT NULL column needs.
                if (skipFields is not null && skipFields.Contains(col))
                {
                    if (val.ValueKind == JsonValueKind.Number && localColumns.Contains(col)) newRowOnly[col] = JsonSerializer.SerializeToElement(0);
                    continue;
                }

                // Skip columns that don't exist in the local schema
                if (localColumns.Count > 0 && !localColumns.Contains(col))
                    continue;

                filteredRecord[col] = val;
            }

            // Override FK columns with locally-resolved integer values
            if (fkResolvedIntColumns is not null)
                foreach (var (col, val) in fkResolvedIntColumns)
                    if (filteredRecord.ContainsKey(col))
                        filteredRecord[col] = System.Text.Json.JsonDocument.Parse(
                            System.Text.Json.JsonSerializer.Serialize(val)).RootElement.Clone();

            // Shared-table handling needs both: the table is in SharedTables and SkipFieldsOnPull
            // lists fields for it. Any other table, skip fields or not, takes the plain
            // last-write-wins check in the upsert.
            var isSharedTable = skipFields is not null && skipFields.Count > 0 && SharedTables.Contains(change.TableName);

            // Upsert: check if row exists by natural key
            await UpsertByNaturalKeyAsync(conn, change.TableName, naturalKey, keyColumns, filteredRecord, newRowOnly, change.SourceUpdatedAt, isSharedTable, change.RecordData, change.SourceAppName, ct);
            return 1;
        }
        catch (SqliteException fkEx) when (fkEx.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            _logger.LogDebug("FK constraint for {Table} key={Key}, deferring to retry pass",
                change.TableName, change.NaturalKey);
            fkSkipped.Add(change);
            return 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to apply change for {Table} key={Key}",
                change.TableName, change.NaturalKey);
            return 0;
        }
    }

    private static async Task DeleteByNaturalKeyAsync(
        SqliteConnection conn, string table, string naturalKey, string[] keyColumns, CancellationToken ct)
    {
        // Natural keys are pipe-delimited values in keyColumns order; a key whose part count
        // differs from the column count is ignored, yet the caller still counts the delete as
        // applied.
        var keyValues = NaturalKeyMap.SplitKey(naturalKey);
        if (keyValues.Length != keyColumns.Length) return;

        await using var cmd = conn.CreateCommand();
        var whereClauses = string.Join(" AND ", keyColumns.Select((c, i) => $"\"{c}\" = @k{i}"));
        cmd.CommandText = $"DELETE FROM \"{table}\" WHERE {whereClauses}";

        for (var i = 0; i < keyColumns.Length; i++)
            cmd.Parameters.AddWithValue($"@k{i}", keyValues[i]);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Soft-deletes a row by natural key: sets IsDeleted = 1, DeletedAt, and UpdatedAt.
    /// Tables with IsDeleted columns (Accounts, JournalEntries, Contacts, Invoices, Expenses, Employees).
    /// </summary>
    private static async Task SoftDeleteByNaturalKeyAsync(
        SqliteConnection conn, string table, string naturalKey, string[] keyColumns,
        DateTime sourceUpdatedAt, CancellationToken ct)
    {
        var keyValues = NaturalKeyMap.SplitKey(naturalKey);
        if (keyValues.Length != keyColumns.Length) return;

        await using var cmd = conn.CreateCommand();
        var whereClauses = string.Join(" AND ", keyColumns.Select((c, i) => $"\"{c}\" = @k{i}"));
        // Rows already soft-deleted are left alone so a repeated delete does not move DeletedAt
        // forward.
        cmd.CommandText = $"""
            UPDATE "{table}"
            SET "IsDeleted" = 1, "DeletedAt" = @deletedAt, "UpdatedAt" = @updatedAt
            WHERE {whereClauses} AND ("IsDeleted" = 0 OR "IsDeleted" IS NULL)
            """;

        for (var i = 0; i < keyColumns.Length; i++)
            cmd.Parameters.AddWithValue($"@k{i}", keyValues[i]);
        // Both timestamps use the source time in round-trip "o" format, so later last-write-wins
        // comparisons parse them back exactly.
        cmd.Parameters.AddWithValue("@deletedAt", sourceUpdatedAt.ToString("o"));
        cmd.Parameters.AddWithValue("@updatedAt", sourceUpdatedAt.ToString("o"));

        await cmd.ExecuteNonQueryAsync(ct);
    }

    private async Task UpsertByNaturalKeyAsync(
        SqliteConnection conn, string table, string naturalKey, string[] keyColumns,
        Dictionary<string, JsonElement> record, Dictionary<string, JsonElement> newRowOnly, DateTime sourceUpdatedAt,
        bool isSharedTable, string incomingRecordJson, string? sourceAppName, CancellationToken ct)
    {
        var keyValues = NaturalKeyMap.SplitKey(naturalKey);
        if (keyValues.Length != keyColumns.Length) return;

        // Check if row exists
        await using var checkCmd = conn.CreateCommand();
        var whereClauses = string.Join(" AND ", keyColumns.Select((c, i) => $"\"{c}\" = @k{i}"));
        checkCmd.CommandText = $"SELECT COUNT(*) FROM \"{table}\" WHERE {whereClauses}";
        for (var i = 0; i < keyColumns.Length; i++)
            checkCmd.Parameters.AddWithValue($"@k{i}", keyValues[i]);

        var exists = Convert.ToInt64(await checkCmd.ExecuteScalarAsync(ct)) > 0;

        if (exists)
        {
            // Last-write-wins: skip if local row is newer than incoming
            if (!isSharedTable && sourceUpdatedAt != default)
            {
                await using var tsCmd = conn.CreateCommand();
                tsCmd.CommandText = $"SELECT \"UpdatedAt\" FROM \"{table}\" WHERE {whereClauses}";
                for (var i = 0; i < keyColumns.Length; i++)
                    tsCmd.Parameters.AddWithValue($"@k{i}", keyValues[i]);

                // A non-text or unparsable local UpdatedAt lets the incoming record overwrite the
                // row.
                var localUpdatedAtStr = await tsCmd.ExecuteScalarAsync(ct) as string;
                if (localUpdatedAtStr is not null &&
                    DateTime.TryParse(localUpdatedAtStr, null, DateTimeStyles.RoundtripKind, out var localUpdatedAt) &&
                    localUpdatedAt >= sourceUpdatedAt)
                {
                    // Reached for every table but a shared one with skip fields, so for a shared
                    // table this branch applies only when its skip list is empty or absent; other
                    // tables, skip fields or not, get a zero window and are skipped silently when
                    // the local row is as new or newer.
                    var detectWindow = SharedTables.Contains(table) ? ConflictWindow : TimeSpan.Zero;
                    // Example: local 10:05, incoming 10:00 gives a 5 minute gap, under the 10
                    // minute window, so a conflict row is written; the incoming change is still
                    // dropped either way.
                    if (detectWindow > TimeSpan.Zero && (localUpdatedAt - sourceUpdatedAt) < detectWindow)
                    {
                        var localJson = await ReadRowJsonAsync(conn, table, whereClauses, keyValues, ct);
                        await RecordConflictAsync(conn, table, naturalKey, localJson, incomingRecordJson,
                            localUpdatedAt, sourceUpdatedAt, sourceAppName, ct);
                    }
                    return;
                }
            }

            // Shared tables (Companies, Users, UserCompanies): last-write-wins by UpdatedAt
            if (isSharedTable && SharedTables.Contains(table) && sourceUpdatedAt != default)
            {
                await using var tsCmd = conn.CreateCommand();
                tsCmd.CommandText = $"SELECT \"UpdatedAt\" FROM \"{table}\" WHERE {whereClauses}";
                for (var i = 0; i < keyColumns.Length; i++)
                    tsCmd.Parameters.AddWithValue($"@k{i}", keyValues[i]);

                var localUpdatedAtStr = await tsCmd.ExecuteScalarAsync(ct) as string;
                if (localUpdatedAtStr is not null &&
                    DateTime.TryParse(localUpdatedAtStr, null, DateTimeStyles.RoundtripKind, out var localUpdatedAt) &&
                    localUpdatedAt != default)
                {
                    // The gap is absolute, so an incoming edit up to 10 minutes older or newer
                    // than the local one is logged; example: local 10:00, incoming 09:52 is an 8
                    // minute gap and is recorded.
                    if (Math.Abs((sourceUpdatedAt - localUpdatedAt).TotalMinutes) < ConflictWindow.TotalMinutes)
                    {
                        var localJson = await ReadRowJsonAsync(conn, table, whereClauses, keyValues, ct);
                        await RecordConflictAsync(conn, table, naturalKey, localJson, incomingRecordJson,
                            localUpdatedAt, sourceUpdatedAt, sourceAppName, ct);
                    }
                    if (localUpdatedAt >= sourceUpdatedAt) return;
                }
            }

            // Update existing row
            var setClauses = new List<string>();
            await using var updateCmd = conn.CreateCommand();
            var paramIndex = 0;

            foreach (var (col, val) in record)
            {
                // Key columns are left out of SET because they were matched in WHERE and stay
                // unchanged.
                if (keyColumns.Any(k => string.Equals(k, col, StringComparison.OrdinalIgnoreCase)))
                    continue;

                var paramName = $"@v{paramIndex}";
                // Column names come from the incoming JSON, so embedded double quotes are doubled
                // to keep the identifier quoted.
                setClauses.Add($"\"{col.Replace("\"", "\"\"")}\" = {paramName}");
                updateCmd.Parameters.AddWithValue(paramName, GetSqlValue(val));
                paramIndex++;
            }

            // A record holding only key columns has nothing to update, and the row is left as is.
            if (setClauses.Count == 0) return;

            for (var i = 0; i < keyColumns.Length; i++)
                updateCmd.Parameters.AddWithValue($"@k{i}", keyValues[i]);

            updateCmd.CommandText = $"UPDATE \"{table}\" SET {string.Join(", ", setClauses)} WHERE {whereClauses}";
            await updateCmd.ExecuteNonQueryAsync(ct);
        }
        else
        {
            // Insert new row. Key columns take the key's text (EF's stored form, local FK ids) so
            // the row matches this key on later pulls and on every node.
            for (var i = 0; i < keyColumns.Length; i++) record[keyColumns[i]] = JsonSerializer.SerializeToElement(keyValues[i]);
            foreach (var (col, val) in newRowOnly) record[col] = val;
            var columns = record.Keys.ToList();
            await using var insertCmd = conn.CreateCommand();

            var colNames = string.Join(", ", columns.Select(c => $"\"{c.Replace("\"", "\"\"")}\""));
            var paramNames = string.Join(", ", columns.Select((_, i) => $"@p{i}"));

            insertCmd.CommandText = $"INSERT INTO \"{table}\" ({colNames}) VALUES ({paramNames})";

            for (var i = 0; i < columns.Count; i++)
                insertCmd.Parameters.AddWithValue($"@p{i}", GetSqlValue(record[columns[i]]));

            await insertCmd.ExecuteNonQueryAsync(ct);
        }
    }

    private static async Task<HashSet<string>> GetTableColumnsAsync(
        SqliteConnection conn, string table, CancellationToken ct)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            await using var cmd = conn.CreateCommand();
            // Column 1 of table_info is the column name; any error yields an empty set rather than
            // failing the change.
            cmd.CommandText = $"PRAGMA table_info(\"{table}\")";
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                columns.Add(reader.GetString(1)); // column 1 = name
            }
        }
        catch { }
        return columns;
    }

    private static async Task<string> ReadRowJsonAsync(
        SqliteConnection conn, string table, string whereClauses, string[] keyValues, CancellationToken ct)
    {
        try
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT * FROM \"{table}\" WHERE {whereClauses}";
            for (var i = 0; i < keyValues.Length; i++)
                cmd.Parameters.AddWithValue($"@k{i}", keyValues[i]);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            if (await reader.ReadAsync(ct))
            {
                var dict = new Dictionary<string, object?>();
                for (var i = 0; i < reader.FieldCount; i++)
                    dict[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                return JsonSerializer.Serialize(dict);
            }
        }
        catch { }
        // When the row cannot be read, an empty JSON object is stored so the conflict row still
        // records the incoming side.
        return "{}";
    }

    private async Task RecordConflictAsync(
        SqliteConnection conn, string table, string naturalKey,
        string localData, string incomingData,
        DateTime localUpdatedAt, DateTime incomingUpdatedAt,
        string? sourceAppName, CancellationToken ct)
    {
        try
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO _SyncConflicts (TableName, NaturalKey, LocalData, IncomingData,
                    LocalUpdatedAt, IncomingUpdatedAt, SourceAppName, DetectedAt, IsResolved)
                VALUES (@table, @key, @localData, @incomingData,
                    @localUpdatedAt, @incomingUpdatedAt, @source, @detectedAt, 0)
                """;
            cmd.Parameters.AddWithValue("@table", table);
            cmd.Parameters.AddWithValue("@key", naturalKey);
            cmd.Parameters.AddWithValue("@localData", localData);
            cmd.Parameters.AddWithValue("@incomingData", incomingData);
            cmd.Parameters.AddWithValue("@localUpdatedAt", localUpdatedAt.ToString("o"));
            cmd.Parameters.AddWithValue("@incomingUpdatedAt", incomingUpdatedAt.ToString("o"));
            cmd.Parameters.AddWithValue("@source", sourceAppName ?? "");
            cmd.Parameters.AddWithValue("@detectedAt", DateTime.UtcNow.ToString("o"));
            await cmd.ExecuteNonQueryAsync(ct);

            _logger.LogWarning("Conflict detected on {Table} key={Key}: local={LocalTs}, incoming={IncomingTs}",
                table, naturalKey, localUpdatedAt.ToString("o"), incomingUpdatedAt.ToString("o"));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to record conflict for {Table}:{Key}", table, naturalKey);
        }
    }

    /// <summary>
    /// Booleans become 1 and 0, matching how SQLite stores them in integer columns. DateTimes come
    /// as ISO text ("2026-12-14T00:00:00Z", "2026-12-15T00:00:00+08:00") and are stored as EF
    /// stores them, with the clock time as written, so queries comparing the text find pulled rows
    /// and the sender's date stands whatever this machine's time zone.
    /// </summary>
    private static object? GetSqlValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Null => DBNull.Value,
        JsonValueKind.True => 1,
        JsonValueKind.False => 0,
        JsonValueKind.Number => element.TryGetInt64(out var l) ? l : element.GetDouble(),
        JsonValueKind.String when element.GetString() is { Length: > 10 } s && s[10] == 'T' && element.TryGetDateTimeOffset(out var d) => NaturalKeyMap.KeyText(d.DateTime),
        JsonValueKind.String => element.GetString() ?? "",
        _ => element.GetRawText()
    };

    /// <summary>
    /// Dependency order for pull apply: tables with no FK dependencies first,
    /// then parent tables, then child tables, then grandchildren.
    /// Ensures FK constraints are satisfied during upsert.
    /// </summary>
    private static readonly Dictionary<string, int> TableOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        // Level 0 — no FK dependencies
        ["Users"] = 0,
        ["Companies"] = 0,
        ["CpfRates"] = 0,
        ["SelfHelpGroupRates"] = 0,

        // Level 1 — depends on Users/Companies
        ["UserCompanies"] = 1,
        ["CompanySettings"] = 1,
        ["Notifications"] = 1,
        ["Departments"] = 1,
        ["Employees"] = 1,
        ["Accounts"] = 1,
        ["Contacts"] = 1,
        ["BankAccounts"] = 1,
        ["FiscalYears"] = 1,
        ["ExpenseCategories"] = 1,
        ["HrDocuments"] = 1,
        ["AcctDocuments"] = 1,
        ["TaxCodes"] = 1,
        ["PublicHolidays"] = 1,

        // Level 2 — depends on Level 1 tables
        ["SalaryComponents"] = 2,
        ["SalaryRevisions"] = 2,
        ["LeaveEntitlements"] = 2,
        ["LeaveRequests"] = 2,
        ["AttendanceRecords"] = 2,
        ["Claims"] = 2,
        ["TaxForms"] = 2,
        ["PayrollRuns"] = 2,
        ["HrDocuments"] = 2,
        ["JournalEntries"] = 2,
        ["Invoices"] = 2,
        ["Expenses"] = 2,
        ["Payments"] = 2,
        ["GstReturns"] = 2,
        ["FiscalPeriods"] = 2,
        ["Budgets"] = 2,
        ["IntegrationSyncLogs"] = 2,
        ["RecurringTransactions"] = 2,

        // Level 3 — depends on Level 2 tables
        ["ClaimItems"] = 3,
        ["PayrollEntries"] = 3,
        ["JournalEntryLines"] = 3,
        ["InvoiceLines"] = 3,
        ["BankTransactions"] = 3,

        // Level 4 — depends on Level 3 tables
        ["PayrollEntryLines"] = 4,
    };
}
