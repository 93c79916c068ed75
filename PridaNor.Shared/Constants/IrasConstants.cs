/*
 * Holds GST return form names, a 30-day filing deadline and four quarter labels in calendar order.
 */
namespace PridaNor.Shared.Constants;

public static class IrasConstants
{
    public const string GstF5FormName = "GST F5";
    public const string GstF7FormName = "GST F7";
    public const int GstFilingDeadlineDays = 30;
    public static readonly string[] QuarterlyPeriods = ["Jan-Mar", "Apr-Jun", "Jul-Sep", "Oct-Dec"];
}
