/*
 * Adds queries for bank transactions of one bank account id: those not yet reconciled, and all of
 * them with optional start and end dates.
 */
using PridaNor.Domain.Entities;

namespace PridaNor.Application.Common.Interfaces;

public interface IBankTransactionRepository : IRepository<BankTransaction>
{
    Task<IReadOnlyList<BankTransaction>> GetUnreconciledAsync(int bankAccountId, CancellationToken ct = default);
    Task<IReadOnlyList<BankTransaction>> GetByBankAccountAsync(int bankAccountId, DateTime? startDate = null, DateTime? endDate = null, CancellationToken ct = default);
}
