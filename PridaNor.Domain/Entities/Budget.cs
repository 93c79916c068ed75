using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

/// <summary>
/// Amount for one account in one period (1-12) of a fiscal year.
/// </summary>
public class Budget : BaseEntity, ICompanyEntity
{
    public int CompanyId { get; set; }
    public int FiscalYearId { get; set; }
    public int AccountId { get; set; }
    public int Period { get; set; }
    public decimal Amount { get; set; }

    public Account Account { get; set; } = null!;
}
