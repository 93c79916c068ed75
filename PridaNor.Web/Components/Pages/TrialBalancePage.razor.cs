/*
 * Shows a trial balance report for a date range the user picks. Two date pickers write straight
 * into the `_startDate` and `_endDate` fields, and a Generate button calls `GenerateReportAsync`.
 * That method asks `IReportService` for a `TrialBalanceDto`, stores it in `_report` and toggles
 * `_loading` around the call. Each render reads those fields to decide what to show: the input row
 * always, then either a progress bar while loading, or the report table with its totals and a
 * balance alert once a report exists. Failures go to a snackbar instead of the page.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Shared.Constants;

namespace PridaNor.Web.Components.Pages;

/// <summary>
/// The page is reached at this route. It takes no route or query parameters, so each visit starts
/// from the default date range with no report.
/// </summary>
[Route("/reports/trial-balance")]
public class TrialBalancePage : ComponentBase
{
    /// <summary>
    /// Used only to show a message when report generation throws. The `null!` initializer only
    /// quiets the nullable warning; the framework sets the property before the component renders.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    /// <summary>
    /// Source of the report data. It is called only from `GenerateReportAsync`, with both dates
    /// already known to be non-null.
    /// </summary>
    [Inject] private IReportService ReportService { get; set; } = null!;

    /// <summary>
    /// True only while the service call is awaited. While it is set, the render shows the progress
    /// bar in place of any report, even one from an earlier run.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Starts at the first day of the current year, computed once when the component instance is
    /// created. The date picker can set it to null when cleared, which disables the Generate
    /// button.
    /// </summary>
    private DateTime? _startDate = new DateTime(DateTime.Today.Year, 1, 1);
    /// <summary>
    /// Defaults to today, so a fresh page covers the year to date. `DateTime.Today` has no time
    /// part, so the value sits at midnight of the current day.
    /// </summary>
    private DateTime? _endDate = DateTime.Today;

    /// <summary>
    /// Holds the last report returned successfully and stays null until the first one arrives.
    /// While it is null, only the heading and the input row are rendered. A failed call leaves the
    /// earlier report in place.
    /// </summary>
    private TrialBalanceDto? _report;

    /// <summary>
    /// The integer first argument of each builder call is a sequence number that the renderer uses
    /// to match elements between renders. The numbers must stay fixed literals in increasing order,
    /// so an edit should keep the existing values instead of renumbering them from a loop or a
    /// counter.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Page heading, rendered at all times whatever the loading or report state.
        __builder.OpenComponent<MudBlazor.MudText>(0);
        __builder.AddComponentParameter(1, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.h4));
        __builder.AddComponentParameter(2, "Class", (object)"mb-4");
        __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.AddContent(4, "Trial Balance");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(5, "\n\n");
        // Input row with the two date pickers and the Generate button. It is always rendered, so
        // the range can be changed even while a report is showing or loading.
        __builder.OpenComponent<MudBlazor.MudGrid>(6);
        __builder.AddComponentParameter(7, "Class", (object)"mb-4");
        __builder.AddAttribute(8, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<MudBlazor.MudItem>(9);
            // Each item fills all 12 grid columns on extra-small screens, so the controls stack.
            // From the small breakpoint up, the two pickers take 4 columns each and the button
            // takes 2, which adds up to 10 of the 12 columns.
            __builder2.AddComponentParameter(10, "xs", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(12));
            __builder2.AddComponentParameter(11, "sm", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(4));
            __builder2.AddAttribute(12, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<MudBlazor.MudDatePicker>(13);
                __builder3.AddComponentParameter(14, "Label", (object)"Start Date");
                __builder3.AddComponentParameter(15, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(MudBlazor.Variant.Outlined));
                // The same shared format string is used for both pickers and for the "Period" line
                // of the report, so picked and reported dates look alike.
                __builder3.AddComponentParameter(16, "DateFormat", AccountingConstants.DateFormat);
                __builder3.AddComponentParameter(17, "Date", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DateTime?>(_startDate));
                // Two-way binding: each pick writes the new value, which may be null, into
                // `_startDate`. The event callback then re-renders the component, and that updates
                // the button's Disabled state.
                __builder3.AddComponentParameter(18, "DateChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<DateTime?>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<DateTime?>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback((object)this, __value => _startDate = __value, _startDate))));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(19, "\n    ");
            __builder2.OpenComponent<MudBlazor.MudItem>(20);
            __builder2.AddComponentParameter(21, "xs", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(12));
            __builder2.AddComponentParameter(22, "sm", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(4));
            __builder2.AddAttribute(23, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<MudBlazor.MudDatePicker>(24);
                __builder3.AddComponentParameter(25, "Label", (object)"End Date");
                __builder3.AddComponentParameter(26, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(MudBlazor.Variant.Outlined));
                __builder3.AddComponentParameter(27, "DateFormat", AccountingConstants.DateFormat);
                __builder3.AddComponentParameter(28, "Date", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DateTime?>(_endDate));
                // Same binding for the end date. The order of the two dates is not checked here;
                // both go to the service exactly as picked.
                __builder3.AddComponentParameter(29, "DateChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<DateTime?>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<DateTime?>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback((object)this, __value => _endDate = __value, _endDate))));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(30, "\n    ");
            __builder2.OpenComponent<MudBlazor.MudItem>(31);
            __builder2.AddComponentParameter(32, "xs", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(12));
            // Two columns, and `align-end` pushes the button to the bottom of its cell so it lines
            // up with the picker inputs.
            __builder2.AddComponentParameter(33, "sm", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(2));
            __builder2.AddComponentParameter(34, "Class", (object)"d-flex align-end");
            __builder2.AddAttribute(35, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<MudBlazor.MudButton>(36);
                __builder3.AddComponentParameter(37, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(MudBlazor.Variant.Filled));
                __builder3.AddComponentParameter(38, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Primary));
                // The click runs `GenerateReportAsync` through an event callback. The component
                // re-renders once while the returned task is still pending, which shows the
                // progress bar, and again after the task completes.
                __builder3.AddComponentParameter(39, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, GenerateReportAsync)));
                __builder3.AddComponentParameter(40, "FullWidth", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                // The button is disabled when either date is missing. This is re-evaluated on
                // every render, so clearing a picker disables it straight away.
                __builder3.AddComponentParameter(41, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_startDate is null || _endDate is null));
                __builder3.AddAttribute(42, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.AddMarkupContent(43, "\n            Generate\n        ");
                }
                ));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        // The loading check comes first, so while `_loading` is true neither the report nor its
        // alerts are rendered.
        if (_loading)
        {
            __builder.OpenComponent<MudBlazor.MudProgressLinear>(44);
            __builder.AddComponentParameter(45, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Primary));
            __builder.AddComponentParameter(46, "Indeterminate", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(47, "Class", (object)"mb-4");
            __builder.CloseComponent();
        }
        else
        {
            // Nothing is drawn below the input row until a report has been returned at least once.
            if (_report is not null)
            {
                __builder.OpenComponent<MudBlazor.MudPaper>(48);
                __builder.AddComponentParameter(49, "Elevation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(2));
                __builder.AddComponentParameter(50, "Class", (object)"pa-6");
                __builder.AddAttribute(51, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                    __builder2.OpenComponent<MudBlazor.MudText>(52);
                    __builder2.AddComponentParameter(53, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.subtitle1));
                    __builder2.AddComponentParameter(54, "Class", (object)"mb-2");
                    __builder2.AddAttribute(55, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                        __builder3.AddMarkupContent(56, "\n            Period: ");
                        // The period shown comes from the returned DTO, not from the pickers. If
                        // the pickers are changed without clicking Generate again, this line still
                        // matches the data in the table.
                        __builder3.AddContent(57, _report.StartDate.ToString(AccountingConstants.DateFormat));
                        __builder3.AddContent(58, " to ");
                        __builder3.AddContent(59, _report.EndDate.ToString(AccountingConstants.DateFormat));
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(60, "\n        ");
                    __builder2.OpenComponent<MudBlazor.MudDivider>(61);
                    __builder2.AddComponentParameter(62, "Class", (object)"mb-4");
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(63, "\n\n        ");
                    // The table is strongly typed to the report's line DTO, so `RowTemplate`
                    // receives each line as `context`.
                    __builder2.OpenComponent<MudTable<TrialBalanceLineDto>>(64);
                    // `Lines` is bound directly to the table. Hover, striping, dense spacing and
                    // borders are purely visual.
                    __builder2.AddComponentParameter(65, "Items", _report.Lines); __builder2.AddComponentParameter(66, "Hover", true); __builder2.AddComponentParameter(67, "Striped", true); __builder2.AddComponentParameter(68, "Dense", true); __builder2.AddComponentParameter(69, "Bordered", true);
                    __builder2.AddComponentParameter(70, "HeaderContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                        __builder3.OpenComponent<MudBlazor.MudTh>(71);
                        __builder3.AddAttribute(72, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                            __builder4.AddContent(73, "Account Code");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(74, "\n                ");
                        __builder3.OpenComponent<MudBlazor.MudTh>(75);
                        __builder3.AddAttribute(76, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                            __builder4.AddContent(77, "Account Name");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(78, "\n                ");
                        __builder3.OpenComponent<MudBlazor.MudTh>(79);
                        __builder3.AddAttribute(80, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                            __builder4.AddContent(81, "Type");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(82, "\n                ");
                        __builder3.OpenComponent<MudBlazor.MudTh>(83);
                        // The Debit and Credit headers are right-aligned to match the
                        // right-aligned number cells below them.
                        __builder3.AddComponentParameter(84, "Style", (object)"text-align:right");
                        __builder3.AddAttribute(85, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                            __builder4.AddContent(86, "Debit");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(87, "\n                ");
                        __builder3.OpenComponent<MudBlazor.MudTh>(88);
                        __builder3.AddComponentParameter(89, "Style", (object)"text-align:right");
                        __builder3.AddAttribute(90, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                            __builder4.AddContent(91, "Credit");
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                    ));
                    // Renders one row per line. `DataLabel` gives the cell label that MudTable
                    // shows when it stacks cells on narrow screens.
                    __builder2.AddComponentParameter(92, "RowTemplate", (Microsoft.AspNetCore.Components.RenderFragment<TrialBalanceLineDto>)((TrialBalanceLineDto context) => {
                        return new Microsoft.AspNetCore.Components.RenderFragment((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                            __builder3.OpenComponent<MudBlazor.MudTd>(93);
                            __builder3.AddComponentParameter(94, "DataLabel", (object)"Account Code");
                            __builder3.AddAttribute(95, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                                __builder4.AddContent(96, context.AccountCode);
                            }
                            ));
                            __builder3.CloseComponent();
                            __builder3.AddMarkupContent(97, "\n                ");
                            __builder3.OpenComponent<MudBlazor.MudTd>(98);
                            __builder3.AddComponentParameter(99, "DataLabel", (object)"Account Name");
                            __builder3.AddAttribute(100, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                                __builder4.AddContent(101, context.AccountName);
                            }
                            ));
                            __builder3.CloseComponent();
                            __builder3.AddMarkupContent(102, "\n                ");
                            __builder3.OpenComponent<MudBlazor.MudTd>(103);
                            __builder3.AddComponentParameter(104, "DataLabel", (object)"Type");
                            __builder3.AddAttribute(105, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                                __builder4.AddContent(106, context.AccountType);
                            }
                            ));
                            __builder3.CloseComponent();
                            __builder3.AddMarkupContent(107, "\n                ");
                            __builder3.OpenComponent<MudBlazor.MudTd>(108);
                            __builder3.AddComponentParameter(109, "DataLabel", (object)"Debit");
                            __builder3.AddComponentParameter(110, "Style", (object)"text-align:right");
                            __builder3.AddAttribute(111, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                                // A zero amount is shown as "-" so each line shows clearly which
                                // side it falls on. Any other value uses "N2", which gives two
                                // decimals and group separators from the current culture. For
                                // example, 1234.5 shows as "1,234.50" under an en-US culture.
                                __builder4.AddContent(112, context.Debit != 0 ? context.Debit.ToString("N2") : "-");
                            }
                            ));
                            __builder3.CloseComponent();
                            __builder3.AddMarkupContent(113, "\n                ");
                            __builder3.OpenComponent<MudBlazor.MudTd>(114);
                            __builder3.AddComponentParameter(115, "DataLabel", (object)"Credit");
                            __builder3.AddComponentParameter(116, "Style", (object)"text-align:right");
                            __builder3.AddAttribute(117, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                                // Same rule as the Debit cell: 0 shows "-", while 950 shows
                                // "950.00" under an en-US culture.
                                __builder4.AddContent(118, context.Credit != 0 ? context.Credit.ToString("N2") : "-");
                            }
                            ));
                            __builder3.CloseComponent();
                        }
                        );
                    }
                    ));
                    // The footer shows the totals from the DTO itself rather than sums of the
                    // rows, so the figures are exactly what the service reported.
                    __builder2.AddComponentParameter(119, "FooterContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                        __builder3.OpenComponent<MudBlazor.MudTd>(120);
                        // This cell spans the code, name and type columns, so the two totals that
                        // follow sit under Debit and Credit.
                        __builder3.AddComponentParameter(121, "colspan", (object)"3");
                        __builder3.AddAttribute(122, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                            __builder4.AddMarkupContent(123, "<strong>Totals</strong>");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(124, "\n                ");
                        __builder3.OpenComponent<MudBlazor.MudTd>(125);
                        __builder3.AddComponentParameter(126, "Style", (object)"text-align:right");
                        __builder3.AddAttribute(127, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                            __builder4.OpenElement(128, "strong");
                            // Totals are always formatted with "N2", with no dash for zero, so an
                            // empty period still shows "0.00" when the service reports zero.
                            __builder4.AddContent(129, _report.TotalDebits.ToString("N2"));
                            __builder4.CloseElement();
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(130, "\n                ");
                        __builder3.OpenComponent<MudBlazor.MudTd>(131);
                        __builder3.AddComponentParameter(132, "Style", (object)"text-align:right");
                        __builder3.AddAttribute(133, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                            __builder4.OpenElement(134, "strong");
                            __builder4.AddContent(135, _report.TotalCredits.ToString("N2"));
                            __builder4.CloseElement();
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                    ));
                    // Shown in place of rows when `Lines` is empty. The footer and the balance
                    // alert below still render in that case.
                    __builder2.AddComponentParameter(136, "NoRecordsContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                        __builder3.OpenComponent<MudBlazor.MudText>(137);
                        __builder3.AddComponentParameter(138, "Class", (object)"pa-4");
                        __builder3.AddAttribute(139, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                            __builder4.AddContent(140, "No data available for the selected period.");
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                    ));
                    __builder2.CloseComponent();
                    // The two totals are compared exactly. Any difference between them, even one
                    // that rounds to "0.00" when formatted, selects the warning instead of the
                    // success alert.
                    if (_report.TotalDebits != _report.TotalCredits)
                    {
                        __builder2.OpenComponent<MudBlazor.MudAlert>(141);
                        __builder2.AddComponentParameter(142, "Severity", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Severity>(MudBlazor.Severity.Warning));
                        __builder2.AddComponentParameter(143, "Class", (object)"mt-4");
                        __builder2.AddAttribute(144, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                            __builder3.AddMarkupContent(145, "\n                Trial balance is out of balance. Difference: ");
                            // The difference is debits minus credits, so its sign shows which side
                            // is larger. With totals of 1000 and 950 it shows "50.00"; with the
                            // totals swapped it shows "-50.00", in an en-US culture.
                            __builder3.AddContent(146, (_report.TotalDebits - _report.TotalCredits).ToString("N2"));
                        }
                        ));
                        __builder2.CloseComponent();
                    }
                    else
                    {
                        // Shown only when the two totals are exactly equal, including when both
                        // are zero for a period with no lines.
                        __builder2.OpenComponent<MudBlazor.MudAlert>(147);
                        __builder2.AddComponentParameter(148, "Severity", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Severity>(MudBlazor.Severity.Success));
                        __builder2.AddComponentParameter(149, "Class", (object)"mt-4");
                        __builder2.AddAttribute(150, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                            __builder3.AddMarkupContent(151, "\n                Trial balance is in balance.\n            ");
                        }
                        ));
                        __builder2.CloseComponent();
                    }
                }
                ));
                __builder.CloseComponent();
            }
        }
    }

    /// <summary>
    /// Click handler for the Generate button. It sets `_loading` so the progress bar appears,
    /// awaits the service, stores the result in `_report`, and always clears `_loading` at the end.
    /// The re-renders around the await come from the event callback, so no explicit
    /// `StateHasChanged` call appears here.
    /// </summary>
    private async Task GenerateReportAsync()
    {
        // Second guard besides the disabled button, so the `.Value` reads below never run on a
        // null date.
        if (_startDate is null || _endDate is null)
            return;

        // This is set before the first await, so the render that happens while the task is pending
        // already sees it and shows the progress bar.
        _loading = true;
        try
        {
            // `_report` is replaced only when the call succeeds. Both dates are passed as picked,
            // each at midnight of its day.
            _report = await ReportService.GetTrialBalanceAsync(_startDate.Value, _endDate.Value);
        }
        catch (Exception ex)
        {
            // On failure `_report` is left unchanged, so any earlier report shows again once
            // loading ends, alongside this error message.
            Snackbar.Add($"Error generating report: {ex.Message}", Severity.Error);
        }
        finally
        {
            // `_loading` is cleared in `finally` so that both success and failure leave the page
            // out of the loading state. Otherwise an exception would leave the progress bar in
            // place of the report.
            _loading = false;
        }
    }
}
