/*
 * A company invoice with soft delete. SubTotal, TaxTotal, Total and AmountPaid are stored values,
 * not computed here from Lines or Payments, and both collections start as empty lists. In the
 * schema a line is deleted with its invoice, while a payment pointing at an invoice blocks a hard
 * delete of it.
 */
using PridaNor.Domain.Enums;
using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

public class Invoice : BaseEntity, ICompanyEntity, ISoftDeletable
{
    public int CompanyId { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public InvoiceType InvoiceType { get; set; }
    public int ContactId { get; set; }
    public DateTime IssueDate { get; set; }
    public DateTime DueDate { get; set; }
    public InvoiceStatus Status { get; set; }
    public decimal SubTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal Total { get; set; }
    public decimal AmountPaid { get; set; }
    public string? Notes { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }

    public Contact? Contact { get; set; }
    public ICollection<InvoiceLine> Lines { get; set; } = new List<InvoiceLine>();
    public ICollection<Payment> Payments { get; set; } = new List<Payment>();
}
