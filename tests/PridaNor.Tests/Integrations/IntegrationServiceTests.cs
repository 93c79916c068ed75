/*
 * Checks FreshBooksService and WiseService end to end without a network. FakeHandler serves both
 * named HttpClients: it records each request URI and Authorization header and answers from a table
 * that each test fills before it calls the service. The tests cover the OAuth code exchange and
 * token refresh, paged contact sync, invoice, payment and expense sync, and failures that are
 * logged as failed runs. They also cover a Wise statement import. Running each import twice checks
 * that existing records are matched and not added again.
 */
using System.Net;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;
using PridaNor.Tests.Infrastructure;
using Xunit;

namespace PridaNor.Tests.Integrations;

/// <summary>
/// FreshBooksService and WiseService as AddInfrastructure wires them (InfraFixture: seeded temp
/// database, signed-in user), with the named clients' primary handler replaced by a fake that
/// answers from a "METHOD path?query" → JSON table.
/// </summary>
public class IntegrationServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Keys have the form "METHOD path?query", with the query unescaped, and a test can add entries
    /// at any time before the call that needs them.
    /// </summary>
    private readonly Dictionary<string, string> _answers = [];
    private readonly List<Uri> _requests = [];
    private string? _lastAuthorization;
    private InfraFixture _fx = null!;

    /// <summary>
    /// The configure callback replaces the primary handler of both named clients, so every request
    /// through them reaches FakeHandler, which holds this instance and reads its current table.
    /// </summary>
    public async Task InitializeAsync() => _fx = await InfraFixture.CreateAsync(configure: services =>
    {
        foreach (var name in new[] { "FreshBooks", "Wise" })
            services.AddHttpClient(name).ConfigurePrimaryHttpMessageHandler(() => new FakeHandler(this));
    });

    public async Task DisposeAsync() => await _fx.DisposeAsync();

    /// <summary>
    /// Builds FreshBooks' list envelope. For example, List("clients", "") gives
    /// {"response":{"result":{"clients":[],"page":1,"pages":1}}}. The page and pages fields tell
    /// the service whether another page follows.
    /// </summary>
    private static string List(string name, string rows, int page = 1, int pages = 1) =>
        "{\"response\":{\"result\":{\"" + name + "\":[" + rows + $"],\"page\":{page},\"pages\":{pages}" + "}}}";

    /// <summary>
    /// Answers the token exchange and the current-user lookup. The user lookup provides business 77
    /// and account "acc9", which later request paths are built from. The method then saves a client
    /// ID and secret and exchanges a code.
    /// </summary>
    private async Task ConnectFreshBooksAsync(IFreshBooksService fb)
    {
        _answers["POST /auth/oauth/token"] = """{"access_token":"at1","refresh_token":"rt1","expires_in":43200,"token_type":"Bearer"}""";
        _answers["GET /auth/api/v1/users/me"] = """{"response":{"id":1,"business_memberships":[{"business":{"id":77,"account_id":"acc9"}}]}}""";
        await fb.SaveSettingsAsync(new FreshBooksSettingsDto("cid", "secret", null, null, null, null, false));
        Assert.True((await fb.ExchangeAuthCodeAsync("code1", "urn:ietf:wg:oauth:2.0:oob")).IsSuccess);
    }

    [Fact]
    public async Task Connect_then_contacts_sync_lands_customers_over_pages_and_a_second_sync_adds_nothing()
    {
        var fb = _fx.Get<IFreshBooksService>();
        await ConnectFreshBooksAsync(fb);
        var settings = (await fb.GetSettingsAsync()).Value!;
        Assert.True(settings.IsConnected);
        // The business ID is stored as text, while the current-user answer gives it as a number.
        Assert.Equal(("acc9", "77", "at1"), (settings.AccountId, settings.BusinessId, settings.AccessToken));

        _answers["GET /accounting/account/acc9/users/clients?page=1&per_page=100"] = List("clients", """{"id":1,"organization":"Harbour Cafe","email":"a@h.example"}""", 1, 2);
        // Page 2 of 2 exists only because page 1 reports two pages. Its client has an empty
        // organization, so the contact name is built from the first and last names.
        _answers["GET /accounting/account/acc9/users/clients?page=2&per_page=100"] = List("clients", """{"id":2,"organization":"","fname":"Priya","lname":"Nair"}""", 2, 2);
        var first = await fb.SyncContactsAsync();
        var second = await fb.SyncContactsAsync();

        Assert.Equal((2, 2), (first.Value!.RecordsProcessed, first.Value.RecordsCreated));
        // The second run matches both clients to the contacts already stored, so it creates none
        // and skips both.
        Assert.Equal((0, 2), (second.Value!.RecordsCreated, second.Value.RecordsSkipped));
        var customers = await _fx.Get<PridaNorDbContext>().Contacts.OrderBy(c => c.Name).ToListAsync();
        Assert.Equal(["Harbour Cafe", "Priya Nair"], customers.Select(c => c.Name));
        Assert.All(customers, c => Assert.Equal(ContactType.Customer, c.ContactType));
        var history = await fb.GetSyncHistoryAsync();
        // Each run, whether it creates records or not, adds one history entry.
        Assert.Equal(2, history.Count);
        Assert.All(history, h => Assert.True(h.IsSuccess && h.SyncType == "Contacts"));

        // Disconnecting drops the token but keeps the client ID, so the user can reconnect without
        // typing it again.
        await fb.DisconnectAsync();
        settings = (await fb.GetSettingsAsync()).Value!;
        Assert.False(settings.IsConnected);
        Assert.Null(settings.AccessToken);
        Assert.Equal("cid", settings.ClientId);
    }

    [Fact]
    public async Task Invoices_expenses_and_payments_land_with_lines_category_and_paid_invoice_once()
    {
        var fb = _fx.Get<IFreshBooksService>();
        await ConnectFreshBooksAsync(fb);
        // Invoice 301 has one line of quantity 2 at unit cost 50, making 100, plus tax 9, for a
        // total of 109.
        _answers["GET /accounting/account/acc9/invoices/invoices?include[]=lines&page=1&per_page=100"] = List("invoices", """
            {"id":301,"invoice_number":"0007","organization":"Harbour Cafe","create_date":"2026-11-02","due_date":"2026-12-02","v3_status":"sent","amount":{"amount":"109.00"},
             "lines":[{"name":"Design","description":"","qty":"2","unit_cost":{"amount":"50.00"},"amount":{"amount":"100.00"},"taxAmount1":"9"}]}
            """);
        _answers["GET /accounting/account/acc9/invoices/invoices/301"] = """{"response":{"result":{"invoice":{"id":301,"invoice_number":"0007"}}}}""";
        // Payment 601 covers all 109 of invoice 301 and is paid in cash.
        _answers["GET /accounting/account/acc9/payments/payments?page=1&per_page=100"] = List("payments", """{"id":601,"invoiceid":301,"date":"2026-11-25","type":"Cash","amount":{"amount":"109.00"}}""");
        _answers["GET /accounting/account/acc9/expenses/categories?page=1&per_page=100"] = List("categories", """{"id":901,"category":"Cloud Software"}""");
        // The expense's categoryid 901 refers to the "Cloud Software" category listed just above.
        _answers["GET /accounting/account/acc9/expenses/expenses?page=1&per_page=100"] = List("expenses", """{"id":401,"categoryid":901,"date":"2026-11-05","vendor":"CloudDocs","notes":"Plan","amount":{"amount":"21.80"},"taxAmount1":{"amount":"1.80"}}""");

        // Each sync runs twice, which checks that the second run adds no second invoice, payment
        // or expense.
        for (var run = 0; run < 2; run++)
        {
            Assert.True((await fb.SyncInvoicesAsync()).IsSuccess);
            Assert.True((await fb.SyncPaymentsAsync()).IsSuccess);
            Assert.True((await fb.SyncExpensesAsync()).IsSuccess);
        }

        var db = _fx.Get<PridaNorDbContext>();
        // Clears tracked entities, so the query below reads the stored rows.
        db.ChangeTracker.Clear();
        var invoice = await db.Invoices.Include(i => i.Lines).Include(i => i.Contact).Include(i => i.Payments).SingleAsync();
        Assert.Equal(("FB-0007", InvoiceType.Sales, "Harbour Cafe"), (invoice.InvoiceNumber, invoice.InvoiceType, invoice.Contact!.Name));
        // The 109 paid equals the total, so the invoice is Paid. The paid amount is not 218, so
        // the payment was recorded only once over the two runs.
        Assert.Equal((100m, 9m, 109m, 109m, InvoiceStatus.Paid), (invoice.SubTotal, invoice.TaxTotal, invoice.Total, invoice.AmountPaid, invoice.Status));
        Assert.Equal(("Design", 2m, 50m), (invoice.Lines.Single().Description, invoice.Lines.Single().Quantity, invoice.Lines.Single().UnitPrice));
        Assert.Equal(PaymentMethod.Cash, invoice.Payments.Single().PaymentMethod);
        var expense = await db.Expenses.Include(e => e.ExpenseCategory).SingleAsync();
        Assert.Equal(("Cloud Software", 21.80m, 1.80m), (expense.ExpenseCategory!.Name, expense.Amount, expense.TaxAmount));
        // Three sync types run twice each give six history entries.
        Assert.Equal(6, (await fb.GetSyncHistoryAsync()).Count);
    }

    [Fact]
    public async Task A_failing_api_or_a_missing_connection_fails_the_sync_and_logs_a_failed_run()
    {
        var fb = _fx.Get<IFreshBooksService>();
        Assert.False((await fb.SyncContactsAsync()).IsSuccess);           // not connected
        await ConnectFreshBooksAsync(fb);
        // The connection is made, but nothing answers the clients path, so FakeHandler returns
        // 500.
        var result = await fb.SyncContactsAsync();                         // no answer: 500

        Assert.False(result.IsSuccess);
        Assert.Contains("500", result.Error);
        Assert.Empty(await _fx.Get<PridaNorDbContext>().Contacts.ToListAsync());
        var history = await fb.GetSyncHistoryAsync();
        Assert.Equal(2, history.Count);
        Assert.All(history, h => Assert.False(h.IsSuccess));
        // The last element is the earlier not-connected run, so the history lists the newest run
        // first.
        Assert.Contains("not connected", history[^1].ErrorMessage);
    }

    [Fact]
    public async Task A_wrong_code_is_refused_and_an_expired_token_is_refreshed_before_a_sync()
    {
        var fb = _fx.Get<IFreshBooksService>();
        await fb.SaveSettingsAsync(new FreshBooksSettingsDto("cid", "secret", null, null, null, null, false));
        // The "!400" prefix makes FakeHandler answer with status 400 and the JSON error body that
        // follows.
        _answers["POST /auth/oauth/token"] = "!400" + """{"error":"invalid_grant","error_description":"bad code"}""";
        var refused = await fb.ExchangeAuthCodeAsync("nope", "urn:ietf:wg:oauth:2.0:oob");
        // The service's error message carries the error_description text from the rejected
        // exchange.
        Assert.Contains("bad code", refused.Error);
        Assert.False((await fb.GetSettingsAsync()).Value!.IsConnected);

        await ConnectFreshBooksAsync(fb);
        var db = _fx.Get<PridaNorDbContext>();
        (await db.CompanySettings.SingleAsync(s => s.Key == "FreshBooks:TokenExpiresAt")).Value = DateTime.UtcNow.AddHours(-1).ToString("O");
        await db.SaveChangesAsync();
        _answers["POST /auth/oauth/token"] = """{"access_token":"at2","refresh_token":"rt2","expires_in":43200}""";
        // An empty client list, so the sync succeeds once the token has been refreshed.
        _answers["GET /accounting/account/acc9/users/clients?page=1&per_page=100"] = List("clients", "");

        Assert.True((await fb.SyncContactsAsync()).IsSuccess);
        Assert.Equal("at2", (await fb.GetSettingsAsync()).Value!.AccessToken);
        // The last request carried the refreshed token, which shows the refresh happened before
        // the clients request and not after it.
        Assert.Equal("Bearer at2", _lastAuthorization);
    }

    [Fact]
    public async Task Wise_import_reads_the_sandbox_statement_into_the_bank_account_once_and_logs_it()
    {
        var wise = _fx.Get<IWiseService>();
        var db = _fx.Get<PridaNorDbContext>();
        // A bank account linked to the first ledger account, used as the import's target.
        var bank = new BankAccount { AccountId = (await db.Accounts.FirstAsync()).Id, BankName = "Wise", AccountNumber = "W-1", AccountName = "Wise EUR", Currency = "EUR", IsActive = true };
        db.BankAccounts.Add(bank);
        await db.SaveChangesAsync();
        await wise.SaveSettingsAsync(new WiseSettingsDto("tok", "42", true, false));
        // The profile's one balance, with id 200 and currency EUR, whose id the statement request
        // uses.
        _answers["GET /v4/profiles/42/balances?types=STANDARD"] = """[{"id":200,"currency":"EUR","amount":{"value":150.5,"currency":"EUR"}}]""";
        // The statement key must match the request exactly, including the interval in millisecond
        // ISO form with Z and the COMPACT type. Any other query gets a 500.
        var statementKey = "GET /v1/profiles/42/balance-statements/200/statement.json?currency=EUR&intervalStart=2026-11-01T00:00:00.000Z&intervalEnd=2026-11-30T00:00:00.000Z&type=COMPACT";
        _answers[statementKey] = """
            {"transactions":[
              {"type":"CREDIT","date":"2026-11-03T10:00:00Z","amount":{"value":200.00,"currency":"EUR"},"details":{"description":"Received from ACME"},"referenceNumber":"TRANSFER-1"},
              {"type":"DEBIT","date":"2026-11-04T09:30:00Z","amount":{"value":-49.50,"currency":"EUR"},"details":{"description":"Card at Cafe"},"referenceNumber":"CARD-2"}]}
            """;
        var start = new DateTime(2026, 11, 1, 0, 0, 0, DateTimeKind.Utc);
        // Kind is Utc, so the interval is written with Z and no local offset is applied.
        var end = new DateTime(2026, 11, 30, 0, 0, 0, DateTimeKind.Utc);

        var first = await wise.ImportTransactionsAsync(200, bank.Id, start, end);
        var second = await wise.ImportTransactionsAsync(200, bank.Id, start, end);

        // The second import of the same period creates nothing, because both transactions already
        // exist in the bank account.
        Assert.Equal((2, 0), (first.Value!.RecordsCreated, second.Value!.RecordsCreated));
        Assert.All(_requests, r => Assert.Equal("api.sandbox.transferwise.tech", r.Host));
        var rows = await db.BankTransactions.Where(t => t.BankAccountId == bank.Id).OrderBy(t => t.TransactionDate).ToListAsync();
        // The CREDIT transaction becomes a Deposit and the DEBIT transaction a Withdrawal, listed
        // in date order.
        Assert.Equal([BankTransactionType.Deposit, BankTransactionType.Withdrawal], rows.Select(t => t.TransactionType));
        // A withdrawal keeps the negative amount that the statement gives.
        Assert.Equal(-49.50m, rows[1].Amount);
        // Each import run is logged as one successful Wise entry.
        Assert.Equal(2, (await wise.GetSyncHistoryAsync()).Count(h => h.IsSuccess && h.Provider == "Wise"));
    }

    /// <summary>
    /// Answers "METHOD path?query" from the table (a leading "!NNN" sets the status); anything
    /// else gets a 500.
    /// </summary>
    private sealed class FakeHandler(IntegrationServiceTests test) : HttpMessageHandler
    {
        /// <summary>
        /// Records each request, then answers it from the table, or with 500 when no entry matches.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            test._requests.Add(request.RequestUri!);
            // Keeps the header as "scheme parameter", for example "Bearer at2", so a test can
            // check which token was sent.
            test._lastAuthorization = request.Headers.Authorization?.ToString();
            // The path and query are unescaped, so a query such as include%5B%5D=lines matches the
            // key written as include[]=lines.
            var key = $"{request.Method} {Uri.UnescapeDataString(request.RequestUri!.PathAndQuery)}";
            if (!test._answers.TryGetValue(key, out var body))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.InternalServerError));
            // A body starting with "!" carries a three-digit status in characters 1 to 3. For
            // example, "!400{...}" gives status 400 and content "{...}".
            var status = body.StartsWith('!') ? (HttpStatusCode)int.Parse(body[1..4]) : HttpStatusCode.OK;
            return Task.FromResult(new HttpResponseMessage(status)
            {
                Content = new StringContent(body.StartsWith('!') ? body[4..] : body, Encoding.UTF8, "application/json")
            });
        }
    }
}
