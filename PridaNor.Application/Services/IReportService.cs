/*
 * Declares financial reports: profit and loss, trial balance and cash flow over a date range, and
 * the balance sheet and aged receivables and payables at a single as-of date. Every method returns
 * plain DTOs, with no Result wrapper.
 */
using PridaNor.Application.DTOs;

namespace PridaNor.Application.Services;

public interface IReportService
{
    Task<ProfitAndLossDto> GetProfitAndLossAsync(DateTime startDate, DateTime endDate, CancellationToken ct = default);
    Task<BalanceSheetDto> GetBalanceSheetAsync(DateTime asOfDate, CancellationToken ct = default);
    Task<TrialBalanceDto> GetTrialBalanceAsync(DateTime startDate, DateTime endDate, CancellationToken ct = default);
    Task<CashFlowDto> GetCashFlowAsync(DateTime startDate, DateTime endDate, CancellationToken ct = default);
    Task<IReadOnlyList<AgedItemDto>> GetAgedReceivablesAsync(DateTime asOfDate, CancellationToken ct = default);
    Task<IReadOnlyList<AgedItemDto>> GetAgedPayablesAsync(DateTime asOfDate, CancellationToken ct = default);
}
