/*
 * Payment states; Posted is 0, so it is the value of an unset Status.
 */
namespace PridaNor.Domain.Enums;

public enum PaymentStatus
{
    Posted = 0,
    Reversed = 1,
    Pending = 2,
    Completed = 3,
    Cancelled = 4,
    Refunded = 5,
    Cleared = 6,
    Failed = 7,
    Reconciled = 8
}
