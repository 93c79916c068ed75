/*
 * Shows the payments made against purchase invoices as a searchable MudBlazor table. On
 * initialization every payment is fetched from the repository, filtered to purchase invoices and
 * sorted newest first. Only then is the loading flag cleared. The render tree is built by hand:
 * while loading, only the title and an indeterminate progress bar appear; afterwards a MudTable
 * receives FilteredPayments, with header, row and empty-state fragments supplied by the helper
 * methods below. Header and body cells are wrapped in regions so each helper can number its own
 * frames from 0.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using System.Linq;
using PridaNor.Shared.Constants;

namespace PridaNor.Web.Components.Pages;

[Route("/payments/made")]
public class PaymentsMadePage : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IRepository<Payment> PaymentRepo { get; set; } = null!;

    private bool _loading = true;
    private string _searchString = string.Empty;
    private List<Payment> _payments = new();

    /// <summary>
    /// Recomputed on every access. A blank or whitespace search returns the whole list; otherwise
    /// it keeps payments whose invoice number, contact name or payment method name contains the
    /// text, ignoring case. A missing invoice or contact yields null, which fails the == true test
    /// rather than throwing. For example, "inv" matches invoice number "INV-0042".
    /// </summary>
    private IEnumerable<Payment> FilteredPayments =>
        string.IsNullOrWhiteSpace(_searchString)
            ? _payments
            : _payments.Where(p =>
                p.Invoice?.InvoiceNumber?.Contains(_searchString, StringComparison.OrdinalIgnoreCase) == true ||
                p.Invoice?.Contact?.Name?.Contains(_searchString, StringComparison.OrdinalIgnoreCase) == true ||
                p.PaymentMethod.ToString().Contains(_searchString, StringComparison.OrdinalIgnoreCase));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h4);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Payments Made")));
        builder.CloseComponent();

        // Returning early means only the title and progress bar render. Their sequence numbers 4–7
        // differ from the table's 8–18, so the diff can tell the two branches apart.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(4);
            builder.AddComponentParameter(5, "Color", Color.Primary);
            builder.AddComponentParameter(6, "Indeterminate", true);
            builder.AddComponentParameter(7, "Class", "mb-4");
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudTable<Payment>>(8);
        builder.AddComponentParameter(9, "Items", FilteredPayments);
        builder.AddComponentParameter(10, "Hover", true);
        builder.AddComponentParameter(11, "Dense", true);
        builder.AddComponentParameter(12, "Striped", true);
        builder.AddComponentParameter(13, "Breakpoint", Breakpoint.Sm);
        builder.AddComponentParameter(14, "Loading", _loading);
        builder.AddComponentParameter(15, "LoadingProgressColor", Color.Primary);
        builder.AddAttribute(16, "HeaderContent", (RenderFragment)RenderHeader);
        builder.AddAttribute(17, "RowTemplate", (RenderFragment<Payment>)RenderRow);
        builder.AddAttribute(18, "NoRecordsContent", (RenderFragment)RenderNoRecords);
        builder.CloseComponent();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        AddHeaderCell(builder, 0, "Date");
        AddHeaderCell(builder, 1, "Invoice #");
        AddHeaderCell(builder, 2, "Contact");
        AddHeaderCell(builder, 3, "Amount", "text-align:right");
        AddHeaderCell(builder, 4, "Method");
        AddHeaderCell(builder, 5, "Status");
    }

    /// <summary>
    /// Each row's fragment captures its own payment. It emits six cells numbered 0–5, in the same
    /// order as the header columns.
    /// </summary>
    private RenderFragment RenderRow(Payment context) => builder =>
    {
        AddCell(builder, 0, "Date", b => b.AddContent(0, context.PaymentDate.ToString(AccountingConstants.DateFormat)));
        AddCell(builder, 1, "Invoice #", b => b.AddContent(0, context.Invoice?.InvoiceNumber ?? "—"));
        AddCell(builder, 2, "Contact", b => b.AddContent(0, context.Invoice?.Contact?.Name ?? "—"));
        AddCell(builder, 3, "Amount", b => b.AddContent(0, context.Amount.ToString("N2")), "text-align:right");
        AddCell(builder, 4, "Method", b => AddChip(b, Color.Info, context.PaymentMethod));
        AddCell(builder, 5, "Status", b => AddChip(b, GetStatusColor(context.Status), context.Status));
    };

    private void RenderNoRecords(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Class", "pa-4");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, "No payments made found.")));
        builder.CloseComponent();
    }

    private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string title, string? style = null)
    {
        // The region gives the inner frames their own sequence scope. Every call can then start at
        // 0 without colliding with sibling header cells.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        // The style is only set when one is given. The Amount column passes right alignment so its
        // header lines up with the right-aligned figures below it.
        if (style != null)
        {
            builder.AddComponentParameter(1, "Style", style);
        }
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, title)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddCell(RenderTreeBuilder builder, int sequence, string label, RenderFragment content, string? style = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        // MudTable shows DataLabel beside the value when rows stack on narrow screens, below the
        // Sm breakpoint set on the table.
        builder.AddComponentParameter(1, "DataLabel", label);
        if (style != null)
        {
            builder.AddComponentParameter(2, "Style", style);
        }
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddChip(RenderTreeBuilder builder, Color color, object value)
    {
        // No region is needed here because the chip is always rendered inside a cell's
        // ChildContent fragment, which has its own builder. The value is an object, so enums such
        // as the method and status render as their names.
        builder.OpenComponent<MudChip<string>>(0);
        builder.AddComponentParameter(1, "Color", color);
        builder.AddComponentParameter(2, "Size", Size.Small);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(0, value)));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var all = await PaymentRepo.GetAllAsync();
            // A payment without an invoice is dropped, because a null InvoiceType never equals
            // Purchase.
            _payments = all
                .Where(p => p.Invoice?.InvoiceType == InvoiceType.Purchase)
                .OrderByDescending(p => p.PaymentDate)
                .ToList();
        }
        finally
        {
            // Clearing the flag in finally hides the progress bar even when GetAllAsync throws;
            // the exception still propagates.
            _loading = false;
        }
    }

    /// <summary>
    /// Any status not listed falls back to Color.Default.
    /// </summary>
    private Color GetStatusColor(PaymentStatus status) => status switch
    {
        PaymentStatus.Cleared => Color.Success,
        PaymentStatus.Pending => Color.Warning,
        PaymentStatus.Failed => Color.Error,
        PaymentStatus.Reconciled => Color.Secondary,
        _ => Color.Default
    };
}
