/*
 * Manages accounting journal entries through their life cycle of draft, posted and voided, reading
 * and writing them directly through the EF Core context and mapping them to DTOs. Creating an
 * entry checks the monthly license quota, the closed-period rule, the debit/credit balance and
 * account existence before any row is written. Edits are allowed only on drafts, and each edit
 * replaces every line. Posting and voiding change only the header status, after the period checker
 * confirms the entry's date is still open. Every read reloads lines with their accounts so that
 * MapEntry can fill in account names.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;
using Quaverix.UpdateClient;
using Microsoft.EntityFrameworkCore;

namespace PridaNor.Infrastructure.Services;

public class JournalService : IJournalService
{
    private readonly PridaNorDbContext _db;
    private readonly IJournalRepository _journalRepo;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUserService _currentUser;
    private readonly ILicenseService _licenseService;
    private readonly IClosedPeriodChecker _closedPeriodChecker;

    public JournalService(
        PridaNorDbContext db,
        IJournalRepository journalRepo,
        IUnitOfWork unitOfWork,
        ICurrentUserService currentUser,
        ILicenseService licenseService,
        IClosedPeriodChecker closedPeriodChecker)
    {
        _db = db;
        _journalRepo = journalRepo;
        _unitOfWork = unitOfWork;
        _currentUser = currentUser;
        _licenseService = licenseService;
        _closedPeriodChecker = closedPeriodChecker;
    }

    /// <summary>
    /// Both date bounds are inclusive and either may be omitted. Results are ordered newest date
    /// first, with the higher Id first on equal dates. An endDate at midnight excludes entries
    /// later that day whose Date carries a time.
    /// </summary>
    public async Task<IReadOnlyList<JournalEntryDto>> GetEntriesAsync(
        DateTime? startDate = null, DateTime? endDate = null,
        CancellationToken ct = default)
    {
        var query = _db.JournalEntries
            .Include(j => j.Lines).ThenInclude(l => l.Account)
            .AsQueryable();

        if (startDate.HasValue) query = query.Where(j => j.Date >= startDate.Value);
        if (endDate.HasValue) query = query.Where(j => j.Date <= endDate.Value);

        var entries = await query.OrderByDescending(j => j.Date).ThenByDescending(j => j.Id).ToListAsync(ct);
        return entries.Select(MapEntry).ToList();
    }

    /// <summary>
    /// Returns null rather than a failure Result when no entry has the given id.
    /// </summary>
    public async Task<JournalEntryDto?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        var j = await _db.JournalEntries
            .Include(j => j.Lines).ThenInclude(l => l.Account)
            .FirstOrDefaultAsync(j => j.Id == id, ct);

        return j is null ? null : MapEntry(j);
    }

    public async Task<Result<JournalEntryDto>> CreateEntryAsync(
        JournalEntryDto dto, CancellationToken ct = default)
    {
        // Transaction limit enforcement
        var license = await _licenseService.ValidateAsync(ct);
        // The quota applies only when the license validates and its limit is positive, so a limit
        // of 0 means no count is made. For example, with a limit of 50 and 50 entries created
        // since the 1st of the current UTC month, the 51st is refused.
        if (license.Valid && license.MaxTransactionsPerMonth > 0)
        {
            // The month start comes from the UTC clock and is compared against CreatedAt, so the
            // quota counts creation time and not the entry's own Date.
            var startOfMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
            var monthlyCount = await _db.JournalEntries.CountAsync(j => j.CreatedAt >= startOfMonth, ct);
            if (monthlyCount >= license.MaxTransactionsPerMonth)
            {
                return Result<JournalEntryDto>.Failure(
                    $"Monthly transaction limit reached ({license.MaxTransactionsPerMonth}). Upgrade your license to create more transactions.");
            }
        }

        var periodCheck = await _closedPeriodChecker.EnsurePeriodOpenAsync(dto.Date, ct);
        if (periodCheck.IsFailure)
            return Result<JournalEntryDto>.Failure(periodCheck.Error!);

        // Validate: debits == credits
        var totalDebit = dto.Lines.Sum(l => l.DebitAmount);
        var totalCredit = dto.Lines.Sum(l => l.CreditAmount);
        // The 0.001 tolerance lets totals that differ by a fraction of a cent pass, such as 100.00
        // against 100.0005, but rejects 100.00 against 100.01. An entry with no lines sums to 0 on
        // both sides and passes.
        if (Math.Abs(totalDebit - totalCredit) > 0.001m)
            return Result<JournalEntryDto>.Failure("Debits and credits must balance.");

        // The header is saved before its lines, so every line's account is checked first; an unknown
        // one would fail the line save and leave an empty draft holding an entry number.
        var accountIds = dto.Lines.Select(l => l.AccountId).Distinct().ToList();
        // Distinct ids are compared with the count of matching accounts, so two lines on the same
        // account count once. An empty line list gives 0 == 0 and passes, leaving PostEntryAsync
        // to reject it later.
        if (await _db.Accounts.CountAsync(a => accountIds.Contains(a.Id), ct) != accountIds.Count)
            return Result<JournalEntryDto>.Failure("A line names an account that does not exist.");

        var entryNumber = await _journalRepo.GenerateNextEntryNumberAsync(ct);

        var entity = new JournalEntry
        {
            CompanyId = _currentUser.CompanyId ?? 0,
            EntryNumber = entryNumber,
            Date = dto.Date,
            Description = dto.Description,
            Reference = dto.Reference,
            Status = JournalEntryStatus.Draft,
            IsAdjusting = dto.IsAdjusting
        };

        _db.JournalEntries.Add(entity);
        // This first save is needed so that entity.Id is generated before the lines reference it
        // as JournalEntryId.
        await _db.SaveChangesAsync(ct);

        foreach (var lineDto in dto.Lines)
        {
            _db.JournalEntryLines.Add(new JournalEntryLine
            {
                JournalEntryId = entity.Id,
                AccountId = lineDto.AccountId,
                Description = lineDto.Description,
                DebitAmount = lineDto.DebitAmount,
                CreditAmount = lineDto.CreditAmount,
                TaxCodeId = lineDto.TaxCodeId,
                GstAmount = lineDto.GstAmount
            });
        }

        await _db.SaveChangesAsync(ct);

        // The entry is read back with Account included so that each line's account name is
        // populated in the returned DTO.
        var created = await _db.JournalEntries
            .Include(j => j.Lines).ThenInclude(l => l.Account)
            .FirstAsync(j => j.Id == entity.Id, ct);

        return Result<JournalEntryDto>.Success(MapEntry(created));
    }

    public async Task<Result<JournalEntryDto>> UpdateEntryAsync(
        JournalEntryDto dto, CancellationToken ct = default)
    {
        var entity = await _db.JournalEntries
            .Include(j => j.Lines)
            .FirstOrDefaultAsync(j => j.Id == dto.Id, ct);

        if (entity is null)
            return Result<JournalEntryDto>.Failure("Journal entry not found.");

        if (entity.Status != JournalEntryStatus.Draft)
            return Result<JournalEntryDto>.Failure("Only draft entries can be edited.");

        // Validate the original entry's date against any closed period before mutating.
        var oldDateCheck = await _closedPeriodChecker.EnsurePeriodOpenAsync(entity.Date, ct);
        if (oldDateCheck.IsFailure)
            return Result<JournalEntryDto>.Failure(oldDateCheck.Error!);

        // Also check the proposed new date — otherwise a draft could be moved
        // INTO a closed period, defeating the lock when it later gets posted.
        var newDateCheck = await _closedPeriodChecker.EnsurePeriodOpenAsync(dto.Date, ct);
        if (newDateCheck.IsFailure)
            return Result<JournalEntryDto>.Failure(newDateCheck.Error!);

        // Validate balance
        var totalDebit = dto.Lines.Sum(l => l.DebitAmount);
        var totalCredit = dto.Lines.Sum(l => l.CreditAmount);
        // Unlike creation, this path neither counts against the license quota nor checks that line
        // accounts exist.
        if (Math.Abs(totalDebit - totalCredit) > 0.001m)
            return Result<JournalEntryDto>.Failure("Debits and credits must balance.");

        entity.Date = dto.Date;
        entity.Description = dto.Description;
        entity.Reference = dto.Reference;
        entity.IsAdjusting = dto.IsAdjusting;

        // Existing lines are deleted and rebuilt from the DTO rather than matched by id, so every
        // line gets a new Id after an edit. The deletes and inserts share the single save below.
        _db.JournalEntryLines.RemoveRange(entity.Lines);

        foreach (var lineDto in dto.Lines)
        {
            _db.JournalEntryLines.Add(new JournalEntryLine
            {
                JournalEntryId = entity.Id,
                AccountId = lineDto.AccountId,
                Description = lineDto.Description,
                DebitAmount = lineDto.DebitAmount,
                CreditAmount = lineDto.CreditAmount,
                TaxCodeId = lineDto.TaxCodeId,
                GstAmount = lineDto.GstAmount
            });
        }

        await _db.SaveChangesAsync(ct);

        // The entity was loaded without Account on its lines, so it is read again with accounts
        // included for mapping.
        var updated = await _db.JournalEntries
            .Include(j => j.Lines).ThenInclude(l => l.Account)
            .FirstAsync(j => j.Id == entity.Id, ct);

        return Result<JournalEntryDto>.Success(MapEntry(updated));
    }

    public async Task<Result> PostEntryAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.JournalEntries
            .Include(j => j.Lines)
            .FirstOrDefaultAsync(j => j.Id == id, ct);

        if (entity is null)
            return Result.Failure("Journal entry not found.");

        if (entity.Status != JournalEntryStatus.Draft)
            return Result.Failure("Only draft entries can be posted.");

        // This is where an entry with no lines, which creation and update both allow, is finally
        // refused.
        if (!entity.Lines.Any())
            return Result.Failure("Cannot post an entry with no lines.");

        // Returning the checker's Result as-is passes its error message straight to the caller.
        var periodCheck = await _closedPeriodChecker.EnsurePeriodOpenAsync(entity.Date, ct);
        if (periodCheck.IsFailure)
            return periodCheck;

        // Posting sets the status and records when and by which user it happened. The line balance
        // is not re-checked here and relies on the checks in create and update.
        entity.Status = JournalEntryStatus.Posted;
        entity.PostedAt = DateTime.UtcNow;
        entity.PostedBy = _currentUser.UserId;

        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    public async Task<Result> VoidEntryAsync(int id, CancellationToken ct = default)
    {
        // FindAsync looks the entry up by key without loading lines, which is enough because
        // voiding touches only the header.
        var entity = await _db.JournalEntries.FindAsync(new object[] { id }, ct);

        if (entity is null)
            return Result.Failure("Journal entry not found.");

        // Any status other than Voided can be voided, so both drafts and posted entries qualify.
        // The lines stay in place and only the status changes.
        if (entity.Status == JournalEntryStatus.Voided)
            return Result.Failure("Entry is already voided.");

        var periodCheck = await _closedPeriodChecker.EnsurePeriodOpenAsync(entity.Date, ct);
        if (periodCheck.IsFailure)
            return periodCheck;

        entity.Status = JournalEntryStatus.Voided;
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Callers must load Lines, ideally with Account, before mapping. Any line whose Account is not
    /// loaded maps to a null account name.
    /// </summary>
    private static JournalEntryDto MapEntry(JournalEntry j) => new(
        j.Id, j.EntryNumber, j.Date, j.Description, j.Reference, j.Status, j.IsAdjusting,
        j.Lines.Select(l => new JournalEntryLineDto(
            l.Id, l.AccountId, l.Account?.Name, l.Description,
            l.DebitAmount, l.CreditAmount, l.TaxCodeId, l.GstAmount)).ToList());
}
