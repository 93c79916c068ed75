/*
 * Declares Wise connection settings, a connection test and disconnect, balance reads, a
 * transaction import into a local bank account, exchange rate lookup between two currencies, and
 * sync history.
 */
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;

namespace PridaNor.Application.Services;

public interface IWiseService
{
    Task<Result<WiseSettingsDto>> GetSettingsAsync(CancellationToken ct = default);
    Task<Result> SaveSettingsAsync(WiseSettingsDto settings, CancellationToken ct = default);
    Task<Result> TestConnectionAsync(CancellationToken ct = default);
    Task<Result> DisconnectAsync(CancellationToken ct = default);
    Task<Result<IReadOnlyList<WiseBalanceDto>>> GetBalancesAsync(CancellationToken ct = default);
    /// <summary>
    /// wiseAccountId is a long for the remote account, while localBankAccountId is the int id of a
    /// bank account in this program; both dates are required.
    /// </summary>
    Task<Result<SyncResultDto>> ImportTransactionsAsync(long wiseAccountId, int localBankAccountId, DateTime startDate, DateTime endDate, CancellationToken ct = default);
    Task<Result<ExchangeRateDto>> GetExchangeRateAsync(string sourceCurrency, string targetCurrency, CancellationToken ct = default);
    Task<IReadOnlyList<IntegrationSyncLogDto>> GetSyncHistoryAsync(int count = 20, CancellationToken ct = default);
}
