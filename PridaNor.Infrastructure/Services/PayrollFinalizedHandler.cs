/*
 * Turns a payroll-finalized integration event into a draft journal entry for the event's company.
 * HandleAsync deserialises the JSON payload and saves the journal header first, so its generated
 * Id can be stamped on each line. It then builds one debit or credit line for each payroll total
 * above zero and saves those lines in a second call. It returns false only when the payload
 * deserialises to null, and true otherwise, even when every total is zero and the entry has no
 * lines.
 */
using System.Text.Json;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;
using Quaverix.AppBridge;
using Quaverix.AppBridge.Payloads;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PridaNor.Infrastructure.Services;

/// <summary>
/// Auto-creates a draft journal entry in PridaNor when HR finalizes payroll.
/// Debits: Salary Expense, Employer CPF, SDL.
/// Credits: Salaries Payable, Employee CPF Payable, Employer CPF Payable, SDL Payable.
/// </summary>
public class PayrollFinalizedHandler : IIntegrationEventHandler
{
    private readonly PridaNorDbContext _db;
    private readonly ILogger<PayrollFinalizedHandler> _logger;

    /// <summary>
    /// Names the event type this handler declares it handles.
    /// </summary>
    public string EventType => "PayrollFinalized";

    public PayrollFinalizedHandler(PridaNorDbContext db, ILogger<PayrollFinalizedHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(IntegrationEvent evt, CancellationToken ct = default)
    {
        // Malformed JSON makes Deserialize throw JsonException rather than return null, so only a
        // payload that is literally null reaches the false branch.
        var payload = JsonSerializer.Deserialize<PayrollFinalizedPayload>(evt.Payload);
        if (payload is null)
        {
            _logger.LogWarning("Could not deserialize PayrollFinalized payload for event {Id}", evt.Id);
            return false;
        }

        // The month is zero-padded to two digits, so month 3 gives a period ending in -03; this
        // period feeds both Reference and Description.
        var period = $"{payload.PayrollPeriodYear}-{payload.PayrollPeriodMonth:D2}";
        _logger.LogInformation("Processing PayrollFinalized for period {Period}, gross={Gross:C}",
            period, payload.TotalGrossPay);

        // Find the first available account for this company to use as default
        var defaultAccount = await _db.Accounts
            .Where(a => a.CompanyId == evt.CompanyId)
            .OrderBy(a => a.Id)
            .FirstOrDefaultAsync(ct);

        // Lowest-Id account of the event's company, or 0 when the company has none; every line
        // below uses this same account id.
        var defaultAccountId = defaultAccount?.Id ?? 0;

        // Create draft journal entry
        var journal = new JournalEntry
        {
            CompanyId = evt.CompanyId,
            Date = payload.FinalizedAt,
            Reference = $"PR-{period}",
            Description = $"Payroll for {period} (auto-created from HR)",
            Status = JournalEntryStatus.Draft,
        };

        // Saved on its own first so journal.Id is generated before the lines reference it.
        _db.JournalEntries.Add(journal);
        await _db.SaveChangesAsync(ct);

        // Lines are added only for totals above zero. Employer CPF and SDL each appear once as a
        // debit and once as a credit, so the entry balances when gross equals net plus employee
        // CPF. For example, gross 5000, employee CPF 1000, net 4000, employer CPF 850 and SDL 12.5
        // give 5862.5 on each side.
        var lines = new List<JournalEntryLine>();

        // DEBIT: Salary Expense
        if (payload.TotalGrossPay > 0)
            lines.Add(new JournalEntryLine
            {
                JournalEntryId = journal.Id,
                AccountId = defaultAccountId,
                Description = "Salary Expense",
                DebitAmount = payload.TotalGrossPay,
            });

        // DEBIT: Employer CPF
        if (payload.TotalEmployerCpf > 0)
            lines.Add(new JournalEntryLine
            {
                JournalEntryId = journal.Id,
                AccountId = defaultAccountId,
                Description = "Employer CPF",
                DebitAmount = payload.TotalEmployerCpf,
            });

        // DEBIT: SDL
        if (payload.TotalSdl > 0)
            lines.Add(new JournalEntryLine
            {
                JournalEntryId = journal.Id,
                AccountId = defaultAccountId,
                Description = "SDL Expense",
                DebitAmount = payload.TotalSdl,
            });

        // CREDIT: Net Pay → Salaries Payable
        if (payload.TotalNetPay > 0)
            lines.Add(new JournalEntryLine
            {
                JournalEntryId = journal.Id,
                AccountId = defaultAccountId,
                Description = "Salaries Payable",
                CreditAmount = payload.TotalNetPay,
            });

        // CREDIT: Employee CPF → CPF Payable
        if (payload.TotalEmployeeCpf > 0)
            lines.Add(new JournalEntryLine
            {
                JournalEntryId = journal.Id,
                AccountId = defaultAccountId,
                Description = "CPF Payable - Employee",
                CreditAmount = payload.TotalEmployeeCpf,
            });

        // CREDIT: Employer CPF → CPF Payable
        if (payload.TotalEmployerCpf > 0)
            lines.Add(new JournalEntryLine
            {
                JournalEntryId = journal.Id,
                AccountId = defaultAccountId,
                Description = "CPF Payable - Employer",
                CreditAmount = payload.TotalEmployerCpf,
            });

        // CREDIT: SDL → SDL Payable
        if (payload.TotalSdl > 0)
            lines.Add(new JournalEntryLine
            {
                JournalEntryId = journal.Id,
                AccountId = defaultAccountId,
                Description = "SDL Payable",
                CreditAmount = payload.TotalSdl,
            });

        // When every total is zero, no lines are saved, the line-less draft header from the first
        // save remains, and the handler still returns true.
        if (lines.Count > 0)
        {
            _db.JournalEntryLines.AddRange(lines);
            await _db.SaveChangesAsync(ct);
        }

        _logger.LogInformation("Created draft journal entry {Reference} with {Lines} lines from payroll event",
            journal.Reference, lines.Count);
        return true;
    }
}
