/*
 * Decides whether a transaction date may be saved by finding the fiscal period whose date range
 * contains it and returning a Result. Dates outside every period pass, closed or locked periods
 * fail with a message naming the period, and other statuses pass.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.Common.Models;
using PridaNor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using PridaNor.Infrastructure.Persistence;

namespace PridaNor.Infrastructure.Services;

/// <summary>
/// Checks whether a transaction date falls within an open fiscal period.
/// </summary>
public class ClosedPeriodChecker : IClosedPeriodChecker
{
    private readonly PridaNorDbContext _db;

    public ClosedPeriodChecker(PridaNorDbContext db) { _db = db; }

    public async Task<Result> EnsurePeriodOpenAsync(DateTime transactionDate, CancellationToken ct = default)
    {
        // Both bounds are inclusive and compare full DateTime values, so a time later than
        // EndDate's time on the last day matches no period. With overlapping periods, the
        // unordered query takes whichever row comes first.
        var period = await _db.FiscalPeriods
            .FirstOrDefaultAsync(p => p.StartDate <= transactionDate && p.EndDate >= transactionDate, ct);

        if (period is null)
        {
            // No fiscal period configured — allow
            return Result.Success();
        }

        if (period.Status == FiscalPeriodStatus.Closed)
        {
            return Result.Failure(
                $"Cannot save transaction dated {transactionDate:yyyy-MM-dd}. " +
                $"The fiscal period '{period.Name}' ({period.StartDate:MMM yyyy}) is closed.");
        }

        if (period.Status == FiscalPeriodStatus.Locked)
        {
            return Result.Failure(
                $"Cannot save transaction dated {transactionDate:yyyy-MM-dd}. " +
                $"The fiscal period '{period.Name}' ({period.StartDate:MMM yyyy}) is locked.");
        }

        // Any status other than Closed or Locked succeeds.
        return Result.Success();
    }
}
