/*
 * Checks each report of IReportService against one small set of books. BooksAsync posts capital in
 * January and, in February, a sale, its cost and rent, using an added cash account "1050". It also
 * leaves a 999 draft entry that every report must ignore. InvoicesAsync builds the invoices for
 * the aged reports: a sent sales invoice with a part payment, a voided sales invoice and a draft
 * purchase invoice. Every expected figure below follows from these amounts.
 */
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Enums;
using static PridaNor.Tests.Infrastructure.InfraFixture;
using Xunit;

namespace PridaNor.Tests.Infrastructure;

/// <summary>
/// Each report over one small set of books: capital in January, then in February a sale, its cost,
/// rent and a draft that no report may count; invoices for the aged reports.
/// </summary>
public class ReportServiceTests
{
    /// <summary>
    /// The fixture is returned undisposed, and each test disposes it with await using.
    /// </summary>
    private static async Task<InfraFixture> BooksAsync()
    {
        var f = await CreateAsync();
        // A separate cash account, so the cash figures come only from these postings and not from
        // seeded data.
        var cash = (await f.Get<IAccountService>().CreateAccountAsync(new AccountDto(0, "1050", "Cash at Bank", AccountType.Asset, AccountSubType.Cash, null, null, false, true, 0))).Value!.Id;
        int capital = await f.AccountIdAsync("3000"), sales = await f.AccountIdAsync("4000"), cogs = await f.AccountIdAsync("5000"), rent = await f.AccountIdAsync("5200");
        await f.PostEntryAsync(Day(1, 5), Dr(cash, 5000), Cr(capital, 5000));
        await f.PostEntryAsync(Day(2, 10), Dr(cash, 1200), Cr(sales, 1200));
        await f.PostEntryAsync(Day(2, 15), Dr(cogs, 300), Cr(cash, 300));
        await f.PostEntryAsync(Day(2, 20), Dr(rent, 500), Cr(cash, 500));
        // Only created and never posted, so it would add 999 to rent and take 999 from cash if a
        // report counted drafts.
        await f.Get<IJournalService>().CreateEntryAsync(new JournalEntryDto(0, "", Day(2, 21), null, null, JournalEntryStatus.Draft, false, [Dr(rent, 999), Cr(cash, 999)]));
        return f;
    }

    private static async Task InvoicesAsync(InfraFixture f)
    {
        var contacts = f.Get<IContactService>();
        var invoices = f.Get<IInvoiceService>();
        // Creates a fresh contact for each invoice and a draft invoice dated Day(2, 1) with no
        // tax, then returns the invoice id.
        async Task<int> Invoice(string contact, InvoiceType type, DateTime due, decimal amount)
        {
            var id = (await contacts.CreateContactAsync(new ContactDto(0, contact, ContactType.Both, null, null, null, null, 30, true))).Value!.Id;
            return (await invoices.CreateInvoiceAsync(new InvoiceDto(0, "", type, id, null, Day(2, 1), due, InvoiceStatus.Draft, amount, 0, amount, 0, null))).Value!.Id;
        }
        var acme = await Invoice("Acme", InvoiceType.Sales, Day(3, 1), 109);
        await invoices.SendInvoiceAsync(acme);
        // Pays 9 of Acme's 109, which leaves 100 outstanding.
        await invoices.RecordPaymentAsync(acme, new PaymentDto(0, acme, Day(3, 2), 9, PaymentMethod.Cash, null, null, null, PaymentStatus.Posted));
        // A voided invoice is no longer open, so the aged reports must leave it out.
        await invoices.VoidInvoiceAsync(await Invoice("Voided Ltd", InvoiceType.Sales, Day(3, 1), 50));
        // A purchase left in draft, which the aged payables report below still lists as owed.
        await Invoice("Supplier", InvoiceType.Purchase, Day(4, 10), 70);
    }

    [Fact]
    public async Task Profit_and_loss_splits_revenue_cost_of_sales_and_expenses()
    {
        await using var f = await BooksAsync();
        var pl = await f.Get<IReportService>().GetProfitAndLossAsync(Day(2, 1), Day(2, 28));
        // February only: revenue 1200, minus cost of sales 300, gives gross 900. Minus rent 500
        // gives net 400, and the 999 draft is not counted.
        Assert.Equal((1200m, 300m, 900m, 500m, 400m), (pl.TotalRevenue, pl.TotalCogs, pl.GrossProfit, pl.TotalOperatingExpenses, pl.NetProfit));
        // Cost of sales on "5000" is reported separately, so rent "5200" is the only operating
        // expense line.
        Assert.Equal(("5200", 500m), (Assert.Single(pl.OperatingExpenses).AccountCode, pl.OperatingExpenses[0].Amount));
    }

    [Fact]
    public async Task Balance_sheet_balances_with_the_current_earnings_in_equity()
    {
        await using var f = await BooksAsync();
        var bs = await f.Get<IReportService>().GetBalanceSheetAsync(Day(2, 28));
        // Cash is 5000 + 1200 − 300 − 500 = 5400. There are no liabilities, and equity is capital
        // 5000 plus current earnings 400.
        Assert.Equal((5400m, 0m, 5400m), (bs.TotalAssets, bs.TotalLiabilities, bs.TotalEquity));
        // Current earnings appear as an equity line with an empty account code.
        Assert.Equal(400m, bs.Equity.Single(e => e.AccountCode == "").Amount);
    }

    [Fact]
    public async Task Trial_balance_totals_posted_debits_and_credits_of_the_range()
    {
        await using var f = await BooksAsync();
        var tb = await f.Get<IReportService>().GetTrialBalanceAsync(Day(2, 1), Day(2, 28));
        // Only February postings count: the debits 1200 + 300 + 500 and the matching credits both
        // total 2000, and January's capital is left out.
        Assert.Equal((2000m, 2000m), (tb.TotalDebits, tb.TotalCredits));
        // On the cash account, the debit is the 1200 sale, and the credits are 300 + 500 = 800.
        Assert.Equal(("1050", 1200m, 800m), (tb.Lines[0].AccountCode, tb.Lines[0].Debit, tb.Lines[0].Credit));
    }

    [Fact]
    public async Task Cash_flow_moves_from_the_opening_cash_by_the_period_movement()
    {
        await using var f = await BooksAsync();
        var cf = await f.Get<IReportService>().GetCashFlowAsync(Day(2, 1), Day(2, 28));
        // Opening cash is January's 5000. February's movement, 1200 − 300 − 500 = 400, all counts
        // as operating, so closing cash is 5400.
        Assert.Equal((5000m, 400m, 400m, 5400m), (cf.OpeningBalance, cf.OperatingActivities, cf.NetCashFlow, cf.ClosingBalance));
    }

    [Fact]
    public async Task Aged_receivables_and_payables_bucket_open_invoices_by_days_past_due()
    {
        await using var f = await CreateAsync();
        await InvoicesAsync(f);
        var reports = f.Get<IReportService>();
        // Acme is due Day(3, 1) and the report is run at Day(4, 15). That is 30 days to the end of
        // March plus 15, so 45 days past due, which falls in the 31–60 bucket with 100 still open.
        // The voided invoice does not appear.
        var receivable = Assert.Single(await reports.GetAgedReceivablesAsync(Day(4, 15)));
        Assert.Equal(("Acme", 100m, 100m), (receivable.ContactName, receivable.Days31To60, receivable.Total));
        var payable = Assert.Single(await reports.GetAgedPayablesAsync(Day(4, 15)));
        // The supplier invoice is due Day(4, 10), which is 5 days past due at Day(4, 15), so it
        // falls in the 1–30 bucket.
        Assert.Equal(("Supplier", 70m, 70m), (payable.ContactName, payable.Days1To30, payable.Total));
    }
}
