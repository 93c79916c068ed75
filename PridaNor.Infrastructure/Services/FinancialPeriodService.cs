/*
 * Manages fiscal years and their monthly periods through EF Core. Reads map tracked entities to
 * DTOs through the two private mappers. Writes change entities and persist them with
 * SaveChangesAsync. Creating a year demotes the current year, saves the new year first so its
 * generated Id can key twelve periods, then reloads it with its periods. The current period is the
 * open one whose dates contain today.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace PridaNor.Infrastructure.Services;

public class FinancialPeriodService(
    PridaNorDbContext db,
    IUnitOfWork unitOfWork,
    ICurrentUserService currentUser) : IFinancialPeriodService
{
    private readonly PridaNorDbContext _db = db;
    private readonly IUnitOfWork _unitOfWork = unitOfWork;
    private readonly ICurrentUserService _currentUser = currentUser;

    public async Task<IReadOnlyList<FiscalYearDto>> GetFiscalYearsAsync(CancellationToken ct = default)
    {
        return (await _db.FiscalYears.Include(y => y.Periods).OrderByDescending(y => y.StartDate).ToListAsync(ct))
            .Select(MapFiscalYear).ToList();
    }

    public async Task<FiscalYearDto?> GetCurrentFiscalYearAsync(CancellationToken ct = default)
    {
        var fy = await _db.FiscalYears.Include(y => y.Periods).FirstOrDefaultAsync(y => y.IsCurrent, ct);
        return fy is null ? null : MapFiscalYear(fy);
    }

    public async Task<Result<FiscalYearDto>> CreateFiscalYearAsync(int startYear, int startMonth, CancellationToken ct = default)
    {
        // Example: startYear 2024, startMonth 4 gives 1 Apr 2024 to 31 Mar 2025; a month outside 1
        // to 12 makes the DateTime constructor throw.
        var startDate = new DateTime(startYear, startMonth, 1);
        var endDate = startDate.AddYears(1).AddDays(-1);
        // A year starting in January lies in one calendar year and is named like the seeded one,
        // "FY 2024"; any other start spans two, e.g. "FY 2024/2025".
        var name = startMonth == 1 ? $"FY {startYear}" : $"FY {startYear}/{startYear + 1}";

        // Only an identical start date counts as a duplicate, and the failure returns before
        // anything is changed.
        if (await _db.FiscalYears.AnyAsync(y => y.StartDate == startDate, ct))
            return Result<FiscalYearDto>.Failure("A fiscal year with this start date already exists.");

        // Clearing the flag makes the new year the one GetCurrentFiscalYearAsync finds, since that
        // takes the first year flagged current.
        foreach (var existing in await _db.FiscalYears.Where(y => y.IsCurrent).ToListAsync(ct))
            existing.IsCurrent = false;

        var fiscalYear = new FiscalYear
        {
            CompanyId = _currentUser.CompanyId ?? 0,
            Name = name,
            StartDate = startDate,
            EndDate = endDate,
            IsCurrent = true,
            IsClosed = false
        };
        _db.FiscalYears.Add(fiscalYear);
        // This first save assigns fiscalYear.Id, which the periods below need as their foreign
        // key, and also commits the demotion above.
        await _db.SaveChangesAsync(ct);

        for (int i = 0; i < 12; i++)
        {
            var periodStart = startDate.AddMonths(i);
            // Every periodStart is the first of a month, so this is the month's last day, e.g. 1
            // Feb 2025 gives 28 Feb 2025; the name follows the current culture.
            var periodEnd = periodStart.AddMonths(1).AddDays(-1);
            _db.FiscalPeriods.Add(new FiscalPeriod
            {
                CompanyId = _currentUser.CompanyId ?? 0,
                FiscalYearId = fiscalYear.Id,
                Name = periodStart.ToString("MMM yyyy"),
                PeriodNumber = i + 1,
                StartDate = periodStart,
                EndDate = periodEnd,
                Status = FiscalPeriodStatus.Open
            });
        }
        await _db.SaveChangesAsync(ct);

        // Reloaded with Include so the returned DTO carries the new periods.
        var created = await _db.FiscalYears.Include(y => y.Periods).FirstAsync(y => y.Id == fiscalYear.Id, ct);
        return Result<FiscalYearDto>.Success(MapFiscalYear(created));
    }

    public async Task<Result> ClosePeriodAsync(int periodId, CancellationToken ct = default)
    {
        var period = await _db.FiscalPeriods.FindAsync([periodId], ct);
        if (period is null) return Result.Failure("Period not found.");
        // No status check is made, so closing a period again overwrites ClosedAt and ClosedBy,
        // unlike CloseFiscalYearAsync.
        period.Status = FiscalPeriodStatus.Closed;
        period.ClosedAt = DateTime.UtcNow;
        period.ClosedBy = _currentUser.UserId;
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    public async Task<Result> CloseFiscalYearAsync(int fiscalYearId, CancellationToken ct = default)
    {
        var fy = await _db.FiscalYears.Include(y => y.Periods).FirstOrDefaultAsync(y => y.Id == fiscalYearId, ct);
        if (fy is null) return Result.Failure("Fiscal year not found.");

        fy.IsClosed = true;
        fy.IsCurrent = false;
        var now = DateTime.UtcNow;
        foreach (var period in fy.Periods)
        {
            period.Status = FiscalPeriodStatus.Closed;
            // ??= keeps the time and user of periods closed earlier; one shared timestamp marks
            // the rest.
            period.ClosedAt ??= now;
            period.ClosedBy ??= _currentUser.UserId;
        }
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    public async Task<FiscalPeriodDto?> GetCurrentPeriodAsync(CancellationToken ct = default)
    {
        // Today has a midnight time, as stored period dates do, so the period's last day still
        // matches EndDate >= today.
        var today = DateTime.Today;
        var period = await _db.FiscalPeriods
            .FirstOrDefaultAsync(p => p.Status == FiscalPeriodStatus.Open && p.StartDate <= today && p.EndDate >= today, ct);
        return period is null ? null : MapPeriod(period);
    }

    private static FiscalYearDto MapFiscalYear(FiscalYear y)
        => new(y.Id, y.Name, y.StartDate, y.EndDate, y.IsCurrent, y.IsClosed,
            y.Periods?.OrderBy(p => p.PeriodNumber).Select(MapPeriod).ToList());

    private static FiscalPeriodDto MapPeriod(FiscalPeriod p)
        => new(p.Id, p.FiscalYearId, p.Name, p.PeriodNumber, p.StartDate, p.EndDate, p.Status, p.ClosedAt, p.ClosedBy);
}
