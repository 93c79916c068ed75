/*
 * Renders a cash flow report page whose markup is built by hand in BuildRenderTree rather than
 * from a template. The user picks a start date and an end date, each bound both ways to the
 * _startDate and _endDate fields through DateChanged callbacks, and presses Generate, which runs
 * GenerateReportAsync. That method asks the injected report service for a CashFlowDto and stores
 * it in _report, setting _loading around the call so a render during the wait shows a progress bar
 * instead of the report. The report view shows the opening balance, the three activity totals
 * coloured by sign, and the net flow and closing balance, all read straight from the returned
 * object.
 */
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System;
using System.Threading.Tasks;
using PridaNor.Shared.Constants;

namespace PridaNor.Web.Components.Pages
{
    /// <summary>
    /// The page is served at /reports/cash-flow and has no [Parameter] properties, so nothing from
    /// the route or query string reaches it.
    /// </summary>
    [Route("/reports/cash-flow")]
    public class CashFlowPage : ComponentBase
    {
        /// <summary>
        /// Used only to report failures from GenerateReportAsync; the null! initialiser only
        /// silences nullable warnings until the framework injects the service, which happens before
        /// the first render.
        /// </summary>
        [Inject]
        private ISnackbar Snackbar { get; set; } = null!;

        /// <summary>
        /// Source of the report data; GenerateReportAsync is its only caller on this page.
        /// </summary>
        [Inject]
        private IReportService ReportService { get; set; } = null!;

        /// <summary>
        /// The defaults give a year-to-date range: for a page opened in year Y, the range runs from
        /// 1 January of Y to today. Both values are computed once, when the component instance is
        /// created, not on each render. They are nullable because the date pickers can clear them,
        /// and a cleared value disables Generate.
        /// </summary>
        private DateTime? _startDate = new DateTime(DateTime.Today.Year, 1, 1);
        private DateTime? _endDate = DateTime.Today;
        /// <summary>
        /// True only while GenerateReportAsync is awaiting the service; while it is set, the render
        /// shows the progress bar and hides any report.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Null until the first successful generation. After that it keeps the last good result,
        /// because a failed call never assigns it.
        /// </summary>
        private CashFlowDto? _report;

        /// <summary>
        /// Every frame gets a literal sequence number that Blazor's diff uses to match frames
        /// between renders, so the numbers must stay fixed constants that rise in source order;
        /// computing them or sharing one across a loop would make the diff rebuild or mismatch
        /// content. Each Open call must pair with exactly one Close call, and each nested
        /// RenderFragment lambda writes the child's content into the builder it is handed.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", Typo.h4);
            builder.AddComponentParameter(2, "Class", "mb-4");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(4, "Cash Flow Statement");
            }));
            builder.CloseComponent();
            // Whitespace text frames like this one only carry the spacing of equivalent markup;
            // they hold no data.
            builder.AddMarkupContent(5, "\n\n");

            // On extra-small screens each item takes all 12 columns and stacks. From the sm
            // breakpoint up, the two pickers take 4 columns each and the button 2, leaving 2 of
            // the 12 columns empty.
            builder.OpenComponent<MudGrid>(6);
            builder.AddComponentParameter(7, "Class", "mb-4");
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(9);
                grid.AddComponentParameter(10, "xs", 12);
                grid.AddComponentParameter(11, "sm", 4);
                grid.AddAttribute(12, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudDatePicker>(13);
                    item.AddComponentParameter(14, "Label", "Start Date");
                    item.AddComponentParameter(15, "Variant", Variant.Outlined);
                    item.AddComponentParameter(16, "DateFormat", AccountingConstants.DateFormat);
                    item.AddComponentParameter(17, "Date", _startDate);
                    // The callback is created with this as its receiver, so after it stores the
                    // value ComponentBase re-renders the page, which re-evaluates the button's
                    // Disabled flag against the new date.
                    item.AddComponentParameter(18, "DateChanged",
                        EventCallback.Factory.Create<DateTime?>(this, value => _startDate = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
                grid.AddMarkupContent(19, "\n    ");

                grid.OpenComponent<MudItem>(20);
                grid.AddComponentParameter(21, "xs", 12);
                grid.AddComponentParameter(22, "sm", 4);
                grid.AddAttribute(23, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudDatePicker>(24);
                    item.AddComponentParameter(25, "Label", "End Date");
                    item.AddComponentParameter(26, "Variant", Variant.Outlined);
                    item.AddComponentParameter(27, "DateFormat", AccountingConstants.DateFormat);
                    item.AddComponentParameter(28, "Date", _endDate);
                    item.AddComponentParameter(29, "DateChanged",
                        EventCallback.Factory.Create<DateTime?>(this, value => _endDate = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
                grid.AddMarkupContent(30, "\n    ");

                grid.OpenComponent<MudItem>(31);
                grid.AddComponentParameter(32, "xs", 12);
                grid.AddComponentParameter(33, "sm", 2);
                // d-flex align-end places the button at the bottom edge of its grid cell rather
                // than the top.
                grid.AddComponentParameter(34, "Class", "d-flex align-end");
                grid.AddAttribute(35, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudButton>(36);
                    item.AddComponentParameter(37, "Variant", Variant.Filled);
                    item.AddComponentParameter(38, "Color", Color.Primary);
                    // The method group is wrapped as the click handler even though
                    // GenerateReportAsync takes no MouseEventArgs. The framework awaits the
                    // returned task and re-renders the page when the task first yields and again
                    // when it completes.
                    item.AddComponentParameter(39, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, GenerateReportAsync));
                    item.AddComponentParameter(40, "FullWidth", true);
                    // The button is disabled whenever either date is cleared. GenerateReportAsync
                    // repeats the same check, so a click can never send a null date to the
                    // service.
                    item.AddComponentParameter(41, "Disabled", !_startDate.HasValue || !_endDate.HasValue);
                    item.AddAttribute(42, "ChildContent", (RenderFragment)(button =>
                    {
                        button.AddMarkupContent(43, "\n            Generate\n        ");
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            builder.CloseComponent();

            // Loading takes priority over an existing report: while a new report is being
            // generated, the previous one is hidden, and it reappears unchanged if that call
            // fails.
            if (_loading)
            {
                builder.OpenComponent<MudProgressLinear>(44);
                builder.AddComponentParameter(45, "Color", Color.Primary);
                builder.AddComponentParameter(46, "Indeterminate", true);
                builder.AddComponentParameter(47, "Class", "mb-4");
                builder.CloseComponent();
            }
            else if (_report != null)
            {
                // Reached only with a non-null _report. The nested fragments below dereference
                // _report without their own null check and rely on this branch.
                builder.OpenComponent<MudPaper>(48);
                builder.AddComponentParameter(49, "Elevation", 2);
                builder.AddComponentParameter(50, "Class", "pa-6");
                builder.AddAttribute(51, "ChildContent", (RenderFragment)(paper =>
                {
                    paper.OpenComponent<MudText>(52);
                    paper.AddComponentParameter(53, "Typo", Typo.subtitle1);
                    paper.AddComponentParameter(54, "Class", "mb-2");
                    paper.AddAttribute(55, "ChildContent", (RenderFragment)(period =>
                    {
                        period.AddMarkupContent(56, "\n            Period: ");
                        // The period is taken from the DTO, not from the pickers, so it shows the
                        // range the service reported even if the pickers were changed after
                        // generating.
                        period.AddContent(57, _report.StartDate.ToString(AccountingConstants.DateFormat));
                        period.AddContent(58, " to ");
                        period.AddContent(59, _report.EndDate.ToString(AccountingConstants.DateFormat));
                    }));
                    paper.CloseComponent();
                    paper.AddMarkupContent(60, "\n        ");

                    paper.OpenComponent<MudDivider>(61);
                    paper.AddComponentParameter(62, "Class", "mb-4");
                    paper.CloseComponent();
                    paper.AddMarkupContent(63, "\n\n        \n        ");

                    // Opening balance
                    paper.OpenComponent<MudPaper>(64);
                    // The opening balance sits in a flat card with no sign colouring, unlike the
                    // three activity rows below.
                    paper.AddComponentParameter(65, "Elevation", 0);
                    paper.AddComponentParameter(66, "Class", "pa-3 mb-4");
                    paper.AddComponentParameter(67, "Style", "background: #E3F2FD;");
                    paper.AddAttribute(68, "ChildContent", (RenderFragment)(box =>
                    {
                        box.OpenComponent<MudText>(69);
                        box.AddComponentParameter(70, "Typo", Typo.caption);
                        box.AddAttribute(71, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(72, "Opening Cash Balance");
                        }));
                        box.CloseComponent();
                        box.AddMarkupContent(73, "\n            ");
                        box.OpenComponent<MudText>(74);
                        box.AddComponentParameter(75, "Typo", Typo.h5);
                        box.AddAttribute(76, "ChildContent", (RenderFragment)(text =>
                        {
                            // "N2" formats with the current culture's group and decimal separators
                            // and two decimals; for example, 1234.5 becomes 1,234.50 under en-US,
                            // and a negative value keeps its minus sign.
                            text.AddContent(77, _report.OpeningBalance.ToString("N2"));
                        }));
                        box.CloseComponent();
                    }));
                    paper.CloseComponent();
                    paper.AddMarkupContent(78, "\n\n        \n        ");

                    // Operating activities
                    paper.OpenComponent<MudPaper>(79);
                    paper.AddComponentParameter(80, "Elevation", 0);
                    paper.AddComponentParameter(81, "Class", "pa-4 mb-3");
                    paper.AddComponentParameter(82, "Style", "border-left: 4px solid var(--mud-palette-primary);");
                    paper.AddAttribute(83, "ChildContent", (RenderFragment)(box =>
                    {
                        box.OpenComponent<MudText>(84);
                        box.AddComponentParameter(85, "Typo", Typo.h6);
                        box.AddComponentParameter(86, "Color", Color.Primary);
                        box.AddAttribute(87, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(88, "Operating Activities");
                        }));
                        box.CloseComponent();
                        box.AddMarkupContent(89, "\n            ");
                        box.OpenComponent<MudText>(90);
                        box.AddComponentParameter(91, "Typo", Typo.h5);
                        box.AddComponentParameter(92, "Class", "mt-2");
                        // Colour follows the sign, and zero counts as green because the test is >=
                        // 0: -0.01 shows red and 0 shows green. The investing and financing rows
                        // below use the same rule on their own totals.
                        box.AddComponentParameter(93, "Style", "color: " + (_report.OperatingActivities >= 0 ? "green" : "red"));
                        box.AddAttribute(94, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(95, _report.OperatingActivities.ToString("N2"));
                        }));
                        box.CloseComponent();
                    }));
                    paper.CloseComponent();
                    paper.AddMarkupContent(96, "\n\n        \n        ");

                    // Investing activities
                    paper.OpenComponent<MudPaper>(97);
                    paper.AddComponentParameter(98, "Elevation", 0);
                    paper.AddComponentParameter(99, "Class", "pa-4 mb-3");
                    paper.AddComponentParameter(100, "Style", "border-left: 4px solid var(--mud-palette-secondary);");
                    paper.AddAttribute(101, "ChildContent", (RenderFragment)(box =>
                    {
                        box.OpenComponent<MudText>(102);
                        box.AddComponentParameter(103, "Typo", Typo.h6);
                        box.AddComponentParameter(104, "Color", Color.Secondary);
                        box.AddAttribute(105, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(106, "Investing Activities");
                        }));
                        box.CloseComponent();
                        box.AddMarkupContent(107, "\n            ");
                        box.OpenComponent<MudText>(108);
                        box.AddComponentParameter(109, "Typo", Typo.h5);
                        box.AddComponentParameter(110, "Class", "mt-2");
                        box.AddComponentParameter(111, "Style", "color: " + (_report.InvestingActivities >= 0 ? "green" : "red"));
                        box.AddAttribute(112, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(113, _report.InvestingActivities.ToString("N2"));
                        }));
                        box.CloseComponent();
                    }));
                    paper.CloseComponent();
                    paper.AddMarkupContent(114, "\n\n        \n        ");

                    // Financing activities
                    paper.OpenComponent<MudPaper>(115);
                    paper.AddComponentParameter(116, "Elevation", 0);
                    paper.AddComponentParameter(117, "Class", "pa-4 mb-3");
                    paper.AddComponentParameter(118, "Style", "border-left: 4px solid var(--mud-palette-tertiary);");
                    paper.AddAttribute(119, "ChildContent", (RenderFragment)(box =>
                    {
                        box.OpenComponent<MudText>(120);
                        box.AddComponentParameter(121, "Typo", Typo.h6);
                        box.AddComponentParameter(122, "Color", Color.Tertiary);
                        box.AddAttribute(123, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(124, "Financing Activities");
                        }));
                        box.CloseComponent();
                        box.AddMarkupContent(125, "\n            ");
                        box.OpenComponent<MudText>(126);
                        box.AddComponentParameter(127, "Typo", Typo.h5);
                        box.AddComponentParameter(128, "Class", "mt-2");
                        box.AddComponentParameter(129, "Style", "color: " + (_report.FinancingActivities >= 0 ? "green" : "red"));
                        box.AddAttribute(130, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(131, _report.FinancingActivities.ToString("N2"));
                        }));
                        box.CloseComponent();
                    }));
                    paper.CloseComponent();
                    paper.AddMarkupContent(132, "\n\n        ");

                    // A full-width divider separates the three activity totals from the two
                    // summary figures below.
                    paper.OpenComponent<MudDivider>(133);
                    paper.AddComponentParameter(134, "Class", "my-4");
                    paper.AddComponentParameter(135, "DividerType", DividerType.FullWidth);
                    paper.CloseComponent();
                    paper.AddMarkupContent(136, "\n\n        \n        ");

                    // Totals
                    paper.OpenComponent<MudGrid>(137);
                    // The two summary cards split the row equally from the sm breakpoint up and
                    // stack on extra-small screens.
                    paper.AddAttribute(138, "ChildContent", (RenderFragment)(totals =>
                    {
                        totals.OpenComponent<MudItem>(139);
                        totals.AddComponentParameter(140, "xs", 12);
                        totals.AddComponentParameter(141, "sm", 6);
                        totals.AddAttribute(142, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudPaper>(143);
                            item.AddComponentParameter(144, "Elevation", 0);
                            item.AddComponentParameter(145, "Class", "pa-3");
                            item.AddComponentParameter(146, "Style", "background: #FFF3E0;");
                            item.AddAttribute(147, "ChildContent", (RenderFragment)(box =>
                            {
                                box.OpenComponent<MudText>(148);
                                box.AddComponentParameter(149, "Typo", Typo.caption);
                                box.AddAttribute(150, "ChildContent", (RenderFragment)(text =>
                                {
                                    text.AddContent(151, "Net Cash Flow");
                                }));
                                box.CloseComponent();
                                box.AddMarkupContent(152, "\n                    ");
                                box.OpenComponent<MudText>(153);
                                box.AddComponentParameter(154, "Typo", Typo.h5);
                                box.AddAttribute(155, "ChildContent", (RenderFragment)(text =>
                                {
                                    // Net cash flow is shown exactly as the service supplied it;
                                    // the page does no arithmetic on any figure and never combines
                                    // the three activity totals itself.
                                    text.AddContent(156, _report.NetCashFlow.ToString("N2"));
                                }));
                                box.CloseComponent();
                            }));
                            item.CloseComponent();
                        }));
                        totals.CloseComponent();
                        totals.AddMarkupContent(157, "\n            ");

                        totals.OpenComponent<MudItem>(158);
                        totals.AddComponentParameter(159, "xs", 12);
                        totals.AddComponentParameter(160, "sm", 6);
                        totals.AddAttribute(161, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudPaper>(162);
                            item.AddComponentParameter(163, "Elevation", 0);
                            item.AddComponentParameter(164, "Class", "pa-3");
                            item.AddComponentParameter(165, "Style", "background: #E8F5E9;");
                            item.AddAttribute(166, "ChildContent", (RenderFragment)(box =>
                            {
                                box.OpenComponent<MudText>(167);
                                box.AddComponentParameter(168, "Typo", Typo.caption);
                                box.AddAttribute(169, "ChildContent", (RenderFragment)(text =>
                                {
                                    text.AddContent(170, "Closing Cash Balance");
                                }));
                                box.CloseComponent();
                                box.AddMarkupContent(171, "\n                    ");
                                box.OpenComponent<MudText>(172);
                                box.AddComponentParameter(173, "Typo", Typo.h5);
                                box.AddAttribute(174, "ChildContent", (RenderFragment)(text =>
                                {
                                    // The closing balance likewise comes straight from the DTO
                                    // rather than being computed here as the opening balance plus
                                    // the net flow.
                                    text.AddContent(175, _report.ClosingBalance.ToString("N2"));
                                }));
                                box.CloseComponent();
                            }));
                            item.CloseComponent();
                        }));
                        totals.CloseComponent();
                    }));
                    paper.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Runs on the Generate click, and the order of steps matters. _loading is set before the
        /// await, so the render ComponentBase performs when the call first yields shows the
        /// progress bar. It is cleared in finally, so the render after completion shows either the
        /// new report or, on error, the previous one. If the service completes without yielding,
        /// only the final render happens and the progress bar never appears.
        /// </summary>
        private async Task GenerateReportAsync()
        {
            // This guard repeats the button's Disabled rule; with either date missing it returns
            // before touching _loading or calling the service.
            if (!_startDate.HasValue || !_endDate.HasValue) return;

            _loading = true;
            try
            {
                // On success the new DTO replaces any earlier report. On an exception the
                // assignment never happens, so _report keeps its prior value, or stays null if no
                // report has been generated yet.
                _report = await ReportService.GetCashFlowAsync(
                    _startDate.Value,
                    _endDate.Value);
            }
            catch (Exception ex)
            {
                // Every exception type is caught here, so a failure appears only as an error
                // snackbar carrying the exception's message and is not passed on to the
                // framework's error handling.
                Snackbar.Add($"Error generating report: {ex.Message}", Severity.Error);
            }
            finally
            {
                // Resetting the flag in finally covers success and failure alike; without it, an
                // exception would leave the page stuck showing the progress bar with no way to see
                // the report again.
                _loading = false;
            }
        }
    }
}
