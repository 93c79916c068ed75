/*
 * Signs users in by checking a PIN against its stored BCrypt hash, registers new users, and
 * manages which company the signed-in user is working in. Every successful login, registration,
 * company switch and logout writes the same identity fields onto the shared current-user object.
 * When a session store was injected, it mirrors them there too, so the two stay in step. The other
 * methods read the user id from that object, and they return empty or failure results until
 * LoginAsync or RegisterAsync has set it. Company membership is held in UserCompanies rows, and
 * companies are read with global query filters bypassed, so membership decides what is visible.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PridaNor.Infrastructure.Services;

public class LocalAuthenticationService : IAuthenticationService
{
    private readonly PridaNorDbContext _context;
    /// <summary>
    /// Kept as the concrete type so this class can assign UserId, Email, Role, CompanyId and
    /// CompanyName; every method here reads or writes it.
    /// </summary>
    private readonly CurrentUserService _currentUser;
    private readonly ILogger<LocalAuthenticationService> _logger;
    /// <summary>
    /// Optional; when no store is registered it is null, every ?. call below is skipped, and only
    /// the in-memory current-user object changes.
    /// </summary>
    private readonly ISessionStore? _sessionStore;

    public LocalAuthenticationService(
        PridaNorDbContext context,
        ICurrentUserService currentUser,
        ILogger<LocalAuthenticationService> logger,
        ISessionStore? sessionStore = null)
    {
        _context = context;
        // The cast throws InvalidCastException if the injected ICurrentUserService is any other
        // implementation, so CurrentUserService must be the registered one.
        _currentUser = (CurrentUserService)currentUser;
        _logger = logger;
        _sessionStore = sessionStore;
    }

    public async Task<Result<AuthResultDto>> LoginAsync(string email, string pin)
    {
        // Email is matched exactly as given, with no trimming or case folding here, the same way
        // RegisterAsync checks for duplicates.
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Email == email);

        // Unknown email and wrong PIN give the same message, and the deactivation check comes only
        // after the PIN verifies, so only someone with the right PIN learns the account is
        // deactivated.
        if (user is null || !BCrypt.Net.BCrypt.Verify(pin, user.PinHash))
        {
            return Result<AuthResultDto>.Failure("Invalid email or PIN.");
        }

        if (!user.IsActive)
        {
            return Result<AuthResultDto>.Failure("Account is deactivated.");
        }

        // Saved before the company lookup and session setup, so the login time is recorded even if
        // a later step throws.
        user.LastLoginAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();

        // Ordering by the bool puts an IsDefault row first; with no default row, whichever
        // membership the database returns first is used, and with no membership at all CompanyId
        // and CompanyName stay null.
        var defaultCompany = await _context.UserCompanies
            .Include(uc => uc.Company)
            .Where(uc => uc.UserId == user.Id)
            .OrderByDescending(uc => uc.IsDefault)
            .FirstOrDefaultAsync();

        // The same five values go to the session store below; LogoutAsync clears all of them.
        _currentUser.UserId = user.Id;
        _currentUser.Email = user.Email;
        _currentUser.Role = user.Role.ToString();
        _currentUser.CompanyId = defaultCompany?.CompanyId;
        _currentUser.CompanyName = defaultCompany?.Company.Name;

        // Sync to session store
        _sessionStore?.SetSession(user.Id, user.Email, user.Role.ToString(),
            defaultCompany?.CompanyId, defaultCompany?.Company.Name);

        _logger.LogInformation("User {Email} logged in", email);

        return Result<AuthResultDto>.Success(new AuthResultDto(
            user.Id, user.Email, user.FullName, user.Role.ToString(),
            defaultCompany?.CompanyId, defaultCompany?.Company.Name));
    }

    public async Task<Result<AuthResultDto>> RegisterAsync(string email, string phone, string pin, string fullName)
    {
        var exists = await _context.Users.AnyAsync(u => u.Email == email);
        if (exists)
            return Result<AuthResultDto>.Failure("Email already registered.");

        // Check if this is the first user (auto-assign Admin role)
        var isFirstUser = !await _context.Users.AnyAsync();
        // Admin only when the Users table was empty before this insert; the second and every later
        // registrant gets Business.
        var role = isFirstUser ? UserRole.Admin : UserRole.Business;

        // Only the BCrypt hash of the PIN is stored, and LoginAsync and ChangePinAsync verify
        // against it.
        var user = new User
        {
            Email = email,
            PhoneNumber = phone,
            PinHash = BCrypt.Net.BCrypt.HashPassword(pin),
            FullName = fullName,
            Role = role
        };

        _context.Users.Add(user);
        // Saved first so the generated user.Id exists for the UserCompany row and the session
        // below.
        await _context.SaveChangesAsync();

        // Only the first user is linked to the first existing company (the seeded one) as default;
        // a later user starts with no company and creates their own, so no one joins another's books.
        var defaultCompany = isFirstUser
            ? await _context.Companies.IgnoreQueryFilters().FirstOrDefaultAsync()
            : null;

        // Null for every user after the first, and for the first user too when no company exists
        // yet; in both cases no membership row is written.
        if (defaultCompany is not null)
        {
            _context.UserCompanies.Add(new UserCompany
            {
                UserId = user.Id,
                CompanyId = defaultCompany.Id,
                IsDefault = true
            });
            await _context.SaveChangesAsync();
        }

        _currentUser.UserId = user.Id;
        _currentUser.Email = user.Email;
        _currentUser.Role = role.ToString();
        _currentUser.CompanyId = defaultCompany?.Id;
        _currentUser.CompanyName = defaultCompany?.Name;

        _sessionStore?.SetSession(user.Id, user.Email, role.ToString(),
            defaultCompany?.Id, defaultCompany?.Name);

        _logger.LogInformation("User {Email} registered as {Role}", email, role);

        return Result<AuthResultDto>.Success(new AuthResultDto(
            user.Id, user.Email, user.FullName, role.ToString(),
            defaultCompany?.Id, defaultCompany?.Name));
    }

    public async Task<Result> ChangePinAsync(int userId, string currentPin, string newPin)
    {
        // FindAsync looks up by primary key; the current PIN must verify before its hash is
        // replaced with the new one.
        var user = await _context.Users.FindAsync(userId);
        if (user is null)
            return Result.Failure("User not found.");

        if (!BCrypt.Net.BCrypt.Verify(currentPin, user.PinHash))
            return Result.Failure("Current PIN is incorrect.");

        user.PinHash = BCrypt.Net.BCrypt.HashPassword(newPin);
        await _context.SaveChangesAsync();

        return Result.Success();
    }

    public async Task<UserDto?> GetCurrentUserAsync()
    {
        // Returns null when nobody is signed in or when the stored id no longer matches a user
        // row.
        if (_currentUser.UserId is null) return null;

        var user = await _context.Users.FindAsync(_currentUser.UserId.Value);
        if (user is null) return null;

        return new UserDto(user.Id, user.Email, user.PhoneNumber, user.FullName,
            user.Role.ToString(), user.IsActive, user.LastLoginAt);
    }

    /// <summary>
    /// Only in-memory and session state are cleared and nothing touches the database, so an
    /// already-completed task is returned.
    /// </summary>
    public Task LogoutAsync()
    {
        _currentUser.UserId = null;
        _currentUser.CompanyId = null;
        _currentUser.CompanyName = null;
        _currentUser.Email = null;
        _currentUser.Role = null;
        _sessionStore?.Clear();
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<CompanyDto>> GetUserCompaniesAsync()
    {
        if (_currentUser.UserId is null) return [];

        var userId = _currentUser.UserId.Value;
        // Left as an IQueryable, so the Contains below becomes a subquery in a single database
        // round trip instead of a loaded list.
        var memberCompanyIds = _context.UserCompanies
            .Where(uc => uc.UserId == userId)
            .Select(uc => uc.CompanyId);

        // Global query filters are bypassed so membership rows alone decide which companies come
        // back; IsActive is passed through for the caller.
        var companies = await _context.Companies
            .IgnoreQueryFilters()
            .Where(c => memberCompanyIds.Contains(c.Id))
            .ToListAsync();

        return companies.Select(c => new CompanyDto(
            c.Id, c.Name, c.Uen, c.Address, c.ContactEmail, c.ContactPhone, c.IsActive)).ToList();
    }

    public async Task<Result> SwitchCompanyAsync(int companyId)
    {
        if (_currentUser.UserId is null)
            return Result.Failure("Not authenticated.");

        // Allow a user to switch between the companies they belong to (multi-company support)
        var userId = _currentUser.UserId.Value;
        // Membership is checked before the company is loaded, and a non-member and a missing
        // company get the same message.
        var isMember = await _context.UserCompanies
            .AnyAsync(uc => uc.UserId == userId && uc.CompanyId == companyId);

        if (!isMember)
            return Result.Failure("Company not found.");

        var company = await _context.Companies
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(c => c.Id == companyId);

        if (company is null)
            return Result.Failure("Company not found.");

        // Only the company fields change; user id, email and role stay as login or registration
        // set them.
        _currentUser.CompanyId = companyId;
        _currentUser.CompanyName = company.Name;

        // Sync to session store
        _sessionStore?.SetCompany(companyId, company.Name);

        return Result.Success();
    }

    public async Task<Result<CompanyDto>> CreateCompanyAsync(string name, string uen)
    {
        if (_currentUser.UserId is null)
            return Result<CompanyDto>.Failure("Not authenticated.");

        // Saved before the membership row so that company.Id has been generated when it is
        // referenced.
        var company = new Company { Name = name, Uen = uen };
        _context.Companies.Add(company);
        await _context.SaveChangesAsync();

        // Assign creator to this company
        _context.UserCompanies.Add(new UserCompany
        {
            UserId = _currentUser.UserId.Value,
            CompanyId = company.Id,
            IsDefault = false
        });
        // IsDefault stays false, so LoginAsync still prefers an existing default membership, and
        // the current company is not switched to the new one here.
        await _context.SaveChangesAsync();

        return Result<CompanyDto>.Success(new CompanyDto(
            company.Id, company.Name, company.Uen, company.Address,
            company.ContactEmail, company.ContactPhone, company.IsActive));
    }

    public async Task<Result> DeactivateCompanyAsync(int companyId)
    {
        var company = await _context.Companies.FindAsync(companyId);
        if (company is null)
            return Result.Failure("Company not found.");

        // Deactivation only sets IsActive to false and keeps the row, so memberships and other
        // references to it remain.
        company.IsActive = false;
        await _context.SaveChangesAsync();

        return Result.Success();
    }
}
