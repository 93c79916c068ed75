namespace PridaNor.Domain.Enums;

/// <summary>
/// Income is another name for Revenue (same value).
/// </summary>
public enum AccountType
{
    Asset = 0,
    Liability = 1,
    Equity = 2,
    Revenue = 3,
    Expense = 4,
    Income = Revenue
}
