/*
 * Declares exports of accounts, journal entries, invoices and expenses as raw byte arrays, the
 * last three within a required date range, and a bank statement CSV import into one bank account.
 */
using PridaNor.Application.Common.Models;

namespace PridaNor.Application.Services;

public interface IImportExportService
{
    Task<byte[]> ExportChartOfAccountsAsync(CancellationToken ct = default);
    Task<byte[]> ExportJournalEntriesAsync(DateTime startDate, DateTime endDate, CancellationToken ct = default);
    Task<byte[]> ExportInvoicesAsync(DateTime startDate, DateTime endDate, CancellationToken ct = default);
    Task<byte[]> ExportExpensesAsync(DateTime startDate, DateTime endDate, CancellationToken ct = default);
    Task<Result<int>> ImportBankStatementCsvAsync(int bankAccountId, Stream fileStream, CancellationToken ct = default);
}
