using PridaNor.Application.Common.Interfaces;

namespace PridaNor.Infrastructure.Services;

/// <summary>
/// Populated from the session store when a user is logged in.
/// UserId is null when no user is authenticated.
/// </summary>
public class CurrentUserService : ICurrentUserService
{
    /// <summary>
    /// Leaves every property null, so IsAuthenticated is false until UserId is set.
    /// </summary>
    public CurrentUserService() { }

    public CurrentUserService(ISessionStore session)
    {
        // When the session is not authenticated all properties stay null, even if the session
        // holds other values.
        if (session.IsAuthenticated)
        {
            UserId = session.UserId;
            Email = session.Email;
            Role = session.Role;
            CompanyId = session.CompanyId;
            CompanyName = session.CompanyName;
        }
    }

    public int? UserId { get; set; }
    public int? CompanyId { get; set; }
    public string? CompanyName { get; set; }
    public string? Email { get; set; }
    public string? Role { get; set; }
    /// <summary>
    /// Authentication depends only on UserId; the other properties may be set or null
    /// independently.
    /// </summary>
    public bool IsAuthenticated => UserId.HasValue;
}
