/*
 * Checks the shared GST, invoice-number and account-code helpers against hand-worked results. Each
 * test calls one static helper with literal inputs and compares its output to a fixed value.
 */
using PridaNor.Domain.Enums;
using PridaNor.Shared.Helpers;
using Xunit;

namespace PridaNor.Tests.Shared;

public class GstCalculatorTests
{
    /// <summary>
    /// 11.73 × 0.08 = 0.9384, which comes back rounded to two places as 0.94.
    /// </summary>
    [Fact]
    public void Exclusive_applies_the_given_rate_and_rounds_to_cents()
        => Assert.Equal(0.94m, GstCalculator.CalculateGstExclusive(11.73m, 0.08m));

    /// <summary>
    /// A gross amount of 109 at 9% holds 109 × 0.09 / 1.09 = 9.00 of tax.
    /// </summary>
    [Fact]
    public void Inclusive_extracts_the_tax_inside_a_gross_amount()
        => Assert.Equal(9.00m, GstCalculator.CalculateGstInclusive(109m, 0.09m));

    [Fact]
    public void RemoveGst_and_AddGst_convert_between_gross_and_net()
    {
        // Worked both ways: 109 / 1.09 = 100.00, and 100 × 1.09 = 109.00.
        Assert.Equal(100.00m, GstCalculator.RemoveGst(109m, 0.09m));
        Assert.Equal(109.00m, GstCalculator.AddGst(100m, 0.09m));
    }

    [Fact]
    public void A_rate_of_zero_or_below_falls_back_to_nine_percent()
    {
        // A rate of 0 or −1 gives the same results as 9%. The calls below that pass no rate give
        // those results too.
        Assert.Equal(9.00m, GstCalculator.CalculateGstExclusive(100m, 0m));
        Assert.Equal(9.00m, GstCalculator.CalculateGstInclusive(109m, -1m));
        Assert.Equal(100.00m, GstCalculator.RemoveGst(109m));
        Assert.Equal(109.00m, GstCalculator.AddGst(100m));
    }
}

public class InvoiceNumberGeneratorTests
{
    [Fact]
    public void Sales_and_purchase_invoices_get_their_prefix_and_six_digit_sequence()
    {
        // The sequence number is zero-padded to six digits, so 42 becomes "000042".
        Assert.Equal("INV-000001", InvoiceNumberGenerator.Generate(InvoiceType.Sales, 1));
        Assert.Equal("BILL-000042", InvoiceNumberGenerator.Generate(InvoiceType.Purchase, 42));
    }
}

public class AccountCodeGeneratorTests
{
    [Theory]
    [InlineData(AccountType.Asset, "1")]
    [InlineData(AccountType.Liability, "2")]
    [InlineData(AccountType.Equity, "3")]
    [InlineData(AccountType.Revenue, "4")]
    [InlineData(AccountType.Expense, "5")]
    public void Each_account_type_has_its_code_prefix(AccountType type, string prefix)
        => Assert.Equal(prefix, AccountCodeGenerator.GetPrefixForType(type));

    [Fact]
    public void Code_is_prefix_plus_three_digit_sequence()
        => Assert.Equal("5007", AccountCodeGenerator.GenerateCode(AccountType.Expense, 7));
}
