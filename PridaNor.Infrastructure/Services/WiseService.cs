/*
 * Links the current company to Wise so it can read balances and exchange rates and import a
 * balance statement into a local bank account. Settings are read and written through
 * IntegrationSettings. Every network call first passes RequireSettingsAsync, which throws when the
 * token or the profile id is missing. GetJsonAsync then sends a bearer GET and turns any status
 * other than success into an HttpRequestException. The public methods catch these exceptions,
 * along with JSON and missing-property errors, and return them as a failed Result. An import also
 * writes a sync log row through IntegrationSettings.LogAsync, whether it succeeds or fails.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;

namespace PridaNor.Infrastructure.Services;

/// <summary>
/// Link to Wise over the named "Wise" client. Without an address of its own (the Wise:ApiUrl
/// setting gives it one) each call goes to the sandbox or the live host as the stored settings
/// say. Settings are CompanySettings rows under "Wise:*" for the current company.
/// </summary>
public class WiseService(PridaNorDbContext db, IHttpClientFactory httpClientFactory) : IWiseService
{
    /// <summary>
    /// One name serves three purposes: the settings key prefix, the named HttpClient and the
    /// provider on log rows.
    /// </summary>
    private const string Provider = "Wise";
    private const string LiveHost = "https://api.wise.com";
    private const string SandboxHost = "https://api.sandbox.transferwise.tech";

    public async Task<Result<WiseSettingsDto>> GetSettingsAsync(CancellationToken ct = default)
    {
        var s = await IntegrationSettings.ReadAsync(db, Provider, ct);
        // A missing key reads as an empty string, and a missing flag reads as false; only the
        // exact text "true" sets a flag.
        return Result<WiseSettingsDto>.Success(new WiseSettingsDto(s.GetValueOrDefault("ApiToken") ?? "",
            s.GetValueOrDefault("ProfileId") ?? "", s.GetValueOrDefault("UseSandbox") == "true", s.GetValueOrDefault("IsConnected") == "true"));
    }

    /// <summary>
    /// Stores the token, profile and host choice; the connected flag is set by a passing test.
    /// </summary>
    public async Task<Result> SaveSettingsAsync(WiseSettingsDto settings, CancellationToken ct = default)
    {
        // Values are trimmed so that stray spaces in a pasted token or id never reach the
        // Authorization header or the URL. IsConnected is not part of this write.
        await IntegrationSettings.WriteAsync(db, Provider, new()
        {
            ["ApiToken"] = settings.ApiToken.Trim(),
            ["ProfileId"] = settings.ProfileId.Trim(),
            ["UseSandbox"] = settings.UseSandbox ? "true" : "false"
        }, ct);
        return Result.Success();
    }

    public async Task<Result> TestConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            var s = await RequireSettingsAsync(ct);
            // The test is a successful GET of the profile; the body is not used.
            await GetJsonAsync(s, $"/v2/profiles/{Uri.EscapeDataString(s["ProfileId"]!)}", ct);
            // IsConnected is written only after that call returns without throwing.
            await IntegrationSettings.WriteAsync(db, Provider, new() { ["IsConnected"] = "true" }, ct);
            return Result.Success();
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            // Only missing settings and HTTP failures, including non-success statuses raised by
            // GetJsonAsync, become a failed Result; other exceptions, cancellation among them,
            // propagate.
            return Result.Failure("Wise connection failed: " + ex.Message);
        }
    }

    public async Task<Result> DisconnectAsync(CancellationToken ct = default)
    {
        // Only ApiToken and IsConnected are in this write; ProfileId and UseSandbox are not
        // passed. Once the stored token reads as empty, RequireSettingsAsync rejects every further
        // call.
        await IntegrationSettings.WriteAsync(db, Provider, new() { ["ApiToken"] = null, ["IsConnected"] = "false" }, ct);
        return Result.Success();
    }

    public async Task<Result<IReadOnlyList<WiseBalanceDto>>> GetBalancesAsync(CancellationToken ct = default)
    {
        try
        {
            // KeyNotFoundException comes from GetProperty when a balance in the response lacks a
            // field that ReadBalancesAsync expects.
            return Result<IReadOnlyList<WiseBalanceDto>>.Success(await ReadBalancesAsync(await RequireSettingsAsync(ct), ct));
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or JsonException or KeyNotFoundException)
        {
            return Result<IReadOnlyList<WiseBalanceDto>>.Failure("Wise balances could not be read: " + ex.Message);
        }
    }

    /// <summary>
    /// Pulls the balance statement for the dates into the local bank account as unreconciled
    /// deposits and withdrawals, skipping rows already there (same account, date and description),
    /// and logs the run whether it succeeds or fails.
    /// </summary>
    public async Task<Result<SyncResultDto>> ImportTransactionsAsync(long wiseAccountId, int localBankAccountId, DateTime startDate, DateTime endDate, CancellationToken ct = default)
    {
        // The start time is taken in UTC before anything can fail, so the log row always has a
        // start time.
        var startedAt = DateTime.UtcNow;
        int processed = 0, created = 0, skipped = 0;
        string? error = null;
        try
        {
            // The local account is checked before Wise is contacted, so a wrong id fails without
            // any network call.
            if (!await db.BankAccounts.AnyAsync(b => b.Id == localBankAccountId, ct))
                throw new InvalidOperationException("The local bank account was not found.");
            var s = await RequireSettingsAsync(ct);
            // The balance list is read only to find the currency, which the statement request
            // needs; an id that is not among the STANDARD balances fails here.
            var balance = (await ReadBalancesAsync(s, ct)).FirstOrDefault(b => b.WiseAccountId == wiseAccountId)
                ?? throw new InvalidOperationException($"Wise balance {wiseAccountId} was not found.");
            // Both bounds are converted to UTC and written with milliseconds and a Z; for example,
            // local midnight at UTC+1 is sent as 23:00:00.000Z on the day before.
            var statement = await GetJsonAsync(s, $"/v1/profiles/{Uri.EscapeDataString(s["ProfileId"]!)}/balance-statements/{wiseAccountId}/statement.json"
                + $"?currency={balance.Currency}&intervalStart={startDate.ToUniversalTime():yyyy-MM-ddTHH:mm:ss.fffZ}"
                + $"&intervalEnd={endDate.ToUniversalTime():yyyy-MM-ddTHH:mm:ss.fffZ}&type=COMPACT", ct);
            foreach (var t in statement.GetProperty("transactions").EnumerateArray())
            {
                processed++;
                var date = t.GetProperty("date").GetDateTime();
                // A row with no details.description gets a null description, and null matches null
                // in the duplicate check that follows.
                var description = t.TryGetProperty("details", out var d) && d.TryGetProperty("description", out var text) ? text.GetString() : null;
                // Duplicates are looked for among rows already added in this run (Local) as well
                // as in the database, so any two rows with the same date and description count as
                // one, whatever their amounts.
                if (db.BankTransactions.Local.Any(b => b.BankAccountId == localBankAccountId && b.TransactionDate == date && b.Description == description)
                    || await db.BankTransactions.AnyAsync(b => b.BankAccountId == localBankAccountId && b.TransactionDate == date && b.Description == description, ct))
                {
                    skipped++;
                    continue;
                }
                // The sign decides the type: zero is a deposit, and a negative value is a
                // withdrawal that keeps its negative Amount.
                var amount = t.GetProperty("amount").GetProperty("value").GetDecimal();
                // No SaveChangesAsync is called in this loop; the new rows are only tracked on the
                // same context that LogAsync below receives.
                db.BankTransactions.Add(new BankTransaction
                {
                    BankAccountId = localBankAccountId,
                    TransactionDate = date,
                    Description = description,
                    Reference = t.TryGetProperty("referenceNumber", out var r) ? r.GetString() : null,
                    Amount = amount,
                    TransactionType = amount >= 0 ? BankTransactionType.Deposit : BankTransactionType.Withdrawal,
                    ReconciliationStatus = ReconciliationStatus.Unreconciled
                });
                created++;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or JsonException or KeyNotFoundException or FormatException)
        {
            // Clear drops every tracked change, including rows added before the failure, so a
            // failed import adds nothing. created is reset to match, while processed and skipped
            // keep the counts they reached.
            db.ChangeTracker.Clear();
            error = ex.Message;
            created = 0;
        }
        var result = new SyncResultDto(Provider, "Transactions", processed, created, 0, skipped, 0,
            error is null ? [] : [error], startedAt, DateTime.UtcNow);
        await IntegrationSettings.LogAsync(db, result, error is null, ct);
        return error is null ? Result<SyncResultDto>.Success(result) : Result<SyncResultDto>.Failure("Wise import failed: " + error);
    }

    public async Task<Result<ExchangeRateDto>> GetExchangeRateAsync(string sourceCurrency, string targetCurrency, CancellationToken ct = default)
    {
        try
        {
            var rates = await GetJsonAsync(await RequireSettingsAsync(ct),
                $"/v1/rates?source={Uri.EscapeDataString(sourceCurrency)}&target={Uri.EscapeDataString(targetCurrency)}", ct);
            // An empty array gives a default JsonElement, whose ValueKind is Undefined, so a pair
            // with no rate reaches the failure below instead of throwing.
            var rate = rates.EnumerateArray().FirstOrDefault();
            if (rate.ValueKind != JsonValueKind.Object)
                return Result<ExchangeRateDto>.Failure($"Wise has no rate for {sourceCurrency} to {targetCurrency}.");
            // Wise writes the offset without a colon (+0000).
            var time = Regex.Replace(rate.GetProperty("time").GetString() ?? "", @"([+-]\d{2})(\d{2})$", "$1:$2");
            // For example, "+0100" becomes "+01:00". A time with no offset is taken as UTC, and a
            // time that still fails to parse is stamped with the current UTC time instead of
            // failing the call.
            return Result<ExchangeRateDto>.Success(new ExchangeRateDto(rate.GetProperty("source").GetString()!, rate.GetProperty("target").GetString()!,
                rate.GetProperty("rate").GetDecimal(),
                DateTimeOffset.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at.UtcDateTime : DateTime.UtcNow));
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or JsonException or KeyNotFoundException)
        {
            return Result<ExchangeRateDto>.Failure("Wise exchange rate could not be read: " + ex.Message);
        }
    }

    public Task<IReadOnlyList<IntegrationSyncLogDto>> GetSyncHistoryAsync(int count = 20, CancellationToken ct = default) =>
        IntegrationSettings.HistoryAsync(db, Provider, count, ct);

    private async Task<Dictionary<string, string?>> RequireSettingsAsync(CancellationToken ct)
    {
        var s = await IntegrationSettings.ReadAsync(db, Provider, ct);
        // A value that is only whitespace counts as missing.
        if (string.IsNullOrWhiteSpace(s.GetValueOrDefault("ApiToken")) || string.IsNullOrWhiteSpace(s.GetValueOrDefault("ProfileId")))
            throw new InvalidOperationException("Save the Wise API token and profile id first.");
        return s;
    }

    /// <summary>
    /// Only STANDARD balances are requested. A balance without a string name is labelled from its
    /// currency, for example "EUR balance".
    /// </summary>
    private async Task<IReadOnlyList<WiseBalanceDto>> ReadBalancesAsync(Dictionary<string, string?> s, CancellationToken ct) =>
        (await GetJsonAsync(s, $"/v4/profiles/{Uri.EscapeDataString(s["ProfileId"]!)}/balances?types=STANDARD", ct)).EnumerateArray()
            .Select(b => new WiseBalanceDto(b.GetProperty("currency").GetString()!, b.GetProperty("amount").GetProperty("value").GetDecimal(),
                b.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : b.GetProperty("currency").GetString() + " balance",
                b.GetProperty("id").GetInt64()))
            .ToList();

    private async Task<JsonElement> GetJsonAsync(Dictionary<string, string?> s, string path, CancellationToken ct)
    {
        var client = httpClientFactory.CreateClient(Provider);
        // A base address set on the named client wins, and the path is sent relative to it;
        // otherwise the host is chosen by UseSandbox, and only "true" picks the sandbox.
        using var request = new HttpRequestMessage(HttpMethod.Get, (client.BaseAddress is not null ? "" : s.GetValueOrDefault("UseSandbox") == "true" ? SandboxHost : LiveHost) + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s["ApiToken"]);
        using var response = await client.SendAsync(request, ct);
        // Only the part of the path before '?' goes into the message, which keeps query values
        // such as dates and currencies out of it; the status code travels on the exception.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Wise answered {(int)response.StatusCode} for {path.Split('?')[0]}.", null, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>(ct)).Clone();
    }
}
