/*
 * One priced line of an invoice, posted to a ledger Account and tagged with a GST type. Amount and
 * TaxAmount are stored values; nothing here multiplies Quantity by UnitPrice.
 */
using PridaNor.Domain.Enums;

namespace PridaNor.Domain.Entities;

/// <summary>
/// Not soft-deletable: lines are replaced by removing them.
/// </summary>
public class InvoiceLine : BaseEntity
{
    public int InvoiceId { get; set; }
    public int AccountId { get; set; }
    public string? Description { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Amount { get; set; }
    public int? TaxCodeId { get; set; }
    public decimal TaxAmount { get; set; }
    public GstType GstType { get; set; }

    public Account? Account { get; set; }
}
