/*
 * Journal entry header for a company, soft-deletable, with its lines. PostedAt and PostedBy are
 * nullable for entries that are not posted. A soft delete leaves the lines in place, while a hard
 * delete removes them through the schema's cascade.
 */
using PridaNor.Domain.Enums;
using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

public class JournalEntry : BaseEntity, ICompanyEntity, ISoftDeletable
{
    public int CompanyId { get; set; }
    public string EntryNumber { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public string? Description { get; set; }
    public string? Reference { get; set; }
    public JournalEntryStatus Status { get; set; }
    public bool IsAdjusting { get; set; }
    public DateTime? PostedAt { get; set; }
    public int? PostedBy { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }

    public ICollection<JournalEntryLine> Lines { get; set; } = new List<JournalEntryLine>();
}
