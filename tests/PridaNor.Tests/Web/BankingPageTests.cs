/*
 * Tests the banking pages over the shared test database: adding a bank account through its dialog,
 * importing a CSV statement and listing the result, and reconciling bank transactions against
 * posted journal entries. BankAsync seeds a bank account linked to the lowest-coded asset ledger,
 * which the import and reconciliation tests need before rendering. Day is the date the seeded
 * journals and transactions share, and the import test's search range is built around it.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using Xunit;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;
using PridaNor.Web.Components.Pages;

namespace PridaNor.Tests.Web;

public class BankingPageTests : WebTestBase
{
    private static readonly DateTime Day = new(2026, 3, 2);

    private PridaNorDbContext Db => Get<PridaNorDbContext>();

    private async Task<BankAccount> BankAsync()
    {
        // Taking the lowest asset code makes the seeded bank account link to an existing asset
        // ledger in every test.
        var ledger = await Db.Accounts.Where(a => a.AccountType == AccountType.Asset).OrderBy(a => a.Code).FirstAsync();
        var bank = new BankAccount { BankName = "DBS", AccountNumber = "123-4", AccountName = "Operating", Currency = "SGD", AccountId = ledger.Id };
        Db.Add(bank);
        await Db.SaveChangesAsync();
        return bank;
    }

    [Fact]
    public async Task Bank_account_added_in_the_dialog_is_saved_and_listed()
    {
        var dialogs = Render<MudDialogProvider>();
        var cut = Render<BankAccountsPage>();
        Click(cut, "Add Bank Account");
        // The dialog renders asynchronously, so the first field is typed inside WaitForAssertion.
        dialogs.WaitForAssertion(() => Type(dialogs, "Bank Name", "OCBC"));
        Type(dialogs, "Account Number", "555-1");
        Type(dialogs, "Account Name", "Payroll");
        Click(dialogs, "Save");

        cut.WaitForAssertion(() => Assert.Contains("555-1", cut.Markup));
        var saved = await Db.BankAccounts.SingleAsync();
        // Only name, number and account name were entered, so the SGD currency and the asset
        // ledger come from the page's defaults.
        Assert.Equal(("OCBC", "SGD", AccountType.Asset), (saved.BankName, saved.Currency, (await Db.Accounts.FindAsync(saved.AccountId))!.AccountType));
    }

    [Fact]
    public async Task Imported_csv_rows_land_as_transactions_and_the_bad_row_is_reported()
    {
        var bank = await BankAsync();
        var cut = Render<BankImportPage>();
        // Picking waits until the bank account list has loaded with the seeded account.
        cut.WaitForAssertion(() => Pick<int?>(cut, "Bank Account", bank.Id));
        // Three data lines follow the header: two valid rows, then one whose date cannot be
        // parsed. Counting the header as row 1, the broken line is row 4.
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText(
            "Date,Description,Amount\n2026-03-02,Client payment,250.00\n2026-03-03,Bank fee,-5.00\nnot-a-date,Broken,1\n", "march.csv"));
        Click(cut, "Import Statement");

        cut.WaitForAssertion(() => Assert.Contains("Import completed successfully.", Snacks));
        Assert.Contains("Row 4: invalid date", cut.Markup);
        // Only the two valid rows are stored, so the import goes on past a bad row and reports it
        // instead of failing.
        Assert.Equal(2, await Db.BankTransactions.CountAsync(t => t.BankAccountId == bank.Id));

        // The account id in the query string preselects the account on the transactions page.
        Get<Microsoft.AspNetCore.Components.NavigationManager>().NavigateTo($"/banking/transactions?accountId={bank.Id}");
        var list = Render<BankTransactionsPage>();
        // The range runs from the day before Day to five days after it, so both imported rows fall
        // inside.
        list.WaitForAssertion(() => Date(list, "Start Date", Day.AddDays(-1)));
        Date(list, "End Date", Day.AddDays(5));
        Click(list, "Search");
        list.WaitForAssertion(() => Assert.Contains("Client payment", list.Markup));
        Assert.Contains("Bank fee", list.Markup);
    }

    [Fact]
    public async Task Reconciliation_matches_a_picked_pair_and_auto_match_finds_the_same_day_same_amount_entry()
    {
        var bank = await BankAsync();
        // Any revenue account will do as the credit side; it only balances the journals.
        var other = await Db.Accounts.Where(a => a.AccountType == AccountType.Revenue).FirstAsync();
        // Each posted entry debits the bank's ledger and credits revenue by the same amount.
        JournalEntry Posted(string no, decimal amount) => new()
        {
            EntryNumber = no, Date = Day, Description = no, Status = JournalEntryStatus.Posted,
            Lines = [new() { AccountId = bank.AccountId, DebitAmount = amount }, new() { AccountId = other.Id, CreditAmount = amount }],
        };
        // Two journals (250 and 999) and two bank transactions (250 and 75) are all dated Day. The
        // 250 pair can auto-match, while 75 and 999 can only be matched by hand.
        Db.AddRange(Posted("JE-AUTO", 250), Posted("JE-HAND", 999),
            new BankTransaction { BankAccountId = bank.Id, TransactionDate = Day, Description = "Client payment", Amount = 250 },
            new BankTransaction { BankAccountId = bank.Id, TransactionDate = Day, Description = "Cheque 17", Amount = 75 });
        // A second bank account on the same ledger shows that picks are tied to the account they
        // were made in.
        var savings = new BankAccount { BankName = "UOB", AccountNumber = "987-6", AccountName = "Savings", Currency = "SGD", AccountId = bank.AccountId };
        Db.Add(savings);
        await Db.SaveChangesAsync();

        var cut = Render<BankReconciliationPage>();
        void PickPair()
        {
            cut.WaitForAssertion(() => Pick<int?>(cut, "Bank Account", bank.Id));
            Click(cut, "Load Unreconciled");
            // Clicking rows selects them. The cheque and the 999 journal differ in amount, so this
            // pair is a manual match.
            cut.WaitForAssertion(() => OnRenderer(cut, () => cut.FindAll("tr").First(r => r.TextContent.Contains("Cheque 17")).Click()));
            OnRenderer(cut, () => cut.FindAll("tr").First(r => r.TextContent.Contains("JE-HAND")).Click());
        }
        PickPair();
        // Picks made in one account's list don't carry over to another account's.
        Pick<int?>(cut, "Bank Account", savings.Id);
        Click(cut, "Load Unreconciled");
        // After switching accounts and reloading, nothing is selected, so Match Selected is
        // disabled.
        cut.WaitForAssertion(() => Assert.True(Button(cut, "Match Selected").HasAttribute("disabled")));
        PickPair();
        Click(cut, "Match Selected");
        cut.WaitForAssertion(() => Assert.Contains("Transaction matched successfully.", Snacks));

        Click(cut, "Auto-Match");
        // The 75 transaction and the 999 journal are already matched, leaving only the same-day
        // 250 pair, so exactly one auto-match is made.
        cut.WaitForAssertion(() => Assert.Contains("Auto-matched 1 transactions.", Snacks));
        // AsNoTracking reads the stored match ids, not entities the context tracked before the
        // page changed them.
        var matched = await Db.BankTransactions.AsNoTracking().ToDictionaryAsync(t => t.Description!, t => t.MatchedJournalEntryId);
        var journals = await Db.JournalEntries.ToDictionaryAsync(j => j.EntryNumber, j => j.Id);
        Assert.Equal(journals["JE-HAND"], matched["Cheque 17"]);
        Assert.Equal(journals["JE-AUTO"], matched["Client payment"]);
    }
}
