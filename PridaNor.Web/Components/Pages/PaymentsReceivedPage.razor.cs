/*
 * Loads payments once when the page initializes, keeps only those linked to sales invoices, newest
 * first, and exposes a search-filtered view of them plus a status-to-color mapping.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace PridaNor.Web.Components.Pages;

public partial class PaymentsReceivedPage
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IRepository<Payment> PaymentRepo { get; set; } = default!;

    private bool _loading = true;
    private string _searchString = string.Empty;
    private List<Payment> _payments = new();

    /// <summary>
    /// A blank or whitespace search returns every loaded payment; otherwise a case-insensitive
    /// substring match on invoice number, contact name or payment method name selects it, and a
    /// missing invoice or contact fails those checks.
    /// </summary>
    private IEnumerable<Payment> FilteredPayments =>
        string.IsNullOrWhiteSpace(_searchString)
            ? _payments
            : _payments.Where(p =>
                (p.Invoice?.InvoiceNumber?.Contains(_searchString, StringComparison.OrdinalIgnoreCase) == true) ||
                (p.Invoice?.Contact?.Name?.Contains(_searchString, StringComparison.OrdinalIgnoreCase) == true) ||
                (p.PaymentMethod.ToString().Contains(_searchString, StringComparison.OrdinalIgnoreCase)));

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var all = await PaymentRepo.GetAllAsync();
            // Payments without an invoice are dropped, since the null-propagated type never equals
            // Sales.
            _payments = all
                .Where(p => p.Invoice?.InvoiceType == InvoiceType.Sales)
                .OrderByDescending(p => p.PaymentDate)
                .ToList();
        }
        finally
        {
            // Runs even when the fetch throws, so the page still leaves its loading state.
            _loading = false;
        }
    }

    /// <summary>
    /// Any status not listed falls back to Default.
    /// </summary>
    private Color GetStatusColor(PaymentStatus status) => status switch
    {
        PaymentStatus.Completed => Color.Success,
        PaymentStatus.Pending => Color.Warning,
        PaymentStatus.Cancelled => Color.Error,
        PaymentStatus.Refunded => Color.Secondary,
        _ => Color.Default
    };
}
