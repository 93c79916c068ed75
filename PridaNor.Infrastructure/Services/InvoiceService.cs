/*
 * Manages invoices: listing and reading them, creating and editing drafts, sending, voiding, and
 * recording payments against them. Create and update rebuild each line's tax with
 * RecalculateLineTaxAsync and reset the header SubTotal, TaxTotal and Total from those lines.
 * Creating, editing, voiding and taking a payment first call the closed-period checker and stop on
 * its failure. Status moves from Draft to Sent, then to PartiallyPaid or Paid as payments arrive,
 * or to Voided. Methods that return an InvoiceDto reload the invoice with Contact and
 * Lines.Account so that MapInvoice can fill in names.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;
using PridaNor.Shared.Helpers;
using Quaverix.UpdateClient;
using Quaverix.UpdateClient.Models;
using Microsoft.EntityFrameworkCore;

namespace PridaNor.Infrastructure.Services;

public class InvoiceService : IInvoiceService
{
    private readonly PridaNorDbContext _db;
    private readonly IInvoiceRepository _invoiceRepo;
    private readonly IJournalRepository _journalRepo;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUserService _currentUser;
    private readonly ILicenseService _licenseService;
    private readonly IClosedPeriodChecker _closedPeriodChecker;

    public InvoiceService(
        PridaNorDbContext db,
        IInvoiceRepository invoiceRepo,
        IJournalRepository journalRepo,
        IUnitOfWork unitOfWork,
        ICurrentUserService currentUser,
        ILicenseService licenseService,
        IClosedPeriodChecker closedPeriodChecker)
    {
        _db = db;
        _invoiceRepo = invoiceRepo;
        _journalRepo = journalRepo;
        _unitOfWork = unitOfWork;
        _currentUser = currentUser;
        _licenseService = licenseService;
        _closedPeriodChecker = closedPeriodChecker;
    }

    /// <summary>
    /// Returns all invoices, or only those of the given type, with the newest issue date first.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceListDto>> GetInvoicesAsync(
        InvoiceType? type = null, CancellationToken ct = default)
    {
        var query = _db.Invoices.Include(i => i.Contact).AsQueryable();
        if (type.HasValue)
            query = query.Where(i => i.InvoiceType == type.Value);

        // The query runs first and the rows are projected in memory, so an invoice with no loaded
        // contact gets an empty name rather than null.
        return (await query.OrderByDescending(i => i.IssueDate).ToListAsync(ct))
            .Select(i => new InvoiceListDto(
                i.Id, i.InvoiceNumber, i.InvoiceType, i.Contact?.Name ?? "",
                i.IssueDate, i.DueDate, i.Status, i.Total, i.AmountPaid))
            .ToList();
    }

    /// <summary>
    /// Returns null instead of a failed Result when no invoice has this id.
    /// </summary>
    public async Task<InvoiceDto?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        var i = await _db.Invoices
            .Include(x => x.Contact)
            .Include(x => x.Lines).ThenInclude(l => l.Account)
            .FirstOrDefaultAsync(x => x.Id == id, ct);

        return i is null ? null : MapInvoice(i);
    }

    /// <summary>
    /// Runs the license limit, the period check and number generation before anything is written,
    /// so a failure on any of them adds no rows.
    /// </summary>
    public async Task<Result<InvoiceDto>> CreateInvoiceAsync(InvoiceDto dto, CancellationToken ct = default)
    {
        // License invoice count limit check
        var license = await _licenseService.ValidateAsync(ct);
        // A limit is applied only when the license is valid and its limit is above zero; an
        // invalid license or a limit of 0 skips this check entirely.
        if (license.Valid && license.MaxInvoicesPerMonth > 0)
        {
            // The month start uses the current UTC year and month, and the count compares it with
            // CreatedAt. For example, with a limit of 50 and 50 invoices already created this
            // month, the next call fails.
            var startOfMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
            var currentCount = await _db.Invoices
                .CountAsync(i => i.CreatedAt >= startOfMonth, ct);
            if (currentCount >= license.MaxInvoicesPerMonth)
            {
                return Result<InvoiceDto>.Failure(
                    $"Monthly invoice limit reached ({license.MaxInvoicesPerMonth}). Upgrade your license to create more invoices.");
            }
        }

        // Only the issue date is checked; the due date may fall in a closed period.
        var periodCheck = await _closedPeriodChecker.EnsurePeriodOpenAsync(dto.IssueDate, ct);
        if (periodCheck.IsFailure)
            return Result<InvoiceDto>.Failure(periodCheck.Error);

        // The number is taken before the invoice is saved.
        var invoiceNumber = await _invoiceRepo.GenerateNextInvoiceNumberAsync(dto.InvoiceType, ct);

        var entity = new Invoice
        {
            CompanyId = _currentUser.CompanyId ?? 0,
            InvoiceNumber = invoiceNumber,
            InvoiceType = dto.InvoiceType,
            ContactId = dto.ContactId,
            IssueDate = dto.IssueDate,
            DueDate = dto.DueDate,
            Status = InvoiceStatus.Draft,
            SubTotal = dto.SubTotal,
            TaxTotal = dto.TaxTotal,
            Total = dto.Total,
            AmountPaid = 0,
            Notes = dto.Notes
        };

        // The header is saved first so that entity.Id is set before the lines reference it.
        _db.Invoices.Add(entity);
        await _db.SaveChangesAsync(ct);

        // When no lines are sent, the header keeps the SubTotal, TaxTotal and Total supplied in
        // the DTO; otherwise those values are replaced below.
        if (dto.Lines is not null)
        {
            decimal recalcSubTotal = 0;
            decimal recalcTaxTotal = 0;

            foreach (var line in dto.Lines)
            {
                var (recalcTax, recalcGstType) = await RecalculateLineTaxAsync(line, ct);
                _db.InvoiceLines.Add(new InvoiceLine
                {
                    InvoiceId = entity.Id,
                    AccountId = line.AccountId,
                    Description = line.Description,
                    Quantity = line.Quantity,
                    UnitPrice = line.UnitPrice,
                    Amount = line.Amount,
                    TaxCodeId = line.TaxCodeId,
                    TaxAmount = recalcTax,
                    GstType = recalcGstType
                });

                // Line Amount is summed as given, while tax comes from the recalculation, so a
                // TaxAmount supplied by the caller is ignored.
                recalcSubTotal += line.Amount;
                recalcTaxTotal += recalcTax;
            }

            // For example, lines of 100 and 50 with recalculated taxes of 9 and 4.5 give SubTotal
            // 150, TaxTotal 13.5 and Total 163.5.
            entity.SubTotal = recalcSubTotal;
            entity.TaxTotal = recalcTaxTotal;
            entity.Total = recalcSubTotal + recalcTaxTotal;

            await _db.SaveChangesAsync(ct);
        }

        // FirstAsync is used because the invoice was just saved in this call.
        var created = await _db.Invoices
            .Include(x => x.Contact)
            .Include(x => x.Lines).ThenInclude(l => l.Account)
            .FirstAsync(x => x.Id == entity.Id, ct);

        return Result<InvoiceDto>.Success(MapInvoice(created));
    }

    /// <summary>
    /// Editing is allowed only on a draft and changes contact, dates, notes and lines; the invoice
    /// type and number stay as they were.
    /// </summary>
    public async Task<Result<InvoiceDto>> UpdateInvoiceAsync(InvoiceDto dto, CancellationToken ct = default)
    {
        var entity = await _db.Invoices
            .Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == dto.Id, ct);

        if (entity is null)
            return Result<InvoiceDto>.Failure("Invoice not found.");

        if (entity.Status != InvoiceStatus.Draft)
            return Result<InvoiceDto>.Failure("Only draft invoices can be edited.");

        // Both the stored and the new issue date must be in open periods, so an invoice can be
        // moved neither out of nor into a closed period.
        var existingPeriodCheck = await _closedPeriodChecker.EnsurePeriodOpenAsync(entity.IssueDate, ct);
        if (existingPeriodCheck.IsFailure)
            return Result<InvoiceDto>.Failure(existingPeriodCheck.Error);

        var updatedPeriodCheck = await _closedPeriodChecker.EnsurePeriodOpenAsync(dto.IssueDate, ct);
        if (updatedPeriodCheck.IsFailure)
            return Result<InvoiceDto>.Failure(updatedPeriodCheck.Error);

        entity.ContactId = dto.ContactId;
        entity.IssueDate = dto.IssueDate;
        entity.DueDate = dto.DueDate;
        entity.Notes = dto.Notes;

        // Replace lines
        _db.InvoiceLines.RemoveRange(entity.Lines);

        // Totals start at zero, so a DTO with null Lines leaves the invoice with no lines and all
        // totals at 0.
        decimal recalcSubTotal = 0;
        decimal recalcTaxTotal = 0;

        if (dto.Lines is not null)
        {
            foreach (var line in dto.Lines)
            {
                var (recalcTax, recalcGstType) = await RecalculateLineTaxAsync(line, ct);
                _db.InvoiceLines.Add(new InvoiceLine
                {
                    InvoiceId = entity.Id,
                    AccountId = line.AccountId,
                    Description = line.Description,
                    Quantity = line.Quantity,
                    UnitPrice = line.UnitPrice,
                    Amount = line.Amount,
                    TaxCodeId = line.TaxCodeId,
                    TaxAmount = recalcTax,
                    GstType = recalcGstType
                });

                recalcSubTotal += line.Amount;
                recalcTaxTotal += recalcTax;
            }
        }

        // Unlike create, the header totals are always overwritten here, even when no lines were
        // supplied.
        entity.SubTotal = recalcSubTotal;
        entity.TaxTotal = recalcTaxTotal;
        entity.Total = recalcSubTotal + recalcTaxTotal;

        // The removal of old lines, the new lines and the header changes are written in one
        // SaveChangesAsync call.
        await _db.SaveChangesAsync(ct);

        var updated = await _db.Invoices
            .Include(x => x.Contact)
            .Include(x => x.Lines).ThenInclude(l => l.Account)
            .FirstAsync(x => x.Id == entity.Id, ct);

        return Result<InvoiceDto>.Success(MapInvoice(updated));
    }

    /// <summary>
    /// Only moves a draft to Sent; no period check or journal posting is done here.
    /// </summary>
    public async Task<Result> SendInvoiceAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.Invoices.FindAsync([id], ct);
        if (entity is null)
            return Result.Failure("Invoice not found.");

        if (entity.Status != InvoiceStatus.Draft)
            return Result.Failure("Only draft invoices can be sent.");

        entity.Status = InvoiceStatus.Sent;
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Reverses every posted payment with a balancing journal entry, then resets AmountPaid and
    /// marks the invoice Voided. Any status, including Paid or Voided, can be voided.
    /// </summary>
    public async Task<Result> VoidInvoiceAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.Invoices
            .Include(i => i.Payments)
            .FirstOrDefaultAsync(i => i.Id == id, ct);

        if (entity is null)
            return Result.Failure("Invoice not found.");

        // The period is checked against the invoice's issue date, while the reversal entries below
        // are dated now.
        var voidPeriodCheck = await _closedPeriodChecker.EnsurePeriodOpenAsync(entity.IssueDate, ct);
        if (voidPeriodCheck.IsFailure)
            return voidPeriodCheck;

        // Create reversing journal entries for any posted payments
        var posted = entity.Payments.Where(p => p.Status == PaymentStatus.Posted).ToList();
        // Payments already marked Reversed are skipped, so voiding the same invoice a second time
        // adds no journal entries.
        foreach (var payment in posted)
        {
            // Uses the linked bank account's AccountId when the payment has one and that bank
            // account is found; otherwise it uses the account with code "1000". FirstAsync throws
            // if no account has that code.
            var bankOrCash = payment.BankAccountId.HasValue
                ? (await _db.BankAccounts.FindAsync([payment.BankAccountId.Value], ct))?.AccountId
                    ?? (await _db.Accounts.FirstAsync(a => a.Code == "1000", ct)).Id
                : (await _db.Accounts.FirstAsync(a => a.Code == "1000", ct)).Id;

            // Sales invoices reverse against account code "1200" and all other types against
            // "2000".
            var tradeAccountCode = entity.InvoiceType == InvoiceType.Sales ? "1200" : "2000";
            var tradeAccountId = (await _db.Accounts.FirstAsync(a => a.Code == tradeAccountCode, ct)).Id;

            var entryNumber = await _journalRepo.GenerateNextEntryNumberAsync(ct);
            var reversalEntry = new JournalEntry
            {
                CompanyId = entity.CompanyId,
                EntryNumber = entryNumber,
                Date = DateTime.UtcNow,
                Description = $"Reversal of payment #{payment.Id} for voided invoice {entity.InvoiceNumber}",
                Reference = "VOID-" + entity.InvoiceNumber,
                Status = JournalEntryStatus.Posted,
                PostedAt = DateTime.UtcNow,
                PostedBy = _currentUser.UserId,
                IsAdjusting = false
            };
            _db.JournalEntries.Add(reversalEntry);
            // The entry is saved on its own so its Id exists before the lines below reference it.
            await _db.SaveChangesAsync(ct);

            // For a sales invoice the trade account is debited and the bank or cash account
            // credited; the other branch swaps the two sides. Each pair has equal debit and credit
            // for the payment amount.
            if (entity.InvoiceType == InvoiceType.Sales)
            {
                _db.JournalEntryLines.Add(new JournalEntryLine { JournalEntryId = reversalEntry.Id, AccountId = tradeAccountId, Description = "Reverse payment for invoice " + entity.InvoiceNumber, DebitAmount = payment.Amount, CreditAmount = 0 });
                _db.JournalEntryLines.Add(new JournalEntryLine { JournalEntryId = reversalEntry.Id, AccountId = bankOrCash, Description = "Reverse payment for invoice " + entity.InvoiceNumber, DebitAmount = 0, CreditAmount = payment.Amount });
            }
            else
            {
                _db.JournalEntryLines.Add(new JournalEntryLine { JournalEntryId = reversalEntry.Id, AccountId = bankOrCash, Description = "Reverse payment for invoice " + entity.InvoiceNumber, DebitAmount = payment.Amount, CreditAmount = 0 });
                _db.JournalEntryLines.Add(new JournalEntryLine { JournalEntryId = reversalEntry.Id, AccountId = tradeAccountId, Description = "Reverse payment for invoice " + entity.InvoiceNumber, DebitAmount = 0, CreditAmount = payment.Amount });
            }

            // The new journal lines and this status change are saved by the final SaveChangesAsync
            // after the loop.
            payment.Status = PaymentStatus.Reversed;
        }

        entity.AmountPaid = 0;
        entity.Status = InvoiceStatus.Voided;
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Records one posted payment on an invoice and updates its AmountPaid and status; no journal
    /// entry is created here.
    /// </summary>
    public async Task<Result> RecordPaymentAsync(int invoiceId, PaymentDto payment, CancellationToken ct = default)
    {
        var invoice = await _db.Invoices.FindAsync([invoiceId], ct);
        if (invoice is null)
            return Result.Failure("Invoice not found.");

        // A draft is not yet issued and a voided invoice is closed, so neither takes a payment.
        if (invoice.Status is InvoiceStatus.Draft or InvoiceStatus.Voided)
            return Result.Failure("Payments can only be recorded on sent invoices.");

        // The payment date is checked rather than the invoice's issue date.
        var periodCheck = await _closedPeriodChecker.EnsurePeriodOpenAsync(payment.PaymentDate, ct);
        if (periodCheck.IsFailure)
            return periodCheck;

        _db.Payments.Add(new Payment
        {
            CompanyId = _currentUser.CompanyId ?? 0,
            InvoiceId = invoiceId,
            PaymentDate = payment.PaymentDate,
            Amount = payment.Amount,
            PaymentMethod = payment.PaymentMethod,
            Reference = payment.Reference,
            BankAccountId = payment.BankAccountId,
            Notes = payment.Notes,
            Status = PaymentStatus.Posted
        });

        // For example, with Total 500 and AmountPaid 200, a payment of 300 brings AmountPaid to
        // 500, which meets Total, so the status becomes Paid. An overpayment also sets Paid.
        invoice.AmountPaid += payment.Amount;
        // If AmountPaid stays at zero or below, neither branch runs and the status is left as it
        // was.
        if (invoice.AmountPaid >= invoice.Total)
            invoice.Status = InvoiceStatus.Paid;
        else if (invoice.AmountPaid > 0)
            invoice.Status = InvoiceStatus.PartiallyPaid;

        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Uses local DateTime.Today, and an invoice counts only when its due date is strictly before
    /// today's date. Draft, Sent and PartiallyPaid invoices are all included, with the oldest due
    /// date first.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceListDto>> GetOverdueInvoicesAsync(CancellationToken ct = default)
    {
        var today = DateTime.Today;
        return (await _db.Invoices
            .Include(i => i.Contact)
            .Where(i => i.DueDate < today && i.Status != InvoiceStatus.Paid && i.Status != InvoiceStatus.Voided)
            .OrderBy(i => i.DueDate)
            .ToListAsync(ct))
            .Select(i => new InvoiceListDto(
                i.Id, i.InvoiceNumber, i.InvoiceType, i.Contact?.Name ?? "",
                i.IssueDate, i.DueDate, i.Status, i.Total, i.AmountPaid))
            .ToList();
    }

    /// <summary>
    /// Returns the tax for one line and the GST type to store with it; the type comes from the tax
    /// code when one is found and from the line otherwise.
    /// </summary>
    private async Task<(decimal taxAmount, GstType gstType)> RecalculateLineTaxAsync(
        InvoiceLineDto line, CancellationToken ct)
    {
        // Without a tax code, or with an id that matches no tax code, the tax is 0 and the
        // caller's GstType is kept.
        if (line.TaxCodeId is null)
            return (0, line.GstType);

        var taxCode = await _db.TaxCodes.FindAsync([line.TaxCodeId.Value], ct);
        if (taxCode is null)
            return (0, line.GstType);

        // Tax is computed on the line Amount, which is treated as excluding tax. Quantity and
        // UnitPrice are stored but not used in this calculation. GstCalculator takes a rate of 0
        // as 9%, so a zero-rated, exempt or out-of-scope code gives 0 here.
        return (taxCode.Rate > 0 ? GstCalculator.CalculateGstExclusive(line.Amount, taxCode.Rate) : 0, taxCode.GstType);
    }

    /// <summary>
    /// Contact and account names come out null when those navigations were not loaded, and Lines
    /// maps to a null list when the collection is null.
    /// </summary>
    private static InvoiceDto MapInvoice(Invoice i) => new(
        i.Id, i.InvoiceNumber, i.InvoiceType, i.ContactId, i.Contact?.Name,
        i.IssueDate, i.DueDate, i.Status, i.SubTotal, i.TaxTotal, i.Total,
        i.AmountPaid, i.Notes,
        i.Lines?.Select(l => new InvoiceLineDto(
            l.Id, l.AccountId, l.Account?.Name, l.Description,
            l.Quantity, l.UnitPrice, l.Amount, l.TaxCodeId, l.TaxAmount, l.GstType)).ToList());
}
