/*
 * A Blazor page at /expenses that loads every expense from the repository once, sorts the list
 * newest first and shows it in a MudBlazor table built by hand in BuildRenderTree. The search
 * field writes into _searchString, and each later render reads FilteredExpenses, which filters the
 * loaded list in memory, so typing never queries the repository again. While the load is pending,
 * a progress bar takes the place of the table. Each row links to /expenses/{Id}, and the button
 * links to /expenses/new.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using PridaNor.Shared.Constants;

namespace PridaNor.Web.Components.Pages;

/// <summary>
/// The class has no Razor markup, so this attribute is what registers the page with the router.
/// </summary>
[Route("/expenses")]
public class ExpensesPage : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IRepository<Expense> ExpenseRepo { get; set; } = null!;

    /// <summary>
    /// Starts true because the first render happens before the awaited load finishes; without it
    /// that render would show the table's "No expenses found." message instead of the progress bar.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// An empty or whitespace value means no filter; it is set only by the search field's
    /// ValueChanged callback.
    /// </summary>
    private string _searchString = string.Empty;
    /// <summary>
    /// Starts as an empty list so FilteredExpenses has something to enumerate before the load
    /// completes or if the load throws.
    /// </summary>
    private List<Expense> _expenses = new();

    /// <summary>
    /// Returns a deferred LINQ query that is evaluated again each time the table enumerates it, so
    /// it always reflects the current _searchString. An expense matches when its description, its
    /// category name or its payment method's enum name contains the text, ignoring case; for
    /// example, "fuel" matches the description "Fuel top-up".
    /// </summary>
    private IEnumerable<Expense> FilteredExpenses
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_searchString))
                return _expenses;

            return _expenses.Where(e =>
                e.Description.Contains(_searchString, StringComparison.OrdinalIgnoreCase) ||
                e.ExpenseCategory?.Name?.Contains(_searchString, StringComparison.OrdinalIgnoreCase) == true ||
                e.PaymentMethod.ToString().Contains(_searchString, StringComparison.OrdinalIgnoreCase));
        }
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var expenses = await ExpenseRepo.GetAllAsync();
            // Sorting happens once, here; Where keeps the source order, so filtered results are
            // still newest first.
            _expenses = expenses.OrderByDescending(e => e.Date).ToList();
        }
        finally
        {
            // Runs even when GetAllAsync throws, so the loading flag never stays set after the
            // attempt ends.
            _loading = false;
        }
    }

    /// <summary>
    /// Each frame has a fixed, ascending sequence number, and nested fragments continue the same
    /// count. Blazor's diff matches frames between renders by these numbers, so any new frame needs
    /// a new literal number, not one computed at run time or reused.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h4);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(title => title.AddContent(4, "Expenses")));
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(5);
        builder.AddComponentParameter(6, "Class", "mb-4");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(8);
            grid.AddComponentParameter(9, "xs", 12);
            grid.AddComponentParameter(10, "sm", 6);
            grid.AddComponentParameter(11, "md", 4);
            grid.AddComponentParameter(12, "ChildContent", (RenderFragment)(search =>
            {
                search.OpenComponent<MudTextField<string>>(13);
                search.AddComponentParameter(14, "Placeholder", "Search expenses...");
                search.AddComponentParameter(15, "Adornment", Adornment.Start);
                search.AddComponentParameter(16, "AdornmentIcon", Icons.Material.Filled.Search);
                search.AddComponentParameter(17, "IconSize", Size.Medium);
                // Immediate makes the field raise ValueChanged on each keystroke rather than on
                // blur, so the table filters as the user types.
                search.AddComponentParameter(18, "Immediate", true);
                search.AddComponentParameter(19, "Class", "mt-0");
                // Value and ValueChanged together form a two-way binding written out by hand.
                search.AddComponentParameter(20, "Value", _searchString);
                search.AddComponentParameter(21, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => _searchString = value));
                search.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(22);
            grid.AddComponentParameter(23, "xs", 12);
            grid.AddComponentParameter(24, "sm", 6);
            grid.AddComponentParameter(25, "md", 8);
            grid.AddComponentParameter(26, "Class", "d-flex justify-end");
            grid.AddComponentParameter(27, "ChildContent", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(28);
                actions.AddComponentParameter(29, "Variant", Variant.Filled);
                actions.AddComponentParameter(30, "Color", Color.Primary);
                actions.AddComponentParameter(31, "StartIcon", Icons.Material.Filled.Add);
                actions.AddComponentParameter(32, "Href", "/expenses/new");
                actions.AddComponentParameter(33, "ChildContent", (RenderFragment)(label => label.AddContent(34, "New Expense")));
                actions.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();

        // The page renders either the progress bar or the table, never both.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(35);
            builder.AddComponentParameter(36, "Color", Color.Primary);
            builder.AddComponentParameter(37, "Indeterminate", true);
            builder.AddComponentParameter(38, "Class", "mb-4");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudTable<Expense>>(39);
            // The table receives the deferred query, not a list, so the filter runs when the table
            // enumerates the items.
            builder.AddComponentParameter(40, "Items", FilteredExpenses);
            builder.AddComponentParameter(41, "Hover", true);
            builder.AddComponentParameter(42, "Striped", true);
            builder.AddComponentParameter(43, "Dense", true);
            builder.AddComponentParameter(44, "Breakpoint", Breakpoint.Sm);
            builder.AddComponentParameter(45, "Loading", _loading);
            builder.AddComponentParameter(46, "LoadingProgressColor", Color.Primary);
            builder.AddComponentParameter(47, "HeaderContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudTh>(48);
                header.AddComponentParameter(49, "ChildContent", (RenderFragment)(cell => cell.AddContent(50, "Date")));
                header.CloseComponent();

                header.OpenComponent<MudTh>(51);
                header.AddComponentParameter(52, "ChildContent", (RenderFragment)(cell => cell.AddContent(53, "Category")));
                header.CloseComponent();

                header.OpenComponent<MudTh>(54);
                header.AddComponentParameter(55, "ChildContent", (RenderFragment)(cell => cell.AddContent(56, "Description")));
                header.CloseComponent();

                header.OpenComponent<MudTh>(57);
                header.AddComponentParameter(58, "Style", "text-align:right");
                header.AddComponentParameter(59, "ChildContent", (RenderFragment)(cell => cell.AddContent(60, "Amount")));
                header.CloseComponent();

                header.OpenComponent<MudTh>(61);
                header.AddComponentParameter(62, "ChildContent", (RenderFragment)(cell => cell.AddContent(63, "Payment Method")));
                header.CloseComponent();

                header.OpenComponent<MudTh>(64);
                header.AddComponentParameter(65, "ChildContent", (RenderFragment)(cell => cell.AddContent(66, "Actions")));
                header.CloseComponent();
            }));
            // A curried lambda: the table calls it with each expense and gets back the fragment
            // that renders that row.
            builder.AddComponentParameter(67, "RowTemplate", (RenderFragment<Expense>)(expense => row =>
            {
                row.OpenComponent<MudTd>(68);
                row.AddComponentParameter(69, "DataLabel", "Date");
                // The format string comes from shared constants, so dates follow the same format
                // as the other places that use that constant.
                row.AddComponentParameter(70, "ChildContent", (RenderFragment)(cell => cell.AddContent(71, expense.Date.ToString(AccountingConstants.DateFormat))));
                row.CloseComponent();

                row.OpenComponent<MudTd>(72);
                row.AddComponentParameter(73, "DataLabel", "Category");
                // Shows a dash when the expense has no category or the category has no name.
                row.AddComponentParameter(74, "ChildContent", (RenderFragment)(cell => cell.AddContent(75, expense.ExpenseCategory?.Name ?? "—")));
                row.CloseComponent();

                row.OpenComponent<MudTd>(76);
                row.AddComponentParameter(77, "DataLabel", "Description");
                row.AddComponentParameter(78, "ChildContent", (RenderFragment)(cell => cell.AddContent(79, expense.Description)));
                row.CloseComponent();

                row.OpenComponent<MudTd>(80);
                row.AddComponentParameter(81, "DataLabel", "Amount");
                row.AddComponentParameter(82, "Style", "text-align:right");
                // "N2" gives two decimals with group separators in the current culture; for
                // example, 1234.5 renders as "1,234.50" under en-US.
                row.AddComponentParameter(83, "ChildContent", (RenderFragment)(cell => cell.AddContent(84, expense.Amount.ToString("N2"))));
                row.CloseComponent();

                row.OpenComponent<MudTd>(85);
                row.AddComponentParameter(86, "DataLabel", "Payment Method");
                row.AddComponentParameter(87, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudChip<string>>(88);
                    cell.AddComponentParameter(89, "Color", (Color?)Color.Info);
                    cell.AddComponentParameter(90, "Size", (Size?)Size.Small);
                    // AddContent renders the enum through ToString, showing the member name that
                    // the search also matches.
                    cell.AddComponentParameter(91, "ChildContent", (RenderFragment)(chip => chip.AddContent(92, expense.PaymentMethod)));
                    cell.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(93);
                row.AddComponentParameter(94, "DataLabel", "Actions");
                row.AddComponentParameter(95, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudIconButton>(96);
                    cell.AddComponentParameter(97, "Icon", Icons.Material.Filled.Visibility);
                    cell.AddComponentParameter(98, "Size", Size.Small);
                    cell.AddComponentParameter(99, "Color", Color.Primary);
                    // The view link is built from the expense Id, so each row points to its own
                    // detail page.
                    cell.AddComponentParameter(100, "Href", $"/expenses/{expense.Id}");
                    cell.CloseComponent();
                }));
                row.CloseComponent();
            }));
            // Shown whenever the enumerated items are empty, both when nothing was loaded and when
            // the search matches nothing.
            builder.AddComponentParameter(101, "NoRecordsContent", (RenderFragment)(empty =>
            {
                empty.OpenComponent<MudText>(102);
                empty.AddComponentParameter(103, "Class", "pa-4");
                empty.AddComponentParameter(104, "ChildContent", (RenderFragment)(text => text.AddContent(105, "No expenses found.")));
                empty.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
