/*
 * Renders the aged receivables report as a Blazor page whose markup is built by hand in
 * BuildRenderTree instead of Razor syntax. The date picker writes the chosen date into _asOfDate,
 * and the Generate button runs GenerateReportAsync, which fetches rows from the report service
 * into _items while _loading is raised. Each render reads that state: it shows only the progress
 * bar while loading, or otherwise a table once _items is non-null, with one column per ageing
 * bucket and a footer of column sums. Three static helpers emit the repeated header, body and
 * footer cells, each using a fixed block of sequence numbers that starts at the value passed in.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using System.Linq;
using System.Threading.Tasks;
using PridaNor.Shared.Constants;

namespace PridaNor.Web.Components.Pages
{
    [Route("/reports/aged-receivables")]
    public class AgedReceivablesPage : ComponentBase
    {
        [Inject]
        private ISnackbar Snackbar { get; set; } = null!;

        [Inject]
        private IReportService ReportService { get; set; } = null!;

        /// <summary>
        /// Starts at today so the Generate button is enabled on first render; clearing the picker
        /// sets it to null, which disables the button.
        /// </summary>
        private DateTime? _asOfDate = DateTime.Today;
        /// <summary>
        /// Set only while the service call is pending; when true, BuildRenderTree returns right
        /// after the progress bar, so the table is hidden during the load.
        /// </summary>
        private bool _loading = false;
        /// <summary>
        /// Stays null until the first successful fetch, so no table is drawn before then. An empty
        /// list still draws the table, which then shows NoRecordsContent.
        /// </summary>
        private IReadOnlyList<AgedItemDto>? _items;

        /// <summary>
        /// Sequence numbers are fixed per source position so the renderer can diff frames between
        /// renders. The gaps after each helper call leave room for the numbers that helper
        /// consumes.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", Typo.h4);
            builder.AddComponentParameter(2, "Class", "mb-4");
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(title => title.AddContent(4, "Aged Receivables")));
            builder.CloseComponent();

            builder.OpenComponent<MudGrid>(6);
            builder.AddComponentParameter(7, "Class", "mb-4");
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(9);
                grid.AddComponentParameter(10, "xs", 12);
                grid.AddComponentParameter(11, "sm", 4);
                grid.AddComponentParameter(12, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudDatePicker>(13);
                    item.AddComponentParameter(14, "Label", "As of Date");
                    item.AddComponentParameter(15, "Variant", Variant.Outlined);
                    item.AddComponentParameter(16, "DateFormat", AccountingConstants.DateFormat);
                    // Together with DateChanged this forms a manual two-way binding: the picker
                    // reads _asOfDate and the callback writes the new value back.
                    item.AddComponentParameter(17, "Date", _asOfDate);
                    // Creating the callback with this as receiver makes the component re-render
                    // after a date change, so the button's Disabled state follows the new value.
                    item.AddComponentParameter(18, "DateChanged",
                        EventCallback.Factory.Create<DateTime?>(this, value => _asOfDate = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(20);
                grid.AddComponentParameter(21, "xs", 12);
                grid.AddComponentParameter(22, "sm", 2);
                grid.AddComponentParameter(23, "Class", "d-flex align-end");
                grid.AddComponentParameter(24, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudButton>(25);
                    item.AddComponentParameter(26, "Variant", Variant.Filled);
                    item.AddComponentParameter(27, "Color", Color.Primary);
                    // Because the receiver is this, the page re-renders once when the handler
                    // yields at its await, which shows the progress bar. It renders again when the
                    // task finishes, which shows the table or leaves the old state after an error.
                    item.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateReportAsync));
                    item.AddComponentParameter(29, "FullWidth", true);
                    item.AddComponentParameter(30, "Disabled", !_asOfDate.HasValue);
                    item.AddComponentParameter(31, "ChildContent", (RenderFragment)(button => button.AddContent(32, "Generate")));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            builder.CloseComponent();

            if (_loading)
            {
                builder.OpenComponent<MudProgressLinear>(33);
                builder.AddComponentParameter(34, "Color", Color.Primary);
                builder.AddComponentParameter(35, "Indeterminate", true);
                builder.AddComponentParameter(36, "Class", "mb-4");
                builder.CloseComponent();
                // Returning here skips the table entirely, even if _items holds an earlier result.
                return;
            }

            if (_items != null)
            {
                // The footer lambdas capture this local, so the column sums are taken over the
                // same list the table was given.
                var items = _items;

                builder.OpenComponent<MudTable<AgedItemDto>>(37);
                builder.AddComponentParameter(38, "Items", items);
                builder.AddComponentParameter(39, "Hover", true);
                builder.AddComponentParameter(40, "Striped", true);
                builder.AddComponentParameter(41, "Dense", true);
                builder.AddComponentParameter(42, "Bordered", true);
                builder.AddComponentParameter(43, "HeaderContent", (RenderFragment)(header =>
                {
                    header.OpenComponent<MudTh>(44);
                    header.AddComponentParameter(45, "ChildContent", (RenderFragment)(cell => cell.AddContent(46, "Customer")));
                    header.CloseComponent();
                    // AddAmountHeader uses sequence through sequence+3, so a call at 48 takes 48
                    // to 51 and the next call starts at 53.
                    AddAmountHeader(header, 48, "Current");
                    AddAmountHeader(header, 53, "1-30 Days");
                    AddAmountHeader(header, 58, "31-60 Days");
                    AddAmountHeader(header, 63, "61-90 Days");
                    AddAmountHeader(header, 68, "Over 90 Days");
                    AddAmountHeader(header, 73, "Total");
                }));
                // Runs once per item. AddAmountCell takes five numbers (83 to 87), leaving 89 for
                // the next bucket.
                builder.AddComponentParameter(77, "RowTemplate", (RenderFragment<AgedItemDto>)(row => rowBuilder =>
                {
                    rowBuilder.OpenComponent<MudTd>(78);
                    rowBuilder.AddComponentParameter(79, "DataLabel", "Customer");
                    rowBuilder.AddComponentParameter(80, "ChildContent", (RenderFragment)(cell => cell.AddContent(81, row.ContactName)));
                    rowBuilder.CloseComponent();
                    AddAmountCell(rowBuilder, 83, "Current", row.Current);
                    AddAmountCell(rowBuilder, 89, "1-30 Days", row.Days1To30);
                    AddAmountCell(rowBuilder, 95, "31-60 Days", row.Days31To60);
                    AddAmountCell(rowBuilder, 101, "61-90 Days", row.Days61To90);
                    AddAmountCell(rowBuilder, 107, "Over 90 Days", row.Over90Days);

                    rowBuilder.OpenComponent<MudTd>(113);
                    rowBuilder.AddComponentParameter(114, "DataLabel", "Total");
                    rowBuilder.AddComponentParameter(115, "Style", "text-align:right");
                    rowBuilder.AddComponentParameter(116, "ChildContent", (RenderFragment)(cell =>
                    {
                        cell.OpenElement(117, "strong");
                        // N2 formats with two decimals and the current culture's separators; for
                        // example 1234.5 shows as 1,234.50 under en-US.
                        cell.AddContent(118, row.Total.ToString("N2"));
                        cell.CloseElement();
                    }));
                    rowBuilder.CloseComponent();
                }));
                builder.AddComponentParameter(119, "FooterContent", (RenderFragment)(footer =>
                {
                    footer.OpenComponent<MudTd>(120);
                    // Inserted as raw markup from a fixed literal, so the bold tag is rendered
                    // rather than shown as text.
                    footer.AddComponentParameter(121, "ChildContent", (RenderFragment)(cell => cell.AddMarkupContent(122, "<strong>Totals</strong>")));
                    footer.CloseComponent();
                    // Sums are recomputed on every render. For example, Current values of 100.00
                    // and 250.50 give a footer of 350.50.
                    AddTotalCell(footer, 124, items.Sum(i => i.Current));
                    AddTotalCell(footer, 130, items.Sum(i => i.Days1To30));
                    AddTotalCell(footer, 136, items.Sum(i => i.Days31To60));
                    AddTotalCell(footer, 142, items.Sum(i => i.Days61To90));
                    AddTotalCell(footer, 148, items.Sum(i => i.Over90Days));
                    // This cell sums the rows' own Total values rather than adding up the bucket
                    // columns.
                    AddTotalCell(footer, 154, items.Sum(i => i.Total));
                }));
                builder.AddComponentParameter(159, "NoRecordsContent", (RenderFragment)(empty =>
                {
                    empty.OpenComponent<MudText>(160);
                    empty.AddComponentParameter(161, "Class", "pa-4");
                    empty.AddComponentParameter(162, "ChildContent", (RenderFragment)(text => text.AddContent(163, "No outstanding receivables found.")));
                    empty.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Right-aligns the header text to line up with the numeric cells below it and uses
        /// sequence through sequence+3.
        /// </summary>
        private static void AddAmountHeader(RenderTreeBuilder builder, int sequence, string text)
        {
            builder.OpenComponent<MudTh>(sequence);
            builder.AddComponentParameter(sequence + 1, "Style", "text-align:right");
            builder.AddComponentParameter(sequence + 2, "ChildContent", (RenderFragment)(cell => cell.AddContent(sequence + 3, text)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Label is passed as DataLabel, which MudBlazor uses as the caption when the table is
        /// stacked on narrow screens.
        /// </summary>
        private static void AddAmountCell(RenderTreeBuilder builder, int sequence, string label, decimal amount)
        {
            builder.OpenComponent<MudTd>(sequence);
            builder.AddComponentParameter(sequence + 1, "DataLabel", label);
            builder.AddComponentParameter(sequence + 2, "Style", "text-align:right");
            builder.AddComponentParameter(sequence + 3, "ChildContent", (RenderFragment)(cell => cell.AddContent(sequence + 4, amount.ToString("N2"))));
            builder.CloseComponent();
        }

        /// <summary>
        /// Footer cells get no DataLabel, unlike body cells, and show the amount in bold with the
        /// same N2 formatting.
        /// </summary>
        private static void AddTotalCell(RenderTreeBuilder builder, int sequence, decimal amount)
        {
            builder.OpenComponent<MudTd>(sequence);
            builder.AddComponentParameter(sequence + 1, "Style", "text-align:right");
            builder.AddComponentParameter(sequence + 2, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenElement(sequence + 3, "strong");
                cell.AddContent(sequence + 4, amount.ToString("N2"));
                cell.CloseElement();
            }));
            builder.CloseComponent();
        }

        private async Task GenerateReportAsync()
        {
            // The button is already disabled without a date; this guard still protects the .Value
            // access below.
            if (_asOfDate is null) return;

            _loading = true;
            try
            {
                // _items is assigned only on success, so a failed call leaves the previous report
                // (or null) in place.
                _items = await ReportService.GetAgedReceivablesAsync(_asOfDate.Value);
            }
            catch (Exception ex)
            {
                // Errors are shown as a snackbar message instead of being rethrown, so the page
                // stays usable.
                Snackbar.Add($"Error generating report: {ex.Message}", Severity.Error);
            }
            finally
            {
                // Runs on success and on failure, so the progress bar is always cleared and the
                // next render shows the table or the earlier state.
                _loading = false;
            }
        }
    }
}
