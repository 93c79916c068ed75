/*
 * Immutable record for one bank transaction, with type and reconciliation status as strings and an
 * optional matched journal entry id.
 */
namespace PridaNor.Application.DTOs;

public record BankTransactionDto(
    int Id,
    int BankAccountId,
    DateTime TransactionDate,
    string? Description,
    string? Reference,
    decimal Amount,
    string TransactionType,
    string ReconciliationStatus,
    int? MatchedJournalEntryId);
