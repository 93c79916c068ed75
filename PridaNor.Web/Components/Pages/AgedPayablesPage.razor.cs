/*
 * Renders an aged payables report page where the user picks an as-of date, presses Generate, and
 * sees a table of per-vendor amounts split into age buckets with column totals.
 * GenerateReportAsync fetches the rows from IReportService and stores them in _items, toggling
 * _loading around the call. BuildRenderTree reads the same three fields: _asOfDate feeds the date
 * picker and the button's disabled state, _loading shows a progress bar, and _items drives the
 * table. Before the first successful load _items is null, so only the heading, picker and button
 * appear. A failed load is reported through the snackbar and leaves any earlier rows in place.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Shared.Constants;

namespace PridaNor.Web.Components.Pages;

/// <summary>
/// Makes the component reachable at this path with no route parameters, so a fresh instance starts
/// from the field initializers below: today's date, not loading, and no rows.
/// </summary>
[Route("/reports/aged-payables")]
public class AgedPayablesPage : ComponentBase
{
    /// <summary>
    /// The null! initializers only silence nullable warnings; Blazor fills injected properties
    /// before the component's lifecycle runs, so both services are set by the time a render or
    /// click handler uses them.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IReportService ReportService { get; set; } = null!;

    /// <summary>
    /// Starts at DateTime.Today, which is the local date of the machine running this code. It is
    /// nullable because the picker can clear it, and a null value disables the Generate button.
    /// </summary>
    private DateTime? _asOfDate = DateTime.Today;
    /// <summary>
    /// True only while GenerateReportAsync is awaiting the report service; while set, the progress
    /// bar replaces the table and the button is disabled.
    /// </summary>
    private bool _loading = false;
    /// <summary>
    /// Null until the first successful load and then replaced by each later successful load. An
    /// empty list still renders the table, with its no-records message.
    /// </summary>
    private IReadOnlyList<AgedItemDto>? _items;

    /// <summary>
    /// Each integer passed to the builder is a sequence number Blazor uses to match frames between
    /// renders, so each must stay a fixed literal tied to its position in the code rather than a
    /// value computed at runtime. Inside child content the builder parameter is renamed per nesting
    /// level, such as __builder2 and __builder3, so each fragment writes to its own builder.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Page heading, rendered as an h4-style MudText with bottom margin.
        __builder.OpenComponent<global::MudBlazor.MudText>(0);
        __builder.AddComponentParameter(1, "Typo", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Typo>(global::MudBlazor.Typo.h4));
        __builder.AddComponentParameter(2, "Class", "mb-4");
        __builder.AddAttribute(3, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddContent(4, "Aged Payables");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(5, "\n\n");
        // One grid row holding the date picker and the Generate button, full width on extra-small
        // screens and 4 and 2 columns wide from the small breakpoint up.
        __builder.OpenComponent<global::MudBlazor.MudGrid>(6);
        __builder.AddComponentParameter(7, "Class", "mb-4");
        __builder.AddAttribute(8, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<global::MudBlazor.MudItem>(9);
            __builder2.AddComponentParameter(10, "xs", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(12));
            __builder2.AddComponentParameter(11, "sm", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(4));
            __builder2.AddAttribute(12, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenComponent<global::MudBlazor.MudDatePicker>(13);
                __builder3.AddComponentParameter(14, "Label", "As of Date");
                __builder3.AddComponentParameter(15, "Variant", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Outlined));
                // The displayed date format comes from AccountingConstants.DateFormat; it changes
                // only how the date is shown, not the DateTime value passed to the report service.
                __builder3.AddComponentParameter(16, "DateFormat", AccountingConstants.DateFormat);
                // Date and DateChanged together form a two-way binding: the picker shows
                // _asOfDate, and each change writes the new value straight back into the field.
                __builder3.AddComponentParameter(17, "Date", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<global::System.DateTime>>(_asOfDate));
                // The callback is created with this component as its receiver, so a change
                // re-renders the page and re-evaluates the button's Disabled expression. For
                // example, clearing the picker sets _asOfDate to null, which disables Generate on
                // that same render.
                __builder3.AddComponentParameter(18, "DateChanged", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<System.Nullable<global::System.DateTime>>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Nullable<global::System.DateTime>>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _asOfDate = __value, _asOfDate))));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(19, "\n    ");
            __builder2.OpenComponent<global::MudBlazor.MudItem>(20);
            __builder2.AddComponentParameter(21, "xs", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(12));
            __builder2.AddComponentParameter(22, "sm", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(2));
            // Flex with end alignment lines the button up with the bottom of the date picker next
            // to it.
            __builder2.AddComponentParameter(23, "Class", "d-flex align-end");
            __builder2.AddAttribute(24, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenComponent<global::MudBlazor.MudButton>(25);
                __builder3.AddComponentParameter(26, "Variant", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Filled));
                __builder3.AddComponentParameter(27, "Color", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(global::MudBlazor.Color.Primary));
                // Because the handler returns a Task, ComponentBase renders once when
                // GenerateReportAsync first awaits, when _loading is already true, and again when
                // it completes. That first render is what makes the progress bar and disabled
                // button appear during the call.
                __builder3.AddComponentParameter(28, "OnClick", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, GenerateReportAsync)));
                __builder3.AddComponentParameter(29, "FullWidth", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                // Blocks clicks while no date is chosen or a report is loading. GenerateReportAsync
                // still checks both itself.
                __builder3.AddComponentParameter(30, "Disabled", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(!_asOfDate.HasValue || _loading));
                __builder3.AddAttribute(31, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    __builder4.AddMarkupContent(32, "\n            Generate\n        ");
                }
                ));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        // Loading is checked first, so a reload hides the previous table behind the progress bar
        // until the call ends. If neither branch applies, nothing is drawn below the grid.
        if (_loading)
        {
            // Indeterminate because the report call gives no progress figures, only start and
            // finish.
            __builder.OpenComponent<global::MudBlazor.MudProgressLinear>(33);
            __builder.AddComponentParameter(34, "Color", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(global::MudBlazor.Color.Primary));
            __builder.AddComponentParameter(35, "Indeterminate", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(36, "Class", "mb-4");
            __builder.CloseComponent();
        }
        else if (_items != null)
        {
            // Typed to AgedItemDto so RowTemplate receives each row as context; Items is _items,
            // which this branch only reaches when it is non-null.
            __builder.OpenComponent<global::MudBlazor.MudTable<PridaNor.Application.DTOs.AgedItemDto>>(37);
            __builder.AddComponentParameter(38, "Items", _items); __builder.AddComponentParameter(39, "Hover", true); __builder.AddComponentParameter(40, "Striped", true); __builder.AddComponentParameter(41, "Dense", true); __builder.AddComponentParameter(42, "Bordered", true);
            // Six header cells in order Vendor, Current, 1-30, 31-60, 61-90, Over 90, Total;
            // RowTemplate and FooterContent must keep the same order and count or columns will
            // misalign.
            __builder.AddComponentParameter(43, "HeaderContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::MudBlazor.MudTh>(44);
                __builder2.AddAttribute(45, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(46, "Vendor");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(47, "\n            ");
                __builder2.OpenComponent<global::MudBlazor.MudTh>(48);
                // Amount headers are right-aligned to match the right-aligned numeric cells below
                // them.
                __builder2.AddComponentParameter(49, "Style", "text-align:right");
                __builder2.AddAttribute(50, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(51, "Current");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(52, "\n            ");
                __builder2.OpenComponent<global::MudBlazor.MudTh>(53);
                __builder2.AddComponentParameter(54, "Style", "text-align:right");
                __builder2.AddAttribute(55, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(56, "1-30 Days");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(57, "\n            ");
                __builder2.OpenComponent<global::MudBlazor.MudTh>(58);
                __builder2.AddComponentParameter(59, "Style", "text-align:right");
                __builder2.AddAttribute(60, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(61, "31-60 Days");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(62, "\n            ");
                __builder2.OpenComponent<global::MudBlazor.MudTh>(63);
                __builder2.AddComponentParameter(64, "Style", "text-align:right");
                __builder2.AddAttribute(65, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(66, "61-90 Days");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(67, "\n            ");
                __builder2.OpenComponent<global::MudBlazor.MudTh>(68);
                __builder2.AddComponentParameter(69, "Style", "text-align:right");
                __builder2.AddAttribute(70, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(71, "Over 90 Days");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(72, "\n            ");
                __builder2.OpenComponent<global::MudBlazor.MudTh>(73);
                __builder2.AddComponentParameter(74, "Style", "text-align:right");
                __builder2.AddAttribute(75, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(76, "Total");
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            // Called once per item with the row as context. Amounts use the N2 format, which
            // groups thousands and keeps two decimals under the current culture, so 1234.5 shows
            // as 1,234.50 in an en-US culture.
            __builder.AddComponentParameter(77, "RowTemplate", (global::Microsoft.AspNetCore.Components.RenderFragment<PridaNor.Application.DTOs.AgedItemDto>)((context) => (__builder2) => {
                __builder2.OpenComponent<global::MudBlazor.MudTd>(78);
                // DataLabel is the caption MudTable shows next to a cell's value when it stacks
                // rows for narrow screens, so each label repeats its column's header text.
                __builder2.AddComponentParameter(79, "DataLabel", "Vendor");
                __builder2.AddAttribute(80, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(81, context.ContactName);
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(82, "\n            ");
                __builder2.OpenComponent<global::MudBlazor.MudTd>(83);
                __builder2.AddComponentParameter(84, "DataLabel", "Current");
                __builder2.AddComponentParameter(85, "Style", "text-align:right");
                __builder2.AddAttribute(86, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    // Each bucket value is displayed as the DTO supplies it; this page does no
                    // ageing arithmetic of its own.
                    __builder3.AddContent(87, context.Current.ToString("N2"));
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(88, "\n            ");
                __builder2.OpenComponent<global::MudBlazor.MudTd>(89);
                __builder2.AddComponentParameter(90, "DataLabel", "1-30 Days");
                __builder2.AddComponentParameter(91, "Style", "text-align:right");
                __builder2.AddAttribute(92, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(93, context.Days1To30.ToString("N2"));
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(94, "\n            ");
                __builder2.OpenComponent<global::MudBlazor.MudTd>(95);
                __builder2.AddComponentParameter(96, "DataLabel", "31-60 Days");
                __builder2.AddComponentParameter(97, "Style", "text-align:right");
                __builder2.AddAttribute(98, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(99, context.Days31To60.ToString("N2"));
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(100, "\n            ");
                __builder2.OpenComponent<global::MudBlazor.MudTd>(101);
                __builder2.AddComponentParameter(102, "DataLabel", "61-90 Days");
                __builder2.AddComponentParameter(103, "Style", "text-align:right");
                __builder2.AddAttribute(104, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(105, context.Days61To90.ToString("N2"));
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(106, "\n            ");
                __builder2.OpenComponent<global::MudBlazor.MudTd>(107);
                __builder2.AddComponentParameter(108, "DataLabel", "Over 90 Days");
                __builder2.AddComponentParameter(109, "Style", "text-align:right");
                __builder2.AddAttribute(110, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(111, context.Over90Days.ToString("N2"));
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(112, "\n            ");
                // The row total is the DTO's own Total field, shown in bold; the page does not add
                // up the four bucket values to check it.
                __builder2.OpenComponent<global::MudBlazor.MudTd>(113);
                __builder2.AddComponentParameter(114, "DataLabel", "Total");
                __builder2.AddComponentParameter(115, "Style", "text-align:right");
                __builder2.AddAttribute(116, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(117, "strong");
                    __builder3.AddContent(118, context.Total.ToString("N2"));
                    __builder3.CloseElement();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            // Footer sums are computed with LINQ over _items on every render rather than stored.
            // An empty list sums to zero and shows 0.00. For example, two rows with Current values
            // 100 and 50.25 give a footer of 150.25.
            __builder.AddComponentParameter(119, "FooterContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::MudBlazor.MudTd>(120);
                __builder2.AddAttribute(121, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    // Label cell under the Vendor column, so the sums below line up with their
                    // headers.
                    __builder3.AddMarkupContent(122, "<strong>Totals</strong>");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(123, "\n            ");
                __builder2.OpenComponent<global::MudBlazor.MudTd>(124);
                __builder2.AddComponentParameter(125, "Style", "text-align:right");
                __builder2.AddAttribute(126, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(127, "strong");
                    // Each footer cell sums one field across all rows, using the same N2 format as
                    // the rows.
                    __builder3.AddContent(128, _items.Sum(i => i.Current).ToString("N2"));
                    __builder3.CloseElement();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(129, "\n            ");
                __builder2.OpenComponent<global::MudBlazor.MudTd>(130);
                __builder2.AddComponentParameter(131, "Style", "text-align:right");
                __builder2.AddAttribute(132, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(133, "strong");
                    __builder3.AddContent(134, _items.Sum(i => i.Days1To30).ToString("N2"));
                    __builder3.CloseElement();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(135, "\n            ");
                __builder2.OpenComponent<global::MudBlazor.MudTd>(136);
                __builder2.AddComponentParameter(137, "Style", "text-align:right");
                __builder2.AddAttribute(138, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(139, "strong");
                    __builder3.AddContent(140, _items.Sum(i => i.Days31To60).ToString("N2"));
                    __builder3.CloseElement();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(141, "\n            ");
                __builder2.OpenComponent<global::MudBlazor.MudTd>(142);
                __builder2.AddComponentParameter(143, "Style", "text-align:right");
                __builder2.AddAttribute(144, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(145, "strong");
                    __builder3.AddContent(146, _items.Sum(i => i.Days61To90).ToString("N2"));
                    __builder3.CloseElement();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(147, "\n            ");
                __builder2.OpenComponent<global::MudBlazor.MudTd>(148);
                __builder2.AddComponentParameter(149, "Style", "text-align:right");
                __builder2.AddAttribute(150, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(151, "strong");
                    __builder3.AddContent(152, _items.Sum(i => i.Over90Days).ToString("N2"));
                    __builder3.CloseElement();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(153, "\n            ");
                __builder2.OpenComponent<global::MudBlazor.MudTd>(154);
                __builder2.AddComponentParameter(155, "Style", "text-align:right");
                __builder2.AddAttribute(156, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(157, "strong");
                    // Grand total sums each row's Total field, not the footer's bucket sums, so it
                    // reflects whatever totals the service returned.
                    __builder3.AddContent(158, _items.Sum(i => i.Total).ToString("N2"));
                    __builder3.CloseElement();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            // Shown inside the table when the service returned an empty list, as opposed to the
            // null case before any load, where no table is rendered at all.
            __builder.AddComponentParameter(159, "NoRecordsContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::MudBlazor.MudText>(160);
                __builder2.AddComponentParameter(161, "Class", "pa-4");
                __builder2.AddAttribute(162, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(163, "No outstanding payables found.");
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// Handles a Generate click: checks its preconditions, marks loading, awaits the report for the
    /// chosen date, and clears loading whatever the outcome. The surrounding event callback
    /// triggers the renders, so this method never calls StateHasChanged itself.
    /// </summary>
    private async Task GenerateReportAsync()
    {
        // Guards against the button being triggered with no date, or while a report is loading,
        // for example if the disabled state and the value briefly disagree. Returns without
        // touching _loading or _items.
        if (_asOfDate is null || _loading) return;

        // Set before the await so the render at the first yield shows the progress bar, and so a
        // second click arriving meanwhile is rejected by the guard above.
        _loading = true;
        try
        {
            // .Value cannot throw here because the guard returned on null. _items is assigned only
            // when the call completes without throwing, so a failed call leaves the earlier rows
            // untouched.
            _items = await ReportService.GetAgedPayablesAsync(_asOfDate.Value);
        }
        catch (Exception ex)
        {
            // Catching here keeps the exception from reaching the framework's error handling; the
            // user sees the exception's Message in an error snackbar and the page stays usable.
            Snackbar.Add($"Error generating report: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Runs on success and failure alike, so the button is re-enabled and the table or
            // blank area returns on the render that follows the handler's completion.
            _loading = false;
        }
    }
}
