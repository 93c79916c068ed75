/*
 * Holds shared accounting defaults: payment terms, Singapore dollar currency code and symbol,
 * day-first date formats, and the one-digit account code prefixes for each account type.
 */
namespace PridaNor.Shared.Constants;

public static class AccountingConstants
{
    public const int DefaultPaymentTermsDays = 30;
    public const string DefaultCurrency = "SGD";
    public const string CurrencySymbol = "S$";
    /// <summary>
    /// Day comes before month, so text in these formats must be parsed with the same pattern.
    /// </summary>
    public const string DateFormat = "dd/MM/yyyy";
    public const string DateTimeFormat = "dd/MM/yyyy HH:mm";
    /// <summary>
    /// AccountCodeGenerator.GetPrefixForType returns these prefixes.
    /// </summary>
    public const string AssetCodePrefix = "1";
    public const string LiabilityCodePrefix = "2";
    public const string EquityCodePrefix = "3";
    public const string RevenueCodePrefix = "4";
    public const string ExpenseCodePrefix = "5";
}
