/*
 * Declares immutable positional records with value equality for report data: trial balance lines,
 * cash flow totals, report lines, aged contact balances and tax codes.
 */
using PridaNor.Domain.Enums;

namespace PridaNor.Application.DTOs;

public record TrialBalanceLineDto(
    string AccountCode,
    string AccountName,
    string AccountType,
    decimal Debit,
    decimal Credit
);

/// <summary>
/// Every amount is stored exactly as passed; the record computes neither NetCashFlow nor
/// ClosingBalance from the other values.
/// </summary>
public record CashFlowDto(
    DateTime StartDate,
    DateTime EndDate,
    decimal OperatingActivities,
    decimal InvestingActivities,
    decimal FinancingActivities,
    decimal NetCashFlow,
    decimal OpeningBalance,
    decimal ClosingBalance
);

public record ReportLineDto(
    string AccountCode,
    string AccountName,
    decimal Amount
);

/// <summary>
/// The five age buckets and Total are separate constructor values, and the record does not sum
/// them.
/// </summary>
public record AgedItemDto(
    string ContactName,
    decimal Current,
    decimal Days1To30,
    decimal Days31To60,
    decimal Days61To90,
    decimal Over90Days,
    decimal Total
);

// Tax Code DTO
public record TaxCodeDto(
    int Id,
    string Code,
    string Name,
    decimal Rate,
    TaxType TaxType,
    GstType GstType,
    bool IsActive
);
