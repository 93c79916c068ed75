using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Quaverix.SyncClient.NaturalKeys;

/// <summary>
/// Maps table names to their natural key column(s) and FK resolutions.
/// Natural keys allow records to be identified by business fields rather than
/// local AUTOINCREMENT IDs, enabling correct sync between nodes.
///
/// Two modes of resolution:
/// 1. Sync pull/push: numeric FK → natural key → FK-free payload
/// 2. Direct SDK: natural key → UPSERT with resolved FK values
/// </summary>
public static class NaturalKeyMap
{
    // ═══════════════════════════════════════════════════════
    // FK resolution definitions
    // Shared definitions used by both sync BuildNaturalKey and SDK UPSERT.
    // ═══════════════════════════════════════════════════════

    private static readonly FkResolution CompanyRes = new FkResolution(
        "Companies", "Id", ["Name"]);
    private static readonly FkResolution UserRes = new FkResolution(
        "Users", "Id", ["Email"]);
    /// <summary>
    /// Nested CompanyRes makes an employee's key carry the company name instead of the local
    /// CompanyId.
    /// </summary>
    private static readonly FkResolution EmployeeRes = new FkResolution(
        "Employees", "Id", ["CompanyId", "EmployeeCode"],
        new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes });
    private static readonly FkResolution AccountRes = new FkResolution(
        "Accounts", "Id", ["CompanyId", "Code"],
        new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes });
    private static readonly FkResolution PayrollRunRes = new FkResolution(
        "PayrollRuns", "Id", ["CompanyId", "PayrollPeriodYear", "PayrollPeriodMonth"],
        new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes });
    /// <summary>
    /// This is nested two levels: the run resolves through Companies, and so does the employee.
    /// </summary>
    private static readonly FkResolution PayrollEntryRes = new FkResolution(
        "PayrollEntries", "Id", ["PayrollRunId", "EmployeeId"],
        new(StringComparer.OrdinalIgnoreCase) { ["PayrollRunId"] = PayrollRunRes, ["EmployeeId"] = EmployeeRes });
    private static readonly FkResolution ClaimRes = new FkResolution(
        "Claims", "Id", ["CompanyId", "ClaimNumber"],
        new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes });
    private static readonly FkResolution JournalEntryRes = new FkResolution(
        "JournalEntries", "Id", ["CompanyId", "EntryNumber"],
        new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes });
    private static readonly FkResolution InvoiceRes = new FkResolution(
        "Invoices", "Id", ["CompanyId", "InvoiceNumber"],
        new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes });
    private static readonly FkResolution BankAccountRes = new FkResolution(
        "BankAccounts", "Id", ["CompanyId", "AccountNumber"],
        new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes });
    private static readonly FkResolution FiscalYearRes = new FkResolution(
        "FiscalYears", "Id", ["CompanyId", "Name"],
        new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes });

    /// <summary>
    /// The column order here sets the order of parts in every built key. Both nodes must use the
    /// same order, or keys will not match.
    /// </summary>
    private static readonly Dictionary<string, string[]> Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Users"] = ["Email"],
        ["Companies"] = ["Name"],
        ["UserCompanies"] = ["UserId", "CompanyId"],
        ["CompanySettings"] = ["CompanyId", "Key"],
        ["Notifications"] = ["CompanyId", "CreatedAt", "Title"],

        ["Departments"] = ["CompanyId", "Name"],
        ["Employees"] = ["CompanyId", "EmployeeCode"],
        ["SalaryComponents"] = ["EmployeeId", "ComponentName", "EffectiveFrom"],
        ["SalaryRevisions"] = ["EmployeeId", "EffectiveDate"],
        ["LeaveEntitlements"] = ["EmployeeId", "LeaveType", "Year"],
        ["LeaveRequests"] = ["EmployeeId", "StartDate", "EndDate"],
        ["AttendanceRecords"] = ["EmployeeId", "Date"],
        ["Claims"] = ["CompanyId", "ClaimNumber"],
        ["ClaimItems"] = ["ClaimId", "ClaimType", "ReceiptDate"],
        ["PayrollRuns"] = ["CompanyId", "PayrollPeriodYear", "PayrollPeriodMonth"],
        ["PayrollEntries"] = ["PayrollRunId", "EmployeeId"],
        ["PayrollEntryLines"] = ["PayrollEntryId", "ComponentName"],
        ["TaxForms"] = ["EmployeeId", "FormType", "TaxYear"],
        ["PublicHolidays"] = ["CompanyId", "Date"],
        ["CpfRates"] = ["EffectiveFrom", "CitizenshipCategory", "AgeGroupMin", "AgeGroupMax"],
        ["SelfHelpGroupRates"] = ["GroupType", "EffectiveFrom", "WageFloor"],
        ["HrDocuments"] = ["EmployeeId", "DocumentType", "IssueDate"],

        ["Accounts"] = ["CompanyId", "Code"],
        ["JournalEntries"] = ["CompanyId", "EntryNumber"],
        ["JournalEntryLines"] = ["JournalEntryId", "AccountId"],
        ["Contacts"] = ["CompanyId", "Name", "ContactType"],
        ["Invoices"] = ["CompanyId", "InvoiceNumber"],
        ["InvoiceLines"] = ["InvoiceId", "AccountId", "Description"],
        ["Payments"] = ["CompanyId", "PaymentDate", "Reference"],
        ["Expenses"] = ["CompanyId", "Date", "Description"],
        ["ExpenseCategories"] = ["CompanyId", "Name"],
        ["BankAccounts"] = ["CompanyId", "AccountNumber"],
        ["BankTransactions"] = ["BankAccountId", "TransactionDate", "Description"],
        ["TaxCodes"] = ["CompanyId", "Code"],
        ["GstReturns"] = ["CompanyId", "PeriodStart", "PeriodEnd"],
        ["FiscalYears"] = ["CompanyId", "Name"],
        ["FiscalPeriods"] = ["FiscalYearId", "PeriodNumber"],
        ["Budgets"] = ["CompanyId", "FiscalYearId", "AccountId", "Period"],
        ["RecurringTransactions"] = ["CompanyId", "Name"],

        ["IntegrationSyncLogs"] = ["CompanyId", "Provider", "SyncStartedAt"],
        ["_IntegrationEvents"] = ["CompanyId", "EventType", "CorrelationId", "CreatedAt"],
    };

    private const char CompositeDelimiter = ':';

    /// <summary>
    /// Registry of FK resolution definitions per table.
    /// Shared source of truth for both sync BuildNaturalKey and SDK UPSERT.
    ///
    /// Example: For SalaryComponent, the EmployeeId column in a payroll payload
    /// contains a numeric ID (e.g., 3) pointing to Employees.Id=3 on one node.
    /// But Employees are synced as new records on another node with
    /// different Ids. Resolution: look up Employees where Id=3 → get
    /// CompanyId=1, EmployeeCode="EMP-001" → build composite natural key
    /// "1:EMP-001". The receiving node then finds its own local Employees.Id
    /// for that natural key and uses it for SalaryComponent.EmployeeId UPSERT.
    ///
    /// Nested resolution: When the parent table's natural key columns themselves
    /// point to other synced tables (e.g., Employees.CompanyId → Companies.Id=1),
    /// nested resolutions are used. The FK value is resolved recursively:
    /// - EmployeeId=3 → Employees(3) → CompanyId=1, EmployeeCode="EMP-001"
    /// - CompanyId=1 → Companies(1) → Name="Example Co" (nested resolution)
    /// - Final natural key: "Example Co:EMP-001"
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, FkResolution>> FkResolutions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["UserCompanies"] = new(StringComparer.OrdinalIgnoreCase) { ["UserId"] = UserRes, ["CompanyId"] = CompanyRes },
        ["CompanySettings"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },
        ["Notifications"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },

        ["Departments"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },
        ["Employees"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },
        ["Claims"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },
        ["PayrollRuns"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },
        ["PublicHolidays"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },

        ["SalaryComponents"] = new(StringComparer.OrdinalIgnoreCase) { ["EmployeeId"] = EmployeeRes },
        ["SalaryRevisions"] = new(StringComparer.OrdinalIgnoreCase) { ["EmployeeId"] = EmployeeRes },
        ["LeaveEntitlements"] = new(StringComparer.OrdinalIgnoreCase) { ["EmployeeId"] = EmployeeRes },
        ["LeaveRequests"] = new(StringComparer.OrdinalIgnoreCase) { ["EmployeeId"] = EmployeeRes },
        ["AttendanceRecords"] = new(StringComparer.OrdinalIgnoreCase) { ["EmployeeId"] = EmployeeRes },
        ["TaxForms"] = new(StringComparer.OrdinalIgnoreCase) { ["EmployeeId"] = EmployeeRes },

        ["ClaimItems"] = new(StringComparer.OrdinalIgnoreCase) { ["ClaimId"] = ClaimRes },
        ["PayrollEntries"] = new(StringComparer.OrdinalIgnoreCase) { ["PayrollRunId"] = PayrollRunRes, ["EmployeeId"] = EmployeeRes },
        ["PayrollEntryLines"] = new(StringComparer.OrdinalIgnoreCase) { ["PayrollEntryId"] = PayrollEntryRes },
        ["HrDocuments"] = new(StringComparer.OrdinalIgnoreCase) { ["EmployeeId"] = EmployeeRes },

        ["Accounts"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },
        ["JournalEntries"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },
        ["Contacts"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },
        ["Invoices"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },
        ["Payments"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },
        ["Expenses"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },
        ["ExpenseCategories"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },
        ["BankAccounts"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },
        ["TaxCodes"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },
        ["GstReturns"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },
        ["FiscalYears"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },
        ["RecurringTransactions"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },

        ["IntegrationSyncLogs"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },
        ["_IntegrationEvents"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes },

        ["JournalEntryLines"] = new(StringComparer.OrdinalIgnoreCase) { ["JournalEntryId"] = JournalEntryRes, ["AccountId"] = AccountRes },
        ["InvoiceLines"] = new(StringComparer.OrdinalIgnoreCase) { ["InvoiceId"] = InvoiceRes, ["AccountId"] = AccountRes },
        ["BankTransactions"] = new(StringComparer.OrdinalIgnoreCase) { ["BankAccountId"] = BankAccountRes },
        ["FiscalPeriods"] = new(StringComparer.OrdinalIgnoreCase) { ["FiscalYearId"] = FiscalYearRes },
        ["Budgets"] = new(StringComparer.OrdinalIgnoreCase) { ["CompanyId"] = CompanyRes, ["FiscalYearId"] = FiscalYearRes, ["AccountId"] = AccountRes },
    };

    /// <summary>
    /// Get FK resolutions for a table. Returns null if the table has
    /// no FK columns that need primary_key→natural_key transformation during sync.
    /// </summary>
    public static Dictionary<string, FkResolution>? GetFkResolutions(string tableName)
    {
        return FkResolutions.TryGetValue(tableName, out var res) ? res : null;
    }

    // ═══════════════════════════════════════════════════════
    // Natural key configuration
    // ═══════════════════════════════════════════════════════

    /// <summary>
    /// Register a custom natural key for a table at runtime.
    /// </summary>
    public static void Register(string tableName, params string[] keyColumns)
    {
        // This replaces any existing entry. It does not change FkResolutions, so a newly
        // registered FK column is used raw unless a resolution exists for it. Keys is a plain
        // Dictionary with no locking.
        Keys[tableName] = keyColumns;
    }

    /// <summary>
    /// Get the natural key column(s) for a table.
    /// Returns null if the table has no natural key.
    /// </summary>
    public static string[]? GetKeyColumns(string tableName)
    {
        return Keys.TryGetValue(tableName, out var cols) ? cols : null;
    }

    /// <summary>
    /// Build a natural key string from a record's key columns.
    /// Single column: "Work" → "Work"
    /// Composite: CompanyId=1 + EmployeeCode="EMP-001" → "1|EMP-001"
    /// Returns null if any key column is null/missing (record doesn't qualify).
    /// 
    /// Note: This version returns raw PK values for FK columns.
    /// Use <see cref="BuildNaturalKeyResolvedAsync"/> for FK → natural key resolution.
    /// </summary>
    public static string? BuildNaturalKey(string tableName, JsonElement record)
    {
        var keyColumns = GetKeyColumns(tableName);
        if (keyColumns == null) return null;

        var parts = new string[keyColumns.Length];
        for (int i = 0; i < keyColumns.Length; i++)
        {
            if (!record.TryGetProperty(keyColumns[i], out var element))
            {
                // Try case-insensitive
                var found = false;
                foreach (var prop in record.EnumerateObject())
                {
                    if (string.Equals(prop.Name, keyColumns[i], StringComparison.OrdinalIgnoreCase))
                    {
                        if (prop.Value.ValueKind == JsonValueKind.Null ||
                            prop.Value.ValueKind == JsonValueKind.Undefined)
                            return null;
                        parts[i] = prop.Value.ToString();
                        found = true;
                        break;
                    }
                }
                if (!found) return null;
            }
            else
            {
                if (element.ValueKind == JsonValueKind.Null ||
                    element.ValueKind == JsonValueKind.Undefined)
                    return null;
                parts[i] = element.ToString();
            }
        }

        // Composite parts are joined with '|', the delimiter that ResolveNaturalKeyForPullAsync
        // splits on; a '|' inside a value is escaped (see JoinKey).
        return JoinKey(parts);
    }

    /// <summary>
    /// Build a natural key from a local DB record (Dictionary-based, not JsonElement).
    /// </summary>
    public static string? BuildNaturalKey(string tableName, Dictionary<string, object> record)
    {
        var keyColumns = GetKeyColumns(tableName);
        if (keyColumns == null) return null;

        var parts = new string[keyColumns.Length];
        for (int i = 0; i < keyColumns.Length; i++)
        {
            // The column is matched by case-insensitive linear search, so the record's keys need
            // not match the configured casing.
            var matchedKey = record.Keys.FirstOrDefault(k =>
                string.Equals(k, keyColumns[i], StringComparison.OrdinalIgnoreCase));
            if (matchedKey == null) return null;

            var val = KeyText(record[matchedKey]);
            // Null and empty values both disqualify the record. The JsonElement overload only
            // rejects null, so an empty string is accepted there.
            if (string.IsNullOrEmpty(val)) return null;
            parts[i] = val;
        }

        return JoinKey(parts);
    }

    /// <summary>
    /// Joins key parts with the delimiter ('|', or ':' inside a parent's key). A delimiter or '\'
    /// inside a part is escaped with '\', so <see cref="SplitKey"/> gives the parts back whatever
    /// they hold: "7" and "Fee | GIRO" give "7|Fee \| GIRO".
    /// </summary>
    internal static string JoinKey(IEnumerable<string> parts, char delimiter = '|') =>
        string.Join(delimiter, parts.Select(p => p.Replace("\\", "\\\\").Replace($"{delimiter}", $"\\{delimiter}")));

    /// <summary>
    /// Splits a key built by <see cref="JoinKey"/> into its parts. A '\' before anything but the
    /// delimiter or '\' is kept as it is.
    /// </summary>
    internal static string[] SplitKey(string key, char delimiter = '|')
    {
        var parts = new List<string>();
        var part = new System.Text.StringBuilder();
        for (var i = 0; i < key.Length; i++)
        {
            if (key[i] == '\\' && i + 1 < key.Length && (key[i + 1] == delimiter || key[i + 1] == '\\')) part.Append(key[++i]);
            else if (key[i] == delimiter) { parts.Add(part.ToString()); part.Clear(); }
            else part.Append(key[i]);
        }
        parts.Add(part.ToString());
        return [.. parts];
    }

    /// <summary>
    /// A key value as EF Core stores it in SQLite (enums as numbers, invariant dates and decimals,
    /// upper-case Guids), so keys built from entities match keys built from raw rows.
    /// </summary>
    internal static string? KeyText(object? v) => v switch
    {
        Enum e => Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture),
        DateTime d => d.ToString(@"yyyy\-MM\-dd HH\:mm\:ss.FFFFFFF", CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToString(@"yyyy\-MM\-dd HH\:mm\:ss.FFFFFFFzzz", CultureInfo.InvariantCulture),
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        decimal m => m.ToString("0.0###########################", CultureInfo.InvariantCulture),
        bool b => b ? "1" : "0",
        Guid g => g.ToString().ToUpperInvariant(),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v?.ToString(),
    };

    // ═══════════════════════════════════════════════════════
    // FK-aware forward resolution (sync push)
    // ═══════════════════════════════════════════════════════

    /// <summary>
    /// Build a natural key with FK columns resolved to their business-key equivalents.
    /// For tables with FK columns (e.g., SalaryComponent.EmployeeId), the numeric
    /// FK is looked up in the parent table to extract its natural key.
    ///
    /// This is the forward resolution used during sync push:
    ///   SQLite: EmployeeId=3 → Employees(3) → CompanyId=1, EmployeeCode="EMP-001"
    ///   → nested: CompanyId=1 → Companies(1) → Name="Example Co"
    ///   → Natural key: "Example Co:EMP-001" (FK-free transport payload)
    /// </summary>
    public static async Task<string?> BuildNaturalKeyResolvedAsync(
        string tableName, Dictionary<string, object> record,
        SqliteConnection conn, CancellationToken ct = default)
    {
        var columns = GetKeyColumns(tableName);
        if (columns == null) return null;

        var fkRes = GetFkResolutions(tableName);
        if (fkRes == null)
        {
            // No FK columns to resolve — use raw key columns
            return BuildNaturalKey(tableName, record);
        }

        var values = new string[columns.Length];
        for (int i = 0; i < columns.Length; i++)
        {
            var matchedKey = record.Keys.FirstOrDefault(k =>
                string.Equals(k, columns[i], StringComparison.OrdinalIgnoreCase));
            if (matchedKey == null) return null;

            // As in BuildNaturalKey, a null or empty value leaves the record with no key, so a row
            // the local key builder skips is never pushed under a key it can't match.
            var val = KeyText(record[matchedKey]);
            if (string.IsNullOrEmpty(val)) return null;
            if (fkRes.TryGetValue(columns[i], out var resolution))
            {
                // Resolve FK numeric → natural key via parent table lookup
                var resolved = await ForwardResolveFkAsync(conn, resolution, val, ct);
                // The parent row is missing locally or has a null business column. The record then
                // has no transportable key.
                if (resolved == null) return null; // parent not found
                values[i] = resolved;
            }
            else
            {
                values[i] = val;
            }
        }

        return JoinKey(values);
    }

    /// <summary>
    /// During sync pull, reverse-resolve a FK-resolved natural key back to
    /// an actual FK column value. For e.g., SalaryComponent with EmployeeId.
    /// Reverse direction:
    ///   natural key "Example Co:EMP-001" → search Companies WHERE Name="Example Co" → Id=1
    ///   → Employees WHERE CompanyId=1 AND EmployeeCode="EMP-001" → Id=3
    ///
    /// The reverse mapping captures both the resolved key AND the FK values
    /// so the caller can inject them into the UPSERT record.
    /// </summary>
    public static async Task<(string? ResolvedKey, Dictionary<string, object>? FkValues)> ResolveNaturalKeyForPullAsync(
        string tableName, string naturalKey,
        SqliteConnection conn, CancellationToken ct = default)
    {
        var keyColumns = GetKeyColumns(tableName);
        if (keyColumns == null) return (null, null);

        var fkRes = GetFkResolutions(tableName);
        if (fkRes == null)
        {
            // No FK mapping needed
            return (naturalKey, null);
        }

        // Split natural key into parts
        var keyParts = SplitKey(naturalKey);
        // The part count must match the key columns exactly, or the columns cannot be paired with
        // their values.
        if (keyParts.Length != keyColumns.Length) return (null, null);

        var resolvedParts = new string[keyParts.Length];
        var fkValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < keyColumns.Length; i++)
        {
            var col = keyColumns[i];
            if (fkRes.TryGetValue(col, out var resolution))
            {
                // This key column maps to a FK — reverse resolve to get the numeric ID
                var localId = await ReverseResolveFkAsync(conn, resolution, keyParts[i], ct);
                // DBNull is checked as well as null, because ExecuteScalarAsync can return either
                // when there is no usable value.
                if (localId == null || localId is DBNull) return (null, null); // parent not found locally
                // The key is rebuilt with local Ids in place of business keys, giving the same
                // shape BuildNaturalKey produces from a local row. Example: "Example
                // Co:EMP-001|Base|…" becomes "3|Base|…".
                resolvedParts[i] = localId.ToString()!;
                // These local FK values are handed back so the caller can write them into the
                // UPSERT record.
                fkValues[col] = localId;
            }
            else
            {
                resolvedParts[i] = keyParts[i];
            }
        }

        return (JoinKey(resolvedParts), fkValues);
    }

    /// <summary>
    /// Given a parent table record ID, look up its natural key columns
    /// and return the composite natural key string. Supports nested
    /// resolution when parent key columns are also FKs.
    /// </summary>
    private static async Task<string?> ForwardResolveFkAsync(
        SqliteConnection conn, FkResolution resolution,
        string localId, CancellationToken ct)
    {
        var parentCols = string.Join(", ", resolution.ParentBusinessColumns.Select(c => $"\"{c}\""));
        await using var cmd = conn.CreateCommand();
        // Table and column names come from the static FkResolution definitions and are
        // interpolated with double quotes. Only the Id value is bound as a parameter.
        cmd.CommandText = $"SELECT {parentCols} FROM \"{resolution.ParentTable}\" WHERE \"{resolution.ParentIdColumn}\" = @id";
        cmd.Parameters.AddWithValue("@id", localId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return null;

        var parts = new List<string>();
        for (int i = 0; i < resolution.ParentBusinessColumns.Length; i++)
        {
            // A null business column in the parent means the parent has no usable natural key, so
            // the child gets none either.
            if (reader.IsDBNull(i)) return null;
            var val = reader.GetValue(i).ToString()!;

            // Check if this parent key column is also an FK → nest the resolution
            if (resolution.NestedResolutions?.TryGetValue(resolution.ParentBusinessColumns[i], out var nested) == true)
            {
                var nestedKey = await ForwardResolveFkAsync(conn, nested, val, ct);
                if (nestedKey == null) return null;
                parts.Add(nestedKey);
            }
            else
            {
                parts.Add(JoinKey([val], CompositeDelimiter));
            }
        }

        // Nested parent keys are joined with ':', not '|', so one FK column stays one '|' part in
        // the outer key. Example: EmployeeId=3 becomes "Example Co:EMP-001" inside the outer key.
        // A ':' inside a value is escaped, as a '|' is in the outer key.
        return string.Join(CompositeDelimiter, parts);
    }

    /// <summary>
    /// Compute how many parts a natural key has for a FK resolution
    /// (accounting for nested resolutions in the parent's key columns).
    /// </summary>
    private static int ComputeWidth(FkResolution resolution)
    {
        int width = 0;
        foreach (var col in resolution.ParentBusinessColumns)
        {
            if (resolution.NestedResolutions?.TryGetValue(col, out var nested) == true)
                width += ComputeWidth(nested); // len for nested = its natural key parts
            else
                width++;
        }

        return width;
    }

    /// <summary>
    /// Given a resolved natural key for a parent table record,
    /// look up the actual local ID in that parent table.
    /// Supports nested resolution when parent key columns are also FKs.
    /// Returns null if the parent record doesn't exist locally.
    /// </summary>
    private static async Task<object?> ReverseResolveFkAsync(
        SqliteConnection conn, FkResolution resolution,
        string resolvedValue, CancellationToken ct)
    {
        // Splits on unescaped ':' and counts parts by ComputeWidth. Example: FiscalYears key
        // "Example Co:FY2024" splits into 2 parts, width 2, giving Companies.Name="Example Co"
        // then Name="FY2024".
        var allParts = SplitKey(resolvedValue, CompositeDelimiter);
        int offset = 0;
        await using var cmd = conn.CreateCommand();

        var whereClauses = new List<string>();
        int paramIdx = 0;
        foreach (var col in resolution.ParentBusinessColumns)
        {
            if (resolution.NestedResolutions?.TryGetValue(col, out var nested) == true)
            {
                // This natural key part is itself an FK
                var len = ComputeWidth(nested);
                // A key with too few parts means the record cannot be matched here; return null
                // rather than read past the end.
                if (offset + len > allParts.Length) return null;
                var nestedValue = JoinKey(allParts.Skip(offset).Take(len), CompositeDelimiter);
                offset += len;
                var localVal = await ReverseResolveFkAsync(conn, nested, nestedValue, ct);
                // Null or DBNull from ExecuteScalarAsync means no parent row on this node, so the
                // whole key cannot be resolved.
                if (localVal == null || localVal is DBNull) return null;
                var p = $"@p{paramIdx++}";
                whereClauses.Add($"\"{col}\" = {p}");
                cmd.Parameters.AddWithValue(p, localVal);
            }
            else
            {
                if (offset >= allParts.Length) return null;
                var p = $"@p{paramIdx++}";
                whereClauses.Add($"\"{col}\" = {p}");
                cmd.Parameters.AddWithValue(p, allParts[offset]);
                offset++;
            }
        }

        // If several parent rows match the business columns, ExecuteScalarAsync returns only the
        // first row's Id.
        cmd.CommandText = $"SELECT \"{resolution.ParentIdColumn}\" FROM \"{resolution.ParentTable}\" WHERE {string.Join(" AND ", whereClauses)}";
        return await cmd.ExecuteScalarAsync(ct);
    }
}
