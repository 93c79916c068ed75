/*
 * Declares sign-in, registration and PIN change for users, plus listing, switching, creating and
 * deactivating companies; unlike the other services here, none of its methods take a
 * CancellationToken.
 */
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;

namespace PridaNor.Application.Services;

public interface IAuthenticationService
{
    Task<Result<AuthResultDto>> LoginAsync(string email, string pin);
    Task<Result<AuthResultDto>> RegisterAsync(string email, string phone, string pin, string fullName);
    Task<Result> ChangePinAsync(int userId, string currentPin, string newPin);
    /// <summary>
    /// Takes no user id, so the current user comes from state the implementation keeps; the company
    /// list and switch calls below work the same way.
    /// </summary>
    Task<UserDto> GetCurrentUserAsync();
    Task LogoutAsync();
    Task<IReadOnlyList<CompanyDto>> GetUserCompaniesAsync();
    Task<Result> SwitchCompanyAsync(int companyId);
    Task<Result<CompanyDto>> CreateCompanyAsync(string name, string uen);
    Task<Result> DeactivateCompanyAsync(int companyId);
}
