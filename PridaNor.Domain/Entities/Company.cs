/*
 * The company record that others point to by CompanyId; it has no CompanyId itself, and users
 * reach it through UserCompanies rows.
 */
namespace PridaNor.Domain.Entities;

public class Company : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Uen { get; set; }
    public string? Address { get; set; }
    public string? ContactEmail { get; set; }
    public string? ContactPhone { get; set; }
    public bool IsActive { get; set; } = true;
    public string? IrasOrganizationId { get; set; }
}
