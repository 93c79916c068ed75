/*
 * Immutable records carrying GST figures: one return for a dated period with supply, tax and
 * filing details, and a summary of totals.
 */
namespace PridaNor.Application.DTOs;

public record GstReturnDto(
    int Id,
    DateTime PeriodStart,
    DateTime PeriodEnd,
    decimal StandardRatedSupplies,
    decimal ZeroRatedSupplies,
    decimal ExemptSupplies,
    decimal TotalTaxableSupplies,
    decimal OutputTax,
    decimal TotalTaxablePurchases,
    decimal InputTax,
    decimal TaxAdjustments,
    decimal NetGst,
    DateTime? FiledDate,
    string Status
);

/// <summary>
/// Holds only totals, with no period, identifier, filing date or status.
/// </summary>
public record GstSummaryDto(
    decimal TotalOutputTax,
    decimal TotalInputTax,
    decimal NetGst,
    decimal StandardRatedSupplies,
    decimal ZeroRatedSupplies,
    decimal ExemptSupplies
);
