/*
 * Whether a contact is a customer, a vendor or both.
 */
namespace PridaNor.Domain.Enums;

public enum ContactType
{
    Customer = 0,
    Vendor = 1,
    Both = 2
}
