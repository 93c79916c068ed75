namespace PridaNor.Domain.Enums;

/// <summary>
/// Draft is the default. PartialPaid and Void are other names for PartiallyPaid and Voided;
/// Cancelled, Overdue and Pending are states of their own.
/// </summary>
public enum InvoiceStatus
{
    Draft = 0,
    Sent = 1,
    PartiallyPaid = 2,
    Paid = 3,
    Voided = 4,
    Overdue = 5,
    Cancelled = 6,
    Pending = 7,
    PartialPaid = PartiallyPaid,
    Void = Voided
}
