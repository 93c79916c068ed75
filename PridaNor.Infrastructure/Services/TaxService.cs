/*
 * Reads, creates and updates tax codes, and turns posted journal entry lines into GST figures that
 * can be saved as a draft return and later marked as filed. Tax codes go through the repository
 * and unit of work, while journal lines and GST returns are queried and saved through the database
 * context directly. PrepareGstReturnAsync builds on GetGstSummaryAsync, and SubmitGstReturnAsync
 * works on a return that PrepareGstReturnAsync saved earlier.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using PridaNor.Infrastructure.Persistence;
using PridaNor.Shared.Helpers;

namespace PridaNor.Infrastructure.Services;

public class TaxService : ITaxService
{
    private readonly PridaNorDbContext _db;
    private readonly IRepository<TaxCode> _taxCodeRepo;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUserService _currentUser;

    public TaxService(PridaNorDbContext db, IRepository<TaxCode> taxCodeRepo, IUnitOfWork unitOfWork, ICurrentUserService currentUser)
    {
        _db = db;
        _taxCodeRepo = taxCodeRepo;
        _unitOfWork = unitOfWork;
        _currentUser = currentUser;
    }

    #region Tax Codes

    /// <summary>
    /// No IsActive filter is applied here, so the list has whatever GetAllAsync returns, inactive
    /// codes included.
    /// </summary>
    public async Task<IReadOnlyList<TaxCodeDto>> GetTaxCodesAsync(CancellationToken ct = default)
    {
        var codes = await _taxCodeRepo.GetAllAsync(ct);
        return codes.Select(c => new TaxCodeDto(c.Id, c.Code, c.Name, c.Rate, c.TaxType, c.GstType, c.IsActive)).ToList();
    }

    /// <summary>
    /// dto.Id is ignored. The returned DTO reads entity.Id after saving, so it carries the key the
    /// save assigned.
    /// </summary>
    public async Task<Result<TaxCodeDto>> CreateTaxCodeAsync(TaxCodeDto dto, CancellationToken ct = default)
    {
        var entity = new TaxCode
        {
            Code = dto.Code,
            Name = dto.Name,
            Rate = dto.Rate,
            TaxType = dto.TaxType,
            GstType = dto.GstType,
            IsActive = dto.IsActive
        };

        await _taxCodeRepo.AddAsync(entity, ct);
        await _unitOfWork.SaveChangesAsync(ct);

        return Result<TaxCodeDto>.Success(new TaxCodeDto(entity.Id, entity.Code, entity.Name, entity.Rate, entity.TaxType, entity.GstType, entity.IsActive));
    }

    public async Task<Result<TaxCodeDto>> UpdateTaxCodeAsync(TaxCodeDto dto, CancellationToken ct = default)
    {
        var entity = await _taxCodeRepo.GetByIdAsync(dto.Id, ct);
        // A missing code returns a failure before anything is changed or saved.
        if (entity is null)
            return Result<TaxCodeDto>.Failure("Tax code not found.");

        // Every field is overwritten from the DTO, so a caller must send the full record, IsActive
        // included.
        entity.Code = dto.Code;
        entity.Name = dto.Name;
        entity.Rate = dto.Rate;
        entity.TaxType = dto.TaxType;
        entity.GstType = dto.GstType;
        entity.IsActive = dto.IsActive;

        await _taxCodeRepo.UpdateAsync(entity, ct);
        await _unitOfWork.SaveChangesAsync(ct);

        return Result<TaxCodeDto>.Success(new TaxCodeDto(entity.Id, entity.Code, entity.Name, entity.Rate, entity.TaxType, entity.GstType, entity.IsActive));
    }

    #endregion

    #region GST Summary

    /// <summary>
    /// Lines are loaded once, then split in memory. Both date bounds are inclusive, but an entry
    /// whose Date has a time of day later than periodEnd is left out. Only lines with a tax code
    /// count, which is why the TaxCode! dereferences below are non-null.
    /// </summary>
    public async Task<GstSummaryDto> GetGstSummaryAsync(DateTime periodStart, DateTime periodEnd, CancellationToken ct = default)
    {
        // Get all posted journal entry lines with tax codes within the period
        var lines = await _db.JournalEntryLines
            .Include(l => l.TaxCode)
            .Include(l => l.Account)
            .Include(l => l.JournalEntry)
            .Where(l => l.JournalEntry.Status == JournalEntryStatus.Posted &&
                         l.JournalEntry.Date >= periodStart &&
                         l.JournalEntry.Date <= periodEnd &&
                         l.TaxCodeId != null)
            .ToListAsync(ct);

        // Revenue is credit-normal. A 100 credit line and a 30 debit credit-note line net to 70.
        var standardRated = lines
            .Where(l => l.TaxCode!.GstType == GstType.StandardRated && l.Account.AccountType == AccountType.Revenue)
            .Sum(l => l.CreditAmount - l.DebitAmount);

        var zeroRated = lines
            .Where(l => l.TaxCode!.GstType == GstType.ZeroRated && l.Account.AccountType == AccountType.Revenue)
            .Sum(l => l.CreditAmount - l.DebitAmount);

        var exempt = lines
            .Where(l => l.TaxCode!.GstType == GstType.Exempt && l.Account.AccountType == AccountType.Revenue)
            .Sum(l => l.CreditAmount - l.DebitAmount);

        // All revenue lines count here, whatever their GstType, so exempt and zero-rated lines add
        // their GstAmount as well.
        var totalOutputTax = lines
            .Where(l => l.Account.AccountType == AccountType.Revenue)
            .Sum(l => l.GstAmount);

        // Lines on accounts that are neither revenue, expense nor asset fall into none of these
        // sums.
        var totalInputTax = lines
            .Where(l => l.Account.AccountType == AccountType.Expense || l.Account.AccountType == AccountType.Asset)
            .Sum(l => l.GstAmount);

        // NetGst is output minus input. For example, 700 output tax and 250 input tax give 450,
        // and a larger input tax gives a negative value.
        return new GstSummaryDto(
            totalOutputTax,
            totalInputTax,
            totalOutputTax - totalInputTax,
            standardRated,
            zeroRated,
            exempt
        );
    }

    public async Task<Result<GstReturnDto>> PrepareGstReturnAsync(DateTime periodStart, DateTime periodEnd, CancellationToken ct = default)
    {
        var summary = await GetGstSummaryAsync(periodStart, periodEnd, ct);

        var totalSales = summary.StandardRatedSupplies + summary.ZeroRatedSupplies + summary.ExemptSupplies;
        // Purchases are debit-normal, so the sign is the reverse of sales. This sum runs as a
        // separate aggregate query in the database.
        var totalPurchases = (await _db.JournalEntryLines
            .Include(l => l.Account)
            .Include(l => l.JournalEntry)
            .Where(l => l.JournalEntry.Status == JournalEntryStatus.Posted &&
                         l.JournalEntry.Date >= periodStart &&
                         l.JournalEntry.Date <= periodEnd &&
                         l.TaxCodeId != null &&
                         (l.Account.AccountType == AccountType.Expense || l.Account.AccountType == AccountType.Asset))
            .SumAsync(l => l.DebitAmount - l.CreditAmount, ct));

        // Output tax is worked out again from the standard-rated supplies through GstCalculator,
        // not taken from the summary's TotalOutputTax. Input tax is taken from the summary as it
        // stands.
        var outputTax = GstCalculator.CalculateGstExclusive(summary.StandardRatedSupplies, 0m);
        var inputTax = summary.TotalInputTax;
        var netGst = outputTax - inputTax;

        // With no current company the return is stored with CompanyId 0. Adjustments start at zero
        // and every new return begins as Draft.
        var gstReturn = new GstReturn
        {
            CompanyId = _currentUser.CompanyId ?? 0,
            PeriodStart = periodStart,
            PeriodEnd = periodEnd,
            StandardRatedSupplies = summary.StandardRatedSupplies,
            ZeroRatedSupplies = summary.ZeroRatedSupplies,
            ExemptSupplies = summary.ExemptSupplies,
            TotalTaxableSupplies = totalSales,
            OutputTax = outputTax,
            TotalTaxablePurchases = totalPurchases,
            InputTax = inputTax,
            TaxAdjustments = 0,
            NetGst = netGst,
            Status = GstReturnStatus.Draft
        };

        _db.GstReturns.Add(gstReturn);
        // Saving before mapping means the Id in the returned DTO is the key just assigned.
        await _db.SaveChangesAsync(ct);

        return Result<GstReturnDto>.Success(MapGstReturn(gstReturn));
    }

    public async Task<Result> SubmitGstReturnAsync(int gstReturnId, CancellationToken ct = default)
    {
        var gstReturn = await _db.GstReturns.FindAsync(new object[] { gstReturnId }, ct);
        if (gstReturn is null)
            return Result.Failure("GST return not found.");

        // The current status isn't checked, so any return that is found becomes Filed and its
        // FiledDate is set to the current UTC time again.
        gstReturn.Status = GstReturnStatus.Filed;
        gstReturn.FiledDate = DateTime.UtcNow;

        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Status goes out as its enum name, for example "Draft" or "Filed".
    /// </summary>
    private static GstReturnDto MapGstReturn(GstReturn g) => new(
        g.Id, g.PeriodStart, g.PeriodEnd,
        g.StandardRatedSupplies, g.ZeroRatedSupplies, g.ExemptSupplies,
        g.TotalTaxableSupplies, g.OutputTax, g.TotalTaxablePurchases,
        g.InputTax, g.TaxAdjustments, g.NetGst, g.FiledDate,
        g.Status.ToString());

    #endregion
}
