/*
 * A company payment with method, status and an optional invoice link. InvoiceId is nullable, so a
 * payment can stand alone; when it is set, the schema stops that invoice being hard-deleted.
 */
using PridaNor.Domain.Enums;
using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

public class Payment : BaseEntity, ICompanyEntity
{
    public int CompanyId { get; set; }
    public int? InvoiceId { get; set; }
    public DateTime PaymentDate { get; set; }
    public decimal Amount { get; set; }
    public PaymentMethod PaymentMethod { get; set; }
    public string? Reference { get; set; }
    public int? BankAccountId { get; set; }
    public string? Notes { get; set; }
    public PaymentStatus Status { get; set; }

    public Invoice? Invoice { get; set; }
}
