/*
 * Declares fiscal year setup and closing at two levels, a single period by id and a whole fiscal
 * year by id, plus lookups of the current year and current period.
 */
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;

namespace PridaNor.Application.Services;

public interface IFinancialPeriodService
{
    Task<IReadOnlyList<FiscalYearDto>> GetFiscalYearsAsync(CancellationToken ct = default);
    Task<FiscalYearDto> GetCurrentFiscalYearAsync(CancellationToken ct = default);
    /// <summary>
    /// A fiscal year is created from a start year and start month, not from explicit dates.
    /// </summary>
    Task<Result<FiscalYearDto>> CreateFiscalYearAsync(int startYear, int startMonth, CancellationToken ct = default);
    Task<Result> ClosePeriodAsync(int periodId, CancellationToken ct = default);
    Task<Result> CloseFiscalYearAsync(int fiscalYearId, CancellationToken ct = default);
    Task<FiscalPeriodDto> GetCurrentPeriodAsync(CancellationToken ct = default);
}
