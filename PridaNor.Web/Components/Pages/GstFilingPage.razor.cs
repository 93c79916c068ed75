/*
 * A Blazor page at /tax/gst where the user picks a filing period, asks ITaxService to prepare a
 * GST return for it, views that return as a table of F5 boxes, and submits it while it is still a
 * draft. The render tree is built by hand: BuildRenderTree always shows the title and the period
 * panel, and adds a second panel for the return only once _gstReturn is set. PrepareReturnAsync
 * and SubmitReturnAsync are the two button handlers. They set _preparing or _submitting, which the
 * buttons read to disable themselves and show a spinner, and they report each outcome through the
 * snackbar.
 */
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using PridaNor.Shared.Constants;

namespace PridaNor.Web.Components.Pages;

[Route("/tax/gst")]
public class GstFilingPage : ComponentBase
{
    private const string SendIcon = Icons.Material.Filled.Send;

    /// <summary>
    /// Blazor assigns injected properties before OnInitialized runs, so both services can be used
    /// from the handlers; the null! only silences the nullable warning.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ITaxService TaxService { get; set; } = null!;

    /// <summary>
    /// Defaults to the first day of the current calendar quarter through integer division: in May,
    /// (5 - 1) / 3 = 1, times 3 = 3, plus 1 = 4, giving 1 April.
    /// </summary>
    private DateTime? _periodStart = new DateTime(DateTime.Today.Year, ((DateTime.Today.Month - 1) / 3) * 3 + 1, 1);
    private DateTime? _periodEnd;
    private bool _preparing;
    private bool _submitting;
    private GstReturnDto? _gstReturn;

    protected override void OnInitialized()
    {
        // Derives the quarter's last day: 1 April plus 3 months is 1 July, minus one day is 30
        // June. This runs only once, so a start date picked later does not move the end date.
        if (_periodStart.HasValue)
            _periodEnd = _periodStart.Value.AddMonths(3).AddDays(-1);
    }

    /// <summary>
    /// Sequence numbers are fixed per source position, as Blazor's diffing expects. The conditional
    /// panel keeps its own numbers 8 to 11, so it is inserted or removed cleanly as _gstReturn
    /// changes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h4);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddComponentParameter(3, "ChildContent", Text("GST Filing"));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(4);
        builder.AddComponentParameter(5, "Elevation", 2);
        builder.AddComponentParameter(6, "Class", "pa-6");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)RenderPeriodSelection);
        builder.CloseComponent();

        if (_gstReturn is not null)
        {
            // Copies the field into a local so the lambda renders the return as it was at this
            // render, not whatever the field holds when the child later invokes the fragment.
            var gstReturn = _gstReturn;
            builder.OpenComponent<MudPaper>(8);
            builder.AddComponentParameter(9, "Elevation", 2);
            builder.AddComponentParameter(10, "Class", "pa-6 mt-4");
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(content => RenderReturn(content, gstReturn)));
            builder.CloseComponent();
        }
    }

    private void RenderPeriodSelection(RenderTreeBuilder builder)
    {
        RenderSectionHeading(builder, 0, Text("Select Filing Period"));

        builder.OpenComponent<MudGrid>(1);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(grid =>
        {
            // The setters only assign the fields. Because each callback is created with this
            // component as its receiver, Blazor re-renders after the assignment, so the Prepare
            // button's Disabled state is recomputed.
            RenderDatePicker(grid, 0, "Period Start", _periodStart, value => _periodStart = value);
            RenderDatePicker(grid, 1, "Period End", _periodEnd, value => _periodEnd = value);

            grid.OpenComponent<MudItem>(2);
            grid.AddComponentParameter(3, "xs", 12);
            grid.AddComponentParameter(4, "sm", 2);
            grid.AddComponentParameter(5, "Class", "d-flex align-end");
            grid.AddComponentParameter(6, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudButton>(0);
                item.AddComponentParameter(1, "Variant", Variant.Filled);
                item.AddComponentParameter(2, "Color", Color.Primary);
                item.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PrepareReturnAsync));
                item.AddComponentParameter(4, "FullWidth", true);
                // Disabled while either date is empty or a prepare call is running, which blocks
                // overlapping requests. PrepareReturnAsync repeats the null check as well.
                item.AddComponentParameter(5, "Disabled", _periodStart is null || _periodEnd is null || _preparing);
                item.AddComponentParameter(6, "ChildContent", BusyContent(_preparing, "Preparing...", "Prepare Return"));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderDatePicker(RenderTreeBuilder builder, int sequence, string label, DateTime? date, Action<DateTime?> setDate)
    {
        // The region gives each call its own sequence-number space, so both pickers can reuse 0 to
        // 5 inside, and the outer sequence argument tells them apart.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "sm", 4);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudDatePicker>(0);
            item.AddComponentParameter(1, "Label", label);
            item.AddComponentParameter(2, "Variant", Variant.Outlined);
            item.AddComponentParameter(3, "DateFormat", AccountingConstants.DateFormat);
            item.AddComponentParameter(4, "Date", date);
            // Binding is one-way plus callback: the picker shows the passed date, and a change
            // flows back only through setDate.
            item.AddComponentParameter(5, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, setDate));
            item.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderReturn(RenderTreeBuilder builder, GstReturnDto gstReturn)
    {
        RenderSectionHeading(builder, 0, heading =>
        {
            heading.AddContent(0, "GST F5 Return - ");
            // "MMM yyyy" uses the current culture's month abbreviations.
            heading.AddContent(1, gstReturn.PeriodStart.ToString("MMM yyyy"));
            heading.AddContent(2, " to ");
            heading.AddContent(3, gstReturn.PeriodEnd.ToString("MMM yyyy"));
        });

        builder.OpenComponent<MudSimpleTable>(1);
        builder.AddComponentParameter(2, "Dense", true);
        builder.AddComponentParameter(3, "Bordered", true);
        builder.AddComponentParameter(4, "Striped", true);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(table => RenderBoxTable(table, gstReturn)));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, "Typo", Typo.body2);
        builder.AddComponentParameter(8, "Class", "mt-3 mb-3");
        builder.AddComponentParameter(9, "Color", Color.Secondary);
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(status =>
        {
            status.AddContent(0, "Status: ");
            status.AddContent(1, gstReturn.Status);
            if (gstReturn.FiledDate.HasValue)
            {
                status.AddContent(2, " | Filed: ");
                status.AddContent(3, gstReturn.FiledDate.Value.ToString(AccountingConstants.DateFormat));
            }
        }));
        builder.CloseComponent();

        // Only an exact, case-sensitive "Draft" shows the submit button. After a successful submit
        // the local status becomes "Filed", so the button disappears.
        if (gstReturn.Status == "Draft")
        {
            builder.OpenComponent<MudButton>(11);
            builder.AddComponentParameter(12, "Variant", Variant.Filled);
            builder.AddComponentParameter(13, "Color", Color.Success);
            builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitReturnAsync));
            builder.AddComponentParameter(15, "StartIcon", SendIcon);
            builder.AddComponentParameter(16, "Disabled", _submitting);
            builder.AddComponentParameter(17, "ChildContent", BusyContent(_submitting, "Submitting...", "Submit GST Return"));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Renders the table's head and body: boxes 1 to 8 come from a tuple array in a loop, followed
    /// by a highlighted Box 9 row for the net amount.
    /// </summary>
    private static void RenderBoxTable(RenderTreeBuilder builder, GstReturnDto gstReturn)
    {
        builder.AddMarkupContent(0, "<thead><tr><th colspan=\"2\">GST F5 Form Fields</th></tr></thead>");
        builder.OpenElement(1, "tbody");

        var boxes = new (string Box, string Description, decimal Amount)[]
        {
            ("Box 1", "Total value of standard-rated supplies", gstReturn.StandardRatedSupplies),
            ("Box 2", "Total value of zero-rated supplies", gstReturn.ZeroRatedSupplies),
            ("Box 3", "Total value of exempt supplies", gstReturn.ExemptSupplies),
            ("Box 4", "Total value of taxable supplies (Box 1 + Box 2)", gstReturn.TotalTaxableSupplies),
            ("Box 5", "Total value of taxable purchases", gstReturn.TotalTaxablePurchases),
            ("Box 6", "Output tax due", gstReturn.OutputTax),
            ("Box 7", "Input tax and refunds claimed", gstReturn.InputTax),
            ("Box 8", "Tax adjustments", gstReturn.TaxAdjustments),
        };

        // Every iteration reuses sequence numbers 2 to 9, which Blazor accepts inside loops. With
        // no keys set, rows are matched by their order.
        foreach (var (box, description, amount) in boxes)
        {
            builder.OpenElement(2, "tr");
            builder.OpenElement(3, "td");
            builder.OpenElement(4, "strong");
            builder.AddContent(5, box);
            builder.CloseElement();
            builder.AddContent(6, " - " + description);
            builder.CloseElement();
            builder.OpenElement(7, "td");
            builder.AddAttribute(8, "style", "text-align:right");
            // Formats with the current culture and two decimals; with English settings, 1234.5
            // shows as "1,234.50".
            builder.AddContent(9, amount.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(10, "tr");
        builder.AddAttribute(11, "style", "background-color: #E3F2FD;");
        builder.OpenElement(12, "td");
        builder.AddMarkupContent(13, "<strong>Box 9</strong> - Net GST ");
        // Zero counts as payable. A negative amount is labelled refundable but still printed with
        // its sign, so -150 shows "refundable" and "-150.00".
        builder.AddContent(14, gstReturn.NetGst >= 0 ? "payable" : "refundable");
        builder.CloseElement();
        builder.OpenElement(15, "td");
        builder.AddAttribute(16, "style", "text-align:right");
        builder.OpenElement(17, "strong");
        builder.AddContent(18, gstReturn.NetGst.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Wrapped in a region so each caller supplies just one sequence number, whatever the heading
    /// and divider use internally.
    /// </summary>
    private static void RenderSectionHeading(RenderTreeBuilder builder, int sequence, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h6);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddComponentParameter(3, "Class", "mb-3");
        builder.AddComponentParameter(4, "ChildContent", content);
        builder.CloseComponent();
        builder.OpenComponent<MudDivider>(5);
        builder.AddComponentParameter(6, "Class", "mb-4");
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The returned fragment captures busy at creation time. BuildRenderTree rebuilds it on every
    /// render, so it always reflects the current flag.
    /// </summary>
    private static RenderFragment BusyContent(bool busy, string busyText, string idleText) => builder =>
    {
        if (busy)
        {
            builder.OpenComponent<MudProgressCircular>(0);
            builder.AddComponentParameter(1, "Class", "ms-n1");
            builder.AddComponentParameter(2, "Size", Size.Small);
            builder.AddComponentParameter(3, "Indeterminate", true);
            builder.CloseComponent();
            builder.OpenComponent<MudText>(4);
            builder.AddComponentParameter(5, "Class", "ms-2");
            builder.AddComponentParameter(6, "ChildContent", Text(busyText));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudText>(7);
            builder.AddComponentParameter(8, "ChildContent", Text(idleText));
            builder.CloseComponent();
        }
    };

    /// <summary>
    /// Wraps a plain string as a RenderFragment so it can be passed as a ChildContent parameter.
    /// </summary>
    private static RenderFragment Text(string text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// Runs through an EventCallback, so Blazor re-renders when the handler first yields, showing
    /// the spinner, and again when it completes. A successful result replaces the displayed return.
    /// A failure or exception leaves any earlier return on screen and only shows an error.
    /// </summary>
    private async Task PrepareReturnAsync()
    {
        if (_periodStart is null || _periodEnd is null) return;
        _preparing = true;
        try
        {
            var result = await TaxService.PrepareGstReturnAsync(_periodStart.Value, _periodEnd.Value);
            if (result.IsSuccess)
            {
                _gstReturn = result.Value;
                Snackbar.Add("GST return prepared successfully.", Severity.Success);
            }
            else
            {
                Snackbar.Add("Failed to prepare return: " + result.Error, Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add("Error preparing return: " + ex.Message, Severity.Error);
        }
        finally
        {
            // Cleared on every path, including exceptions, so the Prepare button is enabled again
            // on the final re-render.
            _preparing = false;
        }
    }

    private async Task SubmitReturnAsync()
    {
        // There is nothing to submit until a return has been prepared; the button only exists when
        // one is shown.
        if (_gstReturn is null) return;
        _submitting = true;
        try
        {
            // The return is identified to the service only by the Id of the currently displayed
            // return.
            var result = await TaxService.SubmitGstReturnAsync(_gstReturn.Id);
            if (result.IsSuccess)
            {
                Snackbar.Add("GST return submitted successfully.", Severity.Success);
                // The with-expression builds a new record with Status "Filed" and the current UTC
                // time. The page shows this local copy instead of fetching the return again, and
                // it hides the submit button.
                _gstReturn = _gstReturn with { Status = "Filed", FiledDate = DateTime.UtcNow };
            }
            else
            {
                Snackbar.Add("Failed to submit return: " + result.Error, Severity.Error);
            }
        }
        catch (Exception ex)
        {
            // Any exception is caught and shown like a failed result, so the displayed return
            // keeps its previous status.
            Snackbar.Add("Error submitting return: " + ex.Message, Severity.Error);
        }
        finally
        {
            _submitting = false;
        }
    }
}
