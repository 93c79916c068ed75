/*
 * Immutable record describing one backup file's path, name, creation time and byte size.
 */
namespace PridaNor.Application.Common.Interfaces;

public record BackupInfo(
    string FilePath,
    string FileName,
    DateTime CreatedAt,
    long SizeBytes
);
