/*
 * One numbered period of a fiscal year, from StartDate to EndDate, with an open, closed or locked
 * state. ClosedAt and ClosedBy are nullable, and the schema deletes periods together with their
 * fiscal year.
 */
using PridaNor.Domain.Enums;
using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

public class FiscalPeriod : BaseEntity, ICompanyEntity
{
    public int CompanyId { get; set; }
    public int FiscalYearId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int PeriodNumber { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public FiscalPeriodStatus Status { get; set; }
    public DateTime? ClosedAt { get; set; }
    public int? ClosedBy { get; set; }
}
