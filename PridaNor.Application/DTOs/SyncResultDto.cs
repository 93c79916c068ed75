/*
 * Immutable record summarizing one sync run by provider and type, with record counts per outcome,
 * error messages and start and completion times.
 */
namespace PridaNor.Application.DTOs;

public record SyncResultDto(
    string Provider,
    string SyncType,
    int RecordsProcessed,
    int RecordsCreated,
    int RecordsUpdated,
    int RecordsSkipped,
    int RecordsFailed,
    IReadOnlyList<string> Errors,
    DateTime StartedAt,
    DateTime CompletedAt);
