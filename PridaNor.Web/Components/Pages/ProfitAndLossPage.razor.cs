/*
 * Renders a profit-and-loss report page through hand-written render tree calls rather than markup.
 * The user picks a start and end date, and Generate calls IReportService.GetProfitAndLossAsync.
 * The returned DTO is stored in _report and drawn as revenue, cost and expense tables, with totals
 * and profits taken from the DTO as given. _loading is shared between rendering and the handler:
 * while it is true, a progress bar replaces the report and Generate is disabled. Each helper runs
 * inside its own render-tree region, so it can number its sequence from zero.
 */
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using PridaNor.Shared.Constants;

namespace PridaNor.Web.Components.Pages;

[Route("/reports/pnl")]
public class ProfitAndLossPage : ComponentBase
{
    private const string DownloadIcon = Icons.Material.Filled.FileDownload;

    /// <summary>
    /// Set only for the duration of the service call in GenerateReportAsync; BuildRenderTree and
    /// RenderFilters both read it to choose what to show and whether Generate is enabled.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Null until the first successful call; a failed call leaves the previous report in place
    /// rather than clearing it.
    /// </summary>
    private ProfitAndLossDto? _report;

    /// <summary>
    /// Evaluated once when the component is created, so the range starts as the first day of the
    /// current year through today and does not move if the page stays open past midnight.
    /// </summary>
    private DateTime? _startDate = new DateTime(DateTime.Today.Year, 1, 1);
    private DateTime? _endDate = DateTime.Today;

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IReportService ReportService { get; set; } = default!;

    /// <summary>
    /// Sequence numbers here are fixed constants so the diffing algorithm can match frames between
    /// renders; they must not be computed or reused for different frames within the same scope.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h4);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(title => title.AddContent(4, "Profit & Loss")));
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(5);
        builder.AddComponentParameter(6, "Class", "mb-4");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)RenderFilters);
        builder.CloseComponent();

        // Returning early hides any earlier report while a new one is loading, so only the title,
        // filters and progress bar are drawn.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(8);
            builder.AddComponentParameter(9, "Color", Color.Primary);
            builder.AddComponentParameter(10, "Indeterminate", true);
            builder.AddComponentParameter(11, "Class", "mb-4");
            builder.CloseComponent();
            return;
        }

        // Copying the field into a local lets the child fragment, which runs later, draw the same
        // non-null report that was checked here.
        var report = _report;
        if (report is not null)
        {
            builder.OpenComponent<MudPaper>(12);
            builder.AddComponentParameter(13, "Elevation", 2);
            builder.AddComponentParameter(14, "Class", "pa-6");
            builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(content => RenderReport(content, report)));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Each child is wrapped in OpenRegion and CloseRegion because the helpers restart their
    /// sequence numbers at 0. Without a region, their numbers would collide with one another in the
    /// same scope.
    /// </summary>
    private void RenderFilters(RenderTreeBuilder builder)
    {
        builder.OpenRegion(0);
        RenderDatePicker(builder, "Start Date", _startDate, value => _startDate = value);
        builder.CloseRegion();

        builder.OpenRegion(1);
        RenderDatePicker(builder, "End Date", _endDate, value => _endDate = value);
        builder.CloseRegion();

        builder.OpenRegion(2);
        // Generate stays disabled until both dates are set, and while a report is loading. No check
        // is made that the start date comes before the end date.
        RenderButton(builder, Variant.Filled, Color.Primary,
            EventCallback.Factory.Create<MouseEventArgs>(this, GenerateReportAsync),
            _startDate is null || _endDate is null || _loading, null, "Generate");
        builder.CloseRegion();

        builder.OpenRegion(3);
        RenderButton(builder, Variant.Outlined, Color.Secondary,
            EventCallback.Factory.Create<MouseEventArgs>(this, ExportToExcel),
            _report is null, DownloadIcon, "Export");
        builder.CloseRegion();
    }

    /// <summary>
    /// The date is captured at render time, and the callback writes the new value back through
    /// setDate. Because the callback is created with this component as its receiver, each change
    /// re-renders the page, which recomputes whether Generate is enabled.
    /// </summary>
    private void RenderDatePicker(RenderTreeBuilder builder, string label, DateTime? date, Action<DateTime?> setDate)
    {
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "sm", 4);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudDatePicker>(4);
            item.AddComponentParameter(5, "Label", label);
            item.AddComponentParameter(6, "Variant", Variant.Outlined);
            item.AddComponentParameter(7, "DateFormat", AccountingConstants.DateFormat);
            item.AddComponentParameter(8, "Date", date);
            item.AddComponentParameter(9, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, setDate));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static, so all button state arrives through parameters; the grid item takes full width on
    /// extra-small screens and two of twelve columns from small screens up.
    /// </summary>
    private static void RenderButton(RenderTreeBuilder builder, Variant variant, Color color,
        EventCallback<MouseEventArgs> onClick, bool disabled, string? startIcon, string text)
    {
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "sm", 2);
        builder.AddComponentParameter(3, "Class", "d-flex align-end");
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudButton>(5);
            item.AddComponentParameter(6, "Variant", variant);
            item.AddComponentParameter(7, "Color", color);
            item.AddComponentParameter(8, "OnClick", onClick);
            item.AddComponentParameter(9, "FullWidth", true);
            item.AddComponentParameter(10, "Disabled", disabled);
            // When startIcon is null the parameter is not set at all, so MudButton keeps its own
            // default and Generate is drawn without an icon.
            if (startIcon is not null)
            {
                item.AddComponentParameter(11, "StartIcon", startIcon);
            }
            item.AddComponentParameter(12, "ChildContent", (RenderFragment)(button => button.AddContent(13, text)));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the period line, then Revenue, Cost of Goods Sold, gross profit, Operating Expenses
    /// and net profit in that order. Amounts use the "N2" format, which gives group separators and
    /// two decimals in the current culture; for example, 1234.5 becomes 1,234.50 under en-US.
    /// </summary>
    private static void RenderReport(RenderTreeBuilder builder, ProfitAndLossDto report)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(2, "Class", "mb-2");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(period =>
        {
            period.AddContent(4, "Period: ");
            period.AddContent(5, report.StartDate.ToString(AccountingConstants.DateFormat));
            period.AddContent(6, " to ");
            period.AddContent(7, report.EndDate.ToString(AccountingConstants.DateFormat));
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(8);
        builder.AddComponentParameter(9, "Class", "mb-4");
        builder.CloseComponent();

        // Each RenderSection call gets its own region because every call reuses sequence numbers 0
        // to 40.
        builder.OpenRegion(10);
        RenderSection(builder, "Revenue", report.Revenue, "Total Revenue: ", report.TotalRevenue.ToString("N2"), "mt-2 mb-4");
        builder.CloseRegion();

        builder.OpenRegion(11);
        RenderSection(builder, "Cost of Goods Sold", report.CostOfGoodsSold, "Total COGS: ", report.TotalCogs.ToString("N2"), "mt-2 mb-2");
        builder.CloseRegion();

        builder.OpenComponent<MudDivider>(12);
        builder.CloseComponent();

        builder.OpenComponent<MudText>(13);
        builder.AddComponentParameter(14, "Typo", Typo.h6);
        builder.AddComponentParameter(15, "Class", "mt-2 mb-4");
        builder.AddComponentParameter(16, "Style", "text-align:right");
        builder.AddComponentParameter(17, "Color", Color.Success);
        builder.AddComponentParameter(18, "ChildContent", (RenderFragment)(gross =>
        {
            gross.AddContent(19, "Gross Profit: ");
            gross.AddContent(20, report.GrossProfit.ToString("N2"));
        }));
        builder.CloseComponent();

        builder.OpenRegion(21);
        RenderSection(builder, "Operating Expenses", report.OperatingExpenses, "Total Operating Expenses: ", report.TotalOperatingExpenses.ToString("N2"), "mt-2 mb-2");
        builder.CloseRegion();

        builder.OpenComponent<MudDivider>(22);
        builder.AddComponentParameter(23, "Class", "my-4");
        builder.AddComponentParameter(24, "DividerType", DividerType.FullWidth);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(25);
        builder.AddComponentParameter(26, "Elevation", 0);
        builder.AddComponentParameter(27, "Class", "pa-4");
        builder.AddComponentParameter(28, "Style", "background: #E8F5E9;");
        builder.AddComponentParameter(29, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(30);
            paper.AddComponentParameter(31, "Typo", Typo.h5);
            paper.AddComponentParameter(32, "Align", Align.Right);
            paper.AddComponentParameter(33, "ChildContent", (RenderFragment)(net =>
            {
                net.OpenElement(34, "strong");
                net.AddContent(35, "Net Profit: ");
                net.AddContent(36, report.NetProfit.ToString("N2"));
                net.CloseElement();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Writes a heading, a dense table with one row per line, and a right-aligned bold total. The
    /// total arrives as a preformatted string, so this method does no arithmetic. totalClass lets
    /// the caller vary the spacing below the total.
    /// </summary>
    private static void RenderSection(RenderTreeBuilder builder, string title, IEnumerable<ReportLineDto> lines,
        string totalLabel, string total, string totalClass)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h6);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddComponentParameter(3, "Class", "mb-2");
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(heading => heading.AddContent(5, title)));
        builder.CloseComponent();

        // An empty lines sequence still renders the header row and the total.
        builder.OpenComponent<MudTable<ReportLineDto>>(6);
        builder.AddComponentParameter(7, "Items", lines);
        builder.AddComponentParameter(8, "Dense", true);
        builder.AddComponentParameter(9, "Hover", true);
        builder.AddComponentParameter(10, "Elevation", 0);
        builder.AddComponentParameter(11, "HeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudTh>(12);
            header.AddComponentParameter(13, "ChildContent", (RenderFragment)(cell => cell.AddContent(14, "Account Code")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(15);
            header.AddComponentParameter(16, "ChildContent", (RenderFragment)(cell => cell.AddContent(17, "Account Name")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(18);
            header.AddComponentParameter(19, "Style", "text-align:right");
            header.AddComponentParameter(20, "ChildContent", (RenderFragment)(cell => cell.AddContent(21, "Amount")));
            header.CloseComponent();
        }));
        // RowTemplate is curried: MudTable calls the outer lambda with each item, and the inner
        // fragment then writes that row's three cells.
        builder.AddComponentParameter(22, "RowTemplate", (RenderFragment<ReportLineDto>)(line => row =>
        {
            row.OpenComponent<MudTd>(23);
            row.AddComponentParameter(24, "ChildContent", (RenderFragment)(cell => cell.AddContent(25, line.AccountCode)));
            row.CloseComponent();

            row.OpenComponent<MudTd>(26);
            row.AddComponentParameter(27, "ChildContent", (RenderFragment)(cell => cell.AddContent(28, line.AccountName)));
            row.CloseComponent();

            row.OpenComponent<MudTd>(29);
            row.AddComponentParameter(30, "Style", "text-align:right");
            row.AddComponentParameter(31, "ChildContent", (RenderFragment)(cell => cell.AddContent(32, line.Amount.ToString("N2"))));
            row.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(33);
        builder.AddComponentParameter(34, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(35, "Class", totalClass);
        builder.AddComponentParameter(36, "Style", "text-align:right");
        builder.AddComponentParameter(37, "ChildContent", (RenderFragment)(totalText =>
        {
            totalText.OpenElement(38, "strong");
            totalText.AddContent(39, totalLabel);
            totalText.AddContent(40, total);
            totalText.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Because the handler returns a Task and was wrapped by EventCallback.Factory.Create with this
    /// component, Blazor re-renders when the await first yields and again when the handler
    /// completes. That is how the progress bar appears and then gives way to the report.
    /// </summary>
    private async Task GenerateReportAsync()
    {
        // The Generate button is disabled when either date is null or a report is loading, but this
        // guard still protects the `.Value` reads below, and the running request, if the handler is
        // reached anyway.
        if (_startDate is null || _endDate is null || _loading) return;
        // Set before the await, so the render triggered at the first yield already shows the
        // progress bar and a disabled Generate button.
        _loading = true;
        try
        {
            // The dates are passed in as picked; the service receives them unchanged and no
            // ordering check is made here.
            _report = await ReportService.GetProfitAndLossAsync(_startDate.Value, _endDate.Value);
        }
        catch (Exception ex)
        {
            // Any exception from the service is reported to the user as a snackbar message, and
            // _report keeps whatever value it had before.
            Snackbar.Add($"Error generating report: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Reset in finally so the page leaves the loading state on success and on failure
            // alike.
            _loading = false;
        }
    }

    private void ExportToExcel()
    {
        Snackbar.Add("Excel export is not yet implemented.", Severity.Info);
    }
}
