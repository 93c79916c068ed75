/*
 * Serves the /accounts page, which lists every account from the repository in a MudBlazor table
 * built by hand with RenderTreeBuilder. OnInitializedAsync loads the accounts once and sorts them
 * by code, and the first render shows a progress bar until that finishes. Each keystroke in the
 * search box updates _searchString and triggers a re-render. Each render re-reads
 * FilteredAccounts, so the table only ever shows the current matches. Static helpers build the
 * header, the rows and the empty message, and each row links to its account's detail page.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace PridaNor.Web.Components.Pages;

[Route("/accounts")]
public class ChartOfAccountsPage : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IRepository<Account> AccountRepo { get; set; } = null!;

    /// <summary>
    /// Starts true so that the render before the repository call returns shows the progress bar
    /// instead of an empty table.
    /// </summary>
    private bool _loading = true;
    private string _searchString = string.Empty;
    /// <summary>
    /// Starts as an empty list, so FilteredAccounts and the table have a non-null source even
    /// before loading completes.
    /// </summary>
    private List<Account> _accounts = [];

    /// <summary>
    /// This is recomputed on every access with no caching, and a blank or whitespace-only search
    /// returns every account. For example, "10" matches codes "1000" and "2100", and matching
    /// ignores case on code, name and the type's enum name.
    /// </summary>
    private IEnumerable<Account> FilteredAccounts
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_searchString))
            {
                return _accounts.Where(a =>
                    a.Code.Contains(_searchString, StringComparison.OrdinalIgnoreCase) ||
                    a.Name.Contains(_searchString, StringComparison.OrdinalIgnoreCase) ||
                    a.AccountType.ToString().Contains(_searchString, StringComparison.OrdinalIgnoreCase));
            }

            return _accounts;
        }
    }

    /// <summary>
    /// The finally block clears _loading even if GetAllAsync throws, so the spinner stops while the
    /// exception still propagates.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            var accounts = await AccountRepo.GetAllAsync();
            // Codes are compared as strings, so "200" sorts before "30".
            _accounts = accounts.OrderBy(a => a.Code).ToList();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Sequence numbers are fixed constants so Blazor's diff can match each element across renders.
    /// Each nested fragment lambda gets its own builder and restarts numbering at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddAttribute(1, "Typo", Typo.h4);
        builder.AddAttribute(2, "Class", "mb-4");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Chart of Accounts")));
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(4);
        builder.AddAttribute(5, "Class", "mb-4");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderToolbar);
        builder.CloseComponent();

        // Returning here skips the table entirely while loading, so the table is built only after
        // the accounts are in.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(7);
            builder.AddAttribute(8, "Color", Color.Primary);
            builder.AddAttribute(9, "Indeterminate", true);
            builder.AddAttribute(10, "Class", "mb-4");
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudTable<Account>>(11);
        // The table receives the lazy filtered sequence and enumerates it itself, so the filter
        // runs against the current search text at render time.
        builder.AddAttribute(12, "Items", FilteredAccounts);
        builder.AddAttribute(13, "Hover", true);
        builder.AddAttribute(14, "Striped", true);
        builder.AddAttribute(15, "Dense", true);
        builder.AddAttribute(16, "Breakpoint", Breakpoint.Sm);
        builder.AddAttribute(17, "Loading", _loading);
        builder.AddAttribute(18, "LoadingProgressColor", Color.Primary);
        builder.AddAttribute(19, "HeaderContent", (RenderFragment)RenderHeader);
        // The row template is curried: given an account, it returns a fragment that writes that
        // account's cells into the row builder.
        builder.AddAttribute(20, "RowTemplate", (RenderFragment<Account>)(account => row => RenderRow(row, account)));
        builder.AddAttribute(21, "NoRecordsContent", (RenderFragment)RenderNoRecords);
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out two grid items, both full width on xs, split 6/6 from sm and 4/8 from md. The add
    /// button is pushed to the right edge.
    /// </summary>
    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudItem>(0);
        builder.AddAttribute(1, "xs", 12);
        builder.AddAttribute(2, "sm", 6);
        builder.AddAttribute(3, "md", 4);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudTextField<string>>(0);
            item.AddAttribute(1, "Placeholder", "Search accounts...");
            item.AddAttribute(2, "Adornment", Adornment.Start);
            item.AddAttribute(3, "AdornmentIcon", Icons.Material.Filled.Search);
            item.AddAttribute(4, "IconSize", Size.Medium);
            // Immediate makes ValueChanged fire as the user types rather than when the field loses
            // focus.
            item.AddAttribute(5, "Immediate", true);
            item.AddAttribute(6, "Class", "mt-0");
            item.AddAttribute(7, "Value", _searchString);
            // Passing this as the receiver makes the component re-render after the callback, which
            // re-filters the table.
            item.AddAttribute(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _searchString = value));
            item.CloseComponent();
        }));
        builder.CloseComponent();

        // Continues the outer builder's numbering after 0–4 used by the first item.
        builder.OpenComponent<MudItem>(5);
        builder.AddAttribute(6, "xs", 12);
        builder.AddAttribute(7, "sm", 6);
        builder.AddAttribute(8, "md", 8);
        builder.AddAttribute(9, "Class", "d-flex justify-end");
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudButton>(0);
            item.AddAttribute(1, "Variant", Variant.Filled);
            item.AddAttribute(2, "Color", Color.Primary);
            item.AddAttribute(3, "StartIcon", Icons.Material.Filled.Add);
            item.AddAttribute(4, "Href", "/accounts/new");
            item.AddAttribute(5, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Add Account")));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private static void RenderHeader(RenderTreeBuilder builder)
    {
        AddHeaderCell(builder, 0, "Code", null);
        AddHeaderCell(builder, 1, "Name", null);
        AddHeaderCell(builder, 2, "Type", null);
        AddHeaderCell(builder, 3, "Sub Type", null);
        AddHeaderCell(builder, 4, "Balance", "text-align:right");
        AddHeaderCell(builder, 5, "Active", null);
        AddHeaderCell(builder, 6, "Actions", null);
    }

    /// <summary>
    /// Each header cell gets a block of ten sequence numbers. For example, index 4 opens at 40,
    /// puts its style at 41 and its content at 42. Cells with a null style skip 41, and the numbers
    /// stay unique and stable.
    /// </summary>
    private static void AddHeaderCell(RenderTreeBuilder builder, int index, string text, string? style)
    {
        var sequence = index * 10;
        builder.OpenComponent<MudTh>(sequence);
        if (style is not null)
        {
            builder.AddAttribute(sequence + 1, "Style", style);
        }
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each cell carries a DataLabel, which MudTable shows beside the value when the layout
    /// collapses below the Sm breakpoint.
    /// </summary>
    private static void RenderRow(RenderTreeBuilder builder, Account account)
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddAttribute(1, "DataLabel", "Code");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, account.Code)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(3);
        builder.AddAttribute(4, "DataLabel", "Name");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, account.Name)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(6);
        builder.AddAttribute(7, "DataLabel", "Type");
        // The enum value is passed as an object and rendered through its string form.
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, account.AccountType)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(9);
        builder.AddAttribute(10, "DataLabel", "Sub Type");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, account.AccountSubType)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(12);
        builder.AddAttribute(13, "DataLabel", "Balance");
        builder.AddAttribute(14, "Style", "text-align:right");
        // "N2" uses the current culture, so 1234.5 shows as "1,234.50" under en-US.
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, account.Balance.ToString("N2"))));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(16);
        builder.AddAttribute(17, "DataLabel", "Active");
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudChip<string>>(0);
            cell.AddAttribute(1, "Color", (Color?)(account.IsActive ? Color.Success : Color.Default));
            cell.AddAttribute(2, "Size", (Size?)Size.Small);
            cell.AddAttribute(3, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, account.IsActive ? "Active" : "Inactive")));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(19);
        builder.AddAttribute(20, "DataLabel", "Actions");
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudIconButton>(0);
            cell.AddAttribute(1, "Icon", Icons.Material.Filled.Visibility);
            cell.AddAttribute(2, "Size", Size.Small);
            cell.AddAttribute(3, "Color", Color.Primary);
            // The view button navigates to the detail route keyed by the account's Id.
            cell.AddAttribute(4, "Href", $"/accounts/{account.Id}");
            cell.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shown whenever the table has no items, including when the search matches nothing.
    /// </summary>
    private static void RenderNoRecords(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddAttribute(1, "Class", "pa-4");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "No accounts found.")));
        builder.CloseComponent();
    }
}
