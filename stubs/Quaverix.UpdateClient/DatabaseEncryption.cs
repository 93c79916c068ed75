// Stands in for the maker's update-client library (Quaverix.UpdateClient): database encryption helpers
// over SQLite3 Multiple Ciphers (SQLite3MC.PCLRaw.bundle).
using Microsoft.Data.Sqlite;

namespace Quaverix.UpdateClient;

public static class DatabaseEncryption
{
    /// <summary>Environment variable that holds the database password; unset or empty keeps the database plaintext.</summary>
    private const string PasswordVariable = "PRIDANOR_DB_PASSWORD";

    private static readonly byte[] PlaintextHeader = "SQLite format 3\0"u8.ToArray();

    /// <summary>The database password, or "" when none is set (no encryption).</summary>
    public static string GetPassword() => Environment.GetEnvironmentVariable(PasswordVariable) ?? "";

    /// <summary>
    /// Encrypts a plaintext database file in place with the given password. Does nothing when the
    /// password is empty, the file is missing or empty, or the file is already encrypted.
    /// </summary>
    public static void EnsureEncrypted(string databasePath, string password)
    {
        if (string.IsNullOrEmpty(password) || !File.Exists(databasePath) || !IsPlaintext(databasePath)) return;

        SQLitePCL.Batteries_V2.Init();
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false }.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        // A plaintext database can't be rekeyed in WAL mode, so the journal is DELETE during the rekey.
        cmd.CommandText = "PRAGMA journal_mode";
        var wal = string.Equals((string?)cmd.ExecuteScalar(), "wal", StringComparison.OrdinalIgnoreCase);
        if (wal) Exec(cmd, "PRAGMA journal_mode = DELETE");
        // PRAGMA takes no parameters, so SQLite quotes the password first (as Microsoft.Data.Sqlite does for its key).
        cmd.CommandText = "SELECT quote($password)";
        cmd.Parameters.AddWithValue("$password", password);
        var quoted = (string)cmd.ExecuteScalar()!;
        cmd.Parameters.Clear();
        Exec(cmd, $"PRAGMA rekey = {quoted}");
        if (wal) Exec(cmd, "PRAGMA journal_mode = WAL");
    }

    /// <summary>
    /// "Data Source=&lt;path&gt;", plus the password from <see cref="GetPassword"/> when
    /// <paramref name="enableEncryption"/> is true and a password is set.
    /// </summary>
    public static string BuildConnectionString(string databasePath, bool enableEncryption)
    {
        var builder = new SqliteConnectionStringBuilder { DataSource = databasePath };
        var password = GetPassword();
        if (enableEncryption && password.Length > 0) builder.Password = password;
        return builder.ToString();
    }

    private static bool IsPlaintext(string databasePath)
    {
        var header = new byte[PlaintextHeader.Length];
        using (var file = new FileStream(databasePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            if (file.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length) return false;
        }
        return header.AsSpan().SequenceEqual(PlaintextHeader);
    }

    private static void Exec(SqliteCommand cmd, string sql)
    {
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
