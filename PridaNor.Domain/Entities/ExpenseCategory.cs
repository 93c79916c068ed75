/*
 * A named expense group for a company that may point at a ledger Account; IsActive starts true on
 * a new instance.
 */
using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

public class ExpenseCategory : BaseEntity, ICompanyEntity
{
    public int CompanyId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int? AccountId { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;

    public Account? Account { get; set; }
}
