/*
 * Renders the IRAS forms page at /tax/iras directly through RenderTreeBuilder calls, showing a
 * fixed list of forms and a table of GST returns loaded from a repository. BuildRenderTree always
 * draws the heading and the forms panel, and it swaps a progress bar for the filings table once
 * _loading turns false. OnInitializedAsync loads every GST return, sorts them with the latest
 * period end first, and clears _loading in a finally block, so the page leaves the loading state
 * even when the load fails. Load failures are reported through the snackbar. The rendering helpers
 * wrap their output in regions or child fragments so that their fixed sequence numbers never
 * collide with the caller's.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using PridaNor.Shared.Constants;

namespace PridaNor.Web.Components.Pages;

[Route("/tax/iras")]
public class IrasFormsPage : ComponentBase
{
    private const string FormIcon = Icons.Material.Filled.Description;
    private const string OpenIcon = Icons.Material.Filled.OpenInNew;
    private const string LockIcon = Icons.Material.Filled.Lock;

    /// <summary>
    /// A null Href marks a form as unavailable. RenderFormItem then disables its button and shows
    /// the lock icon with "Coming Soon". Only the first entry carries a link.
    /// </summary>
    private static readonly (string Title, string Description, string? Href)[] AvailableForms =
    {
        ("GST F5 Return", "Quarterly GST filing form", "/tax/gst"),
        ("GST F7 Return", "Application for special GST schemes", null),
        ("Form C-S / Form C", "Corporate income tax return", null),
        ("Estimated Chargeable Income (ECI)", "Annual ECI declaration", null)
    };

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private IRepository<GstReturn> GstReturnRepo { get; set; } = null!;

    /// <summary>
    /// Starts true so that the first render, which happens before OnInitializedAsync completes,
    /// shows the progress bar instead of an empty table.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Starts empty, so a failed load still renders the table and falls through to its
    /// NoRecordsContent message.
    /// </summary>
    private List<GstReturn> _gstReturns = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are hardcoded literals in source order, which the renderer's diff uses
        // to match frames between renders. They must not be computed from data.
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h4);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, "IRAS Forms")));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(4);
        builder.AddComponentParameter(5, "Elevation", 2);
        builder.AddComponentParameter(6, "Class", "pa-6");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)RenderFormsList);
        builder.CloseComponent();

        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(8);
            builder.AddComponentParameter(9, "Color", Color.Primary);
            builder.AddComponentParameter(10, "Indeterminate", true);
            builder.AddComponentParameter(11, "Class", "mt-4 mb-4");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudPaper>(12);
            builder.AddComponentParameter(13, "Elevation", 2);
            builder.AddComponentParameter(14, "Class", "pa-6 mt-4");
            builder.AddComponentParameter(15, "ChildContent", (RenderFragment)RenderFilings);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Writes sequences 0 to 6 into whatever builder it receives. Callers use it only at the start
    /// of a child fragment, where their own numbers begin at 10.
    /// </summary>
    private static void RenderSectionHeader(RenderTreeBuilder builder, string title)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h6);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddComponentParameter(3, "Class", "mb-3");
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(text => text.AddContent(0, title)));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(5);
        builder.AddComponentParameter(6, "Class", "mb-4");
        builder.CloseComponent();
    }

    private void RenderFormsList(RenderTreeBuilder builder)
    {
        RenderSectionHeader(builder, "Available IRAS Forms");

        // Numbering restarts at 10 to stay clear of the 0 to 6 range that RenderSectionHeader just
        // used in this same fragment.
        builder.OpenComponent<MudList<string>>(10);
        builder.AddComponentParameter(11, "Dense", true);
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(list =>
        {
            // Each iteration reuses the same sequence numbers, and the diff matches the repeated
            // frames by order. A divider is added only before the second and later items, so four
            // forms produce three dividers.
            for (var index = 0; index < AvailableForms.Length; index++)
            {
                if (index > 0)
                {
                    list.OpenComponent<MudDivider>(0);
                    list.CloseComponent();
                }

                // The for loop shares one index variable across iterations, so the item lambda
                // must capture this per-iteration copy. Reading AvailableForms[index] inside the
                // lambda at render time would see the final index of 4, which is out of range.
                var form = AvailableForms[index];
                list.OpenComponent<MudListItem<string>>(1);
                list.AddComponentParameter(2, "Icon", FormIcon);
                list.AddComponentParameter(3, "IconColor", Color.Primary);
                list.AddComponentParameter(4, "ChildContent", (RenderFragment)(item => RenderFormItem(item, form.Title, form.Description, form.Href)));
                list.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    private static void RenderFormItem(RenderTreeBuilder builder, string title, string description, string? href)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex justify-space-between align-center");
        builder.AddAttribute(2, "style", "width:100%");

        builder.OpenElement(3, "div");
        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(text => text.AddContent(0, title)));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(7);
        builder.AddComponentParameter(8, "Typo", Typo.body2);
        builder.AddComponentParameter(9, "Color", Color.Secondary);
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(text => text.AddContent(0, description)));
        builder.CloseComponent();
        builder.CloseElement();

        // For "GST F5 Return" the href "/tax/gst" gives a primary button with Href, the open icon
        // and "Open". For "GST F7 Return" the null href gives a default-coloured, disabled button
        // with the lock icon and "Coming Soon".
        var available = href != null;
        builder.OpenComponent<MudButton>(11);
        builder.AddComponentParameter(12, "Variant", Variant.Outlined);
        builder.AddComponentParameter(13, "Color", available ? Color.Primary : Color.Default);
        builder.AddComponentParameter(14, "Size", Size.Small);
        if (available)
        {
            // The two branches use distinct sequence numbers, 15 and 16, so the diff can tell an
            // Href parameter apart from a Disabled parameter.
            builder.AddComponentParameter(15, "Href", href);
        }
        else
        {
            builder.AddComponentParameter(16, "Disabled", true);
        }
        builder.AddComponentParameter(17, "StartIcon", available ? OpenIcon : LockIcon);
        builder.AddComponentParameter(18, "ChildContent", (RenderFragment)(text => text.AddContent(0, available ? "Open" : "Coming Soon")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderFilings(RenderTreeBuilder builder)
    {
        RenderSectionHeader(builder, "Recent GST Filings");

        builder.OpenComponent<MudTable<GstReturn>>(10);
        builder.AddComponentParameter(11, "Items", _gstReturns);
        builder.AddComponentParameter(12, "Hover", true);
        builder.AddComponentParameter(13, "Dense", true);
        builder.AddComponentParameter(14, "Striped", true);
        builder.AddComponentParameter(15, "Bordered", true);
        builder.AddComponentParameter(16, "HeaderContent", (RenderFragment)(header =>
        {
            RenderHeaderCell(header, 0, "Period", null);
            RenderHeaderCell(header, 1, "Status", null);
            RenderHeaderCell(header, 2, "Net GST", "text-align:right");
            RenderHeaderCell(header, 3, "Filed Date", null);
        }));
        // Given one GstReturn, this template returns the fragment for that row. Each cell goes
        // through RenderCell inside its own region, keyed by the column index.
        builder.AddComponentParameter(17, "RowTemplate", (RenderFragment<GstReturn>)(context => row =>
        {
            RenderCell(row, 0, "Period", null, cell =>
            {
                // Both period ends are formatted as an abbreviated month and a four-digit year
                // using the current culture, then joined with " - ".
                cell.AddContent(0, context.PeriodStart.ToString("MMM yyyy"));
                cell.AddContent(1, " - ");
                cell.AddContent(2, context.PeriodEnd.ToString("MMM yyyy"));
            });
            RenderCell(row, 1, "Status", null, cell =>
            {
                cell.OpenComponent<MudChip<string>>(0);
                cell.AddComponentParameter(1, "Color", (Color?)GetStatusColor(context.Status));
                cell.AddComponentParameter(2, "Size", (Size?)Size.Small);
                // Status is the GstReturnStatus enum, so AddContent writes its member name as the
                // chip text.
                cell.AddComponentParameter(3, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, context.Status)));
                cell.CloseComponent();
            });
            // "N2" gives two decimals with group separators. For example, 1234.5 becomes
            // "1,234.50" under a culture that uses commas and periods.
            RenderCell(row, 2, "Net GST", "text-align:right", cell => cell.AddContent(0, context.NetGst.ToString("N2")));
            // Returns without a filed date show "-" instead of an empty cell.
            RenderCell(row, 3, "Filed Date", null, cell => cell.AddContent(0, context.FiledDate?.ToString(AccountingConstants.DateFormat) ?? "-"));
        }));
        builder.AddComponentParameter(18, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudText>(0);
            empty.AddComponentParameter(1, "Class", "pa-4");
            empty.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "No GST filings found.")));
            empty.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private static void RenderHeaderCell(RenderTreeBuilder builder, int column, string title, string? style)
    {
        // The region gives this header cell its own sequence space, so the fixed numbers 0 to 2
        // inside can repeat for every column. The column index acts as the region's sequence in
        // the parent.
        builder.OpenRegion(column);
        builder.OpenComponent<MudTh>(0);
        if (style != null)
        {
            builder.AddComponentParameter(1, "Style", style);
        }
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, title)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderCell(RenderTreeBuilder builder, int column, string dataLabel, string? style, RenderFragment content)
    {
        // Uses the same region pattern as RenderHeaderCell. The content fragment passed in by the
        // row template is attached as the cell's ChildContent.
        builder.OpenRegion(column);
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", dataLabel);
        if (style != null)
        {
            builder.AddComponentParameter(2, "Style", style);
        }
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The component renders once while this method is awaiting and again after it returns. That
    /// second render is when _loading is false.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            var returns = await GstReturnRepo.GetAllAsync();
            // OrderByDescending is stable, so returns with equal PeriodEnd keep the order the
            // repository gave them.
            _gstReturns = returns.OrderByDescending(r => r.PeriodEnd).ToList();
        }
        catch (Exception ex)
        {
            // _gstReturns stays as the empty list it started with, so the table shows its
            // no-records message after the error is reported.
            Snackbar.Add($"Error loading filings: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Cleared in finally so that both success and failure remove the progress bar and show
            // the filings panel.
            _loading = false;
        }
    }

    /// <summary>
    /// Maps Draft to warning, Submitted to info and Approved to success. Any other status value
    /// falls back to the default colour.
    /// </summary>
    private Color GetStatusColor(Domain.Enums.GstReturnStatus status) => status switch
    {
        Domain.Enums.GstReturnStatus.Draft => Color.Warning,
        Domain.Enums.GstReturnStatus.Submitted => Color.Info,
        Domain.Enums.GstReturnStatus.Approved => Color.Success,
        _ => Color.Default
    };
}
