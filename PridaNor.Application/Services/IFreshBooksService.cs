/*
 * Declares FreshBooks connection settings, an authorization-code sign-in, connection test and
 * disconnect, one sync call each for contacts, invoices, expenses and payments, and a history of
 * sync logs.
 */
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;

namespace PridaNor.Application.Services;

public interface IFreshBooksService
{
    Task<Result<FreshBooksSettingsDto>> GetSettingsAsync(CancellationToken ct = default);
    Task<Result> SaveSettingsAsync(FreshBooksSettingsDto settings, CancellationToken ct = default);
    /// <summary>
    /// In the OAuth 2.0 authorization code flow, the same redirectUri goes to ExchangeAuthCodeAsync
    /// along with the code the provider returns to it.
    /// </summary>
    Task<Result<string>> GetAuthorizationUrlAsync(string redirectUri, CancellationToken ct = default);
    Task<Result> ExchangeAuthCodeAsync(string code, string redirectUri, CancellationToken ct = default);
    Task<Result> TestConnectionAsync(CancellationToken ct = default);
    Task<Result> DisconnectAsync(CancellationToken ct = default);
    Task<Result<SyncResultDto>> SyncContactsAsync(CancellationToken ct = default);
    Task<Result<SyncResultDto>> SyncInvoicesAsync(CancellationToken ct = default);
    Task<Result<SyncResultDto>> SyncExpensesAsync(CancellationToken ct = default);
    Task<Result<SyncResultDto>> SyncPaymentsAsync(CancellationToken ct = default);
    /// <summary>
    /// count defaults to 20 log entries.
    /// </summary>
    Task<IReadOnlyList<IntegrationSyncLogDto>> GetSyncHistoryAsync(int count = 20, CancellationToken ct = default);
}
