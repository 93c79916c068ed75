/*
 * Computes GST amounts and converts prices between GST-inclusive and GST-exclusive, rounding each
 * result to two places with banker's rounding; a rate of zero or below falls back to the current
 * rate.
 */
using PridaNor.Shared.Constants;

namespace PridaNor.Shared.Helpers;

public static class GstCalculator
{
    public static decimal CalculateGstExclusive(decimal amount, decimal rate = 0) { var r = rate > 0 ? rate : GstConstants.CurrentGstRate; return Math.Round(amount * r, 2); }
    /// <summary>
    /// Extracts the tax from a gross price: 109 at 9% gives 109 × 0.09 / 1.09 = 9.
    /// </summary>
    public static decimal CalculateGstInclusive(decimal amountInclGst, decimal rate = 0) { var r = rate > 0 ? rate : GstConstants.CurrentGstRate; return Math.Round(amountInclGst * r / (1 + r), 2); }
    public static decimal RemoveGst(decimal amountInclGst, decimal rate = 0) { var r = rate > 0 ? rate : GstConstants.CurrentGstRate; return Math.Round(amountInclGst / (1 + r), 2); }
    public static decimal AddGst(decimal amountExclGst, decimal rate = 0) { var r = rate > 0 ? rate : GstConstants.CurrentGstRate; return Math.Round(amountExclGst * (1 + r), 2); }
}
