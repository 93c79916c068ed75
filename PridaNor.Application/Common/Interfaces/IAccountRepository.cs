/*
 * Declares account lookups beyond the generic repository: by code, by account type, as a tree, and
 * only active accounts.
 */
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;

namespace PridaNor.Application.Common.Interfaces;

public interface IAccountRepository : IRepository<Account>
{
    /// <summary>
    /// The result is nullable, so callers must handle a code that matches no account.
    /// </summary>
    Task<Account?> GetByCodeAsync(string code, CancellationToken ct = default);
    Task<IReadOnlyList<Account>> GetByTypeAsync(AccountType type, CancellationToken ct = default);
    Task<IReadOnlyList<Account>> GetTreeAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Account>> GetActiveAccountsAsync(CancellationToken ct = default);
}
