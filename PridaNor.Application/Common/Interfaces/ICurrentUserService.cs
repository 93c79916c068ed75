/*
 * Exposes the current user's identity and company; only CompanyName is settable.
 */
namespace PridaNor.Application.Common.Interfaces;

public interface ICurrentUserService
{
    int? UserId { get; }
    int? CompanyId { get; }
    string? CompanyName { get; set; }
    string? Email { get; }
    string? Role { get; }
    bool IsAuthenticated { get; }
}
