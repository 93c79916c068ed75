/*
 * Immutable carrier for a profit and loss report covering the period from StartDate to EndDate.
 */
namespace PridaNor.Application.DTOs;

/// <summary>
/// Totals and profit figures are stored as passed in, not computed from the line lists.
/// </summary>
public record ProfitAndLossDto(
    DateTime StartDate,
    DateTime EndDate,
    IReadOnlyList<ReportLineDto> Revenue,
    decimal TotalRevenue,
    IReadOnlyList<ReportLineDto> CostOfGoodsSold,
    decimal TotalCogs,
    decimal GrossProfit,
    IReadOnlyList<ReportLineDto> OperatingExpenses,
    decimal TotalOperatingExpenses,
    decimal NetProfit);
