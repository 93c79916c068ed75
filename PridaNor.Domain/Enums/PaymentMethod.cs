/*
 * How a payment or expense was paid, saved as its integer.
 */
namespace PridaNor.Domain.Enums;

public enum PaymentMethod
{
    Cash = 0,
    BankTransfer = 1,
    Cheque = 2,
    CreditCard = 3,
    PayNow = 4,
    Giro = 5,
    Other = 6
}
