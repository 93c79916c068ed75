/*
 * A routed Blazor component that shows a balance sheet for a chosen date, building its markup by
 * hand with RenderTreeBuilder instead of Razor. The user picks a date and presses Generate, which
 * runs GenerateReportAsync. That method asks the report service for the data, stores it in _report
 * and toggles _loading around the call. BuildRenderTree reads those two fields on every render to
 * choose between a progress bar, the report, or nothing. RenderReport builds the report from three
 * RenderSection fragments, which share one table header and one row template, followed by two
 * summary cards.
 */
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using PridaNor.Shared.Constants;

namespace PridaNor.Web.Components.Pages;

/// <summary>
/// Balance Sheet report page. Displays Assets, Liabilities, and Equity at a point in time.
/// </summary>
[Route("/reports/balance-sheet")]
public class BalanceSheetPage : ComponentBase
{
    [Inject] private IReportService ReportService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;

    /// <summary>
    /// Defaults to today, so the Generate button starts enabled, but no report appears until it is
    /// pressed.
    /// </summary>
    private DateTime? _asOfDate = DateTime.Today;
    private bool _loading;
    /// <summary>
    /// Stays null until the first successful load, and a failed load leaves the previous report in
    /// place.
    /// </summary>
    private BalanceSheetDto? _report;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers must be constant literals so the diffing can match frames between
        // renders. Each nested RenderFragment lambda has its own numbering, which is why numbering
        // restarts at 0 inside them.
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h4);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Balance Sheet")));
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(4);
        builder.AddComponentParameter(5, "Class", "mb-4");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderFilter);
        builder.CloseComponent();

        // Loading takes precedence, so a report already on screen is hidden while a new one is
        // being fetched.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(7);
            builder.AddComponentParameter(8, "Color", Color.Primary);
            builder.AddComponentParameter(9, "Indeterminate", true);
            builder.AddComponentParameter(10, "Class", "mb-4");
            builder.CloseComponent();
        }
        else if (_report != null)
        {
            builder.OpenComponent<MudPaper>(11);
            builder.AddComponentParameter(12, "Elevation", 2);
            builder.AddComponentParameter(13, "Class", "pa-6");
            // RenderReport is called on each render, so the fragment always closes over the
            // current _report.
            builder.AddAttribute(14, "ChildContent", RenderReport(_report));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Renders the date picker and the generate button.
    /// </summary>
    private void RenderFilter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "sm", 4);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudDatePicker>(0);
            item.AddComponentParameter(1, "Label", "As of Date");
            item.AddComponentParameter(2, "Variant", Variant.Outlined);
            item.AddComponentParameter(3, "DateFormat", AccountingConstants.DateFormat);
            // The date is bound by hand: Date pushes the field in and DateChanged writes the
            // picked value back.
            item.AddComponentParameter(4, "Date", _asOfDate);
            item.AddComponentParameter(5, "DateChanged",
                EventCallback.Factory.Create<DateTime?>(this, value => _asOfDate = value));
            item.CloseComponent();
        }));
        builder.CloseComponent();

        // Numbering continues from 4 rather than restarting, because this item is a sibling in the
        // same builder as the first one.
        builder.OpenComponent<MudItem>(4);
        builder.AddComponentParameter(5, "xs", 12);
        builder.AddComponentParameter(6, "sm", 2);
        builder.AddComponentParameter(7, "Class", "d-flex align-end");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudButton>(0);
            item.AddComponentParameter(1, "Variant", Variant.Filled);
            item.AddComponentParameter(2, "Color", Color.Primary);
            item.AddComponentParameter(3, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, GenerateReportAsync));
            item.AddComponentParameter(4, "FullWidth", true);
            // Clearing the date in the picker sets _asOfDate to null, which disables the button.
            item.AddComponentParameter(5, "Disabled", !_asOfDate.HasValue);
            item.AddAttribute(6, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Generate")));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the report body: the three sections and the balance summary.
    /// </summary>
    private static RenderFragment RenderReport(BalanceSheetDto report) => builder =>
    {
        // Static and driven only by its argument, so it renders whatever report it is given, not
        // the field directly.
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(2, "Class", "mb-2");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(0, "As of: ");
            text.AddContent(1, report.AsOfDate.ToString(AccountingConstants.DateFormat));
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(4);
        builder.AddComponentParameter(5, "Class", "mb-4");
        builder.CloseComponent();

        // "N2" formats with group separators and two decimals in the current culture; in en-US,
        // 1234.5 becomes "1,234.50".
        builder.AddContent(6, RenderSection("Assets", report.Assets, "Total Assets: ", report.TotalAssets.ToString("N2")));

        builder.OpenComponent<MudDivider>(7);
        builder.AddComponentParameter(8, "Class", "my-2");
        builder.CloseComponent();

        builder.AddContent(9, RenderSection("Liabilities", report.Liabilities, "Total Liabilities: ", report.TotalLiabilities.ToString("N2")));

        builder.OpenComponent<MudDivider>(10);
        builder.AddComponentParameter(11, "Class", "my-2");
        builder.CloseComponent();

        builder.AddContent(12, RenderSection("Equity", report.Equity, "Total Equity: ", report.TotalEquity.ToString("N2")));

        builder.OpenComponent<MudDivider>(13);
        builder.AddComponentParameter(14, "Class", "my-4");
        builder.AddComponentParameter(15, "DividerType", DividerType.FullWidth);
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(16);
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(grid =>
        {
            // The two cards sit side by side for comparison. For example, assets of 10000 beside
            // liabilities 4000 plus equity 6000 both show "10,000.00". No check is made here, so
            // any difference is only visible by reading the two numbers.
            grid.AddContent(0, RenderSummaryCard("Total Assets", report.TotalAssets.ToString("N2"), "background: #E3F2FD;"));
            grid.AddContent(1, RenderSummaryCard("Liabilities + Equity",
                (report.TotalLiabilities + report.TotalEquity).ToString("N2"), "background: #E8F5E9;"));
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Renders a section heading, its account table and the section total.
    /// </summary>
    private static RenderFragment RenderSection(string title, IEnumerable<ReportLineDto> lines, string totalLabel, string total) => builder =>
    {
        // Used once per section; title, lines and the preformatted total are captured by the
        // returned fragment.
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h6);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddComponentParameter(3, "Class", "mb-2");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(0, title)));
        builder.CloseComponent();

        builder.OpenComponent<MudTable<ReportLineDto>>(5);
        // MudTable enumerates lines itself, and an empty sequence gives a table with a header but
        // no rows.
        builder.AddComponentParameter(6, "Items", lines);
        builder.AddComponentParameter(7, "Hover", true);
        builder.AddComponentParameter(8, "Dense", true);
        builder.AddComponentParameter(9, "Elevation", 0);
        // Every section shares the same static header and row template, so the three tables have
        // matching columns.
        builder.AddComponentParameter(10, "HeaderContent", (RenderFragment)RenderTableHeader);
        builder.AddComponentParameter(11, "RowTemplate", RenderTableRow);
        builder.CloseComponent();

        builder.OpenComponent<MudText>(12);
        builder.AddComponentParameter(13, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(14, "Class", "mt-2 mb-4");
        builder.AddComponentParameter(15, "Style", "text-align:right");
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(text =>
        {
            // The label and the amount sit inside one strong element, so the whole total line is
            // bold.
            text.OpenElement(0, "strong");
            text.AddContent(1, totalLabel);
            text.AddContent(2, total);
            text.CloseElement();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Produces the three column headings; the Amount heading is right-aligned to line up with the
    /// amount cells that RenderTableRow emits.
    /// </summary>
    private static void RenderTableHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTh>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, "Account Code")));
        builder.CloseComponent();

        builder.OpenComponent<MudTh>(2);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, "Account Name")));
        builder.CloseComponent();

        builder.OpenComponent<MudTh>(4);
        builder.AddComponentParameter(5, "Style", "text-align:right");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, "Amount")));
        builder.CloseComponent();
    }

    /// <summary>
    /// MudTable invokes this template once per item, passing the line, to get that row's fragment.
    /// Being static and readonly, it is created once and shared by all instances and sections.
    /// </summary>
    private static readonly RenderFragment<ReportLineDto> RenderTableRow = line => builder =>
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, line.AccountCode)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(2);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, line.AccountName)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(4);
        builder.AddComponentParameter(5, "Style", "text-align:right");
        // Amounts use the same "N2" format as the section totals, so rows and totals line up
        // visually.
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, line.Amount.ToString("N2"))));
        builder.CloseComponent();
    };

    /// <summary>
    /// Takes an already formatted amount and an inline CSS string; the CSS is applied verbatim as
    /// the paper's Style.
    /// </summary>
    private static RenderFragment RenderSummaryCard(string label, string amount, string style) => builder =>
    {
        // On small screens and up, sm 6 gives each of the two cards half the grid row; below that,
        // xs 12 stacks them.
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "sm", 6);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudPaper>(0);
            item.AddComponentParameter(1, "Elevation", 0);
            item.AddComponentParameter(2, "Class", "pa-3");
            item.AddComponentParameter(3, "Style", style);
            item.AddAttribute(4, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudText>(0);
                paper.AddComponentParameter(1, "Typo", Typo.caption);
                paper.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, label)));
                paper.CloseComponent();

                paper.OpenComponent<MudText>(3);
                paper.AddComponentParameter(4, "Typo", Typo.h5);
                paper.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, amount)));
                paper.CloseComponent();
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Fetches the balance sheet at the selected date and populates the report.
    /// </summary>
    private async Task GenerateReportAsync()
    {
        // Repeats the button's disabled rule, so a call without a date returns without doing
        // anything.
        if (!_asOfDate.HasValue) return;
        // The event callback targets this component, so Blazor rerenders when the task first
        // yields at the await. That rerender shows the progress bar; a second one follows when the
        // task completes.
        _loading = true;
        try
        {
            // A successful result replaces any earlier report.
            _report = await ReportService.GetBalanceSheetAsync(_asOfDate.Value);
        }
        catch (Exception ex)
        {
            // The error is shown as a snackbar message instead of being rethrown, and _report
            // keeps its previous value.
            Snackbar.Add($"Error generating report: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Runs on success and on failure, so the progress bar is always cleared before the
            // final rerender.
            _loading = false;
        }
    }
}
