using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

/// <summary>
/// AccountId is the linked ledger account; AccountName is the bank's name for the account.
/// </summary>
public class BankAccount : BaseEntity, ICompanyEntity
{
    public int CompanyId { get; set; }
    public int AccountId { get; set; }
    public string BankName { get; set; } = string.Empty;
    public string AccountNumber { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public decimal CurrentBalance { get; set; }
    public bool IsActive { get; set; } = true;

    public Account? Account { get; set; }
}
