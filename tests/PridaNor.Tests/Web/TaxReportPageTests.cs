/*
 * Checks the tax and financial report pages against one set of ledger data seeded in the
 * constructor and summarised above the class. Each test renders its page, clicks Generate or the
 * return buttons, and looks for the amounts that data implies. Every expected figure therefore
 * follows from the two posted journals and the two overdue invoices.
 */
using Bunit;
using Microsoft.EntityFrameworkCore;
using Xunit;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;
using PridaNor.Web.Components.Pages;

namespace PridaNor.Tests.Web;

/// <summary>
/// Posted today: a 1,000 standard-rated sale banked with its 90 GST, and 300 rent paid from the
/// bank; open: a sales invoice of 1,090 and a bill of 420, both 45 days overdue.
/// </summary>
public class TaxReportPageTests : WebTestBase
{
    private PridaNorDbContext Db => Get<PridaNorDbContext>();

    public TaxReportPageTests()
    {
        // Of takes the lowest-coded active account of a type, so each seeded line lands on a
        // predictable account.
        Account Of(AccountType type) => Db.Accounts.Where(a => a.AccountType == type && a.IsActive).OrderBy(a => a.Code).First();
        // Account code 1000 is the cash side of both journals.
        var cash = Db.Accounts.Single(a => a.Code == "1000");
        var (revenue, liability, expense) = (Of(AccountType.Revenue), Of(AccountType.Liability), Of(AccountType.Expense));
        var sr = Db.TaxCodes.Single(t => t.Code == "SR");
        // Entries are posted and dated today, so reports for the current period include them.
        JournalEntry Posted(string no, params JournalEntryLine[] lines) => new() { EntryNumber = no, Date = DateTime.Today, Status = JournalEntryStatus.Posted, Lines = lines };
        // Both invoices fell due 45 days ago and were issued 30 days before that.
        var due = DateTime.Today.AddDays(-45);
        // The sale debits cash 1,090 and credits revenue 1,000, with its 90 GST credited to a
        // liability. The rent debits expense 300 and credits cash 300, so each entry balances.
        Db.AddRange(
            Posted("JE-SALE", new() { AccountId = cash.Id, DebitAmount = 1090 }, new() { AccountId = revenue.Id, CreditAmount = 1000, TaxCodeId = sr.Id, GstAmount = 90 }, new() { AccountId = liability.Id, CreditAmount = 90 }),
            Posted("JE-RENT", new() { AccountId = expense.Id, DebitAmount = 300 }, new() { AccountId = cash.Id, CreditAmount = 300 }),
            new Invoice { InvoiceNumber = "INV-9", InvoiceType = InvoiceType.Sales, Status = InvoiceStatus.Sent, IssueDate = due.AddDays(-30), DueDate = due, Total = 1090, Contact = new() { Name = "Lim Trading", ContactType = ContactType.Customer, IsActive = true } },
            new Invoice { InvoiceNumber = "BILL-9", InvoiceType = InvoiceType.Purchase, Status = InvoiceStatus.Sent, IssueDate = due.AddDays(-30), DueDate = due, Total = 420, Contact = new() { Name = "Koh Supplies", ContactType = ContactType.Vendor, IsActive = true } });
        // The constructor cannot await, so it waits on the save synchronously.
        Db.SaveChangesAsync().GetAwaiter().GetResult(); // only the async save stamps the company
    }

    [Fact]
    public void Gst_report_shows_the_standard_rated_supplies_of_the_quarter()
    {
        var cut = Render<GstReportPage>();
        Click(cut, "Generate");
        // The report must show the 1,000 revenue line coded SR.
        cut.WaitForAssertion(() => Assert.Contains("1,000.00", cut.Markup));
    }

    [Fact]
    public async Task F5_return_is_prepared_as_a_draft_and_submitting_files_it_without_a_new_draft()
    {
        var cut = Render<GstFilingPage>();
        Click(cut, "Prepare Return");
        cut.WaitForAssertion(() => Assert.Contains("Status: Draft", cut.Markup));
        Assert.Contains("1,000.00", cut.Markup);

        Click(cut, "Submit GST Return");
        // Submitting moves the draft to Filed. A single GstReturn row afterwards shows that no
        // second draft was created.
        cut.WaitForAssertion(() => Assert.Contains("Status: Filed", cut.Markup));
        Assert.Equal(GstReturnStatus.Filed, (await Db.GstReturns.SingleAsync()).Status);

        var iras = Render<IrasFormsPage>();
        iras.WaitForAssertion(() => Assert.Contains("Filed", iras.Markup));
        Assert.DoesNotContain("No GST filings found.", iras.Markup);
    }

    [Fact]
    public void Profit_and_loss_nets_the_sale_against_the_rent()
    {
        var cut = Render<ProfitAndLossPage>();
        Click(cut, "Generate");
        // Revenue of 1,000 less rent of 300 leaves a profit of 700.
        cut.WaitForAssertion(() => Assert.Contains("700.00", cut.Markup));
        Assert.Contains("1,000.00", cut.Markup);
        Assert.Contains("300.00", cut.Markup);
    }

    [Fact]
    public void Balance_sheet_shows_the_bank_balance_but_needs_a_date()
    {
        var cut = Render<BalanceSheetPage>();
        // With the date cleared, Generate is disabled.
        Date(cut, "As of Date", null);
        Assert.True(Button(cut, "Generate").HasAttribute("disabled"));
        Date(cut, "As of Date", DateTime.Today);
        Click(cut, "Generate");
        // Cash received 1,090 and paid out 300, leaving 790.
        cut.WaitForAssertion(() => Assert.Contains("790.00", cut.Markup));
    }

    [Fact]
    public void Trial_balance_totals_both_sides_and_says_they_balance()
    {
        var cut = Render<TrialBalancePage>();
        Click(cut, "Generate");
        // Debits of 1,090 + 300 and credits of 1,000 + 90 + 300 both come to 1,390.
        cut.WaitForAssertion(() => Assert.Contains("1,390.00", cut.Markup));
        Assert.DoesNotContain("out of balance", cut.Markup);
    }

    [Fact]
    public void Cash_flow_shows_the_net_cash_movement()
    {
        var cut = Render<CashFlowPage>();
        Click(cut, "Generate");
        // The only cash movements are 1,090 in and 300 out, a net 790.
        cut.WaitForAssertion(() => Assert.Contains("790.00", cut.Markup));
    }

    [Fact]
    public void Aged_receivables_and_payables_list_the_overdue_customer_and_vendor()
    {
        var ar = Render<AgedReceivablesPage>();
        Click(ar, "Generate");
        ar.WaitForAssertion(() => Assert.Contains("Lim Trading", ar.Markup));
        // No payment is seeded against the sales invoice, so its full 1,090 is outstanding.
        Assert.Contains("1,090.00", ar.Markup);
        var ap = Render<AgedPayablesPage>();
        Click(ap, "Generate");
        ap.WaitForAssertion(() => Assert.Contains("Koh Supplies", ap.Markup));
        // The bill's full 420 is outstanding on the payables side.
        Assert.Contains("420.00", ap.Markup);
    }
}
