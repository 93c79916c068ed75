/*
 * Lists purchase invoices on the page routed at /invoices/purchases, with a search box, a link to
 * create a new bill and a view link on each row. OnInitializedAsync asks the injected repository
 * for purchase-type invoices, sorts them newest issue date first and then clears the loading flag.
 * BuildRenderTree shows a progress bar while that flag is set, then a table whose rows come from
 * FilteredInvoices. The search field writes each keystroke into the search string, so the filter
 * runs again on every re-render. Each row's status chip gets its colour from GetStatusColor.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Enums;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using PridaNor.Shared.Constants;

namespace PridaNor.Web.Components.Pages;

[Route("/invoices/purchases")]
public class PurchaseInvoicesPage : ComponentBase
{
    /// <summary>
    /// Builds the markup in order: heading, search and button grid, then either the progress bar or
    /// the table. The integer passed with each call is the frame's sequence number; these must stay
    /// unique and unchanged so the renderer can match frames between renders when diffing.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudBlazor.MudText>(0);
        __builder.AddComponentParameter(1, "Typo", MudBlazor.Typo.h4);
        __builder.AddComponentParameter(2, "Class", "mb-4");
        __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
        {
            __builder2.AddContent(4, "Purchase Bills");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(5, "\n\n");
        __builder.OpenComponent<MudBlazor.MudGrid>(6);
        __builder.AddComponentParameter(7, "Class", "mb-4");
        __builder.AddAttribute(8, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<MudBlazor.MudItem>(9);
            __builder2.AddComponentParameter(10, "xs", 12);
            __builder2.AddComponentParameter(11, "sm", 6);
            __builder2.AddComponentParameter(12, "md", 4);
            __builder2.AddAttribute(13, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
            {
                // The text field is bound two ways: Value feeds the current _searchString in, and
                // the ValueChanged callback writes the typed text back. The callback is created
                // against this component, so the page re-renders after each change. With Immediate
                // set, MudBlazor raises the change on each keystroke rather than on blur.
                __builder3.OpenComponent<MudBlazor.MudTextField<string>>(14); __builder3.AddComponentParameter(15, "Placeholder", "Search bills..."); __builder3.AddComponentParameter(16, "Adornment", MudBlazor.Adornment.Start); __builder3.AddComponentParameter(17, "AdornmentIcon", Icons.Material.Filled.Search); __builder3.AddComponentParameter(18, "Size", MudBlazor.Size.Medium); __builder3.AddComponentParameter(19, "Immediate", true); __builder3.AddComponentParameter(20, "Class", "mt-0"); __builder3.AddComponentParameter(21, "Value", _searchString); __builder3.AddComponentParameter(22, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _searchString = __value, _searchString))); __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(23, "\n    ");
            __builder2.OpenComponent<MudBlazor.MudItem>(24);
            __builder2.AddComponentParameter(25, "xs", 12);
            __builder2.AddComponentParameter(26, "sm", 6);
            __builder2.AddComponentParameter(27, "md", 8);
            __builder2.AddComponentParameter(28, "Class", "d-flex justify-end");
            __builder2.AddAttribute(29, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
            {
                __builder3.OpenComponent<MudBlazor.MudButton>(30);
                __builder3.AddComponentParameter(31, "Variant", MudBlazor.Variant.Filled);
                __builder3.AddComponentParameter(32, "Color", MudBlazor.Color.Primary);
                __builder3.AddComponentParameter(33, "StartIcon", Icons.Material.Filled.Add);
                // Links to the invoice creation route with the purchase type in the path, matching
                // the type this page loads.
                __builder3.AddComponentParameter(34, "Href", "/invoices/new/Purchase");
                __builder3.AddAttribute(35, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                {
                    __builder4.AddMarkupContent(36, "\n            New Bill\n        ");
                }
                ));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        // True from construction until OnInitializedAsync finishes, so the first render, made
        // while the repository call is still awaited, shows only the indeterminate bar.
        if (_loading)
        {
            __builder.OpenComponent<MudBlazor.MudProgressLinear>(37);
            __builder.AddComponentParameter(38, "Color", MudBlazor.Color.Primary);
            __builder.AddComponentParameter(39, "Indeterminate", true);
            __builder.AddComponentParameter(40, "Class", "mb-4");
            __builder.CloseComponent();
        }
        else
        {
            // Items is the filtered sequence rather than the raw list, so the table shows only
            // rows that match the current search.
            __builder.OpenComponent<MudBlazor.MudTable<PridaNor.Domain.Entities.Invoice>>(41);
            __builder.AddComponentParameter(42, "Items", FilteredInvoices); __builder.AddComponentParameter(43, "Hover", true); __builder.AddComponentParameter(44, "Striped", true); __builder.AddComponentParameter(45, "Dense", true);
            // The DataLabel values set on each cell are used when the table collapses to a stacked
            // layout below the Sm breakpoint.
            __builder.AddComponentParameter(46, "Breakpoint", MudBlazor.Breakpoint.Sm); __builder.AddComponentParameter(47, "Loading", _loading); __builder.AddComponentParameter(48, "LoadingProgressColor", MudBlazor.Color.Primary);
            __builder.AddComponentParameter(49, "HeaderContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<MudBlazor.MudTh>(50);
                __builder2.AddAttribute(51, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(52, "Invoice Number");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(53, "\n            ");
                __builder2.OpenComponent<MudBlazor.MudTh>(54);
                __builder2.AddAttribute(55, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(56, "Contact");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(57, "\n            ");
                __builder2.OpenComponent<MudBlazor.MudTh>(58);
                __builder2.AddAttribute(59, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(60, "Issue Date");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(61, "\n            ");
                __builder2.OpenComponent<MudBlazor.MudTh>(62);
                __builder2.AddAttribute(63, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(64, "Due Date");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(65, "\n            ");
                __builder2.OpenComponent<MudBlazor.MudTh>(66);
                __builder2.AddComponentParameter(67, "Style", "text-align:right");
                __builder2.AddAttribute(68, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(69, "Total");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(70, "\n            ");
                __builder2.OpenComponent<MudBlazor.MudTh>(71);
                __builder2.AddAttribute(72, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(73, "Status");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(74, "\n            ");
                __builder2.OpenComponent<MudBlazor.MudTh>(75);
                __builder2.AddAttribute(76, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(77, "Actions");
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            // Called once for each invoice the table renders, with that invoice as context.
            __builder.AddComponentParameter(78, "RowTemplate", (Microsoft.AspNetCore.Components.RenderFragment<PridaNor.Domain.Entities.Invoice>)(context => __builder2 =>
            {
                __builder2.OpenComponent<MudBlazor.MudTd>(79);
                __builder2.AddComponentParameter(80, "DataLabel", "Invoice Number");
                __builder2.AddAttribute(81, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(82, context.InvoiceNumber);
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(83, "\n            ");
                __builder2.OpenComponent<MudBlazor.MudTd>(84);
                __builder2.AddComponentParameter(85, "DataLabel", "Contact");
                __builder2.AddAttribute(86, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    // Shows an em dash when the invoice has no contact or the contact has no name.
                    __builder3.AddContent(87, context.Contact?.Name ?? "—");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(88, "\n            ");
                __builder2.OpenComponent<MudBlazor.MudTd>(89);
                __builder2.AddComponentParameter(90, "DataLabel", "Issue Date");
                __builder2.AddAttribute(91, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    // Both dates use the shared format constant, so every page using it shows
                    // dates the same way.
                    __builder3.AddContent(92, context.IssueDate.ToString(AccountingConstants.DateFormat));
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(93, "\n            ");
                __builder2.OpenComponent<MudBlazor.MudTd>(94);
                __builder2.AddComponentParameter(95, "DataLabel", "Due Date");
                __builder2.AddAttribute(96, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(97, context.DueDate.ToString(AccountingConstants.DateFormat));
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(98, "\n            ");
                __builder2.OpenComponent<MudBlazor.MudTd>(99);
                __builder2.AddComponentParameter(100, "DataLabel", "Total");
                __builder2.AddComponentParameter(101, "Style", "text-align:right");
                __builder2.AddAttribute(102, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    // N2 gives two decimals with group separators in the current culture; for
                    // example 1234.5 renders as "1,234.50" under en-US.
                    __builder3.AddContent(103, context.Total.ToString("N2"));
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(104, "\n            ");
                __builder2.OpenComponent<MudBlazor.MudTd>(105);
                __builder2.AddComponentParameter(106, "DataLabel", "Status");
                __builder2.AddAttribute(107, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<MudBlazor.MudChip<string>>(108);
                    // The chip colour comes from the status mapping below, so each status keeps a
                    // fixed colour in every row.
                    __builder3.AddComponentParameter(109, "Color", (MudBlazor.Color?)GetStatusColor(context.Status));
                    __builder3.AddComponentParameter(110, "Size", (MudBlazor.Size?)MudBlazor.Size.Small);
                    __builder3.AddAttribute(111, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                    {
                        // The enum value is rendered as its name, the same text the search filter
                        // matches against.
                        __builder4.AddContent(112, context.Status);
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(113, "\n            ");
                __builder2.OpenComponent<MudBlazor.MudTd>(114);
                __builder2.AddComponentParameter(115, "DataLabel", "Actions");
                __builder2.AddAttribute(116, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<MudBlazor.MudIconButton>(117);
                    __builder3.AddComponentParameter(118, "Icon", Icons.Material.Filled.Visibility);
                    __builder3.AddComponentParameter(119, "Size", MudBlazor.Size.Small);
                    __builder3.AddComponentParameter(120, "Color", MudBlazor.Color.Primary);
                    // Links to the detail route for this invoice by its Id.
                    __builder3.AddComponentParameter(121, "Href", $"/invoices/{context.Id}");
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            // Shown whenever Items is empty, both when no purchase invoices exist and when the
            // search matches none.
            __builder.AddComponentParameter(122, "NoRecordsContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<MudBlazor.MudText>(123);
                __builder2.AddComponentParameter(124, "Class", "pa-4");
                __builder2.AddAttribute(125, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(126, "No purchase bills found.");
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }
    /// <summary>
    /// Both services are injected by the framework before OnInitializedAsync runs; default! only
    /// silences the nullable warning until then.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IInvoiceRepository InvoiceRepo { get; set; } = default!;

    private bool _loading = true;
    private string _searchString = string.Empty;
    /// <summary>
    /// Starts empty, so if the repository call throws the table has no rows.
    /// </summary>
    private List<Domain.Entities.Invoice> _invoices = new();

    /// <summary>
    /// Worked out again on every access, with no caching. Blank or whitespace-only search returns
    /// every invoice. Otherwise an invoice matches when the text appears anywhere, ignoring case,
    /// in its number, its contact name or its status name. For example "paid" matches both Paid and
    /// PartialPaid. The "== true" turns the null from a missing contact or name into no match.
    /// </summary>
    private IEnumerable<Domain.Entities.Invoice> FilteredInvoices =>
        string.IsNullOrWhiteSpace(_searchString)
            ? _invoices
            : _invoices.Where(i =>
                i.InvoiceNumber.Contains(_searchString, StringComparison.OrdinalIgnoreCase) ||
                i.Contact?.Name?.Contains(_searchString, StringComparison.OrdinalIgnoreCase) == true ||
                i.Status.ToString().Contains(_searchString, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Runs once when the component first initialises, after injection.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Only purchase-type invoices are requested, so the rest of the page never has to
            // check the type.
            var list = await InvoiceRepo.GetByTypeAsync(InvoiceType.Purchase);
            // Sorts by issue date, newest first, so the table and every filtered view keep that
            // order.
            _invoices = list.OrderByDescending(i => i.IssueDate).ToList();
        }
        finally
        {
            // In finally so the progress bar is cleared even when loading throws; in that case
            // _invoices keeps its empty initial value.
            _loading = false;
        }
    }

    /// <summary>
    /// Maps each status to a chip colour. Draft and Cancelled share Dark. Any value not listed
    /// falls to Default, so the method returns a colour for every input.
    /// </summary>
    private Color GetStatusColor(InvoiceStatus status) => status switch
    {
        InvoiceStatus.Paid         => Color.Success,
        InvoiceStatus.PartialPaid  => Color.Secondary,
        InvoiceStatus.Sent         => Color.Info,
        InvoiceStatus.Pending      => Color.Warning,
        InvoiceStatus.Draft        => Color.Dark,
        InvoiceStatus.Overdue      => Color.Error,
        InvoiceStatus.Cancelled    => Color.Dark,
        _                          => Color.Default
    };
}
