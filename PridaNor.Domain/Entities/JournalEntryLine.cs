/*
 * One line of a journal entry, with separate debit and credit amounts against an Account and an
 * optional TaxCode. The null! initializers only silence nullable warnings; JournalEntry and
 * Account are null until they are loaded or assigned.
 */
namespace PridaNor.Domain.Entities;

/// <summary>
/// Not soft-deletable: lines are replaced by removing them.
/// </summary>
public class JournalEntryLine : BaseEntity
{
    public int JournalEntryId { get; set; }
    public int AccountId { get; set; }
    public string? Description { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public int? TaxCodeId { get; set; }
    public decimal GstAmount { get; set; }

    public JournalEntry JournalEntry { get; set; } = null!;
    public Account Account { get; set; } = null!;
    public TaxCode? TaxCode { get; set; }
}
