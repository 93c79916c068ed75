/*
 * Shows a GST summary for a chosen date range, which starts as the current calendar quarter.
 * OnInitialized derives the end date from the start date, and GenerateReportAsync passes both
 * dates to the tax service and stores the result. A failed request shows a snackbar message.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;

namespace PridaNor.Web.Components.Pages;

[Route("/reports/gst")]
public partial class GstReportPage : ComponentBase
{
    /// <summary>
    /// For May, (5 - 1) / 3 uses integer division and gives 1, so 1 * 3 + 1 = 4, which is April 1.
    /// </summary>
    private DateTime? _periodStart = new(DateTime.Today.Year, ((DateTime.Today.Month - 1) / 3) * 3 + 1, 1); // First day of current quarter
    private DateTime? _periodEnd;

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ITaxService TaxService { get; set; } = null!;

    private bool _loading;
    private GstSummaryDto? _summary;

    protected override void OnInitialized()
    {
        // Auto-calculate period end for 3 months
        if (_periodStart.HasValue)
        {
            // April 1 plus three months is July 1, and one day back is June 30.
            _periodEnd = _periodStart.Value.AddMonths(3).AddDays(-1);
        }
    }

    private async Task GenerateReportAsync()
    {
        // If the user clears either date, nothing happens and no message is shown.
        if (!_periodStart.HasValue || !_periodEnd.HasValue) return;

        _loading = true;
        try
        {
            _summary = await TaxService.GetGstSummaryAsync(_periodStart.Value, _periodEnd.Value);
        }
        catch (Exception ex)
        {
            // On failure the previous _summary is kept.
            Snackbar.Add($"Error generating GST report: {ex.Message}", Severity.Error);
        }
        finally
        {
            // The flag is cleared whether the call succeeds or throws.
            _loading = false;
        }
    }
}
