using System;
using System.Collections.Generic;

namespace Quaverix.SyncClient;

public class SyncClientOptions
{
    public string HubUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public string DatabasePath { get; set; } = string.Empty;
    public TimeSpan SyncInterval { get; set; } = TimeSpan.FromMinutes(5);
    public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(60);
    public string AppVersion { get; set; } = "1.0.0";
    /// <summary>
    /// Assigning a new collection through these setters drops the case-insensitive comparer unless
    /// the new one supplies its own.
    /// </summary>
    public HashSet<string> ExcludedTables { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, HashSet<string>> SkipFieldsOnPull { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tables and their file-path columns.
    /// Format: { tableName: { column1, column2, ... } }
    /// </summary>
    public Dictionary<string, HashSet<string>> FilePathFields { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Directory used for resolved file names of FilePathFields columns.
    /// </summary>
    public string? FileStorageDirectory { get; set; }
    /// <summary>
    /// SQLCipher password for the encrypted local sync cache.
    /// When null or empty, uses plaintext.
    /// </summary>
    public string? DatabasePassword { get; set; }

    /// <summary>
    /// Builds a SQLite connection string with optional SQLCipher encryption.
    /// If <see cref="DatabasePassword"/> is set, includes it as the password in the
    /// connection string so it is applied automatically when connections open.
    /// </summary>
    public string BuildConnectionString()
    {
        // With pooling off, disposing a connection closes the database file instead of keeping it
        // open in a pool.
        var sb = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Pooling = false
        };

        // An empty string counts as no password, but a whitespace-only one is still applied.
        if (!string.IsNullOrEmpty(DatabasePassword))
        {
            sb.Password = DatabasePassword;
        }

        // The returned string carries the password in clear text.
        return sb.ToString();
    }
}
