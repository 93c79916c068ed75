namespace Quaverix.SyncClient.Models;

/// <summary>
/// Tracks when a local change was detected and needs to be synced to the hub.
/// </summary>
public class SyncOutboxEntry
{
    /// <summary>
    /// Named Id, so EF Core treats it as the primary key by convention.
    /// </summary>
    public long Id { get; set; }

    /// <summary>Logical table/entity name (e.g. "Customers", "Orders")</summary>
    public string TableName { get; set; } = string.Empty;

    /// <summary>Business key that uniquely identifies the record (e.g. "CRM:12345")</summary>
    public string NaturalKey { get; set; } = string.Empty;

    /// <summary>Insert, Update, or Delete</summary>
    public string Operation { get; set; } = string.Empty;

    /// <summary>JSON-serialised payload</summary>
    public string RecordData { get; set; } = string.Empty;

    public DateTime UpdatedAt { get; set; }

    /// <summary>Whether this entry has been successfully pushed to the hub</summary>
    public bool IsPushed { get; set; }

    public DateTime? PushedAt { get; set; }
}

/// <summary>
/// Stores sync conflicts that need to be reviewed.
/// </summary>
public class SyncConflict
{
    public long Id { get; set; }

    public string TableName { get; set; } = "";
    public string NaturalKey { get; set; } = "";
    /// <summary>
    /// Defaults to an empty JSON object rather than an empty string, so an unset entry still parses
    /// as JSON.
    /// </summary>
    public string LocalData { get; set; } = "{}";
    public string IncomingData { get; set; } = "{}";
    public DateTime LocalUpdatedAt { get; set; }
    public DateTime IncomingUpdatedAt { get; set; }
    public string SourceAppName { get; set; } = "";
    /// <summary>
    /// Set in UTC when the object is constructed; a value loaded from the store overwrites it.
    /// </summary>
    public DateTime DetectedAt { get; set; } = DateTime.UtcNow;
    public bool IsResolved { get; set; }
    public string? Resolution { get; set; }
    public DateTime? ResolvedAt { get; set; }
}
