/*
 * Declares the asynchronous contract for chart-of-accounts work: listing all accounts or those of
 * one AccountType, reading one by id, creating, updating and deleting, plus a balance query.
 */
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;
using PridaNor.Domain.Enums;

namespace PridaNor.Application.Services;

public interface IAccountService
{
    Task<IReadOnlyList<AccountDto>> GetChartOfAccountsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<AccountDto>> GetByTypeAsync(AccountType type, CancellationToken ct = default);
    Task<AccountDto> GetByIdAsync(int id, CancellationToken ct = default);
    Task<Result<AccountDto>> CreateAccountAsync(AccountDto dto, CancellationToken ct = default);
    Task<Result<AccountDto>> UpdateAccountAsync(AccountDto dto, CancellationToken ct = default);
    Task<Result> DeleteAccountAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// asOfDate defaults to null, so a caller may omit the cutoff date; the balance comes back as a
    /// bare decimal with no Result wrapper.
    /// </summary>
    Task<decimal> GetAccountBalanceAsync(int accountId, DateTime? asOfDate = null, CancellationToken ct = default);
}
