/*
 * Builds CSV exports of accounts, journal entries, invoices and expenses from the database, and
 * imports bank statement CSV files as bank transactions. Each export loads its rows, maps each one
 * to an object array and passes them to Csv, which formats every value through Format so dates,
 * numbers and quoting are handled the same way everywhere. The import reads the header to find its
 * columns, splits each line with SplitLine, skips rows already held and stages new transactions
 * through the repository, then saves once through the unit of work.
 */
using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;

namespace PridaNor.Infrastructure.Services;

/// <summary>
/// Exports are UTF-8 CSV with a header row, ISO dates and invariant numbers; date ranges are
/// inclusive. The bank-statement import is shared with BankService.ImportStatementAsync.
/// </summary>
public class ImportExportService(
    PridaNorDbContext db,
    IRepository<BankAccount> bankAccountRepo,
    IBankTransactionRepository transactionRepo,
    IUnitOfWork unitOfWork) : IImportExportService
{
    /// <summary>
    /// Accepted statement dates are ISO, or day first with slashes using two-digit or single-digit
    /// parts; anything else is reported as a row error.
    /// </summary>
    private static readonly string[] DateFormats = ["yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy"];

    public async Task<byte[]> ExportChartOfAccountsAsync(CancellationToken ct = default)
    {
        // All accounts, active or not, ordered by code.
        var accounts = await db.Accounts.OrderBy(a => a.Code).ToListAsync(ct);
        return Csv(["Code", "Name", "AccountType", "AccountSubType", "IsActive", "Description"],
            accounts.Select(a => new object?[] { a.Code, a.Name, a.AccountType, a.AccountSubType, a.IsActive, a.Description }));
    }

    /// <summary>
    /// One row per line, so an entry's header fields repeat on each of its lines.
    /// </summary>
    public async Task<byte[]> ExportJournalEntriesAsync(DateTime startDate, DateTime endDate, CancellationToken ct = default)
    {
        // An entry with no lines produces no rows; an entry with three lines produces three rows
        // that share the same header values.
        var entries = await db.JournalEntries.Include(j => j.Lines).ThenInclude(l => l.Account)
            .Where(j => j.Date >= startDate && j.Date <= endDate)
            .OrderBy(j => j.Date).ThenBy(j => j.Id).ToListAsync(ct);
        return Csv(["EntryNumber", "Date", "Description", "Reference", "Status", "AccountCode", "AccountName", "Debit", "Credit", "GstAmount"],
            entries.SelectMany(j => j.Lines.Select(l => new object?[]
            {
                j.EntryNumber, j.Date, j.Description, j.Reference, j.Status,
                l.Account?.Code, l.Account?.Name, l.DebitAmount, l.CreditAmount, l.GstAmount
            })));
    }

    public async Task<byte[]> ExportInvoicesAsync(DateTime startDate, DateTime endDate, CancellationToken ct = default)
    {
        // Invoices are filtered by issue date only; due dates do not affect which invoices are
        // exported.
        var invoices = await db.Invoices.Include(i => i.Contact)
            .Where(i => i.IssueDate >= startDate && i.IssueDate <= endDate)
            .OrderBy(i => i.IssueDate).ThenBy(i => i.Id).ToListAsync(ct);
        return Csv(["InvoiceNumber", "Type", "Contact", "IssueDate", "DueDate", "Status", "SubTotal", "TaxTotal", "Total", "AmountPaid"],
            invoices.Select(i => new object?[]
            {
                i.InvoiceNumber, i.InvoiceType, i.Contact?.Name, i.IssueDate, i.DueDate, i.Status,
                i.SubTotal, i.TaxTotal, i.Total, i.AmountPaid
            }));
    }

    public async Task<byte[]> ExportExpensesAsync(DateTime startDate, DateTime endDate, CancellationToken ct = default)
    {
        // Expenses are ordered by date and then by Id, so rows on the same day keep a stable order
        // from one export to the next.
        var expenses = await db.Expenses.Include(e => e.ExpenseCategory)
            .Where(e => e.Date >= startDate && e.Date <= endDate)
            .OrderBy(e => e.Date).ThenBy(e => e.Id).ToListAsync(ct);
        return Csv(["Date", "Category", "Description", "Amount", "TaxAmount", "PaymentMethod", "IsReimbursable"],
            expenses.Select(e => new object?[]
            {
                e.Date, e.ExpenseCategory?.Name, e.Description, e.Amount, e.TaxAmount, e.PaymentMethod, e.IsReimbursable
            }));
    }

    public async Task<Result<int>> ImportBankStatementCsvAsync(int bankAccountId, Stream fileStream, CancellationToken ct = default)
    {
        // The shared import does the work, and only the imported count is returned; the skipped
        // count and row errors are dropped.
        var result = await ImportStatementAsync(bankAccountRepo, transactionRepo, unitOfWork, bankAccountId, fileStream, ct);
        return result.IsSuccess ? Result<int>.Success(result.Value!.ImportedCount) : Result<int>.Failure(result.Error!);
    }

    /// <summary>
    /// Reads a statement CSV whose header names Date, Description and Amount (Reference is
    /// optional, order is free). A positive amount is a deposit, a negative one a withdrawal. Rows
    /// already held for the account, or repeated in the file, with the same date, description,
    /// amount and reference (none counts as empty) are skipped; unreadable rows are listed in
    /// Errors. New rows start Unreconciled.
    /// </summary>
    internal static async Task<Result<BankImportResultDto>> ImportStatementAsync(
        IRepository<BankAccount> bankAccounts, IBankTransactionRepository transactions, IUnitOfWork unitOfWork,
        int bankAccountId, Stream stream, CancellationToken ct)
    {
        // The import fails before reading the stream when the bank account does not exist.
        var bankAccount = await bankAccounts.GetByIdAsync(bankAccountId, ct);
        if (bankAccount is null)
            return Result<BankImportResultDto>.Failure("Bank account not found.");

        using var reader = new StreamReader(stream);
        // An empty stream reads as an empty header, which then fails the column check below.
        var header = SplitLine(await reader.ReadLineAsync(ct) ?? "")
            .Select(h => h.Trim()).ToList();
        // Header names are matched case-insensitively; a missing column gives -1.
        int Col(string name) => header.FindIndex(h => h.Equals(name, StringComparison.OrdinalIgnoreCase));
        int dateCol = Col("Date"), descCol = Col("Description"), amountCol = Col("Amount"), refCol = Col("Reference");
        if (dateCol < 0 || descCol < 0 || amountCol < 0)
            return Result<BankImportResultDto>.Failure("The file needs a header with Date, Description and Amount columns.");

        // Existing transactions form the duplicate set, with a null description or reference read
        // as empty so that they match blank fields in the file.
        var seen = (await transactions.GetByBankAccountAsync(bankAccountId, ct: ct))
            .Select(t => (t.TransactionDate, t.Description ?? "", t.Amount, t.Reference ?? "")).ToHashSet();
        // row starts at 1 for the header, so reported row numbers match file lines, blank lines
        // included.
        int total = 0, imported = 0, skipped = 0, row = 1;
        var errors = new List<string>();
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            row++;
            // Blank lines are neither counted in total nor reported.
            if (string.IsNullOrWhiteSpace(line)) continue;
            total++;
            var fields = SplitLine(line);
            // An index of -1, or one past the end of a short line, reads as empty text; this is
            // how the optional Reference column is handled.
            string Field(int i) => i >= 0 && i < fields.Count ? fields[i].Trim() : "";

            if (!DateTime.TryParseExact(Field(dateCol), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                errors.Add($"Row {row}: invalid date '{Field(dateCol)}'.");
                continue;
            }
            // NumberStyles.Number accepts a leading sign and thousands separators, so a quoted
            // "-1,250.00" parses to -1250.00; currency symbols fail.
            if (!decimal.TryParse(Field(amountCol), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
            {
                errors.Add($"Row {row}: invalid amount '{Field(amountCol)}'.");
                continue;
            }
            var description = Field(descCol);
            // The same set also collects the file's own rows as they are added, so a line repeated
            // in the file is imported once and skipped after that.
            if (!seen.Add((date, description, amount, Field(refCol))))
            {
                skipped++;
                continue;
            }

            // Each transaction takes the bank account's CompanyId; an empty reference is stored as
            // null, and an amount of zero counts as a deposit.
            await transactions.AddAsync(new BankTransaction
            {
                CompanyId = bankAccount.CompanyId,
                BankAccountId = bankAccountId,
                TransactionDate = date,
                Description = description,
                Reference = refCol >= 0 && Field(refCol) != "" ? Field(refCol) : null,
                Amount = amount,
                TransactionType = amount >= 0 ? BankTransactionType.Deposit : BankTransactionType.Withdrawal,
                ReconciliationStatus = ReconciliationStatus.Unreconciled
            }, ct);
            imported++;
        }

        // Nothing is saved until the whole file is read; bad rows do not stop the remaining rows
        // or the save.
        await unitOfWork.SaveChangesAsync(ct);
        // total equals imported plus skipped plus the number of rows listed in errors.
        return Result<BankImportResultDto>.Success(new BankImportResultDto(total, imported, skipped, errors));
    }

    /// <summary>
    /// Splits one CSV line; quoted fields may hold commas and doubled quotes.
    /// </summary>
    private static List<string> SplitLine(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            // Inside quotes, a doubled quote becomes one quote and its partner is skipped:
            // a,"b,c","d""e" splits into a, b,c and d"e.
            if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
            else if (c == '"') quoted = !quoted;
            else if (c == ',' && !quoted) { fields.Add(current.ToString()); current.Clear(); }
            else current.Append(c);
        }
        // The last field is added after the loop, so a trailing comma gives a final empty field
        // and an empty line gives one empty field.
        fields.Add(current.ToString());
        return fields;
    }

    private static byte[] Csv(string[] header, IEnumerable<object?[]> rows)
    {
        // AppendLine ends each line with Environment.NewLine, and GetBytes writes UTF-8 with no
        // byte-order mark.
        var sb = new StringBuilder().AppendLine(string.Join(",", header));
        foreach (var row in rows)
            sb.AppendLine(string.Join(",", row.Select(Format)));
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    private static string Format(object? value)
    {
        // Dates lose their time part; numbers and enum names use invariant formatting, and other
        // values, such as booleans, fall back to ToString.
        var text = value switch
        {
            null => "",
            DateTime d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? ""
        };
        // A value containing a comma, a quote or a line break is wrapped in quotes with inner
        // quotes doubled, so Fees, "net" becomes "Fees, ""net""".
        return text.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? $"\"{text.Replace("\"", "\"\"")}\"" : text;
    }
}
