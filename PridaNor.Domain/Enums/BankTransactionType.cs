namespace PridaNor.Domain.Enums;

/// <summary>
/// Names are compared as strings by the pages.
/// </summary>
public enum BankTransactionType
{
    Deposit = 0,
    Withdrawal = 1,
    Transfer = 2,
    Fee = 3,
    Interest = 4
}
