/*
 * A schedule for a repeating transaction, due by Frequency and NextRunDate. TemplateJournalEntryId
 * is a plain number with no foreign key, and IsActive starts false.
 */
using PridaNor.Domain.Enums;
using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

public class RecurringTransaction : BaseEntity, ICompanyEntity
{
    public int CompanyId { get; set; }
    public string Name { get; set; } = string.Empty;
    public RecurrenceFrequency Frequency { get; set; }
    public DateTime NextRunDate { get; set; }
    public DateTime? LastRunDate { get; set; }
    public int? TemplateJournalEntryId { get; set; }
    public bool IsActive { get; set; }
}
