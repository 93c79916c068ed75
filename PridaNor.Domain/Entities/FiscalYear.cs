/*
 * A company's fiscal year with its date range and flags. Periods starts as an empty list, so a new
 * instance can be filled without a null check.
 */
using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

public class FiscalYear : BaseEntity, ICompanyEntity
{
    public int CompanyId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsClosed { get; set; }

    public ICollection<FiscalPeriod> Periods { get; set; } = new List<FiscalPeriod>();
}
