namespace Quaverix.SyncClient.Models;

/// <summary>
/// Metadata sent with a file upload; Sha256 is lower-case hex.
/// </summary>
public record FilePushMetadata(
    string TableName,
    string NaturalKey,
    string FieldName,
    string FileName,
    string Sha256,
    long FileSize,
    string MimeType);

/// <summary>
/// Files uploaded by other apps since the requested time; SyncedAt is the next since.
/// </summary>
public record FilePullResponse(IReadOnlyList<SyncFileDto> Files, DateTime SyncedAt);

public record SyncFileDto(
    int Id,
    string TableName,
    string NaturalKey,
    string FieldName,
    string FileName,
    string Sha256,
    long FileSize,
    string? MimeType);
