/*
 * Builds financial reports from posted journal entry lines and open invoices read through the EF
 * Core context. Each report method loads its rows with one or two queries, then groups and sums
 * them in memory with LINQ, so every filter after ToListAsync runs on the client. Debit-normal
 * sections (assets, cost of goods sold, expenses, cash) are summed as debit minus credit, and
 * credit-normal sections (revenue, liabilities, equity) as credit minus debit, so normal balances
 * come out positive. The two aged reports share one bucketing helper and differ only in the
 * invoice type they select.
 */
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace PridaNor.Infrastructure.Services;

public class ReportService : IReportService
{
    /// <summary>
    /// Every report method uses this context, and the service keeps no other state, so the reports
    /// can be called in any order.
    /// </summary>
    private readonly PridaNorDbContext _db;

    public ReportService(PridaNorDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Both dates are inclusive and are compared with the journal entry date, and only Posted
    /// entries count.
    /// </summary>
    public async Task<ProfitAndLossDto> GetProfitAndLossAsync(DateTime startDate, DateTime endDate, CancellationToken ct = default)
    {
        var lines = await _db.JournalEntryLines
            .Include(l => l.Account)
            .Include(l => l.JournalEntry)
            .Where(l => l.JournalEntry.Status == JournalEntryStatus.Posted &&
                        l.JournalEntry.Date >= startDate &&
                        l.JournalEntry.Date <= endDate)
            .ToListAsync(ct);

        // Rows are grouped by code and name together, so two accounts that share a code but have
        // different names give two rows.
        var revenue = lines
            .Where(l => l.Account.AccountType == AccountType.Revenue)
            .GroupBy(l => new { l.Account.Code, l.Account.Name })
            .Select(g => new ReportLineDto(g.Key.Code, g.Key.Name, g.Sum(l => l.CreditAmount - l.DebitAmount)))
            .OrderBy(r => r.AccountCode)
            .ToList();

        // Cost of goods sold is selected by sub-type alone, whatever the account type. For
        // example, debits of 500 and a credit of 50 give 450.
        var cogs = lines
            .Where(l => l.Account.AccountSubType == AccountSubType.CostOfGoodsSold)
            .GroupBy(l => new { l.Account.Code, l.Account.Name })
            .Select(g => new ReportLineDto(g.Key.Code, g.Key.Name, g.Sum(l => l.DebitAmount - l.CreditAmount)))
            .OrderBy(r => r.AccountCode)
            .ToList();

        // Lines with the cost of goods sold sub-type are excluded so they are not counted twice.
        // Unlike the balance sheet, rows that net to zero are kept here.
        var expenses = lines
            .Where(l => l.Account.AccountType == AccountType.Expense &&
                        l.Account.AccountSubType != AccountSubType.CostOfGoodsSold)
            .GroupBy(l => new { l.Account.Code, l.Account.Name })
            .Select(g => new ReportLineDto(g.Key.Code, g.Key.Name, g.Sum(l => l.DebitAmount - l.CreditAmount)))
            .OrderBy(r => r.AccountCode)
            .ToList();

        // For example, revenue 1000, cost of goods sold 400 and expenses 250 give a gross profit
        // of 600 and a net profit of 350.
        var totalRev = revenue.Sum(r => r.Amount);
        var totalCogs = cogs.Sum(r => r.Amount);
        var totalExp = expenses.Sum(r => r.Amount);

        return new ProfitAndLossDto(
            startDate, endDate,
            revenue, totalRev,
            cogs, totalCogs, totalRev - totalCogs,
            expenses, totalExp, totalRev - totalCogs - totalExp);
    }

    /// <summary>
    /// Balances are cumulative, covering every posted entry up to and including asOfDate, because
    /// the balance sheet has no start date.
    /// </summary>
    public async Task<BalanceSheetDto> GetBalanceSheetAsync(DateTime asOfDate, CancellationToken ct = default)
    {
        var lines = await _db.JournalEntryLines
            .Include(l => l.Account)
            .Include(l => l.JournalEntry)
            .Where(l => l.JournalEntry.Status == JournalEntryStatus.Posted &&
                        l.JournalEntry.Date <= asOfDate)
            .ToListAsync(ct);

        // Rows whose net is exactly zero are dropped, so settled accounts do not appear in the
        // balance sheet.
        var assets = lines
            .Where(l => l.Account.AccountType == AccountType.Asset)
            .GroupBy(l => new { l.Account.Code, l.Account.Name })
            .Select(g => new ReportLineDto(g.Key.Code, g.Key.Name, g.Sum(l => l.DebitAmount - l.CreditAmount)))
            .Where(r => r.Amount != 0)
            .OrderBy(r => r.AccountCode)
            .ToList();

        var liabilities = lines
            .Where(l => l.Account.AccountType == AccountType.Liability)
            .GroupBy(l => new { l.Account.Code, l.Account.Name })
            .Select(g => new ReportLineDto(g.Key.Code, g.Key.Name, g.Sum(l => l.CreditAmount - l.DebitAmount)))
            .Where(r => r.Amount != 0)
            .OrderBy(r => r.AccountCode)
            .ToList();

        var equity = lines
            .Where(l => l.Account.AccountType == AccountType.Equity)
            .GroupBy(l => new { l.Account.Code, l.Account.Name })
            .Select(g => new ReportLineDto(g.Key.Code, g.Key.Name, g.Sum(l => l.CreditAmount - l.DebitAmount)))
            .Where(r => r.Amount != 0)
            .OrderBy(r => r.AccountCode)
            .ToList();

        // Add net income to equity (revenue - expenses)
        var netIncome = lines.Where(l => l.Account.AccountType == AccountType.Revenue).Sum(l => l.CreditAmount - l.DebitAmount)
                      - lines.Where(l => l.Account.AccountType == AccountType.Expense).Sum(l => l.DebitAmount - l.CreditAmount);
        // netIncome covers every posted revenue and expense-type line up to asOfDate, including
        // cost of goods sold accounts of expense type. A nonzero result becomes an extra equity
        // row.
        if (netIncome != 0)
        {
            // The row has an empty code and is appended after sorting, so it is always the last
            // equity row, and its amount is included in the equity total.
            equity = equity.Append(new ReportLineDto("", "Retained Earnings (Current Period)", netIncome)).ToList();
        }

        return new BalanceSheetDto(
            asOfDate,
            assets, assets.Sum(r => r.Amount),
            liabilities, liabilities.Sum(r => r.Amount),
            equity, equity.Sum(r => r.Amount));
    }

    /// <summary>
    /// Debits and credits are summed separately for each account and are not netted against each
    /// other.
    /// </summary>
    public async Task<TrialBalanceDto> GetTrialBalanceAsync(DateTime startDate, DateTime endDate, CancellationToken ct = default)
    {
        var lines = await _db.JournalEntryLines
            .Include(l => l.Account)
            .Include(l => l.JournalEntry)
            .Where(l => l.JournalEntry.Status == JournalEntryStatus.Posted &&
                        l.JournalEntry.Date >= startDate &&
                        l.JournalEntry.Date <= endDate)
            .ToListAsync(ct);

        // The key includes the account type name as a string, and that name is passed into the
        // row.
        var rows = lines
            .GroupBy(l => new { l.Account.Code, l.Account.Name, Type = l.Account.AccountType.ToString() })
            .Select(g => new TrialBalanceLineDto(
                g.Key.Code, g.Key.Name, g.Key.Type,
                g.Sum(l => l.DebitAmount), g.Sum(l => l.CreditAmount)))
            .OrderBy(t => t.AccountCode)
            .ToList();

        // The two totals are kept separate, so any imbalance in the posted lines shows as a
        // difference between them.
        return new TrialBalanceDto(startDate, endDate, rows,
            rows.Sum(t => t.Debit), rows.Sum(t => t.Credit));
    }

    public async Task<CashFlowDto> GetCashFlowAsync(DateTime startDate, DateTime endDate, CancellationToken ct = default)
    {
        // Only active accounts with the Cash sub-type count, so lines on inactive cash accounts
        // are left out of both balances.
        var cashAccountIds = await _db.Accounts
            .Where(a => a.AccountSubType == AccountSubType.Cash && a.IsActive)
            .Select(a => a.Id)
            .ToListAsync(ct);

        // Every posted line on those accounts is loaded regardless of date, because the beginning
        // balance needs the history before startDate.
        var lines = await _db.JournalEntryLines
            .Include(l => l.Account)
            .Include(l => l.JournalEntry)
            .Where(l => l.JournalEntry.Status == JournalEntryStatus.Posted &&
                        cashAccountIds.Contains(l.AccountId))
            .ToListAsync(ct);

        // The opening balance is debit minus credit for all cash lines dated before startDate.
        var beginning = lines.Where(l => l.JournalEntry.Date < startDate)
            .Sum(l => l.DebitAmount - l.CreditAmount);

        var periodLines = lines.Where(l => l.JournalEntry.Date >= startDate && l.JournalEntry.Date <= endDate).ToList();
        // All net cash movement in the period is reported as operating, and investing and
        // financing are passed as zero. Net change therefore equals operating, and the ending
        // balance is beginning plus operating, for example 1000 + 250 = 1250.
        var operating = periodLines.Sum(l => l.DebitAmount - l.CreditAmount);

        return new CashFlowDto(startDate, endDate,
            operating, 0, 0,
            operating, beginning, beginning + operating);
    }

    public async Task<IReadOnlyList<AgedItemDto>> GetAgedReceivablesAsync(DateTime asOfDate, CancellationToken ct = default)
    {
        // Open sales invoices are those issued on or before asOfDate and not Void or Paid, so
        // partly paid invoices stay in.
        var invoices = await _db.Invoices
            .Include(i => i.Contact)
            .Where(i => i.InvoiceType == InvoiceType.Sales
                && i.Status != InvoiceStatus.Void && i.Status != InvoiceStatus.Paid
                && i.IssueDate <= asOfDate)
            .ToListAsync(ct);

        return BuildAgedItems(invoices, asOfDate);
    }

    public async Task<IReadOnlyList<AgedItemDto>> GetAgedPayablesAsync(DateTime asOfDate, CancellationToken ct = default)
    {
        // These are the same filters as for receivables, but applied to purchase invoices.
        var invoices = await _db.Invoices
            .Include(i => i.Contact)
            .Where(i => i.InvoiceType == InvoiceType.Purchase
                && i.Status != InvoiceStatus.Void && i.Status != InvoiceStatus.Paid
                && i.IssueDate <= asOfDate)
            .ToListAsync(ct);

        return BuildAgedItems(invoices, asOfDate);
    }

    /// <summary>
    /// Invoices are grouped by contact name, with a null contact listed under "Unknown". Different
    /// contacts with the same name are merged into one row.
    /// </summary>
    private static IReadOnlyList<AgedItemDto> BuildAgedItems(
        List<Domain.Entities.Invoice> invoices, DateTime asOfDate)
    {
        return invoices
            .GroupBy(i => i.Contact?.Name ?? "Unknown")
            .Select(g =>
            {
                decimal current = 0, d30 = 0, d60 = 0, d90 = 0, over90 = 0;
                foreach (var inv in g)
                {
                    // The outstanding amount uses the invoice's stored AmountPaid, not payments
                    // made up to asOfDate.
                    var outstanding = inv.Total - inv.AmountPaid;
                    // Days is the whole-day part of the TimeSpan, truncated toward zero, so a due
                    // date earlier the same day counts as 0 days past due.
                    var daysPast = (asOfDate - inv.DueDate).Days;
                    // The buckets are not yet due or due today, 1 to 30, 31 to 60, 61 to 90, and
                    // over 90 days. For example, an invoice due Jan 1 with asOfDate Feb 15 is 45
                    // days past due and lands in d60.
                    if (daysPast <= 0) current += outstanding;
                    else if (daysPast <= 30) d30 += outstanding;
                    else if (daysPast <= 60) d60 += outstanding;
                    else if (daysPast <= 90) d90 += outstanding;
                    else over90 += outstanding;
                }
                // The total is the sum of the five buckets, which is the contact's whole
                // outstanding amount. The rows are sorted by contact name.
                return new AgedItemDto(g.Key, current, d30, d60, d90, over90,
                    current + d30 + d60 + d90 + over90);
            })
            .OrderBy(a => a.ContactName)
            .ToList();
    }
}
