/*
 * An account in a company's chart of accounts, soft-deleted through IsDeleted and DeletedAt.
 * ParentAccountId lets accounts nest, but the initial schema gives it no foreign key. IsActive
 * starts true on a new instance.
 */
using PridaNor.Domain.Enums;
using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

public class Account : BaseEntity, ICompanyEntity, ISoftDeletable
{
    public int CompanyId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public AccountType AccountType { get; set; }
    public AccountSubType AccountSubType { get; set; }
    public int? ParentAccountId { get; set; }
    public string? Description { get; set; }
    public bool IsSystemAccount { get; set; }
    public bool IsActive { get; set; } = true;
    public decimal Balance { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }
}
