using System;
using System.IO;
using System.IO.Compression;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Infrastructure.Persistence;
using PridaNor.Shared.Constants;
using Quaverix.UpdateClient;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace PridaNor.Infrastructure.Services;

public class DatabaseBackupService : IDatabaseBackupService
{
    private static readonly string BackupDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppConstants.DatabaseFolder, "backups");

    private readonly PridaNorDbContext _context;

    public DatabaseBackupService(PridaNorDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Without a target path the backup goes to the per-user backups folder, named by local time to
    /// the second, so two backups in the same second share a name.
    /// </summary>
    public async Task<string> BackupAsync(string? targetPath = null, CancellationToken ct = default)
    {
        targetPath ??= Path.Combine(BackupDir, $"pridanor_backup_{DateTime.Now:yyyyMMdd_HHmmss}.db");

        var dir = Path.GetDirectoryName(targetPath)!;
        Directory.CreateDirectory(dir);

        // Opened through EF, which closes it again below unless it was already open.
        var sourceConn = (SqliteConnection)_context.Database.GetDbConnection();
        await _context.Database.OpenConnectionAsync(ct);

        // The copy is opened keyed like the source (SQLite3MC backs up only between alike databases) and
        // its key is removed after the backup, so it is written as an unencrypted database. Unpooled, so
        // closing it completes the file.
        var destConnStr = DatabaseEncryption.BuildConnectionString(targetPath, enableEncryption: true) + ";Pooling=False";
        using var destConn = new SqliteConnection(destConnStr);
        await destConn.OpenAsync(ct);

        // Use SQLite Online Backup API via SqliteConnection.BackupDatabase
        sourceConn.BackupDatabase(destConn);
        using (var decrypt = destConn.CreateCommand()) { decrypt.CommandText = "PRAGMA rekey = ''"; await decrypt.ExecuteNonQueryAsync(ct); }
        await _context.Database.CloseConnectionAsync();

        return targetPath;
    }

    public async Task RestoreAsync(string backupFilePath, CancellationToken ct = default)
    {
        if (!File.Exists(backupFilePath))
            throw new FileNotFoundException("Backup file not found.", backupFilePath);

        var dbPath = GetDatabasePath();

        // The backup (a plain copy) is checked before it replaces the live file, so a damaged or
        // non-database file is refused and the live database is kept.
        using (var check = new SqliteConnection(DatabaseEncryption.BuildConnectionString(backupFilePath, enableEncryption: false) + ";Mode=ReadOnly;Pooling=False"))
        {
            await check.OpenAsync(ct);
            using var cmd = check.CreateCommand();
            cmd.CommandText = "PRAGMA integrity_check";
            var integrity = await cmd.ExecuteScalarAsync(ct) as string;
            if (integrity != "ok") throw new InvalidDataException($"The backup file is damaged: {integrity}");
        }

        // The connection is closed and its pool cleared before the file is overwritten so SQLite holds
        // no handle on the live database during the copy. The DbConnection itself is closed, whatever
        // number of opens EF still counts on it (a restore leaves it open).
        await _context.Database.GetDbConnection().CloseAsync();
        SqliteConnection.ClearPool((SqliteConnection)_context.Database.GetDbConnection());

        File.Copy(backupFilePath, dbPath, overwrite: true);
        // The plaintext backup is encrypted again when a database password is set.
        DatabaseEncryption.EnsureEncrypted(dbPath, DatabaseEncryption.GetPassword());

        await _context.Database.OpenConnectionAsync(ct);
        // The backup was checked before the copy; the result of this check is not read.
        await _context.Database.ExecuteSqlRawAsync("PRAGMA integrity_check", ct);
    }

    public string GetBackupDirectory() => BackupDir;

    /// <summary>
    /// Returns an empty list when the folder does not exist; newest backups first, by file creation
    /// time.
    /// </summary>
    public async Task<IReadOnlyList<BackupInfo>> GetAvailableBackupsAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(BackupDir))
            return Array.Empty<BackupInfo>();

        return await Task.Run(() =>
            new DirectoryInfo(BackupDir)
                .GetFiles("*.db")
                .Select(f => new BackupInfo(f.FullName, f.Name, f.CreationTime, f.Length))
                .OrderByDescending(b => b.CreatedAt)
                .ToList()
        , ct);
    }

    /// <summary>
    /// Takes the text after the first "Data Source=" up to the next semicolon, e.g. "Data
    /// Source=app.db;Mode=X" gives "app.db".
    /// </summary>
    private string GetDatabasePath()
    {
        var connectionString = _context.Database.GetConnectionString()
            ?? throw new InvalidOperationException("Database connection string not available.");

        // Parse "Data Source=<path>" from connection string
        const string prefix = "Data Source=";
        var start = connectionString.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
            throw new InvalidOperationException("Could not parse database path from connection string.");

        var path = connectionString[(start + prefix.Length)..];
        var end = path.IndexOf(';');
        if (end >= 0) path = path[..end];

        return path.Trim();
    }
}
