/*
 * Reports through a Result whether a transaction date falls in an open period.
 */
using PridaNor.Application.Common.Models;

namespace PridaNor.Application.Common.Interfaces;

public interface IClosedPeriodChecker
{
    Task<Result> EnsurePeriodOpenAsync(DateTime transactionDate, CancellationToken ct = default);
}
