/*
 * The stored figures of one GST return for a company over PeriodStart to PeriodEnd. Every amount
 * is a plain decimal property: nothing in this type derives TotalTaxableSupplies, OutputTax or
 * NetGst from the others, so whatever fills it must keep them consistent.
 */
using PridaNor.Domain.Enums;
using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

public class GstReturn : BaseEntity, ICompanyEntity
{
    public int CompanyId { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public decimal StandardRatedSupplies { get; set; }
    public decimal ZeroRatedSupplies { get; set; }
    public decimal ExemptSupplies { get; set; }
    public decimal TotalTaxableSupplies { get; set; }
    public decimal OutputTax { get; set; }
    public decimal TotalTaxablePurchases { get; set; }
    public decimal InputTax { get; set; }
    public decimal TaxAdjustments { get; set; }
    public decimal NetGst { get; set; }
    public DateTime? FiledDate { get; set; }
    public GstReturnStatus Status { get; set; }
}
