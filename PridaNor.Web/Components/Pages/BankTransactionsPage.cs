/*
 * Shows a searchable list of one bank account's transactions in a MudBlazor table, with a
 * hand-built render tree instead of Razor markup. On start it loads the account list and, when an
 * `accountId` query value is present, selects that account and fetches its transactions at once.
 * After that, picking an account fetches right away, while the date pickers only store their
 * values until Search is clicked. `LoadTransactionsAsync` calls `IBankService` and owns the shared
 * `_loading`, `_transactions` and `_loadCall` state that `BuildRenderTree` reads. Because several
 * loads can overlap, `_loadCall` lets only the newest one take effect.
 */
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PridaNor.Shared.Constants;

namespace PridaNor.Web.Components.Pages;

[Route("/banking/transactions")]
public class BankTransactionsPage : ComponentBase
{
    /// <summary>
    /// Bound from the `accountId` query string value, and read only in `OnInitializedAsync`.
    /// </summary>
    [SupplyParameterFromQuery(Name = "accountId")]
    public int? AccountIdFromQuery { get; set; }

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IBankService BankService { get; set; } = default!;

    /// <summary>
    /// Both lists start empty rather than null, so a render that runs before initialization
    /// finishes loops over nothing.
    /// </summary>
    private IReadOnlyList<BankAccountDto> _bankAccounts = Array.Empty<BankAccountDto>();
    private IReadOnlyList<BankTransactionDto> _transactions = Array.Empty<BankTransactionDto>();
    /// <summary>
    /// While true, `BuildRenderTree` shows a progress bar in place of the table.
    /// </summary>
    private bool _loading;
    /// <summary>Counts the loads started, so a load can tell whether a later one has superseded it.</summary>
    private int _loadCall;
    /// <summary>
    /// Null disables the Search button and makes `LoadTransactionsAsync` return without calling the
    /// service.
    /// </summary>
    private int? _selectedAccountId;
    /// <summary>
    /// Null once cleared in its picker; passed to `GetTransactionsAsync` as it stands.
    /// </summary>
    private DateTime? _startDate;
    private DateTime? _endDate;

    /// <summary>
    /// Sequence numbers are fixed per call site so the diff can match frames between renders; the
    /// helpers use regions so they can reuse small numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h4);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(4, "Bank Transactions")));
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(6);
        builder.AddComponentParameter(7, "Class", "mb-4");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)BuildFilters);
        builder.CloseComponent();

        // The early return drops the table from the tree while loading, so it is built afresh once
        // loading ends.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(64);
            builder.AddComponentParameter(65, "Color", Color.Primary);
            builder.AddComponentParameter(66, "Indeterminate", true);
            builder.AddComponentParameter(67, "Class", "mb-4");
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudTable<BankTransactionDto>>(68);
        // When `_transactions` is empty, the table shows `NoRecordsContent` instead of rows.
        builder.AddComponentParameter(69, "Items", _transactions);
        builder.AddComponentParameter(70, "Hover", true);
        builder.AddComponentParameter(71, "Striped", true);
        builder.AddComponentParameter(72, "Dense", true);
        builder.AddComponentParameter(73, "Bordered", true);
        builder.AddComponentParameter(74, "HeaderContent", (RenderFragment)BuildHeader);
        builder.AddComponentParameter(99, "RowTemplate", (RenderFragment<BankTransactionDto>)BuildRow);
        builder.AddComponentParameter(138, "NoRecordsContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudText>(139);
            b.AddComponentParameter(140, "Class", "pa-4");
            b.AddAttribute(141, "ChildContent", (RenderFragment)(t =>
                t.AddContent(142, "No transactions found. Select a bank account and date range to search.")));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// At the sm breakpoint the item widths 4 + 3 + 3 + 2 fill the 12-column grid on one row; at xs
    /// each item takes a full row.
    /// </summary>
    private void BuildFilters(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudItem>(9);
        builder.AddComponentParameter(10, "xs", 12);
        builder.AddComponentParameter(11, "sm", 4);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudSelect<int?>>(13);
            b.AddComponentParameter(14, "Label", "Bank Account");
            b.AddComponentParameter(15, "Value", _selectedAccountId);
            // A new selection goes through `OnAccountChanged`, which fetches at once with the
            // dates already chosen.
            b.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<int?>(this, OnAccountChanged));
            b.AddComponentParameter(17, "Variant", Variant.Outlined);
            b.AddComponentParameter(18, "Clearable", true);
            b.AddAttribute(19, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var account in _bankAccounts)
                {
                    items.OpenComponent<MudSelectItem<int?>>(20);
                    // The value is cast to `int?` so it matches the select's `int?` value type.
                    items.AddComponentParameter(21, "Value", (int?)account.Id);
                    items.AddAttribute(22, "ChildContent", (RenderFragment)(t =>
                    {
                        t.AddContent(23, account.BankName);
                        t.AddContent(24, " - ");
                        t.AddContent(25, account.BankAccountName);
                    }));
                    items.CloseComponent();
                }
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudItem>(27);
        builder.AddComponentParameter(28, "xs", 12);
        builder.AddComponentParameter(29, "sm", 3);
        builder.AddAttribute(30, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudDatePicker>(31);
            b.AddComponentParameter(32, "Label", "Start Date");
            b.AddComponentParameter(33, "Variant", Variant.Outlined);
            b.AddComponentParameter(34, "DateFormat", AccountingConstants.DateFormat);
            b.AddComponentParameter(35, "Clearable", true);
            b.AddComponentParameter(36, "Date", _startDate);
            // Only the field changes; nothing reloads until Search or a new account selection.
            b.AddComponentParameter(37, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => _startDate = value));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudItem>(39);
        builder.AddComponentParameter(40, "xs", 12);
        builder.AddComponentParameter(41, "sm", 3);
        builder.AddAttribute(42, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudDatePicker>(43);
            b.AddComponentParameter(44, "Label", "End Date");
            b.AddComponentParameter(45, "Variant", Variant.Outlined);
            b.AddComponentParameter(46, "DateFormat", AccountingConstants.DateFormat);
            b.AddComponentParameter(47, "Clearable", true);
            b.AddComponentParameter(48, "Date", _endDate);
            b.AddComponentParameter(49, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => _endDate = value));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudItem>(51);
        builder.AddComponentParameter(52, "xs", 12);
        builder.AddComponentParameter(53, "sm", 2);
        builder.AddComponentParameter(54, "Class", "d-flex align-end");
        builder.AddAttribute(55, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(56);
            b.AddComponentParameter(57, "Variant", Variant.Filled);
            b.AddComponentParameter(58, "Color", Color.Primary);
            // Search re-runs the load with the current account and dates, and can supersede a load
            // still in flight.
            b.AddComponentParameter(59, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadTransactionsAsync));
            b.AddComponentParameter(60, "FullWidth", true);
            b.AddComponentParameter(61, "Disabled", !_selectedAccountId.HasValue);
            b.AddAttribute(62, "ChildContent", (RenderFragment)(t => t.AddContent(63, "Search")));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The column order must match the cell order in `BuildRow`.
    /// </summary>
    private static void BuildHeader(RenderTreeBuilder builder)
    {
        AddHeaderCell(builder, 75, "Date", null);
        AddHeaderCell(builder, 79, "Description", null);
        AddHeaderCell(builder, 83, "Reference", null);
        AddHeaderCell(builder, 87, "Amount", "text-align:right");
        AddHeaderCell(builder, 92, "Type", null);
        AddHeaderCell(builder, 96, "Reconciliation", null);
    }

    /// <summary>
    /// The region gives each header cell its own sequence space, so the inner numbers 0 to 3 can
    /// repeat across calls while the outer numbers (75, 79, …) stay distinct.
    /// </summary>
    private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string title, string? style)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        if (style != null)
            builder.AddComponentParameter(1, "Style", style);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(3, title)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns one fragment per item, which MudTable renders as a row; its cells follow the header
    /// order.
    /// </summary>
    private RenderFragment BuildRow(BankTransactionDto context) => builder =>
    {
        AddTextCell(builder, 100, "Date", null, context.TransactionDate.ToString(AccountingConstants.DateFormat));
        AddTextCell(builder, 105, "Description", null, context.Description);
        AddTextCell(builder, 110, "Reference", null, context.Reference);
        // N2 formats using the current culture, so under en-US an amount of 1234.5 shows as
        // 1,234.50.
        AddTextCell(builder, 115, "Amount", "text-align:right", context.Amount.ToString("N2"));
        AddChipCell(builder, 121, "Type", GetTypeColor(context.TransactionType), context.TransactionType);
        AddChipCell(builder, 130, "Reconciliation", GetReconciliationColor(context.ReconciliationStatus), context.ReconciliationStatus);
    };

    /// <summary>
    /// MudTable shows `DataLabel` beside the value when a row is stacked on narrow screens. A null
    /// style omits the Style parameter.
    /// </summary>
    private static void AddTextCell(RenderTreeBuilder builder, int sequence, string label, string? style, string? text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", label);
        if (style != null)
            builder.AddComponentParameter(2, "Style", style);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(4, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The chip's color comes from the callers' lookup methods, so unknown values still render, in
    /// the default color.
    /// </summary>
    private static void AddChipCell(RenderTreeBuilder builder, int sequence, string label, Color color, string? text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", label);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudChip<string>>(3);
            b.AddComponentParameter(4, "Color", (Color?)color);
            b.AddComponentParameter(5, "Size", (Size?)Size.Small);
            b.AddAttribute(6, "ChildContent", (RenderFragment)(t => t.AddContent(7, text)));
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Accounts load first so the select has items when the query value selects one. Blazor renders
    /// after the first await yields and again when this method completes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _bankAccounts = await BankService.GetBankAccountsAsync();

        if (AccountIdFromQuery.HasValue)
        {
            _selectedAccountId = AccountIdFromQuery.Value;
            await LoadTransactionsAsync();
        }
    }

    /// <summary>
    /// Clearing the select empties the table without calling the service; any other choice fetches
    /// that account's rows.
    /// </summary>
    private async Task OnAccountChanged(int? accountId)
    {
        _selectedAccountId = accountId;
        if (accountId.HasValue)
            await LoadTransactionsAsync();
        else
            _transactions = Array.Empty<BankTransactionDto>();
    }

    private async Task LoadTransactionsAsync()
    {
        // This guard covers Search, the query value and a new selection alike.
        if (!_selectedAccountId.HasValue) return;

        // When called from an event callback, Blazor renders once the awaited call yields, so the
        // progress bar shows during the request and the page re-renders again when the handler
        // completes.
        // A later load (another account, or Search) supersedes this one: only the latest call's
        // result, or failure, is shown, and only it ends the loading state.
        var call = ++_loadCall;
        _loading = true;
        try
        {
            var transactions = await BankService.GetTransactionsAsync(
                _selectedAccountId.Value, _startDate, _endDate);
            // Example: load 1 for account A starts and sets `_loadCall` to 1, then load 2 for
            // account B sets it to 2; if A replies last, 1 != 2, so A's rows are dropped.
            if (call == _loadCall) _transactions = transactions;
        }
        catch (Exception ex)
        {
            // The error is reported for every failed call, including a superseded one.
            Snackbar.Add($"Error loading transactions: {ex.Message}", Severity.Error);
            // The rows shown may be another account's, so none are shown.
            if (call == _loadCall) _transactions = Array.Empty<BankTransactionDto>();
        }
        finally
        {
            // Only the newest call clears the flag, so the progress bar stays up until the latest
            // request ends, even if earlier ones finish first.
            if (call == _loadCall) _loading = false;
        }
    }

    /// <summary>
    /// String matching is exact and case-sensitive, so "deposit" or a null type falls through to
    /// `Color.Default`.
    /// </summary>
    private Color GetTypeColor(string type) => type switch
    {
        "Deposit" or "Interest" => Color.Success,
        "Withdrawal" or "Fee" => Color.Error,
        "Transfer" => Color.Info,
        _ => Color.Default
    };

    /// <summary>
    /// Exact, case-sensitive matching; any other status, including null, is shown in the default
    /// color.
    /// </summary>
    private Color GetReconciliationColor(string status) => status switch
    {
        "Reconciled" => Color.Success,
        "Matched" => Color.Info,
        "Unreconciled" => Color.Warning,
        _ => Color.Default
    };
}
