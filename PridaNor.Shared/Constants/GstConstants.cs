namespace PridaNor.Shared.Constants;

public static class GstConstants
{
    public const string GstRateDisplay = "9%";
    /// <summary>
    /// Must stay equal to GstRateDisplay; GstCalculator falls back to it.
    /// </summary>
    public const decimal CurrentGstRate = 0.09m;
    public const decimal GstRegistrationThreshold = 1_000_000m; // S$1M
}
