/*
 * Declares listing, creating and deactivating recurring transactions, and one call that processes
 * every transaction currently due; it takes no date argument, so what counts as due is settled
 * inside the implementation.
 */
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;

namespace PridaNor.Application.Services;

public interface IRecurringTransactionService
{
    Task<IReadOnlyList<RecurringTransactionDto>> GetAllAsync(CancellationToken ct = default);
    Task<Result<RecurringTransactionDto>> CreateAsync(RecurringTransactionDto dto, CancellationToken ct = default);
    Task<Result> ProcessDueTransactionsAsync(CancellationToken ct = default);
    Task<Result> DeactivateAsync(int id, CancellationToken ct = default);
}
