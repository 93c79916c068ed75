using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using PridaNor.Application.Common.Interfaces;

namespace PridaNor.Web.Auth;

/// <summary>
/// Builds the signed-in user from the session store. Pages call NotifyAuthenticationStateChanged()
/// after signing in, out or switching company, so AuthorizeView reads the store again.
/// </summary>
public class LocalAuthenticationStateProvider(ISessionStore session) : AuthenticationStateProvider
{
    public override Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        if (!session.IsAuthenticated || session.UserId is null)
            return Task.FromResult(new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity())));

        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, session.UserId.Value.ToString()),
            new(ClaimTypes.Name, session.Email ?? ""),
        };
        if (session.Role is not null) claims.Add(new(ClaimTypes.Role, session.Role));
        if (session.CompanyId is not null) claims.Add(new("CompanyId", session.CompanyId.Value.ToString()));

        return Task.FromResult(new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity(claims, "Local"))));
    }

    public void NotifyAuthenticationStateChanged() =>
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
}
