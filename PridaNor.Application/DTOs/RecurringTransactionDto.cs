/*
 * Immutable carrier for a recurring transaction's schedule, activity flag and run dates.
 */
using PridaNor.Domain.Enums;

namespace PridaNor.Application.DTOs;

/// <summary>
/// LastRunDate and TemplateJournalEntryId are nullable, so either may be absent.
/// </summary>
public record RecurringTransactionDto(
    int Id,
    string Name,
    RecurrenceFrequency Frequency,
    DateTime NextRunDate,
    DateTime? LastRunDate,
    int? TemplateJournalEntryId,
    bool IsActive);
