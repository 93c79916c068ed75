/*
 * Holds the login session. SetSession records user, email, role and an optional company,
 * SetCompany changes the company, and Clear empties everything.
 */
namespace PridaNor.Application.Common.Interfaces;

public interface ISessionStore
{
    int? UserId { get; }
    int? CompanyId { get; }
    string? CompanyName { get; }
    string? Email { get; }
    string? Role { get; }
    bool IsAuthenticated { get; }
    bool HasPendingSharedSession { get; }
    string? PendingEmail { get; }

    void SetSession(int userId, string email, string? role, int? companyId, string? companyName);
    void SetCompany(int companyId, string companyName);
    void Clear();
}
