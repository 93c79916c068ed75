/*
 * Finer grouping of accounts; the explicit numbers are what the INTEGER column stores, so
 * renumbering changes the meaning of saved rows.
 */
namespace PridaNor.Domain.Enums;

public enum AccountSubType
{
    CurrentAsset = 0,
    FixedAsset = 1,
    Cash = 2,
    CurrentLiability = 3,
    NonCurrentLiability = 4,
    ShareCapital = 5,
    RetainedEarnings = 6,
    Revenue = 7,
    OtherRevenue = 8,
    CostOfGoodsSold = 9,
    OperatingExpense = 10,
    OtherExpense = 11
}
