/*
 * Loads contacts typed as customer or both once at initialization, sorts them by name, and offers
 * a case-insensitive search over name, email and phone.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace PridaNor.Web.Components.Pages;

public partial class CustomersPage
{
    [Inject] private IRepository<Contact> ContactRepo { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    private bool _loading = true;
    private string _searchString = string.Empty;
    private List<Contact> _contacts = [];
    /// <summary>
    /// A blank or whitespace-only search returns every loaded contact; a null email or phone counts
    /// as no match.
    /// </summary>
    private IEnumerable<Contact> FilteredContacts =>
        string.IsNullOrWhiteSpace(_searchString)
            ? _contacts
            : _contacts.Where(c =>
                c.Name.Contains(_searchString, StringComparison.OrdinalIgnoreCase) ||
                (c.Email?.Contains(_searchString, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (c.Phone?.Contains(_searchString, StringComparison.OrdinalIgnoreCase) ?? false));

    protected override async Task OnInitializedAsync()
    {
        // The finally clears the loading flag even when the query throws, though the exception
        // still propagates.
        try
        {
            var all = await ContactRepo.FindAsync(c => c.ContactType == ContactType.Customer || c.ContactType == ContactType.Both);
            _contacts = all.OrderBy(c => c.Name).ToList();
        }
        finally { _loading = false; }
    }
}
