/*
 * Immutable record summarizing one sync run: provider, type, direction, timing and record counts.
 */
namespace PridaNor.Application.DTOs;

/// <summary>
/// SyncCompletedAt and ErrorMessage are nullable, unlike the other fields.
/// </summary>
public record IntegrationSyncLogDto(
    int Id,
    string Provider,
    string SyncType,
    string Direction,
    DateTime SyncStartedAt,
    DateTime? SyncCompletedAt,
    int RecordsProcessed,
    int RecordsCreated,
    int RecordsUpdated,
    int RecordsFailed,
    bool IsSuccess,
    string? ErrorMessage);
