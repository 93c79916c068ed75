namespace PridaNor.Domain.Entities;

/// <summary>
/// Links a user to a company; not company-filtered.
/// </summary>
public class UserCompany : BaseEntity
{
    public int UserId { get; set; }
    public int CompanyId { get; set; }
    public bool IsDefault { get; set; }

    public Company Company { get; set; } = null!;
}
