using Microsoft.EntityFrameworkCore;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;

namespace PridaNor.Infrastructure.Persistence.Repositories;

/// <summary>
/// Codes are looked up within the current company through the context's filter.
/// </summary>
public class AccountRepository(PridaNorDbContext context) : BaseRepository<Account>(context), IAccountRepository
{
    public Task<Account?> GetByCodeAsync(string code, CancellationToken ct = default)
        => _dbSet.FirstOrDefaultAsync(a => a.Code == code, ct);

    public async Task<IReadOnlyList<Account>> GetByTypeAsync(AccountType type, CancellationToken ct = default)
        => await _dbSet.Where(a => a.AccountType == type).OrderBy(a => a.Code).ToListAsync(ct);

    /// <summary>
    /// The top-level accounts (no parent); children point to them through ParentAccountId.
    /// </summary>
    public async Task<IReadOnlyList<Account>> GetTreeAsync(CancellationToken ct = default)
        => await _dbSet.Where(a => a.ParentAccountId == null).OrderBy(a => a.Code).ToListAsync(ct);

    public async Task<IReadOnlyList<Account>> GetActiveAccountsAsync(CancellationToken ct = default)
        => await _dbSet.Where(a => a.IsActive).OrderBy(a => a.Code).ToListAsync(ct);
}
