/*
 * Immutable records carry a journal entry with its posting lines, which are nested as a read-only
 * list.
 */
using PridaNor.Domain.Enums;

namespace PridaNor.Application.DTOs;

public record JournalEntryDto(
    int Id, string EntryNumber, DateTime Date, string? Description, string? Reference,
    JournalEntryStatus Status, bool IsAdjusting,
    IReadOnlyList<JournalEntryLineDto> Lines);

/// <summary>
/// Each line keeps debit and credit as separate amounts, and TaxCodeId may be null.
/// </summary>
public record JournalEntryLineDto(
    int Id, int AccountId, string? AccountName, string? Description,
    decimal DebitAmount, decimal CreditAmount, int? TaxCodeId, decimal GstAmount);
