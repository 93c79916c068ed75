/*
 * Customer or vendor of a company, soft-deletable. IsActive has no initializer, so a new Contact
 * starts inactive, unlike Account. In the schema a hard delete cascades to its invoices, but its
 * expenses' foreign key blocks it.
 */
using PridaNor.Domain.Enums;
using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

public class Contact : BaseEntity, ICompanyEntity, ISoftDeletable
{
    public int CompanyId { get; set; }
    public string Name { get; set; } = string.Empty;
    public ContactType ContactType { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public string? TaxIdNumber { get; set; }
    public int PaymentTermsDays { get; set; }
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }
}
