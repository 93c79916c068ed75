namespace PridaNor.Application.Common.Interfaces;

/// <summary>
/// SizeBytes is a long, so sizes above the int limit still fit.
/// </summary>
public record BackupInfo(string FileName, string FilePath, long SizeBytes, DateTime CreatedAt);

public interface IDatabaseBackupService
{
    Task<string> BackupAsync(string? targetPath = null, CancellationToken ct = default);
    Task RestoreAsync(string backupFilePath, CancellationToken ct = default);
    string GetBackupDirectory();
    Task<IReadOnlyList<BackupInfo>> GetAvailableBackupsAsync(CancellationToken ct = default);
}
