/*
 * A company-level message with read and dismissed flags. RelatedEntityType and RelatedEntityId
 * name another record loosely; no foreign key backs them, so the target may be missing.
 */
using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

public class Notification : BaseEntity, ICompanyEntity
{
    public int CompanyId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string? RelatedEntityType { get; set; }
    public int? RelatedEntityId { get; set; }
    public DateTime? DueDate { get; set; }
    public bool IsRead { get; set; }
    public bool IsDismissed { get; set; }
}
