/*
 * Checks the CSV exports, the bank statement CSV import and the database backup service against a
 * seeded, signed-in fixture. The export test posts entries, an invoice and an expense, some inside
 * March of the current year and some outside it, then compares exact CSV lines. Those lines
 * include a contact name that needs CSV quoting. The backup test copies the database, changes the
 * live data, restores the copy, and then shows that an unreadable file is refused while the live
 * data is left alone.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;
using static PridaNor.Tests.Infrastructure.InfraFixture;
using Xunit;

namespace PridaNor.Tests.Infrastructure;

public class ExportAndBackupTests
{
    /// <summary>
    /// Decodes the CSV as UTF-8, splits it into rows, drops blank rows and trims any trailing
    /// carriage return, so LF and CRLF output compare the same.
    /// </summary>
    private static string[] Lines(byte[] csv) => Encoding.UTF8.GetString(csv).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();

    [Fact]
    public async Task Exports_write_csv_rows_of_the_date_range_and_the_csv_import_counts_new_rows()
    {
        await using var f = await CreateAsync();
        var io = f.Get<IImportExportService>();
        // Cash "1000" and sales "4000" are seeded account codes.
        int cash = await f.AccountIdAsync("1000"), sales = await f.AccountIdAsync("4000");
        await f.PostEntryAsync(Day(3, 2), Dr(cash, 250), Cr(sales, 250));
        // This entry falls in April, so the March journal export must leave it out.
        await f.PostEntryAsync(Day(4, 2), Dr(cash, 1), Cr(sales, 1));
        // The name holds both quotes and a comma, so the invoice export has to wrap the field in
        // quotes and double each inner quote.
        var contact = (await f.Get<IContactService>().CreateContactAsync(new ContactDto(0, "Tan \"Ah Kow\", Pte Ltd", ContactType.Customer, null, null, null, null, 30, true))).Value!;
        await f.Get<IInvoiceService>().CreateInvoiceAsync(new InvoiceDto(0, "", InvoiceType.Sales, contact.Id, null, Day(3, 3), Day(4, 2), InvoiceStatus.Draft, 10, 0, 10, 0, null));
        var travel = (await f.Get<IExpenseService>().GetCategoriesAsync()).Single(c => c.Name == "Travel");
        await f.Get<IExpenseService>().CreateExpenseAsync(new ExpenseDto(0, travel.Id, null, null, null, Day(3, 4), "Taxi", 21.8m, null, 1.8m, PaymentMethod.Cash, null, null, null, true));
        // Day(month, day) falls in the current UTC year, so the expected dates are built from that
        // year.
        var y = DateTime.UtcNow.Year;

        var accounts = Lines(await io.ExportChartOfAccountsAsync());
        // One header row plus the 43 seeded accounts gives 44 lines.
        Assert.Equal(("Code,Name,AccountType,AccountSubType,IsActive,Description", 44), (accounts[0], accounts.Length));
        Assert.Equal("1000,Cash on Hand,Asset,Cash,True,", accounts[1]);
        // One posted entry gives one CSV row for each journal line, and Skip(1) drops the header.
        Assert.Equal([$"JE-000001,{y}-03-02,Test entry,,Posted,1000,Cash on Hand,250,0,0", $"JE-000001,{y}-03-02,Test entry,,Posted,4000,Sales Revenue,0,250,0"],
            Lines(await io.ExportJournalEntriesAsync(Day(3, 1), Day(3, 31))).Skip(1));
        Assert.Equal($"INV-000001,Sales,\"Tan \"\"Ah Kow\"\", Pte Ltd\",{y}-03-03,{y}-04-02,Draft,10,0,10,0",
            Assert.Single(Lines(await io.ExportInvoicesAsync(Day(3, 1), Day(3, 31))).Skip(1)));
        Assert.Equal($"{y}-03-04,Travel,Taxi,21.8,1.8,Cash,True", Assert.Single(Lines(await io.ExportExpensesAsync(Day(3, 1), Day(3, 31))).Skip(1)));

        var bank = (await f.Get<IBankService>().CreateBankAccountAsync(new BankAccountDto(0, cash, null, "OCBC", "9", "Main", "SGD", 0, true))).Value!;
        // The column order Amount, Date, Description differs from the export layout, so the import
        // must match columns by their header names. The statement has one debit row.
        using var statement = new MemoryStream(Encoding.UTF8.GetBytes($"Amount,Date,Description\n-5,{y}-03-05,Fee\n"));
        // The result's Value counts the rows that were added, here 1.
        Assert.Equal(1, (await io.ImportBankStatementCsvAsync(bank.Id, statement)).Value);
    }

    [Fact]
    public async Task Backup_is_a_plain_copy_and_restore_brings_the_database_back_to_it_but_not_to_a_damaged_file()
    {
        await using var f = await CreateAsync();
        var backups = f.Get<IDatabaseBackupService>();
        // The "backups" folder does not exist yet, so the backup call has to create it.
        var path = await backups.BackupAsync(Path.Combine(f.Dir, "backups", "copy.db"));
        // Pooling is off, so this connection releases the copy before the restore reads it.
        using (var copy = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            copy.Open();
            using var cmd = copy.CreateCommand();
            cmd.CommandText = "SELECT Name FROM Companies";
            Assert.Equal("My Company Pte Ltd", cmd.ExecuteScalar());
        }

        // The backup holds no contacts, so this contact must disappear after the restore.
        await f.Get<IContactService>().CreateContactAsync(new ContactDto(0, "After backup", ContactType.Customer, null, null, null, null, 30, true));
        await backups.RestoreAsync(path);

        // A new scope gives contexts with no tracked entities, so they read the restored file.
        using (var scope = f.NewScope())
        {
            Assert.Empty(scope.ServiceProvider.GetRequiredService<PridaNorDbContext>().Contacts);
            // The signed-in user from the backup is still there after the restore.
            Assert.Equal(1, scope.ServiceProvider.GetRequiredService<PridaNorDbContext>().Users.Count());
        }

        await File.WriteAllTextAsync(path, "not a database"); // a damaged backup is refused, the live database kept
        await Assert.ThrowsAnyAsync<Exception>(() => backups.RestoreAsync(path));
        using var after = f.NewScope();
        // The user count comes from a new scope after the failed restore, which shows the live
        // database was not replaced.
        Assert.Equal(1, after.ServiceProvider.GetRequiredService<PridaNorDbContext>().Users.Count());
    }
}
