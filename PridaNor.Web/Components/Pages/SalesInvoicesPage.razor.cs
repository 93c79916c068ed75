/*
 * Shows sales invoices in a searchable, responsive table with a button to start a new sales
 * invoice and a view link for each row. On first initialization the page asks the injected invoice
 * repository for Sales-type invoices, sorts them by issue date, newest first, stores them in
 * _invoices, and then clears _loading. While _loading is true the render shows an indeterminate
 * progress bar in place of the table. The search field rewrites _searchString on every keystroke,
 * and each render reads FilteredInvoices, which filters _invoices again by invoice number, contact
 * name or status text. GetStatusColor picks the color of each row's status chip.
 */
#pragma warning disable 1591

namespace PridaNor.Web.Components.Pages
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.AspNetCore.Components.Web.Virtualization;
    using Microsoft.JSInterop;
    using global::MudBlazor;
    using PridaNor.Web;
    using PridaNor.Web.Components;
    using PridaNor.Application.Common.Interfaces;
    using PridaNor.Domain.Entities;
    using PridaNor.Domain.Enums;
    using PridaNor.Shared.Constants;

#line default
#line hidden
#nullable disable
#nullable restore
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/invoices/sales")]
    public partial class SalesInvoicesPage : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        /// <summary>
        /// Emits the page markup top to bottom. The first numeric argument of each builder call is
        /// a sequence number that Blazor uses to match frames between renders, so each number must
        /// stay unique and fixed within this method. The loading branch uses 39–44 and the table
        /// branch uses 45–136, so the diff can tell which branch was emitted and replace it rather
        /// than patch it.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            global::MudBlazor.MudText __MudBlazor1 = null;
#nullable restore
#line (5,2)-(8,4) "SalesInvoicesPage.razor"
// Page heading, styled as h4 with a bottom margin that separates it from the toolbar grid.
__builder.OpenComponent<global::MudBlazor.MudText>(0);
__builder.AddComponentParameter(1, "Typo", (global::MudBlazor.Typo)(global::MudBlazor.Typo.h4));
__builder.AddComponentParameter(2, "Class", "mb-4");
__builder.AddAttribute(3, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(4, "Sales Invoices");
            }
            ));
__builder.CloseComponent();

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(5, "\n\n");
            global::MudBlazor.MudGrid __MudBlazor2 = null;
#nullable restore
#line (10,2)-(34,4) "SalesInvoicesPage.razor"
// Toolbar row. Each item takes the full width on extra-small screens, splits 6/6 from small up,
// and splits 4/8 from medium up, so the search field stays narrower than the button column on wide
// screens.
__builder.OpenComponent<global::MudBlazor.MudGrid>(6);
__builder.AddComponentParameter(7, "Class", "mb-4");
__builder.AddAttribute(8, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddMarkupContent(9, "    ");
                global::MudBlazor.MudItem __MudBlazor3 = null;
                __builder2.OpenComponent<global::MudBlazor.MudItem>(10);
                __builder2.AddComponentParameter(11, "xs", (int)(12));
                __builder2.AddComponentParameter(12, "sm", (int)(6));
                __builder2.AddComponentParameter(13, "md", (int)(4));
                __builder2.AddAttribute(14, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    global::MudBlazor.MudTextField<string> __MudBlazor4 = null;
#nullable restore
#line (12,9)-(19,11) "SalesInvoicesPage.razor"
__builder3.OpenComponent<global::MudBlazor.MudTextField<string>>(15);
__builder3.AddComponentParameter(16, "Placeholder", "Search invoices...");
__builder3.AddComponentParameter(17, "Adornment", (global::MudBlazor.Adornment)(global::MudBlazor.Adornment.Start));
__builder3.AddComponentParameter(18, "AdornmentIcon", Icons.Material.Filled.Search);
__builder3.AddComponentParameter(19, "Size", (global::MudBlazor.Size)(global::MudBlazor.Size.Medium));
// Immediate makes the field raise ValueChanged on each keystroke instead of on blur, so the table
// narrows while the user types.
__builder3.AddComponentParameter(20, "Immediate", true);
__builder3.AddComponentParameter(21, "Class", "mt-0");
__builder3.AddComponentParameter(22, "Value", _searchString);
// The callback is bound to this component, so after it assigns _searchString the page renders
// again, and the table then reads the new FilteredInvoices result.
__builder3.AddComponentParameter(23, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, __value => _searchString = __value));
__builder3.CloseComponent();

#line default
#line hidden
#nullable disable
                }
                ));
                __builder2.CloseComponent();

#line default
#line hidden
#nullable disable
                __builder2.AddMarkupContent(24, "\n    ");
                global::MudBlazor.MudItem __MudBlazor5 = null;
                __builder2.OpenComponent<global::MudBlazor.MudItem>(25);
                __builder2.AddComponentParameter(26, "xs", (int)(12));
                __builder2.AddComponentParameter(27, "sm", (int)(6));
                __builder2.AddComponentParameter(28, "md", (int)(8));
                // Right-aligns the button inside its grid item.
                __builder2.AddComponentParameter(29, "Class", "d-flex justify-end");
                __builder2.AddAttribute(30, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    global::MudBlazor.MudButton __MudBlazor6 = null;
#nullable restore
#line (24,9)-(30,11) "SalesInvoicesPage.razor"
__builder3.OpenComponent<global::MudBlazor.MudButton>(31);
__builder3.AddComponentParameter(32, "Variant", (global::MudBlazor.Variant)(global::MudBlazor.Variant.Filled));
__builder3.AddComponentParameter(33, "Color", (global::MudBlazor.Color)(global::MudBlazor.Color.Primary));
__builder3.AddComponentParameter(34, "StartIcon", Icons.Material.Filled.Add);
// A plain link with no click handler. The trailing "Sales" segment of the route tells the
// new-invoice page which invoice type to create.
__builder3.AddComponentParameter(35, "Href", "/invoices/new/Sales");
__builder3.AddAttribute(36, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddMarkupContent(37, "\n            New Invoice\n        ");
                    }
                    ));
__builder3.CloseComponent();

#line default
#line hidden
#nullable disable
                }
                ));
                __builder2.CloseComponent();

#line default
#line hidden
#nullable disable
            }
            ));
__builder.CloseComponent();

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(38, "\n\n");
#nullable restore
#line (36,3)-(119,7) "SalesInvoicesPage.razor"
// _loading is true only until OnInitializedAsync finishes its repository call. The first render
// runs while that await is still pending, so the user sees the progress bar and not an empty
// table.
if (_loading)
{

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(39, "    ");
            global::MudBlazor.MudProgressLinear __MudBlazor7 = null;
#nullable restore
#line (38,4)-(38,86) "SalesInvoicesPage.razor"
__builder.OpenComponent<global::MudBlazor.MudProgressLinear>(40);
__builder.AddComponentParameter(41, "Color", (global::MudBlazor.Color)(global::MudBlazor.Color.Primary));
__builder.AddComponentParameter(42, "Indeterminate", (bool)(true));
__builder.AddComponentParameter(43, "Class", "mb-4");
__builder.CloseComponent();

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(44, "\n");
#nullable restore
#line (39,3)-(119,7) "SalesInvoicesPage.razor"
}
else
{

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(45, "    ");
            global::MudBlazor.MudTable<PridaNor.Domain.Entities.Invoice> __MudBlazor8 = null;
#nullable restore
#line (40,4)-(119,6) "SalesInvoicesPage.razor"
// Typed to Invoice, so RowTemplate receives each item as an Invoice through context.
__builder.OpenComponent<global::MudBlazor.MudTable<PridaNor.Domain.Entities.Invoice>>(46);
// FilteredInvoices is a computed property, so each render filters the list again; no filtered
// result is cached between renders.
__builder.AddComponentParameter(47, "Items", FilteredInvoices);
__builder.AddComponentParameter(48, "Hover", true);
__builder.AddComponentParameter(49, "Striped", true);
__builder.AddComponentParameter(50, "Dense", true);
// Below the small breakpoint the table switches to stacked card rows, and those cards use the
// DataLabel set on each cell.
__builder.AddComponentParameter(51, "Breakpoint", MudBlazor.Breakpoint.Sm);
__builder.AddComponentParameter(52, "Loading", _loading);
__builder.AddComponentParameter(53, "LoadingProgressColor", (global::MudBlazor.Color)(global::MudBlazor.Color.Primary));
__builder.AddComponentParameter(54, "HeaderContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddMarkupContent(55, "\n            ");
                global::MudBlazor.MudTh __MudBlazor9 = null;
                __builder2.OpenComponent<global::MudBlazor.MudTh>(56);
                __builder2.AddAttribute(57, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(58, "Invoice Number");
                }
                ));
                __builder2.CloseComponent();

#line default
#line hidden
#nullable disable
                __builder2.AddMarkupContent(59, "\n            ");
                global::MudBlazor.MudTh __MudBlazor10 = null;
                __builder2.OpenComponent<global::MudBlazor.MudTh>(60);
                __builder2.AddAttribute(61, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(62, "Contact");
                }
                ));
                __builder2.CloseComponent();

#line default
#line hidden
#nullable disable
                __builder2.AddMarkupContent(63, "\n            ");
                global::MudBlazor.MudTh __MudBlazor11 = null;
                __builder2.OpenComponent<global::MudBlazor.MudTh>(64);
                __builder2.AddAttribute(65, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(66, "Issue Date");
                }
                ));
                __builder2.CloseComponent();

#line default
#line hidden
#nullable disable
                __builder2.AddMarkupContent(67, "\n            ");
                global::MudBlazor.MudTh __MudBlazor12 = null;
                __builder2.OpenComponent<global::MudBlazor.MudTh>(68);
                __builder2.AddAttribute(69, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(70, "Due Date");
                }
                ));
                __builder2.CloseComponent();

#line default
#line hidden
#nullable disable
                __builder2.AddMarkupContent(71, "\n            ");
                global::MudBlazor.MudTh __MudBlazor13 = null;
                __builder2.OpenComponent<global::MudBlazor.MudTh>(72);
                // Right-aligns the Total header to match the right-aligned amounts in the rows.
                __builder2.AddComponentParameter(73, "Style", "text-align:right");
                __builder2.AddAttribute(74, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(75, "Total");
                }
                ));
                __builder2.CloseComponent();

#line default
#line hidden
#nullable disable
                __builder2.AddMarkupContent(76, "\n            ");
                global::MudBlazor.MudTh __MudBlazor14 = null;
                __builder2.OpenComponent<global::MudBlazor.MudTh>(77);
                __builder2.AddAttribute(78, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(79, "Status");
                }
                ));
                __builder2.CloseComponent();

#line default
#line hidden
#nullable disable
                __builder2.AddMarkupContent(80, "\n            ");
                global::MudBlazor.MudTh __MudBlazor15 = null;
                __builder2.OpenComponent<global::MudBlazor.MudTh>(81);
                __builder2.AddAttribute(82, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(83, "Actions");
                }
                ));
                __builder2.CloseComponent();

#line default
#line hidden
#nullable disable
            }
            ));
// Called once per item in FilteredInvoices, with context bound to that Invoice, and produces one
// row of seven cells in the same order as the headers.
__builder.AddComponentParameter(84, "RowTemplate", (global::Microsoft.AspNetCore.Components.RenderFragment<PridaNor.Domain.Entities.Invoice>)((context) => (__builder2) => {
                __builder2.AddMarkupContent(85, "\n            ");
                global::MudBlazor.MudTd __MudBlazor16 = null;
#nullable restore
#line (49,13)-(49,49) "SalesInvoicesPage.razor"
__builder2.OpenComponent<global::MudBlazor.MudTd>(86);
// In the stacked layout below the Sm breakpoint, this label is printed next to the cell value.
__builder2.AddComponentParameter(87, "DataLabel", "Invoice Number");
__builder2.AddAttribute(88, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(89, 
#nullable restore
#line (49,78)-(49,102) "SalesInvoicesPage.razor"
context.InvoiceNumber

#line default
#line hidden
#nullable disable
                    );
                }
                ));
__builder2.CloseComponent();

#line default
#line hidden
#nullable disable
                __builder2.AddMarkupContent(90, "\n            ");
                global::MudBlazor.MudTd __MudBlazor17 = null;
#nullable restore
#line (50,13)-(50,39) "SalesInvoicesPage.razor"
__builder2.OpenComponent<global::MudBlazor.MudTd>(91);
__builder2.AddComponentParameter(92, "DataLabel", "Contact");
__builder2.AddAttribute(93, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    // Shows an em dash when the invoice has no contact or the contact has no name,
                    // so a row never renders an empty cell for contact.
                    __builder3.AddContent(94, 
#nullable restore
#line (50,68)-(50,99) "SalesInvoicesPage.razor"
context.Contact?.Name ?? "—"

#line default
#line hidden
#nullable disable
                    );
                }
                ));
__builder2.CloseComponent();

#line default
#line hidden
#nullable disable
                __builder2.AddMarkupContent(95, "\n            ");
                global::MudBlazor.MudTd __MudBlazor18 = null;
#nullable restore
#line (51,13)-(51,45) "SalesInvoicesPage.razor"
__builder2.OpenComponent<global::MudBlazor.MudTd>(96);
__builder2.AddComponentParameter(97, "DataLabel", "Issue Date");
__builder2.AddAttribute(98, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    // Takes its format string from AccountingConstants, so both date columns show
                    // dates in the same layout.
                    __builder3.AddContent(99, 
#nullable restore
#line (51,74)-(51,118) "SalesInvoicesPage.razor"
context.IssueDate.ToString(AccountingConstants.DateFormat)

#line default
#line hidden
#nullable disable
                    );
                }
                ));
__builder2.CloseComponent();

#line default
#line hidden
#nullable disable
                __builder2.AddMarkupContent(100, "\n            ");
                global::MudBlazor.MudTd __MudBlazor19 = null;
#nullable restore
#line (52,13)-(52,44) "SalesInvoicesPage.razor"
__builder2.OpenComponent<global::MudBlazor.MudTd>(101);
__builder2.AddComponentParameter(102, "DataLabel", "Due Date");
__builder2.AddAttribute(103, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(104, 
#nullable restore
#line (52,73)-(52,116) "SalesInvoicesPage.razor"
context.DueDate.ToString(AccountingConstants.DateFormat)

#line default
#line hidden
#nullable disable
                    );
                }
                ));
__builder2.CloseComponent();

#line default
#line hidden
#nullable disable
                __builder2.AddMarkupContent(105, "\n            ");
                global::MudBlazor.MudTd __MudBlazor20 = null;
#nullable restore
#line (53,13)-(53,52) "SalesInvoicesPage.razor"
__builder2.OpenComponent<global::MudBlazor.MudTd>(106);
__builder2.AddComponentParameter(107, "DataLabel", "Total");
__builder2.AddComponentParameter(108, "Style", "text-align:right");
__builder2.AddAttribute(109, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    // "N2" formats with group separators and exactly two decimals in the current
                    // culture; under en-US, for example, 1234.5 becomes "1,234.50".
                    __builder3.AddContent(110, 
#nullable restore
#line (53,94)-(53,122) "SalesInvoicesPage.razor"
context.Total.ToString("N2")

#line default
#line hidden
#nullable disable
                    );
                }
                ));
__builder2.CloseComponent();

#line default
#line hidden
#nullable disable
                __builder2.AddMarkupContent(111, "\n            ");
                global::MudBlazor.MudTd __MudBlazor21 = null;
#nullable restore
#line (54,13)-(57,15) "SalesInvoicesPage.razor"
__builder2.OpenComponent<global::MudBlazor.MudTd>(112);
__builder2.AddComponentParameter(113, "DataLabel", "Status");
__builder2.AddAttribute(114, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    global::MudBlazor.MudChip<string> __MudBlazor22 = null;
#nullable restore
#line (55,14)-(56,16) "SalesInvoicesPage.razor"
__builder3.OpenComponent<global::MudBlazor.MudChip<string>>(115);
// The chip color comes from GetStatusColor. The chip text is the status enum boxed to object, so
// it shows the enum member name, such as PartiallyPaid.
__builder3.AddComponentParameter(116, "Color", (global::MudBlazor.Color?)(GetStatusColor(context.Status)));
__builder3.AddComponentParameter(117, "Size", (global::MudBlazor.Size?)(global::MudBlazor.Size.Small));
__builder3.AddAttribute(118, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(119, (object)
#nullable restore
#line (56,82)-(56,100) "SalesInvoicesPage.razor"
context.Status

#line default
#line hidden
#nullable disable
                        );
                    }
                    ));
__builder3.CloseComponent();

#line default
#line hidden
#nullable disable
                }
                ));
__builder2.CloseComponent();

#line default
#line hidden
#nullable disable
                __builder2.AddMarkupContent(120, "\n            ");
                global::MudBlazor.MudTd __MudBlazor23 = null;
#nullable restore
#line (58,13)-(61,15) "SalesInvoicesPage.razor"
__builder2.OpenComponent<global::MudBlazor.MudTd>(121);
__builder2.AddComponentParameter(122, "DataLabel", "Actions");
__builder2.AddAttribute(123, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    global::MudBlazor.MudIconButton __MudBlazor24 = null;
#nullable restore
#line (59,14)-(60,15) "SalesInvoicesPage.razor"
__builder3.OpenComponent<global::MudBlazor.MudIconButton>(124);
__builder3.AddComponentParameter(125, "Icon", Icons.Material.Filled.Visibility);
__builder3.AddComponentParameter(126, "Size", (global::MudBlazor.Size)(global::MudBlazor.Size.Small));
__builder3.AddComponentParameter(127, "Color", (global::MudBlazor.Color)(global::MudBlazor.Color.Primary));
// Builds the detail link from the invoice Id; for example, Id 42 gives "/invoices/42".
__builder3.AddComponentParameter(128, "Href", (string)($"/invoices/{context.Id}"));
__builder3.CloseComponent();

#line default
#line hidden
#nullable disable
                }
                ));
__builder2.CloseComponent();

#line default
#line hidden
#nullable disable
                __builder2.AddMarkupContent(129, "\n        ");
            }
            ));
// Shown whenever FilteredInvoices yields nothing. That covers both a repository with no sales
// invoices and a search term that matches no row.
__builder.AddComponentParameter(131, "NoRecordsContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                global::MudBlazor.MudText __MudBlazor25 = null;
#nullable restore
#line (62,13)-(62,69) "SalesInvoicesPage.razor"
__builder2.OpenComponent<global::MudBlazor.MudText>(132);
__builder2.AddComponentParameter(133, "Class", "pa-4");
__builder2.AddAttribute(134, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(135, "No sales invoices found.");
                }
                ));
__builder2.CloseComponent();

#line default
#line hidden
#nullable disable
            }
            ));
__builder.CloseComponent();

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(136, "\n");
#nullable restore
#line (65,1)-(119,7) "SalesInvoicesPage.razor"
}

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
#nullable restore
#line (124,8)-(143,1) "SalesInvoicesPage.razor"
 

    /// <summary>
    /// A null, empty or whitespace-only search returns _invoices unchanged. Any other term keeps an
    /// invoice when its number, contact name or status name contains the term, ignoring case.
    /// Because this is a substring match, "paid" keeps both Paid and PartiallyPaid invoices. The
    /// "== true" comparison turns a null contact or name into a non-match rather than an error. The
    /// Where result is lazy and is evaluated each time the table enumerates it.
    /// </summary>
    private IEnumerable<Invoice> FilteredInvoices =>
        string.IsNullOrWhiteSpace(_searchString)
            ? _invoices
            : _invoices.Where(i =>
                i.InvoiceNumber.Contains(_searchString, StringComparison.OrdinalIgnoreCase) ||
                i.Contact?.Name?.Contains(_searchString, StringComparison.OrdinalIgnoreCase) == true ||
                i.Status.ToString().Contains(_searchString, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Runs once per component instance. The finally block clears _loading even if the repository
    /// call throws, so the progress bar is replaced by the table; the exception itself still
    /// propagates out of this method.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Passing InvoiceType.Sales limits the result to sales invoices, which is the only
            // type this page lists.
            var invoices = await InvoiceRepo.GetByTypeAsync(InvoiceType.Sales);
            // Sorts by issue date, newest first, and materializes the result with ToList, so later
            // filtering works on memory and never repeats the repository query.
            _invoices = invoices.OrderByDescending(i => i.IssueDate).ToList();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Maps each status to a chip color. Cancelled and Void share Dark, and any status not listed
    /// here falls through to Default rather than throwing.
    /// </summary>
    private MudBlazor.Color GetStatusColor(InvoiceStatus status) => status switch
    {
        InvoiceStatus.Paid => MudBlazor.Color.Success,
        InvoiceStatus.Sent => MudBlazor.Color.Info,
        InvoiceStatus.Draft => MudBlazor.Color.Warning,
        InvoiceStatus.Overdue => MudBlazor.Color.Secondary,
        InvoiceStatus.PartiallyPaid => MudBlazor.Color.Error,
        InvoiceStatus.Cancelled => MudBlazor.Color.Dark,
        InvoiceStatus.Void => MudBlazor.Color.Dark,
        _ => MudBlazor.Color.Default
    };

#line default
#line hidden
#nullable disable

#nullable restore
#line 13 "SalesInvoicesPage.razor"
       

    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Blazor sets injected properties before OnInitializedAsync runs, so the default! placeholder
    /// is replaced before the repository is first used.
    /// </summary>
    [Inject] private IInvoiceRepository InvoiceRepo { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render, which happens before loading completes, shows the progress
    /// bar.
    /// </summary>
    private bool _loading = true;
    
    /// <summary>
    /// Starts empty, so FilteredInvoices takes the unfiltered branch until the user types.
    /// </summary>
    private string _searchString = string.Empty;
    
    /// <summary>
    /// Starts as an empty list so FilteredInvoices never has null to enumerate. OnInitializedAsync
    /// replaces the whole list rather than adding to it.
    /// </summary>
    private List<Invoice> _invoices = new();

#line default
#line hidden
#nullable disable
    }
}
#pragma warning restore 1591
