/*
 * Renders accounting pages with bUnit through WebTestBase's helpers and checks their markup,
 * validation and saved rows. Data is seeded and read through the same DbContext the pages use, and
 * AccountOf relies on accounts already present in that database.
 */
using Bunit;
using Microsoft.EntityFrameworkCore;
using Xunit;
using PridaNor.Domain.Entities;
using Contact = PridaNor.Domain.Entities.Contact;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;
using PridaNor.Web.Components.Pages;

namespace PridaNor.Tests.Web;

public class AccountingPageTests : WebTestBase
{
    private PridaNorDbContext Db => Get<PridaNorDbContext>();

    /// <summary>
    /// The active account of that type with the lowest code. First throws if none exist.
    /// </summary>
    private Account AccountOf(AccountType type) => Db.Accounts.Where(a => a.AccountType == type && a.IsActive).OrderBy(a => a.Code).First();

    [Fact]
    public async Task Dashboard_shows_this_years_revenue_and_the_unpaid_receivable()
    {
        var customer = new Contact { Name = "Lim Trading", ContactType = ContactType.Customer, IsActive = true };
        // Total 1090 with 90 paid leaves 1000 owing. The subtotal is also 1000.
        Db.Add(new Invoice { InvoiceNumber = "INV-1", InvoiceType = InvoiceType.Sales, Contact = customer, IssueDate = DateTime.Today, DueDate = DateTime.Today.AddDays(30), Status = InvoiceStatus.Sent, SubTotal = 1000, TaxTotal = 90, Total = 1090, AmountPaid = 90 });
        await Db.SaveChangesAsync();

        var cut = Render<Home>();
        // WaitForAssertion retries on each new render until the figure shows.
        cut.WaitForAssertion(() => Assert.Contains("1,090.00", cut.Markup));
        Assert.Contains("1,000.00", cut.Markup);
    }

    [Fact]
    public void Chart_of_accounts_lists_the_seeded_accounts_and_search_narrows_them()
    {
        var cash = AccountOf(AccountType.Asset);
        var cut = Render<ChartOfAccountsPage>();
        cut.WaitForAssertion(() => Assert.Contains(cash.Name, cut.Markup));
        var revenue = AccountOf(AccountType.Revenue);
        Assert.Contains(revenue.Name, cut.Markup);
        // Searching by the cash account's name must hide the revenue account.
        Type(cut, "Search accounts...", cash.Name);
        cut.WaitForAssertion(() => Assert.DoesNotContain(revenue.Name, cut.Markup));
    }

    [Fact]
    public async Task Account_form_saves_a_new_account_but_not_without_a_code()
    {
        var cut = Render<AccountFormPage>();
        // Wrapped in WaitForAssertion so typing retries until the Name field has rendered.
        cut.WaitForAssertion(() => Type(cut, "Name", "Petty Cash"));
        Pick(cut, "Account Type", AccountType.Asset);
        // With no code, validation shows the error and Save stays disabled.
        Validate(cut);
        Assert.Contains("Code is required", cut.Markup);
        Assert.True(Button(cut, "Save").HasAttribute("disabled"));

        Type(cut, "Code", "1099");
        Click(cut, "Save");
        cut.WaitForAssertion(() => Assert.EndsWith("/accounts", Uri));
        var saved = await Db.Accounts.SingleAsync(a => a.Code == "1099");
        Assert.Equal("Petty Cash", saved.Name);

        // Editing it, the parent list offers the other accounts but not the account itself.
        var popovers = Render<MudBlazor.MudPopoverProvider>();
        var edit = Render<AccountFormPage>(ps => ps.Add(p => p.Id, saved.Id));
        // The last select on the edit form is opened with a mouse-down.
        edit.WaitForAssertion(() => OnRenderer(edit, () => edit.FindAll(".mud-select").Last().MouseDown()));
        // Options read "code - name". Another account's entry shows, but the account being edited
        // is not offered.
        popovers.WaitForAssertion(() => Assert.Contains("1000 - ", popovers.Markup));
        Assert.DoesNotContain("1099 - Petty Cash", popovers.Markup);
    }

    [Fact]
    public async Task Journal_entry_saves_when_balanced_and_is_refused_while_unbalanced_or_undated()
    {
        var cash = AccountOf(AccountType.Asset);
        var revenue = AccountOf(AccountType.Revenue);
        // Rendered before the form that saves first.
        var other = Render<JournalEntryFormPage>(); // a second form open at the same time
        var cut = Render<JournalEntryFormPage>();
        cut.WaitForAssertion(() => Pick(cut, "Account", cash.Id, 0));
        Type(cut, "Description", "Cash sale");
        Number<decimal>(cut, null!, "100", 0);   // line 1 debit
        Number<decimal>(cut, null!, "90", 3);    // line 2 credit
        // 100 debit against 90 credit leaves 10.00.
        cut.WaitForAssertion(() => Assert.Contains("Difference: 10.00", cut.Markup));
        Assert.True(Button(cut, "Save").HasAttribute("disabled"));

        Number<decimal>(cut, null!, "100", 3);
        Validate(cut);
        Assert.Contains("Account is required", cut.Markup); // line 2 has no account yet
        Assert.True(Button(cut, "Save").HasAttribute("disabled"));

        Pick(cut, "Account", revenue.Id, 1);
        // The date is cleared here.
        Date(cut, "Date", null);
        Validate(cut);
        Assert.Contains("Date is required", cut.Markup);
        Assert.True(Button(cut, "Save").HasAttribute("disabled"));

        Date(cut, "Date", DateTime.Today);
        Click(cut, "Save");
        cut.WaitForAssertion(() => Assert.EndsWith("/journals", Uri));
        var entry = await Db.JournalEntries.Include(j => j.Lines).SingleAsync(j => j.Description == "Cash sale");
        // The saved entry has 100 on each side.
        Assert.Equal(100m, entry.Lines.Sum(l => l.DebitAmount));
        Assert.Equal(100m, entry.Lines.Sum(l => l.CreditAmount));

        var list = Render<JournalEntriesPage>();
        list.WaitForAssertion(() => Assert.Contains(entry.EntryNumber, list.Markup));

        // The form opened together with the first takes the next number when it saves.
        other.WaitForAssertion(() => Pick(other, "Account", cash.Id, 0));
        Pick(other, "Account", revenue.Id, 1);
        Number<decimal>(other, null!, "5", 0);
        Number<decimal>(other, null!, "5", 3);
        Click(other, "Save");
        // Two distinct entry numbers show the second form did not reuse the number taken by the
        // first save.
        other.WaitForAssertion(() => Assert.Equal(2, Fresh(db => db.JournalEntries.Select(j => j.EntryNumber).Distinct().Count())));
    }
}
