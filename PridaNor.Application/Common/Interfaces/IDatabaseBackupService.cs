/*
 * Declares a contract for creating, restoring and listing database backups, each async operation
 * accepting an optional cancellation token.
 */
namespace PridaNor.Application.Common.Interfaces;

public interface IDatabaseBackupService
{
    /// <summary>
    /// Omitting targetPath passes null to the implementation.
    /// </summary>
    Task<string> BackupAsync(string? targetPath = null, CancellationToken ct = default);
    Task RestoreAsync(string backupFilePath, CancellationToken ct = default);
    string GetBackupDirectory();
    Task<IReadOnlyList<BackupInfo>> GetAvailableBackupsAsync(CancellationToken ct = default);
}
