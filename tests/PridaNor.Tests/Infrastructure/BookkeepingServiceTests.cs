/*
 * Checks each bookkeeping service job end to end. Every test gets its own seeded database with a
 * signed-in user from InfraFixture.CreateAsync and resolves services with f.Get. It then drives
 * sign-in, journals, periods, invoices, expenses, bank import and matching, GST F5, budgets,
 * recurring entries or licence caps. Day, Dr, Cr, AccountIdAsync, PostEntryAsync, UserEmail and
 * UserPin come from the static InfraFixture import. f.NewScope is used wherever a result must be
 * read back through repositories or the DbContext instead of through the service that wrote it.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;
using Quaverix.UpdateClient;
using static PridaNor.Tests.Infrastructure.InfraFixture;
using Xunit;

namespace PridaNor.Tests.Infrastructure;

/// <summary>One test per service job, each on its own seeded database with a signed-in user.</summary>
public class BookkeepingServiceTests
{
    /// <summary>
    /// Takes the period with this number from the current fiscal year; Single throws, failing the
    /// test, when none or several match.
    /// </summary>
    private static async Task<FiscalPeriodDto> PeriodAsync(InfraFixture f, int number) =>
        (await f.Get<IFinancialPeriodService>().GetCurrentFiscalYearAsync())!.Periods!.Single(p => p.PeriodNumber == number);

    /// <summary>
    /// Wraps CSV text as a UTF-8 stream, the form ImportStatementAsync reads.
    /// </summary>
    private static MemoryStream Csv(string text) => new(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task Registered_user_gets_the_seeded_company_and_signs_in_with_the_pin_only()
    {
        await using var f = await CreateAsync();
        var auth = f.Get<IAuthenticationService>();
        // The fixture's user is already signed in as Admin, so registering the same email again
        // must fail.
        Assert.Equal((UserEmail, "Admin"), ((await auth.GetCurrentUserAsync())!.Email, (await auth.GetCurrentUserAsync())!.Role));
        Assert.False((await auth.RegisterAsync(UserEmail, "", "9999", "Again")).IsSuccess);
        // A later user gets no company of another's; they create their own.
        Assert.Null((await auth.RegisterAsync("staff@example.com", "", "5678", "Staff")).Value!.CompanyId);
        Assert.Empty(await auth.GetUserCompaniesAsync());

        await auth.LogoutAsync();
        // After logout a wrong PIN is refused with this exact message, and the right PIN signs
        // back into the seeded company.
        Assert.Equal("Invalid email or PIN.", (await auth.LoginAsync(UserEmail, "0000")).Error);
        var login = await auth.LoginAsync(UserEmail, UserPin);
        Assert.Equal("My Company Pte Ltd", login.Value!.CompanyName);
        // A new scope takes the session's company, which every company filter then uses.
        using var scope = f.NewScope();
        Assert.Equal(login.Value.CompanyId, scope.ServiceProvider.GetRequiredService<ICurrentUserService>().CompanyId);
    }

    [Fact]
    public async Task Journal_entry_must_balance_is_numbered_posted_voided_and_refused_in_a_closed_period()
    {
        await using var f = await CreateAsync();
        var journal = f.Get<IJournalService>();
        int cash = await f.AccountIdAsync("1000"), sales = await f.AccountIdAsync("4000");
        // Entry always debits cash 100 and credits sales the given amount, so only a credit of 100
        // balances.
        JournalEntryDto Entry(DateTime date, decimal credit) => new(0, "", date, "Sale", null, JournalEntryStatus.Draft, false, [Dr(cash, 100), Cr(sales, credit)]);

        // Neither refused entry takes a number: the first saved one is JE-000001 and the next
        // JE-000002.
        Assert.Equal("Debits and credits must balance.", (await journal.CreateEntryAsync(Entry(Day(3, 10), 90))).Error);
        // The entry balances, but account 99999 is not among the seeded accounts, so it is still
        // refused.
        Assert.False((await journal.CreateEntryAsync(Entry(Day(3, 10), 100) with { Lines = [Dr(cash, 100), Cr(99999, 100)] })).IsSuccess);
        var posted = (await journal.CreateEntryAsync(Entry(Day(3, 10), 100))).Value!;
        Assert.Equal(("JE-000001", JournalEntryStatus.Draft), (posted.EntryNumber, posted.Status));
        Assert.True((await journal.PostEntryAsync(posted.Id)).IsSuccess);
        // Posting an already posted entry fails.
        Assert.False((await journal.PostEntryAsync(posted.Id)).IsSuccess);
        var draft = (await journal.CreateEntryAsync(Entry(Day(4, 10), 100))).Value!;
        Assert.Equal("JE-000002", draft.EntryNumber);

        // Closing period 4, which holds the Day(4, …) dates, blocks posting, voiding and creating
        // entries there, while the period-3 entry can still be voided.
        Assert.True((await f.Get<IFinancialPeriodService>().ClosePeriodAsync((await PeriodAsync(f, 4)).Id)).IsSuccess);
        Assert.Contains("is closed", (await journal.PostEntryAsync(draft.Id)).Error);
        Assert.Contains("is closed", (await journal.VoidEntryAsync(draft.Id)).Error);
        Assert.Contains("is closed", (await journal.CreateEntryAsync(Entry(Day(4, 20), 100))).Error);

        Assert.True((await journal.VoidEntryAsync(posted.Id)).IsSuccess);
        Assert.Equal(JournalEntryStatus.Voided, (await journal.GetByIdAsync(posted.Id))!.Status);
    }

    [Fact]
    public async Task Journal_form_edit_through_the_repository_saves_added_changed_and_removed_lines()
    {
        await using var f = await CreateAsync();
        int cash = await f.AccountIdAsync("1000"), sales = await f.AccountIdAsync("4000"), other = await f.AccountIdAsync("4300");
        // Creates a balanced two-line draft, then edits it in a separate scope the way the form
        // does: change the first line, drop the second, add two new ones.
        var id = (await f.Get<IJournalService>().CreateEntryAsync(new JournalEntryDto(0, "", Day(5, 1), null, null, JournalEntryStatus.Draft, false, [Dr(cash, 100), Cr(sales, 100)]))).Value!.Id;

        using (var page = f.NewScope())
        {
            var repo = page.ServiceProvider.GetRequiredService<IJournalRepository>();
            var entry = (await repo.GetWithLinesAsync(id))!;
            var lines = entry.Lines.ToList();
            lines[0].DebitAmount = 150;
            lines.RemoveAt(1);
            lines.Add(new JournalEntryLine { AccountId = sales, CreditAmount = 100 });
            lines.Add(new JournalEntryLine { AccountId = other, CreditAmount = 50 });
            entry.Lines = lines;
            await repo.UpdateAsync(entry);
            // The save goes through the unit of work of the same scope as the repository.
            await page.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        }

        // A fresh scope reads from the database, not from the editing scope's tracked entities.
        using var scope = f.NewScope();
        var saved = (await scope.ServiceProvider.GetRequiredService<IJournalRepository>().GetWithLinesAsync(id))!.Lines;
        // Ordering by Id puts the kept line first and the two added after it (150 = 100 + 50). The
        // whole-table count of 3 shows the removed line's row was deleted, not just detached.
        Assert.Equal([(cash, 150m, 0m), (sales, 0m, 100m), (other, 0m, 50m)], saved.OrderBy(l => l.Id).Select(l => (l.AccountId, l.DebitAmount, l.CreditAmount)));
        Assert.Equal(3, scope.ServiceProvider.GetRequiredService<PridaNorDbContext>().JournalEntryLines.Count());
    }

    [Fact]
    public async Task Closing_the_fiscal_year_closes_all_its_periods_and_their_dates()
    {
        await using var f = await CreateAsync();
        var periods = f.Get<IFinancialPeriodService>();
        var year = (await periods.GetCurrentFiscalYearAsync())!;
        Assert.True((await periods.CloseFiscalYearAsync(year.Id)).IsSuccess);

        var closed = Assert.Single(await periods.GetFiscalYearsAsync());
        // The closed year stops being the current one.
        Assert.Equal((true, false), (closed.IsClosed, closed.IsCurrent));
        Assert.All(closed.Periods!, p => Assert.Equal(FiscalPeriodStatus.Closed, p.Status));
        var checker = f.Get<IClosedPeriodChecker>();
        // Day(12, 31) lies in the closed year and is refused; the day after it passes the check.
        Assert.True((await checker.EnsurePeriodOpenAsync(Day(12, 31))).IsFailure);
        Assert.True((await checker.EnsurePeriodOpenAsync(Day(12, 31).AddDays(1))).IsSuccess);
    }

    [Fact]
    public async Task Invoice_is_numbered_per_type_taxed_sent_and_paid_in_parts()
    {
        await using var f = await CreateAsync();
        var contact = (await f.Get<IContactService>().CreateContactAsync(new ContactDto(0, "Acme Pte Ltd", ContactType.Customer, null, null, null, null, 30, true))).Value!;
        var codes = await f.Get<ITaxService>().GetTaxCodesAsync();
        var (sr, zr) = (codes.Single(t => t.Code == "SR"), codes.Single(t => t.Code == "ZR"));
        var sales = await f.AccountIdAsync("4000");
        var invoices = f.Get<IInvoiceService>();
        // Each Dto has one standard-rated line of 2 × 50 = 100.
        InvoiceDto Dto(InvoiceType type) => new(0, "", type, contact.Id, null, Day(3, 1), Day(3, 31), InvoiceStatus.Draft, 0, 0, 0, 0, null,
            [new InvoiceLineDto(0, sales, null, "Consulting", 2, 50, 100, sr.Id, 0, GstType.StandardRated)]);

        var invoice = (await invoices.CreateInvoiceAsync(Dto(InvoiceType.Sales))).Value!;
        // The SR line gives tax 9 on 100, so the total is 109; sales invoices start at INV-000001.
        Assert.Equal(("INV-000001", 100m, 9m, 109m), (invoice.InvoiceNumber, invoice.SubTotal, invoice.TaxTotal, invoice.Total));
        var draft = (await invoices.CreateInvoiceAsync(Dto(InvoiceType.Sales))).Value!;
        Assert.Equal("INV-000002", draft.InvoiceNumber);
        var bill = Dto(InvoiceType.Purchase);
        // A purchase gets its own BILL- series. The added 300 zero-rated line raises the subtotal
        // to 100 + 300 = 400 but adds no tax, so the tax stays 9 and the total is 409.
        bill = (await invoices.CreateInvoiceAsync(bill with { Lines = [.. bill.Lines!, new(0, sales, null, "Export", 1, 300, 300, zr.Id, 0, GstType.ZeroRated)] })).Value!;
        Assert.Equal(("BILL-000001", 400m, 9m, 409m), (bill.InvoiceNumber, bill.SubTotal, bill.TaxTotal, bill.Total)); // zero-rated: no GST

        Assert.True((await invoices.SendInvoiceAsync(invoice.Id)).IsSuccess);
        // A second send of the same invoice fails.
        Assert.False((await invoices.SendInvoiceAsync(invoice.Id)).IsSuccess);
        PaymentDto Pay(decimal amount) => new(0, invoice.Id, Day(3, 20), amount, PaymentMethod.BankTransfer, "PAY", null, null, PaymentStatus.Posted);
        // The total is 109, so paying 50 leaves the invoice PartiallyPaid, and another 59 reaches
        // 109 and makes it Paid.
        await invoices.RecordPaymentAsync(invoice.Id, Pay(50));
        Assert.Equal((InvoiceStatus.PartiallyPaid, 50m), ((await invoices.GetByIdAsync(invoice.Id))!.Status, (await invoices.GetByIdAsync(invoice.Id))!.AmountPaid));
        await invoices.RecordPaymentAsync(invoice.Id, Pay(59));
        Assert.Equal(InvoiceStatus.Paid, (await invoices.GetByIdAsync(invoice.Id))!.Status);
        // Neither a draft nor a voided invoice takes a payment; the void stays.
        Assert.False((await invoices.RecordPaymentAsync(draft.Id, Pay(10))).IsSuccess);
        await invoices.VoidInvoiceAsync(draft.Id);
        Assert.False((await invoices.RecordPaymentAsync(draft.Id, Pay(10))).IsSuccess);
        Assert.Equal((InvoiceStatus.Voided, 0m), ((await invoices.GetByIdAsync(draft.Id))!.Status, (await invoices.GetByIdAsync(draft.Id))!.AmountPaid));

        // The payment pages read Invoice and its Contact off a plain GetAllAsync.
        using var scope = f.NewScope();
        // Only the two payments on the sent invoice were stored; both refused payments on the
        // draft left nothing.
        var payments = await scope.ServiceProvider.GetRequiredService<IRepository<Payment>>().GetAllAsync();
        Assert.Equal(2, payments.Count);
        Assert.All(payments, p => Assert.Equal((InvoiceType.Sales, "Acme Pte Ltd"), (p.Invoice!.InvoiceType, p.Invoice.Contact!.Name)));
        Assert.Single((await scope.ServiceProvider.GetRequiredService<IInvoiceRepository>().GetWithLinesAsync(invoice.Id))!.Lines);
    }

    [Fact]
    public async Task Expense_keeps_its_tax_and_category_and_is_refused_in_a_closed_period()
    {
        await using var f = await CreateAsync();
        var expenses = f.Get<IExpenseService>();
        var travel = (await expenses.GetCategoriesAsync()).Single(c => c.Name == "Travel");
        var tx = (await f.Get<ITaxService>().GetTaxCodesAsync()).Single(t => t.Code == "TX");
        // 109 paid in cash, with 9 of it as TX tax, dated by the given day.
        ExpenseDto Dto(DateTime date) => new(0, travel.Id, null, null, null, date, "Taxi", 109m, tx.Id, 9m, PaymentMethod.Cash, null, null, null, false);

        var created = (await expenses.CreateExpenseAsync(Dto(Day(2, 3)))).Value!;
        var stored = (await expenses.GetByIdAsync(created.Id))!;
        Assert.Equal((109m, 9m, tx.Id, "Travel"), (stored.Amount, stored.TaxAmount, stored.TaxCodeId, stored.CategoryName));
        // A plain GetAllAsync in a new scope must still bring the ExpenseCategory along.
        using (var scope = f.NewScope())
            Assert.Equal("Travel", Assert.Single(await scope.ServiceProvider.GetRequiredService<IRepository<Expense>>().GetAllAsync()).ExpenseCategory!.Name);

        // Closing period 2 refuses both a new expense there and deleting the one already stored.
        await f.Get<IFinancialPeriodService>().ClosePeriodAsync((await PeriodAsync(f, 2)).Id);
        Assert.False((await expenses.CreateExpenseAsync(Dto(Day(2, 4)))).IsSuccess);
        Assert.False((await expenses.DeleteExpenseAsync(created.Id)).IsSuccess);
    }

    [Fact]
    public async Task Statement_import_skips_repeats_and_bad_rows_and_auto_match_pairs_posted_entries_by_date_and_amount()
    {
        await using var f = await CreateAsync();
        int bank = await f.AccountIdAsync("1100"), sales = await f.AccountIdAsync("4000"), fees = await f.AccountIdAsync("5800");
        var banking = f.Get<IBankService>();
        var account = (await banking.CreateBankAccountAsync(new BankAccountDto(0, bank, null, "DBS", "123-456", "Current", "SGD", 0, true))).Value!;
        var receipt = await f.PostEntryAsync(Day(3, 5), Dr(bank, 500), Cr(sales, 500));
        var fee = await f.PostEntryAsync(Day(3, 6), Dr(fees, 12.5m), Cr(bank, 12.5m));
        await f.PostEntryAsync(Day(3, 7), Dr(bank, 80), Cr(sales, 80));
        var y = DateTime.UtcNow.Year;
        // Eight data rows. Row 3 repeats row 1, row 4 has the amount abc, and rows 7 and 8 differ
        // only by reference. The first row's date is day-first and its description is quoted
        // because it holds a comma.
        var csv = $"Date,Description,Reference,Amount\n05/03/{y},\"Payment, Acme\",R1,500.00\n{y}-03-06,Service fee,,-12.50\n05/03/{y},\"Payment, Acme\",R1,500.00\n{y}-03-07,Unknown,,abc\n{y}-03-09,Interest,,80\n{y}-03-09,Interest,,0.50\n{y}-03-10,GIRO payment,G-001,-75.00\n{y}-03-10,GIRO payment,G-002,-75.00\n";

        var result = (await banking.ImportStatementAsync(account.Id, Csv(csv), "march.csv")).Value!;
        // 8 rows: the repeat is skipped and the abc row is an error, leaving 6 imported, the two
        // GIRO rows among them.
        Assert.Equal((8, 6, 1), (result.TotalRows, result.ImportedCount, result.SkippedCount));
        // Row 5 is the abc row when the header counts as row 1.
        Assert.StartsWith("Row 5:", Assert.Single(result.Errors));
        // Importing the same file again imports nothing, since every row is now a repeat.
        Assert.Equal(0, (await banking.ImportStatementAsync(account.Id, Csv(csv), "march.csv")).Value!.ImportedCount);
        // A file without the expected columns is refused as a whole.
        Assert.False((await banking.ImportStatementAsync(account.Id, Csv("When,What\n"), "x.csv")).IsSuccess);

        // The 500 deposit on day 5 and the 12.50 withdrawal on day 6 pair with the entries on
        // those dates. The 80 entry dated day 7 does not pair with the 80 interest on day 9, so
        // the date must match as well as the amount.
        Assert.Equal(2, (await banking.AutoMatchTransactionsAsync(account.Id)).Value);
        Assert.Equal(new (int?, string, string, string?)[] { (receipt, "Matched", "Deposit", "Payment, Acme"), (fee, "Matched", "Withdrawal", "Service fee"), (null, "Unreconciled", "Deposit", "Interest"), (null, "Unreconciled", "Deposit", "Interest"),
            (null, "Unreconciled", "Withdrawal", "GIRO payment"), (null, "Unreconciled", "Withdrawal", "GIRO payment") },
            (await banking.GetTransactionsAsync(account.Id)).Select(t => (t.MatchedJournalEntryId, t.ReconciliationStatus, t.TransactionType, t.Description)));
        // Rows already matched are not matched again, so a second run pairs none.
        Assert.Equal(0, (await banking.AutoMatchTransactionsAsync(account.Id)).Value);
    }

    [Fact]
    public async Task Gst_f5_is_prepared_from_posted_taxed_lines_of_the_period_and_filed()
    {
        await using var f = await CreateAsync();
        var tax = f.Get<ITaxService>();
        var codes = (await tax.GetTaxCodesAsync()).ToDictionary(t => t.Code, t => t.Id);
        int ar = await f.AccountIdAsync("1200"), sales = await f.AccountIdAsync("4000"), gstOut = await f.AccountIdAsync("2100"),
            supplies = await f.AccountIdAsync("5400"), gstIn = await f.AccountIdAsync("1500"), ap = await f.AccountIdAsync("2000");
        // Each line carries its own tax code and tax amount; the April sale falls outside the
        // return's dates.
        await f.PostEntryAsync(Day(1, 10), Dr(ar, 1090), Cr(sales, 1000, codes["SR"], 90), Cr(gstOut, 90));
        await f.PostEntryAsync(Day(2, 11), Dr(ar, 300), Cr(sales, 300, codes["ZR"]));
        await f.PostEntryAsync(Day(3, 12), Dr(supplies, 200, codes["TX"], 18), Dr(gstIn, 18), Cr(ap, 218));
        await f.PostEntryAsync(Day(4, 1), Dr(ar, 109), Cr(sales, 100, codes["SR"], 9), Cr(gstOut, 9));

        // Over Day(1, 1) to Day(3, 31): supplies 1000 SR + 300 ZR = 1300, output tax 90, purchases
        // 200 with input tax 18, so the net is 90 − 18 = 72.
        var f5 = (await tax.PrepareGstReturnAsync(Day(1, 1), Day(3, 31))).Value!;
        Assert.Equal((1000m, 300m, 1300m, 90m, 200m, 18m, 72m, "Draft"),
            (f5.StandardRatedSupplies, f5.ZeroRatedSupplies, f5.TotalTaxableSupplies, f5.OutputTax, f5.TotalTaxablePurchases, f5.InputTax, f5.NetGst, f5.Status));
        Assert.True((await tax.SubmitGstReturnAsync(f5.Id)).IsSuccess);
        // AsNoTracking reads the filed status from the database, not from a tracked copy.
        var filed = await f.Get<PridaNorDbContext>().GstReturns.AsNoTracking().SingleAsync();
        Assert.Equal(GstReturnStatus.Filed, filed.Status);
        Assert.NotNull(filed.FiledDate);
    }

    [Fact]
    public async Task Budget_vs_actual_sums_the_year_budgets_against_posted_lines()
    {
        await using var f = await CreateAsync();
        var year = (await f.Get<IFinancialPeriodService>().GetCurrentFiscalYearAsync())!;
        int rent = await f.AccountIdAsync("5200"), travel = await f.AccountIdAsync("5810"), cash = await f.AccountIdAsync("1000"), sales = await f.AccountIdAsync("4000");
        var budgets = f.Get<IBudgetService>();
        // Rent has budgets in two periods, which the report must add up for the year.
        foreach (var (account, period, amount) in new[] { (rent, 1, 600m), (rent, 2, 400m), (travel, 1, 100m), (sales, 1, 2000m) })
            Assert.True((await budgets.CreateBudgetAsync(new BudgetDto(0, year.Id, account, null, period, amount))).IsSuccess);
        await f.PostEntryAsync(Day(1, 5), Dr(rent, 750), Cr(cash, 750));
        await f.PostEntryAsync(Day(1, 5), Dr(cash, 1500), Cr(sales, 1500)); // revenue: a credit-balance account
        // The travel entry stays a draft, so it must not count as actual.
        await f.Get<IJournalService>().CreateEntryAsync(new JournalEntryDto(0, "", Day(1, 6), null, null, JournalEntryStatus.Draft, false, [Dr(travel, 40), Cr(cash, 40)]));

        // Rows come in account-code order. Sales 2000 − 1500 = 500 (25% of 2000), rent 600 + 400 −
        // 750 = 250 (25%), and travel 100 − 0 = 100 (100%), because only posted lines count.
        Assert.Equal(new[] { ("4000", 2000m, 1500m, 500m, 25m), ("5200", 1000m, 750m, 250m, 25m), ("5810", 100m, 0m, 100m, 100m) },
            (await budgets.GetBudgetVsActualAsync(year.Id)).Select(r => (r.AccountCode, r.BudgetAmount, r.ActualAmount, r.Variance, r.VariancePercent)));
    }

    [Fact]
    public async Task Due_recurring_transaction_is_booked_for_each_missed_run_then_rescheduled()
    {
        await using var f = await CreateAsync();
        int rent = await f.AccountIdAsync("5200"), cash = await f.AccountIdAsync("1000");
        var template = await f.PostEntryAsync(Day(1, 1), Dr(rent, 1000), Cr(cash, 1000));
        var recurring = f.Get<IRecurringTransactionService>();
        // Starting 15 days back, weekly runs fall due on days −15, −8 and −1; the next, on day +6,
        // is in the future.
        var first = DateTime.Today.AddDays(-15);
        var dto = new RecurringTransactionDto(0, "Office rent", RecurrenceFrequency.Weekly, first, null, template, true);
        Assert.True((await recurring.CreateAsync(dto)).IsSuccess);
        // The identical schedule is refused a second time.
        Assert.False((await recurring.CreateAsync(dto)).IsSuccess);

        Assert.True((await recurring.ProcessDueTransactionsAsync()).IsSuccess);
        var copies = (await f.Get<IJournalService>().GetEntriesAsync()).Where(e => e.Id != template).OrderBy(e => e.Date).ToList();
        // One posted copy of the template for each missed run, dated on its run day.
        Assert.Equal([first, first.AddDays(7), first.AddDays(14)], copies.Select(e => e.Date));
        Assert.All(copies, e => Assert.Equal((JournalEntryStatus.Posted, 1000m, 1000m), (e.Status, e.Lines.Sum(l => l.DebitAmount), e.Lines.Sum(l => l.CreditAmount))));
        var schedule = Assert.Single(await recurring.GetAllAsync());
        // The schedule moves to first + 21 and records first + 14 as its last run.
        Assert.Equal((first.AddDays(21), (DateTime?)first.AddDays(14)), (schedule.NextRunDate, schedule.LastRunDate));

        Assert.True((await recurring.ProcessDueTransactionsAsync()).IsSuccess);
        // A second run finds nothing due: the template plus three copies make 4.
        Assert.Equal(4, (await f.Get<IJournalService>().GetEntriesAsync()).Count);
        Assert.True((await recurring.DeactivateAsync(schedule.Id)).IsSuccess);
        Assert.False(Assert.Single(await recurring.GetAllAsync()).IsActive);
    }

    [Fact]
    public async Task Refused_licence_leaves_the_employee_invoice_and_transaction_caps_unenforced()
    {
        await using var f = await CreateAsync();
        var licence = await f.Get<ILicenseService>().ValidateAsync();
        // The fixture's licence check is refused and reports every cap as 0.
        Assert.Equal((false, 0, 0, 0), (licence.Valid, licence.MaxEmployees, licence.MaxInvoicesPerMonth, licence.MaxTransactionsPerMonth));

        var contact = (await f.Get<IContactService>().CreateContactAsync(new ContactDto(0, "Acme", ContactType.Customer, null, null, null, null, 30, true))).Value!;
        int cash = await f.AccountIdAsync("1000"), sales = await f.AccountIdAsync("4000");
        // Three employees, invoices and entries all succeed even though every cap reads 0, so a
        // refused licence leaves the caps unenforced instead of acting as a limit of zero.
        for (var i = 1; i <= 3; i++)
        {
            Assert.True((await f.Get<IEmployeeService>().CreateEmployeeAsync(new EmployeeDto(0, $"EMP-{i}", "Ann", "Lee", "ann@example.com", null, "Ops", "Clerk", Day(1, 1), null, EmploymentStatus.Active, 3000, null, null, null))).IsSuccess);
            Assert.True((await f.Get<IInvoiceService>().CreateInvoiceAsync(new InvoiceDto(0, "", InvoiceType.Sales, contact.Id, null, Day(3, 1), Day(3, 31), InvoiceStatus.Draft, 0, 0, 0, 0, null))).IsSuccess);
            await f.PostEntryAsync(Day(3, 1), Dr(cash, 10), Cr(sales, 10));
        }
        Assert.Equal(3, await f.Get<IEmployeeService>().GetActiveCountAsync());
    }
}
