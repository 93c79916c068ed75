/*
 * Connects a company's books to FreshBooks through OAuth and pulls its clients, invoices, expenses
 * and payments into local contacts, invoices, expenses and payments. The client id, secret, tokens
 * and account ids are provider-prefixed settings rows that IntegrationSettings reads and writes.
 * GetAccessAsync turns them into a bearer token and refreshes it through RequestTokenAsync when it
 * is close to expiry. Each Sync method gives RunSyncAsync a pull that reads every page through
 * ListAsync, skips records already imported by a derived key and stages new entities, which are
 * saved in one step with the sync log row. Payments find their invoice by its local number, so
 * invoices must be synced before payments.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;
using PridaNor.Shared.Constants;

namespace PridaNor.Infrastructure.Services;

/// <summary>
/// Link to FreshBooks over the named "FreshBooks" client. Settings and tokens are CompanySettings
/// rows under "FreshBooks:*" for the current company; each sync pulls every page of one list into
/// the local tables, matching on a name or number so a second run adds nothing, and writes one
/// IntegrationSyncLog whether it succeeds or fails.
/// </summary>
public class FreshBooksService(
    PridaNorDbContext db,
    IHttpClientFactory httpClientFactory,
    [FromKeyedServices("FreshBooks:AuthUrl")] string authUrl) : IFreshBooksService
{
    /// <summary>
    /// Prefix of every settings key and the name of the HttpClient used for every call; the paths
    /// passed to it are relative, so that client needs a base address.
    /// </summary>
    private const string Provider = "FreshBooks";
    /// <summary>
    /// Rows asked for per page; ListAsync keeps asking until it reaches the reported page count, so
    /// this value only changes how many requests are made.
    /// </summary>
    private const int PerPage = 100;

    public async Task<Result<FreshBooksSettingsDto>> GetSettingsAsync(CancellationToken ct = default)
    {
        // Keys come back without the "FreshBooks:" prefix, and a key with no row reads as null
        // instead of throwing.
        var s = await IntegrationSettings.ReadAsync(db, Provider, ct);
        // IsConnected is true only for the exact stored text "true"; a missing row and "false"
        // both read as not connected.
        return Result<FreshBooksSettingsDto>.Success(new FreshBooksSettingsDto(
            s.GetValueOrDefault("ClientId"), s.GetValueOrDefault("ClientSecret"), s.GetValueOrDefault("AccessToken"),
            s.GetValueOrDefault("RefreshToken"), s.GetValueOrDefault("AccountId"), s.GetValueOrDefault("BusinessId"),
            s.GetValueOrDefault("IsConnected") == "true"));
    }

    /// <summary>
    /// Only the client id and secret are stored; tokens and the connected flag are left as they are.
    /// </summary>
    public async Task<Result> SaveSettingsAsync(FreshBooksSettingsDto settings, CancellationToken ct = default)
    {
        // A null id or secret is written as null, which clears the stored value instead of keeping
        // the old one.
        await IntegrationSettings.WriteAsync(db, Provider, new()
        {
            ["ClientId"] = settings.ClientId?.Trim(),
            ["ClientSecret"] = settings.ClientSecret?.Trim()
        }, ct);
        return Result.Success();
    }

    public async Task<Result<string>> GetAuthorizationUrlAsync(string redirectUri, CancellationToken ct = default)
    {
        var s = await IntegrationSettings.ReadAsync(db, Provider, ct);
        // This check has to come first because the indexer used below throws when the key is
        // absent.
        if (string.IsNullOrWhiteSpace(s.GetValueOrDefault("ClientId")))
            return Result<string>.Failure("Save the FreshBooks client ID first.");
        // The trailing slash is trimmed so the path is not doubled, and both query values are
        // percent-encoded; ExchangeAuthCodeAsync must later get the same redirect URI, because the
        // token request sends it again.
        return Result<string>.Success($"{authUrl.TrimEnd('/')}/oauth/authorize?client_id={Uri.EscapeDataString(s["ClientId"]!)}"
            + $"&response_type=code&redirect_uri={Uri.EscapeDataString(redirectUri)}");
    }

    /// <summary>
    /// Trades the pasted code for tokens, then looks up the first business of the signed-in user to
    /// get the account id the accounting calls need.
    /// </summary>
    public async Task<Result> ExchangeAuthCodeAsync(string code, string redirectUri, CancellationToken ct = default)
    {
        var s = await IntegrationSettings.ReadAsync(db, Provider, ct);
        // The secret is required here as well because RequestTokenAsync sends both credentials
        // with the grant.
        if (string.IsNullOrWhiteSpace(s.GetValueOrDefault("ClientId")) || string.IsNullOrWhiteSpace(s.GetValueOrDefault("ClientSecret")))
            return Result.Failure("Save the FreshBooks client ID and secret first.");
        try
        {
            // The code is trimmed so that whitespace around a pasted code does not make it
            // invalid.
            var tokens = await RequestTokenAsync(s, new()
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code.Trim(),
                ["redirect_uri"] = redirectUri
            }, ct);
            if (tokens.Error is not null)
                return Result.Failure("FreshBooks refused the authorization code: " + tokens.Error);

            // The new access token is used directly because nothing has been stored yet; a
            // non-success answer throws HttpRequestException, which the catch below handles.
            var me = await GetJsonAsync("/auth/api/v1/users/me", tokens.Values["AccessToken"]!, ct);
            // Only the first business membership is used; an empty list makes FirstOrDefault
            // return a default JsonElement of kind Undefined, and the check below turns that into
            // a failure.
            var business = me.GetProperty("response").GetProperty("business_memberships").EnumerateArray()
                .Select(m => m.GetProperty("business")).FirstOrDefault();
            if (business.ValueKind != JsonValueKind.Object)
                return Result.Failure("The FreshBooks user has no business.");

            // The ids and the connected flag are added to the token values so that one WriteAsync
            // stores everything with a single save.
            tokens.Values["AccountId"] = Text(business, "account_id");
            tokens.Values["BusinessId"] = Text(business, "id");
            tokens.Values["IsConnected"] = "true";
            await IntegrationSettings.WriteAsync(db, Provider, tokens.Values, ct);
            return Result.Success();
        }
        catch (HttpRequestException ex)
        {
            // A null status code means no HTTP answer came back, so the message gets a
            // reachability prefix; otherwise the status message from GetJsonAsync is used as it
            // is.
            return Result.Failure(ex.StatusCode is null ? "FreshBooks could not be reached: " + ex.Message : ex.Message);
        }
    }

    public async Task<Result> TestConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            // GetAccessAsync may refresh the token and save the new one, so a test can change the
            // stored settings; the discarded value is the account id.
            var (token, _) = await GetAccessAsync(ct);
            await GetJsonAsync("/auth/api/v1/users/me", token, ct);
            return Result.Success();
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            // A missing connection and a refused refresh arrive from GetAccessAsync as
            // InvalidOperationException and are reported the same way as HTTP failures.
            return Result.Failure("FreshBooks connection failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Clears the tokens and the connected flag; the client id and secret stay for a later connect.
    /// </summary>
    public async Task<Result> DisconnectAsync(CancellationToken ct = default)
    {
        // IsConnected is written as "false" rather than null, and TokenExpiresAt is cleared so
        // that no refresh is tried until a new connect stores an expiry.
        await IntegrationSettings.WriteAsync(db, Provider, new()
        {
            ["AccessToken"] = null, ["RefreshToken"] = null, ["TokenExpiresAt"] = null,
            ["AccountId"] = null, ["BusinessId"] = null, ["IsConnected"] = "false"
        }, ct);
        return Result.Success();
    }

    /// <summary>
    /// Clients become customers, matched by name (the organisation, else first and last name).
    /// </summary>
    public Task<Result<SyncResultDto>> SyncContactsAsync(CancellationToken ct = default) =>
        RunSyncAsync("Contacts", async (token, accountId, run) =>
        {
            // ListAsync loads every page before the loop starts, so an HTTP or JSON error stops
            // the whole sync before any contact is staged.
            foreach (var client in await ListAsync($"/accounting/account/{accountId}/users/clients", "clients", token, ct))
            {
                run.Processed++;
                // Names must match exactly, and contacts staged earlier in this run are checked as
                // well as saved ones, so two clients with the same name produce one contact.
                var (contact, created) = await FindOrAddCustomerAsync(ClientName(client), ct);
                // An existing contact is counted as skipped, and its email, phone and address are
                // left unchanged.
                if (!created) { run.Skipped++; continue; }
                contact.Email = Text(client, "email");
                // The business phone is preferred; the mobile number is used only when bus_phone
                // is absent or is neither text nor a number.
                contact.Phone = Text(client, "bus_phone") ?? Text(client, "mob_phone");
                // Blank parts are dropped before joining, so a client with only a street and a
                // postcode gets "street, code" with no empty segment; when every part is blank the
                // result is empty and is stored as null.
                var address = string.Join(", ", new[] { "p_street", "p_city", "p_code", "p_country" }
                    .Select(k => Text(client, k)).Where(v => !string.IsNullOrWhiteSpace(v)));
                contact.Address = address.Length > 0 ? address : null;
                run.Created++;
            }
        }, ct);

    /// <summary>
    /// Invoices become sales invoices numbered "FB-" plus the FreshBooks number, with their lines
    /// booked to the first revenue account. Amounts paid arrive with the payments sync.
    /// </summary>
    public Task<Result<SyncResultDto>> SyncInvoicesAsync(CancellationToken ct = default) =>
        RunSyncAsync("Invoices", async (token, accountId, run) =>
        {
            // Every line goes to the revenue account with the lowest code; when there is none, the
            // exception makes RunSyncAsync fail the sync before anything is fetched.
            var revenueAccountId = await db.Accounts.Where(a => a.AccountType == AccountType.Revenue)
                .OrderBy(a => a.Code).Select(a => (int?)a.Id).FirstOrDefaultAsync(ct)
                ?? throw new InvalidOperationException("There is no revenue account to book FreshBooks invoices to.");
            // include[]=lines asks for the line items in the same list call, and because this path
            // already has a query string, ListAsync adds its page parameters with "&".
            foreach (var fb in await ListAsync($"/accounting/account/{accountId}/invoices/invoices?include[]=lines", "invoices", token, ct))
            {
                run.Processed++;
                // The local number is "FB-" plus the FreshBooks number; it is the only duplicate
                // check, so any local invoice already using that number also causes a skip.
                var number = "FB-" + Text(fb, "invoice_number");
                if (await db.Invoices.AnyAsync(i => i.InvoiceNumber == number, ct)) { run.Skipped++; continue; }

                var invoice = new Invoice
                {
                    InvoiceNumber = number,
                    InvoiceType = InvoiceType.Sales,
                    Contact = (await FindOrAddCustomerAsync(ClientName(fb), ct)).Contact,
                    IssueDate = Date(fb, "create_date"),
                    DueDate = fb.TryGetProperty("due_date", out _) ? Date(fb, "due_date") : Date(fb, "create_date"),
                    Status = Text(fb, "v3_status") == "draft" ? InvoiceStatus.Draft : InvoiceStatus.Sent,
                    Total = Money(fb, "amount"),
                    Notes = Text(fb, "notes")
                };
                // When there is no lines property the invoice gets no lines, and its subtotal and
                // tax total come out as zero.
                foreach (var line in fb.TryGetProperty("lines", out var lines) ? lines.EnumerateArray().ToList() : [])
                {
                    var amount = Money(line, "amount");
                    // taxAmount1 is treated as a percentage: an amount of 150.00 with 9 gives
                    // 150.00 × 9 / 100 = 13.50 tax, rounded to two places, and the line is
                    // standard-rated; a missing or zero rate gives no tax and out of scope.
                    var rate = Number(line, "taxAmount1");
                    invoice.Lines.Add(new InvoiceLine
                    {
                        AccountId = revenueAccountId,
                        Description = Text(line, "description") is { Length: > 0 } d ? d : Text(line, "name"),
                        Quantity = Number(line, "qty"),
                        UnitPrice = Money(line, "unit_cost"),
                        Amount = amount,
                        TaxAmount = Math.Round(amount * rate / 100m, 2),
                        GstType = rate > 0 ? GstType.StandardRated : GstType.OutOfScope
                    });
                }
                // The subtotal and tax total are computed from the imported lines, not taken from
                // FreshBooks.
                invoice.SubTotal = invoice.Lines.Sum(l => l.Amount);
                invoice.TaxTotal = invoice.Lines.Sum(l => l.TaxAmount);
                db.Invoices.Add(invoice);
                run.Created++;
            }
        }, ct);

    /// <summary>
    /// Expenses keep their FreshBooks id in the description ("[FB-id]"), which is what a later run
    /// matches on; the FreshBooks category is found or added locally by name.
    /// </summary>
    public Task<Result<SyncResultDto>> SyncExpensesAsync(CancellationToken ct = default) =>
        RunSyncAsync("Expenses", async (token, accountId, run) =>
        {
            // Categories are loaded first into a map from FreshBooks category id to name; a
            // category with no name maps to "Other".
            var categoryNames = (await ListAsync($"/accounting/account/{accountId}/expenses/categories", "categories", token, ct))
                .ToDictionary(c => Text(c, "id") ?? Text(c, "categoryid") ?? "", c => Text(c, "category") ?? "Other");
            // Local categories cached by name for this run. The cache is needed because the
            // database query below does not see categories staged earlier in the run, and its
            // case-insensitive key reuses a category whose name differs only in case.
            var categories = new Dictionary<string, ExpenseCategory>(StringComparer.OrdinalIgnoreCase);
            foreach (var fb in await ListAsync($"/accounting/account/{accountId}/expenses/expenses", "expenses", token, ct))
            {
                run.Processed++;
                // The description carries the FreshBooks id and serves as the duplicate key.
                // Vendor "Cafe", notes "Lunch" and id 42 give "Cafe - Lunch [FB-42]"; with no
                // vendor or notes the leading space is trimmed, giving "[FB-42]". If that text is
                // edited locally, a later run imports the expense again.
                var description = (string.Join(" - ", new[] { Text(fb, "vendor"), Text(fb, "notes") }.Where(v => !string.IsNullOrWhiteSpace(v)))
                    + $" [FB-{Text(fb, "id") ?? Text(fb, "expenseid")}]").TrimStart();
                if (await db.Expenses.AnyAsync(e => e.Description == description, ct)) { run.Skipped++; continue; }

                // An expense with no category id, or with an id missing from the map, goes to
                // "Other".
                var categoryName = categoryNames.GetValueOrDefault(Text(fb, "categoryid") ?? "", "Other");
                if (!categories.TryGetValue(categoryName, out var category))
                {
                    // An existing category with the exact name is used first; otherwise a new one
                    // is staged. Either way it is cached for the expenses that follow.
                    category = await db.ExpenseCategories.FirstOrDefaultAsync(c => c.Name == categoryName, ct)
                        ?? db.ExpenseCategories.Add(new ExpenseCategory { Name = categoryName }).Entity;
                    categories[categoryName] = category;
                }
                db.Expenses.Add(new Expense
                {
                    ExpenseCategory = category,
                    Date = Date(fb, "date"),
                    Description = description,
                    Amount = Money(fb, "amount"),
                    TaxAmount = fb.TryGetProperty("taxAmount1", out var tax) && tax.ValueKind == JsonValueKind.Object ? Money(fb, "taxAmount1") : 0m,
                    PaymentMethod = PaymentMethod.Other
                });
                run.Created++;
            }
        }, ct);

    /// <summary>
    /// Payments are booked against the local copy of their invoice (synced first), referenced
    /// "FB-PAY-" plus the FreshBooks id; the invoice's amount paid and status follow.
    /// </summary>
    public Task<Result<SyncResultDto>> SyncPaymentsAsync(CancellationToken ct = default) =>
        RunSyncAsync("Payments", async (token, accountId, run) =>
        {
            // Maps a FreshBooks invoice id to a local invoice number, so each invoice is fetched
            // at most once per run however many payments it has.
            var invoiceNumbers = new Dictionary<string, string?>();
            foreach (var fb in await ListAsync($"/accounting/account/{accountId}/payments/payments", "payments", token, ct))
            {
                run.Processed++;
                // The reference is the duplicate key checked against saved payments.
                var reference = "FB-PAY-" + (Text(fb, "id") ?? Text(fb, "logid"));
                if (await db.Payments.AnyAsync(p => p.Reference == reference, ct)) { run.Skipped++; continue; }

                var fbInvoiceId = Text(fb, "invoiceid") ?? "";
                if (!invoiceNumbers.TryGetValue(fbInvoiceId, out var number))
                {
                    // Each invoice not yet in the cache costs one extra GET to learn its number.
                    var found = await GetJsonAsync($"/accounting/account/{accountId}/invoices/invoices/{Uri.EscapeDataString(fbInvoiceId)}", token, ct);
                    invoiceNumbers[fbInvoiceId] = number = "FB-" + Text(found.GetProperty("response").GetProperty("result").GetProperty("invoice"), "invoice_number");
                }
                // Local is searched first, so a second payment for the same invoice reuses the
                // tracked instance the first payment already updated, without another query.
                var invoice = db.Invoices.Local.FirstOrDefault(i => i.InvoiceNumber == number)
                    ?? await db.Invoices.FirstOrDefaultAsync(i => i.InvoiceNumber == number, ct);
                // A payment whose invoice has not been imported counts as failed and goes into
                // Errors; the sync still returns success, but its log row is marked unsuccessful.
                if (invoice is null)
                {
                    run.Failed++;
                    run.Errors.Add($"Payment {reference}: invoice {number} is not synced yet.");
                    continue;
                }
                var amount = Money(fb, "amount");
                db.Payments.Add(new Payment
                {
                    Invoice = invoice,
                    PaymentDate = Date(fb, "date"),
                    Amount = amount,
                    PaymentMethod = Text(fb, "type")?.ToLowerInvariant() switch
                    {
                        "cash" => PaymentMethod.Cash,
                        "check" => PaymentMethod.Cheque,
                        "credit card" or "visa" or "mastercard" or "amex" => PaymentMethod.CreditCard,
                        "bank transfer" or "ach" => PaymentMethod.BankTransfer,
                        _ => PaymentMethod.Other
                    },
                    Reference = reference,
                    Notes = Text(fb, "note"),
                    Status = PaymentStatus.Posted
                });
                // AmountPaid adds up across the payments of this run: on a 500.00 invoice, 200.00
                // makes it PartiallyPaid, and a further 300.00 brings it to 500.00 and makes it
                // Paid. Any amount at or above Total counts as Paid.
                invoice.AmountPaid += amount;
                invoice.Status = invoice.AmountPaid >= invoice.Total ? InvoiceStatus.Paid : InvoiceStatus.PartiallyPaid;
                run.Created++;
            }
        }, ct);

    /// <summary>
    /// Returns the newest runs for this provider first, at most count of them.
    /// </summary>
    public Task<IReadOnlyList<IntegrationSyncLogDto>> GetSyncHistoryAsync(int count = 20, CancellationToken ct = default) =>
        IntegrationSettings.HistoryAsync(db, Provider, count, ct);

    /// <summary>
    /// Runs one pull and saves it with its log in one go; a failure drops whatever the pull staged
    /// and saves only the failed log.
    /// </summary>
    private async Task<Result<SyncResultDto>> RunSyncAsync(string syncType, Func<string, string, SyncRun, Task> pull, CancellationToken ct)
    {
        // The counters live in SyncRun so the pull lambda can update them and RunSyncAsync can
        // still read them after an exception.
        var run = new SyncRun(DateTime.UtcNow);
        string? error = null;
        try
        {
            // A token refresh inside GetAccessAsync is saved at once, so it is kept even if the
            // pull fails.
            var (token, accountId) = await GetAccessAsync(ct);
            // The pull only stages changes; nothing it adds is saved until LogAsync calls
            // SaveChangesAsync.
            await pull(token, accountId, run);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or JsonException or KeyNotFoundException or FormatException)
        {
            // Clearing the tracker discards everything the pull staged, including new contacts and
            // categories, so only the failed log row is saved. Exception types not listed here
            // propagate without clearing or logging.
            db.ChangeTracker.Clear();
            error = ex is HttpRequestException { StatusCode: null } ? "FreshBooks could not be reached: " + ex.Message : ex.Message;
        }
        // On failure Created is reported as 0 and Errors holds only the failure message; the
        // updated count is always 0 because the syncs only add records.
        var result = new SyncResultDto(Provider, syncType, run.Processed, error is null ? run.Created : 0, 0, run.Skipped,
            run.Failed, error is null ? run.Errors : [error], run.StartedAt, DateTime.UtcNow);
        // This save commits the staged records and the log row together; IsSuccess requires both
        // no exception and no failed records.
        await IntegrationSettings.LogAsync(db, result, error is null && run.Failed == 0, ct);
        // Failures of single records still return Success, with their messages in the result's
        // Errors.
        return error is null ? Result<SyncResultDto>.Success(result) : Result<SyncResultDto>.Failure($"{syncType} sync failed: {error}");
    }

    /// <summary>
    /// Returns a usable access token and the account id, refreshing the token first when it has
    /// expired (or is about to).
    /// </summary>
    private async Task<(string Token, string AccountId)> GetAccessAsync(CancellationToken ct)
    {
        var s = await IntegrationSettings.ReadAsync(db, Provider, ct);
        // Both the connected flag and a stored token are required; otherwise
        // InvalidOperationException is thrown, which callers turn into a failure result.
        if (s.GetValueOrDefault("IsConnected") != "true" || string.IsNullOrEmpty(s.GetValueOrDefault("AccessToken")))
            throw new InvalidOperationException("FreshBooks is not connected.");
        // The token is refreshed when the stored expiry is past or less than a minute away; a
        // missing or unreadable expiry skips the refresh and the stored token is used as it is.
        // RoundtripKind keeps the UTC kind of the "O" text that RequestTokenAsync writes.
        if (DateTime.TryParse(s.GetValueOrDefault("TokenExpiresAt"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var expires)
            && expires <= DateTime.UtcNow.AddMinutes(1))
        {
            var tokens = await RequestTokenAsync(s, new()
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = s.GetValueOrDefault("RefreshToken") ?? ""
            }, ct);
            if (tokens.Error is not null)
                throw new InvalidOperationException("FreshBooks refused the token refresh: " + tokens.Error + ". Connect again.");
            // The new tokens and expiry are saved right away; only the access token is copied into
            // the local dictionary, because it is the only value returned.
            await IntegrationSettings.WriteAsync(db, Provider, tokens.Values, ct);
            s["AccessToken"] = tokens.Values["AccessToken"];
        }
        // AccountId is checked last, so a refreshed token may already be saved when this throws.
        return (s["AccessToken"]!, s.GetValueOrDefault("AccountId") ?? throw new InvalidOperationException("FreshBooks account id is missing."));
    }

    /// <summary>
    /// Posts to the token endpoint with the stored client id and secret; a refusal comes back as
    /// Error, the tokens as settings values ready to store.
    /// </summary>
    private async Task<(Dictionary<string, string?> Values, string? Error)> RequestTokenAsync(
        Dictionary<string, string?> settings, Dictionary<string, string> grant, CancellationToken ct)
    {
        // The caller's grant dictionary is changed in place to add the client credentials, which
        // are sent in the JSON body.
        grant["client_id"] = settings.GetValueOrDefault("ClientId") ?? "";
        grant["client_secret"] = settings.GetValueOrDefault("ClientSecret") ?? "";
        using var response = await httpClientFactory.CreateClient(Provider).PostAsJsonAsync("/auth/oauth/token", grant, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            string? reason = null;
            // The reason prefers error_description, then error; a body that is not JSON leaves the
            // reason null.
            try { using var doc = JsonDocument.Parse(body); reason = Text(doc.RootElement, "error_description") ?? Text(doc.RootElement, "error"); }
            catch (JsonException) { }
            // Errors return an empty value map, so callers must check Error before reading Values.
            return ([], reason ?? $"HTTP {(int)response.StatusCode}");
        }
        using var json = JsonDocument.Parse(body);
        var root = json.RootElement;
        // When expires_in is missing or not an integer, 43200 seconds (12 hours) is assumed.
        var expiresIn = root.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var seconds) ? seconds : 43200;
        return (new()
        {
            ["AccessToken"] = Text(root, "access_token"),
            ["RefreshToken"] = Text(root, "refresh_token"),
            ["TokenExpiresAt"] = DateTime.UtcNow.AddSeconds(expiresIn).ToString("O", CultureInfo.InvariantCulture)
        }, null);
    }

    private async Task<JsonElement> GetJsonAsync(string path, string token, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await httpClientFactory.CreateClient(Provider).SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"FreshBooks answered {(int)response.StatusCode} for {path.Split('?')[0]}.", null, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>(ct)).Clone();
    }

    /// <summary>
    /// Reads every page of a list (response.result.{name}, with page and pages) and returns the rows.
    /// </summary>
    private async Task<List<JsonElement>> ListAsync(string path, string name, string token, CancellationToken ct)
    {
        var rows = new List<JsonElement>();
        // pages starts at 1 so the first page is always fetched, then takes the count the response
        // reports: with pages 3 the loop fetches pages 1, 2 and 3, and without a pages property it
        // stops after page 1.
        for (int page = 1, pages = 1; page <= pages; page++)
        {
            // A path that already has a query string gets "&page=…"; any other path gets
            // "?page=…".
            var result = (await GetJsonAsync($"{path}{(path.Contains('?') ? '&' : '?')}page={page}&per_page={PerPage}", token, ct))
                .GetProperty("response").GetProperty("result");
            // A missing result array throws KeyNotFoundException, which RunSyncAsync treats as a
            // failed sync.
            rows.AddRange(result.GetProperty(name).EnumerateArray());
            pages = result.TryGetProperty("pages", out var p) ? p.GetInt32() : 1;
        }
        return rows;
    }

    /// <summary>
    /// Finds an active customer (or both-ways contact) by name, or stages a new customer.
    /// </summary>
    private async Task<(Contact Contact, bool Created)> FindOrAddCustomerAsync(string name, CancellationToken ct)
    {
        // Staged contacts are searched first so that names added earlier in the same run are
        // reused; vendors are excluded, so a vendor with the same name gets a separate customer.
        var contact = db.Contacts.Local.FirstOrDefault(c => c.Name == name && c.ContactType != ContactType.Vendor)
            ?? await db.Contacts.FirstOrDefaultAsync(c => c.Name == name && c.ContactType != ContactType.Vendor, ct);
        if (contact is not null) return (contact, false);
        // New customers get the default payment terms and start active.
        contact = new Contact { Name = name, ContactType = ContactType.Customer, PaymentTermsDays = AccountingConstants.DefaultPaymentTermsDays, IsActive = true };
        db.Contacts.Add(contact);
        return (contact, true);
    }

    /// <summary>
    /// The organisation is used when it is not empty; otherwise first and last name are joined with
    /// a space and trimmed, so a missing part leaves no stray space, and when both are missing the
    /// name is empty.
    /// </summary>
    private static string ClientName(JsonElement e) =>
        Text(e, "organization") is { Length: > 0 } org ? org : $"{Text(e, "fname")} {Text(e, "lname")}".Trim();

    /// <summary>
    /// Numbers are returned as their raw JSON text, so an id of 42 gives "42"; null, objects,
    /// arrays, booleans and missing properties give null.
    /// </summary>
    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            _ => null
        } : null;

    /// <summary>
    /// Missing or unparseable values become 0; with invariant culture, "." is the decimal
    /// separator.
    /// </summary>
    private static decimal Number(JsonElement e, string name) =>
        decimal.TryParse(Text(e, name), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    /// <summary>
    /// FreshBooks money is an object {"amount": "12.30", "code": "SGD"}.
    /// </summary>
    private static decimal Money(JsonElement e, string name) => Number(e.GetProperty(name), "amount");

    /// <summary>
    /// Only the yyyy-MM-dd form parses; other text throws FormatException, which RunSyncAsync turns
    /// into a failed sync.
    /// </summary>
    private static DateTime Date(JsonElement e, string name) =>
        DateTime.ParseExact(Text(e, name)!, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Running tally for one sync, shared by RunSyncAsync and the pull it calls.
    /// </summary>
    private sealed class SyncRun(DateTime startedAt)
    {
        public DateTime StartedAt { get; } = startedAt;
        /// <summary>
        /// These are plain fields so the lambda can increment them with ++.
        /// </summary>
        public int Processed, Created, Skipped, Failed;
        public List<string> Errors { get; } = [];
    }
}

/// <summary>
/// CompanySettings rows "{provider}:{name}" and the IntegrationSyncLog rows shared by the
/// FreshBooks and Wise links, for the current company.
/// </summary>
internal static class IntegrationSettings
{
    /// <summary>
    /// Rows are matched by key prefix and returned with the prefix removed; if two rows share a
    /// key, the first one loaded wins.
    /// </summary>
    public static async Task<Dictionary<string, string?>> ReadAsync(PridaNorDbContext db, string provider, CancellationToken ct)
    {
        var prefix = provider + ":";
        return (await db.CompanySettings.Where(s => s.Key.StartsWith(prefix)).ToListAsync(ct))
            .GroupBy(s => s.Key[prefix.Length..]).ToDictionary(g => g.Key, g => g.First().Value);
    }

    /// <summary>
    /// Each name is inserted or updated by its full key, with null stored as null. One
    /// SaveChangesAsync then saves it all, along with anything else the context has staged.
    /// </summary>
    public static async Task WriteAsync(PridaNorDbContext db, string provider, Dictionary<string, string?> values, CancellationToken ct)
    {
        foreach (var (name, value) in values)
        {
            var key = provider + ":" + name;
            var row = await db.CompanySettings.FirstOrDefaultAsync(s => s.Key == key, ct);
            if (row is null) db.CompanySettings.Add(new CompanySetting { Key = key, Value = value });
            else row.Value = value;
        }
        await db.SaveChangesAsync(ct);
    }

    public static async Task LogAsync(PridaNorDbContext db, SyncResultDto r, bool isSuccess, CancellationToken ct)
    {
        // Direction is always "Pull" because only pulls write logs here; Errors are joined with ";
        // " into one message, or left null when there are none.
        db.IntegrationSyncLogs.Add(new IntegrationSyncLog
        {
            Provider = r.Provider, SyncType = r.SyncType, Direction = "Pull",
            SyncStartedAt = r.StartedAt, SyncCompletedAt = r.CompletedAt,
            RecordsProcessed = r.RecordsProcessed, RecordsCreated = r.RecordsCreated,
            RecordsUpdated = r.RecordsUpdated, RecordsFailed = r.RecordsFailed,
            IsSuccess = isSuccess, ErrorMessage = r.Errors.Count > 0 ? string.Join("; ", r.Errors) : null
        });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Sorted newest first by start time, with the higher Id first when times are equal, capped at
    /// count rows and projected straight to DTOs.
    /// </summary>
    public static async Task<IReadOnlyList<IntegrationSyncLogDto>> HistoryAsync(PridaNorDbContext db, string provider, int count, CancellationToken ct) =>
        await db.IntegrationSyncLogs.Where(l => l.Provider == provider)
            .OrderByDescending(l => l.SyncStartedAt).ThenByDescending(l => l.Id).Take(count)
            .Select(l => new IntegrationSyncLogDto(l.Id, l.Provider, l.SyncType, l.Direction, l.SyncStartedAt, l.SyncCompletedAt,
                l.RecordsProcessed, l.RecordsCreated, l.RecordsUpdated, l.RecordsFailed, l.IsSuccess, l.ErrorMessage))
            .ToListAsync(ct);
}
