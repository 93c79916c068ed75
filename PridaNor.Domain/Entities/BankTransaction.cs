/*
 * One bank account line with its reconciliation state. BankAccountId and MatchedJournalEntryId are
 * plain numbers with no foreign key in the initial schema, so values pointing nowhere are not
 * rejected.
 */
using PridaNor.Domain.Enums;
using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

public class BankTransaction : BaseEntity, ICompanyEntity
{
    public int CompanyId { get; set; }
    public int BankAccountId { get; set; }
    public DateTime TransactionDate { get; set; }
    public string? Description { get; set; }
    public string? Reference { get; set; }
    public decimal Amount { get; set; }
    public BankTransactionType TransactionType { get; set; }
    public ReconciliationStatus ReconciliationStatus { get; set; }
    public int? MatchedJournalEntryId { get; set; }
}
