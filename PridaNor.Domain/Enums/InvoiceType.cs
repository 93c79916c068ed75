namespace PridaNor.Domain.Enums;

/// <summary>
/// Invoice and Bill are other names for Sales and Purchase (same values).
/// </summary>
public enum InvoiceType
{
    Sales = 0,
    Purchase = 1,
    Invoice = Sales,
    Bill = Purchase
}
