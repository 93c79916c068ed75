/*
 * Builds account codes by mapping an account type to its one-digit prefix and appending a
 * zero-padded sequence number.
 */
using PridaNor.Domain.Enums;
using PridaNor.Shared.Constants;

namespace PridaNor.Shared.Helpers;

public static class AccountCodeGenerator
{
    /// <summary>
    /// Any type not listed gets the prefix 9.
    /// </summary>
    public static string GetPrefixForType(AccountType type) => type switch
    {
        AccountType.Asset => AccountingConstants.AssetCodePrefix,
        AccountType.Liability => AccountingConstants.LiabilityCodePrefix,
        AccountType.Equity => AccountingConstants.EquityCodePrefix,
        AccountType.Income => AccountingConstants.RevenueCodePrefix,
        AccountType.Expense => AccountingConstants.ExpenseCodePrefix,
        _ => "9"
    };

    public static string GenerateCode(AccountType type, int sequence)
    {
        var prefix = GetPrefixForType(type);
        // D3 pads to at least three digits: Asset with 7 gives 1007, while 1234 widens the code to
        // 11234.
        return $"{prefix}{sequence:D3}";
    }
}
