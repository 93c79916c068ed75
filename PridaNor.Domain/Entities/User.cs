/*
 * A login account that stores only a PIN hash, together with a role and a last-login time. It has
 * no CompanyId; company membership is kept in UserCompanies rows.
 */
using PridaNor.Domain.Enums;

namespace PridaNor.Domain.Entities;

public class User : BaseEntity
{
    public string Email { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string PinHash { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public UserRole Role { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? LastLoginAt { get; set; }
}
