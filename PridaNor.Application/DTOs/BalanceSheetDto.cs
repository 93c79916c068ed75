namespace PridaNor.Application.DTOs;

/// <summary>Balance Sheet snapshot as of a specific date.</summary>
public record BalanceSheetDto(
    DateTime AsOfDate,
    IReadOnlyList<ReportLineDto> Assets,
    decimal TotalAssets,
    IReadOnlyList<ReportLineDto> Liabilities,
    decimal TotalLiabilities,
    IReadOnlyList<ReportLineDto> Equity,
    decimal TotalEquity);
