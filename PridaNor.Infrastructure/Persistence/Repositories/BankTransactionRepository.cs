/*
 * Reads one bank account's transactions from the base repository's _dbSet, always sorted by
 * TransactionDate ascending so the oldest come first; each query runs only when ToListAsync
 * executes it.
 */
using Microsoft.EntityFrameworkCore;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;

namespace PridaNor.Infrastructure.Persistence.Repositories;

public class BankTransactionRepository(PridaNorDbContext context)
    : BaseRepository<BankTransaction>(context), IBankTransactionRepository
{
    /// <summary>
    /// Keeps only transactions whose status is Unreconciled, so every other status is left out.
    /// </summary>
    public async Task<IReadOnlyList<BankTransaction>> GetUnreconciledAsync(int bankAccountId, CancellationToken ct = default)
        => await _dbSet.Where(t => t.BankAccountId == bankAccountId && t.ReconciliationStatus == ReconciliationStatus.Unreconciled)
            .OrderBy(t => t.TransactionDate).ToListAsync(ct);

    /// <summary>
    /// Both bounds are inclusive; a null bound is open.
    /// </summary>
    public async Task<IReadOnlyList<BankTransaction>> GetByBankAccountAsync(int bankAccountId, DateTime? startDate = null, DateTime? endDate = null, CancellationToken ct = default)
    {
        var query = _dbSet.Where(t => t.BankAccountId == bankAccountId);
        if (startDate.HasValue) query = query.Where(t => t.TransactionDate >= startDate.Value);
        // The comparison includes the time of day, so a midnight endDate leaves out later
        // transactions on that date.
        if (endDate.HasValue) query = query.Where(t => t.TransactionDate <= endDate.Value);
        return await query.OrderBy(t => t.TransactionDate).ToListAsync(ct);
    }
}
