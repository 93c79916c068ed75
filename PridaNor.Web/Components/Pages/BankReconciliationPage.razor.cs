/*
 * Reconciles a bank account's statement lines against posted journal entries on one hand-built
 * MudBlazor page. On first load the page fetches the bank accounts for the selector. Choosing one
 * and pressing Load Unreconciled fills two tables: bank transactions still marked unreconciled,
 * and recent posted journal entries. Picking a row in each table and pressing Match Selected sends
 * that pair to the bank service, while Auto-Match asks the service to pair the account's
 * transactions itself. After a successful match of either kind both tables are reloaded through
 * LoadDataAsync, and the _loading and _matching flags drive what the render tree shows in the
 * meantime.
 */
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using PridaNor.Shared.Constants;

namespace PridaNor.Web.Components.Pages;

/// <summary>
/// The page is reached at this route, and its markup comes from BuildRenderTree rather than a
/// template, so all layout lives in the C# below.
/// </summary>
[Route("/banking/reconciliation")]
public class BankReconciliationPage : ComponentBase
{
    /// <summary>
    /// Material link icon shown at the start of the Match Selected button.
    /// </summary>
    private const string LinkIcon = Icons.Material.Filled.Link;

    /// <summary>
    /// These properties are filled by dependency injection before OnInitializedAsync runs; default!
    /// only silences the nullable warning until then.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    /// <summary>
    /// Journal entries are read from this repository rather than through the bank service, and
    /// LoadDataAsync filters and trims them after GetAllAsync returns.
    /// </summary>
    [Inject] private PridaNor.Application.Common.Interfaces.IRepository<JournalEntry> JournalRepo { get; set; } = default!;
    [Inject] private IBankService BankService { get; set; } = default!;

    /// <summary>
    /// True while LoadDataAsync is fetching; BuildRenderTree then shows a progress bar in place of
    /// the tables and the Match Selected button.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True while AutoMatchAsync runs, including its reload. It disables the Auto-Match button and
    /// swaps its label for a spinner, which keeps a second auto-match from starting.
    /// </summary>
    private bool _matching;
    /// <summary>
    /// Starts empty so that the first render, which can happen before GetBankAccountsAsync
    /// completes, shows a selector with no options instead of reading null.
    /// </summary>
    private IReadOnlyList<BankAccountDto> _bankAccounts = [];
    /// <summary>
    /// Null means no account is chosen, and Load Unreconciled and Auto-Match stay disabled until it
    /// has a value. Picking another account only stores the id: the tables keep the earlier lists
    /// until Load Unreconciled runs again.
    /// </summary>
    private int? _selectedAccountId;
    private List<BankTransactionDto> _unreconciledTransactions = [];
    private List<JournalEntry> _journalEntries = [];
    /// <summary>
    /// Row picks from the two tables. Both must be non-null for Match Selected to be enabled, and
    /// LoadDataAsync and a successful match reset them to null.
    /// </summary>
    private BankTransactionDto? _selectedTransaction;
    private JournalEntry? _selectedJournal;

    /// <summary>
    /// Builds the page top to bottom: title, a toolbar row with the account selector and two
    /// buttons, then either a progress bar or the two tables and the Match Selected button. Each
    /// sequence number is a fixed tag for its place in this code, which Blazor's diffing uses to
    /// pair up frames between renders, so a number belongs to its call site and is not computed at
    /// run time.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h4);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(title => title.AddContent(4, "Bank Reconciliation")));
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(6);
        builder.AddComponentParameter(7, "Class", "mb-4");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(grid =>
        {
            // On a 12-column grid the selector takes the whole row on extra-small screens and half
            // of it from small screens up, while each button takes a quarter (sm 3).
            grid.OpenComponent<MudItem>(9);
            grid.AddComponentParameter(10, "xs", 12);
            grid.AddComponentParameter(11, "sm", 6);
            grid.AddAttribute(12, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudSelect<int?>>(13);
                item.AddComponentParameter(14, "Label", "Bank Account");
                item.AddComponentParameter(15, "Variant", Variant.Outlined);
                item.AddComponentParameter(16, "Value", _selectedAccountId);
                // The callback only stores the choice. Because it is created with this as
                // receiver, the page re-renders afterwards, which re-evaluates the Disabled flags
                // on both buttons.
                item.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => _selectedAccountId = value));
                item.AddAttribute(18, "ChildContent", (RenderFragment)(options =>
                {
                    // One option per account, labelled with the bank name, a dash and the account
                    // name; the id is cast to int? to match the select's value type.
                    foreach (var account in _bankAccounts)
                    {
                        options.OpenComponent<MudSelectItem<int?>>(19);
                        options.AddComponentParameter(20, "Value", (int?)account.Id);
                        options.AddAttribute(21, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(22, account.BankName);
                            text.AddContent(23, " - ");
                            text.AddContent(24, account.BankAccountName);
                        }));
                        options.CloseComponent();
                    }
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(26);
            grid.AddComponentParameter(27, "xs", 12);
            grid.AddComponentParameter(28, "sm", 3);
            grid.AddComponentParameter(29, "Class", "d-flex align-end");
            grid.AddAttribute(30, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudButton>(31);
                item.AddComponentParameter(32, "Variant", Variant.Filled);
                item.AddComponentParameter(33, "Color", Color.Primary);
                // Handlers go through ComponentBase's event handling, which re-renders when an
                // async handler first yields and again when it completes; that first render is how
                // the progress bar appears once _loading is set.
                item.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadDataAsync));
                // Disabled while no account is chosen; LoadDataAsync checks the same condition
                // again.
                item.AddComponentParameter(35, "Disabled", !_selectedAccountId.HasValue);
                item.AddComponentParameter(36, "FullWidth", true);
                item.AddAttribute(37, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(38, "Load Unreconciled")));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(40);
            grid.AddComponentParameter(41, "xs", 12);
            grid.AddComponentParameter(42, "sm", 3);
            grid.AddComponentParameter(43, "Class", "d-flex align-end");
            grid.AddAttribute(44, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudButton>(45);
                item.AddComponentParameter(46, "Variant", Variant.Outlined);
                item.AddComponentParameter(47, "Color", Color.Secondary);
                item.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AutoMatchAsync));
                item.AddComponentParameter(49, "Disabled", !_selectedAccountId.HasValue || _matching);
                item.AddComponentParameter(50, "FullWidth", true);
                item.AddAttribute(51, "ChildContent", (RenderFragment)(content =>
                {
                    // The spinner and the "Auto-Match" label never render together. The return
                    // below keeps the label out while _matching is true.
                    if (_matching)
                    {
                        content.OpenComponent<MudProgressCircular>(52);
                        content.AddComponentParameter(53, "Class", "ms-n1");
                        content.AddComponentParameter(54, "Size", Size.Small);
                        content.AddComponentParameter(55, "Indeterminate", true);
                        content.CloseComponent();

                        content.OpenComponent<MudText>(57);
                        content.AddComponentParameter(58, "Class", "ms-2");
                        content.AddAttribute(59, "ChildContent", (RenderFragment)(text => text.AddContent(60, "Matching...")));
                        content.CloseComponent();
                        return;
                    }

                    content.OpenComponent<MudText>(61);
                    content.AddAttribute(62, "ChildContent", (RenderFragment)(text => text.AddContent(63, "Auto-Match")));
                    content.CloseComponent();
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();

        // While loading, rendering stops after the toolbar, so neither table nor Match Selected is
        // on screen and no match can start against lists that are being replaced.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(64);
            builder.AddComponentParameter(65, "Color", Color.Primary);
            builder.AddComponentParameter(66, "Indeterminate", true);
            builder.AddComponentParameter(67, "Class", "mb-4");
            builder.CloseComponent();
            return;
        }

        // On medium screens and up the two tables sit side by side (md 6 each); below that each
        // takes the full row and they stack.
        builder.OpenComponent<MudGrid>(68);
        builder.AddAttribute(69, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(70);
            grid.AddComponentParameter(71, "xs", 12);
            grid.AddComponentParameter(72, "md", 6);
            grid.AddAttribute(73, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudPaper>(74);
                item.AddComponentParameter(75, "Elevation", 2);
                item.AddComponentParameter(76, "Class", "pa-4");
                item.AddAttribute(77, "ChildContent", (RenderFragment)(paper =>
                {
                    paper.OpenComponent<MudText>(78);
                    paper.AddComponentParameter(79, "Typo", Typo.h6);
                    paper.AddComponentParameter(80, "Color", Color.Primary);
                    paper.AddComponentParameter(81, "Class", "mb-3");
                    paper.AddAttribute(82, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddMarkupContent(83, "Bank Transactions (");
                        text.AddContent(84, _unreconciledTransactions.Count);
                        text.AddMarkupContent(85, " unreconciled)");
                    }));
                    paper.CloseComponent();

                    paper.OpenComponent<MudDivider>(87);
                    paper.AddComponentParameter(88, "Class", "mb-3");
                    paper.CloseComponent();

                    paper.OpenComponent<MudTable<BankTransactionDto>>(90);
                    // Items receives the list object itself; LoadDataAsync assigns new lists
                    // rather than editing these in place, and the next render passes the new ones
                    // in.
                    paper.AddComponentParameter(91, "Items", _unreconciledTransactions);
                    paper.AddComponentParameter(92, "Dense", true);
                    paper.AddComponentParameter(93, "Hover", true);
                    paper.AddComponentParameter(94, "SelectedItem", _selectedTransaction);
                    // The row the user clicks is kept here. Together with _selectedJournal, it
                    // enables the Match Selected button.
                    paper.AddComponentParameter(95, "SelectedItemChanged", EventCallback.Factory.Create<BankTransactionDto>(this, t => _selectedTransaction = t));
                    paper.AddAttribute(96, "HeaderContent", (RenderFragment)(header =>
                    {
                        header.OpenComponent<MudTh>(97);
                        header.AddAttribute(98, "ChildContent", (RenderFragment)(text => text.AddContent(99, "Date")));
                        header.CloseComponent();

                        header.OpenComponent<MudTh>(101);
                        header.AddAttribute(102, "ChildContent", (RenderFragment)(text => text.AddContent(103, "Description")));
                        header.CloseComponent();

                        header.OpenComponent<MudTh>(105);
                        header.AddComponentParameter(106, "Style", "text-align:right");
                        header.AddAttribute(107, "ChildContent", (RenderFragment)(text => text.AddContent(108, "Amount")));
                        header.CloseComponent();
                    }));
                    paper.AddAttribute(109, "RowTemplate", (RenderFragment<BankTransactionDto>)(context => row =>
                    {
                        row.OpenComponent<MudTd>(110);
                        row.AddComponentParameter(111, "DataLabel", "Date");
                        // The date format comes from AccountingConstants.DateFormat, the same one
                        // the journal table uses, so both date columns read alike.
                        row.AddAttribute(112, "ChildContent", (RenderFragment)(text => text.AddContent(113, context.TransactionDate.ToString(AccountingConstants.DateFormat))));
                        row.CloseComponent();

                        row.OpenComponent<MudTd>(115);
                        row.AddComponentParameter(116, "DataLabel", "Description");
                        row.AddAttribute(117, "ChildContent", (RenderFragment)(text => text.AddContent(118, context.Description)));
                        row.CloseComponent();

                        row.OpenComponent<MudTd>(120);
                        row.AddComponentParameter(121, "DataLabel", "Amount");
                        row.AddComponentParameter(122, "Style", "text-align:right");
                        // "N2" gives two decimals with group separators in the current culture;
                        // for example 1234.5 shows as 1,234.50 and -1234.5 as -1,234.50 under
                        // en-US.
                        row.AddAttribute(123, "ChildContent", (RenderFragment)(text => text.AddContent(124, context.Amount.ToString("N2"))));
                        row.CloseComponent();
                    }));
                    paper.AddAttribute(125, "NoRecordsContent", (RenderFragment)(empty =>
                    {
                        empty.OpenComponent<MudText>(126);
                        empty.AddComponentParameter(127, "Class", "pa-4");
                        empty.AddAttribute(128, "ChildContent", (RenderFragment)(text => text.AddContent(129, "No unreconciled transactions.")));
                        empty.CloseComponent();
                    }));
                    paper.CloseComponent();
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(131);
            grid.AddComponentParameter(132, "xs", 12);
            grid.AddComponentParameter(133, "md", 6);
            grid.AddAttribute(134, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudPaper>(135);
                item.AddComponentParameter(136, "Elevation", 2);
                item.AddComponentParameter(137, "Class", "pa-4");
                item.AddAttribute(138, "ChildContent", (RenderFragment)(paper =>
                {
                    paper.OpenComponent<MudText>(139);
                    paper.AddComponentParameter(140, "Typo", Typo.h6);
                    paper.AddComponentParameter(141, "Color", Color.Primary);
                    paper.AddComponentParameter(142, "Class", "mb-3");
                    paper.AddAttribute(143, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddMarkupContent(144, "Journal Entries (");
                        text.AddContent(145, _journalEntries.Count);
                        text.AddMarkupContent(146, " available)");
                    }));
                    paper.CloseComponent();

                    paper.OpenComponent<MudDivider>(148);
                    paper.AddComponentParameter(149, "Class", "mb-3");
                    paper.CloseComponent();

                    paper.OpenComponent<MudTable<JournalEntry>>(151);
                    paper.AddComponentParameter(152, "Items", _journalEntries);
                    paper.AddComponentParameter(153, "Dense", true);
                    paper.AddComponentParameter(154, "Hover", true);
                    paper.AddComponentParameter(155, "SelectedItem", _selectedJournal);
                    // A clicked journal row is stored in _selectedJournal. The table never holds
                    // more than the 100 entries that LoadDataAsync keeps.
                    paper.AddComponentParameter(156, "SelectedItemChanged", EventCallback.Factory.Create<JournalEntry>(this, j => _selectedJournal = j));
                    paper.AddAttribute(157, "HeaderContent", (RenderFragment)(header =>
                    {
                        header.OpenComponent<MudTh>(158);
                        header.AddAttribute(159, "ChildContent", (RenderFragment)(text => text.AddContent(160, "Entry #")));
                        header.CloseComponent();

                        header.OpenComponent<MudTh>(162);
                        header.AddAttribute(163, "ChildContent", (RenderFragment)(text => text.AddContent(164, "Date")));
                        header.CloseComponent();

                        header.OpenComponent<MudTh>(166);
                        header.AddAttribute(167, "ChildContent", (RenderFragment)(text => text.AddContent(168, "Description")));
                        header.CloseComponent();
                    }));
                    paper.AddAttribute(169, "RowTemplate", (RenderFragment<JournalEntry>)(context => row =>
                    {
                        row.OpenComponent<MudTd>(170);
                        row.AddComponentParameter(171, "DataLabel", "Entry #");
                        row.AddAttribute(172, "ChildContent", (RenderFragment)(text => text.AddContent(173, context.EntryNumber)));
                        row.CloseComponent();

                        row.OpenComponent<MudTd>(175);
                        row.AddComponentParameter(176, "DataLabel", "Date");
                        row.AddAttribute(177, "ChildContent", (RenderFragment)(text => text.AddContent(178, context.Date.ToString(AccountingConstants.DateFormat))));
                        row.CloseComponent();

                        row.OpenComponent<MudTd>(180);
                        row.AddComponentParameter(181, "DataLabel", "Description");
                        row.AddAttribute(182, "ChildContent", (RenderFragment)(text => text.AddContent(183, context.Description)));
                        row.CloseComponent();
                    }));
                    paper.AddAttribute(184, "NoRecordsContent", (RenderFragment)(empty =>
                    {
                        empty.OpenComponent<MudText>(185);
                        empty.AddComponentParameter(186, "Class", "pa-4");
                        empty.AddAttribute(187, "ChildContent", (RenderFragment)(text => text.AddContent(188, "No journal entries available for matching.")));
                        empty.CloseComponent();
                    }));
                    paper.CloseComponent();
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(189);
        builder.AddComponentParameter(190, "Variant", Variant.Filled);
        builder.AddComponentParameter(191, "Color", Color.Success);
        builder.AddComponentParameter(192, "Class", "mt-4");
        builder.AddComponentParameter(193, "StartIcon", LinkIcon);
        builder.AddComponentParameter(194, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, MatchSelectedAsync));
        // Enabled only when both a transaction and a journal entry are selected;
        // MatchSelectedAsync checks again before reading their ids.
        builder.AddComponentParameter(195, "Disabled", _selectedTransaction == null || _selectedJournal == null);
        builder.AddAttribute(196, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(197, "Match Selected")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Only the account list is loaded at start, and the tables stay empty until an account is
    /// loaded. An exception from GetBankAccountsAsync is not caught on this page.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _bankAccounts = await BankService.GetBankAccountsAsync();
    }

    /// <summary>
    /// Replaces both tables for the selected account. It is called by the Load button and again
    /// after each successful manual or automatic match.
    /// </summary>
    private async Task LoadDataAsync()
    {
        // With no account chosen, nothing is cleared or fetched.
        if (!_selectedAccountId.HasValue) return;

        // The selections belong to the lists being replaced (another account's, maybe), so Match
        // Selected waits for new picks.
        _selectedTransaction = null;
        _selectedJournal = null;
        _loading = true;
        try
        {
            var transactions = await BankService.GetTransactionsAsync(_selectedAccountId.Value);
            // The string comparison is ordinal and case-sensitive, so a status such as
            // "unreconciled" or "Reconciled" leaves the row out.
            _unreconciledTransactions = transactions.Where(t => t.ReconciliationStatus == "Unreconciled").ToList();

            // Load recent journal entries for matching
            var entries = await JournalRepo.GetAllAsync();
            // Journal entries are not narrowed by the chosen account. Ordering before Take keeps
            // the newest: with 250 posted entries, the 100 latest by Date are listed and the 150
            // older ones are not offered for matching.
            _journalEntries = entries
                .Where(j => j.Status == Domain.Enums.JournalEntryStatus.Posted)
                .OrderByDescending(j => j.Date)
                .Take(100)
                .ToList();
        }
        catch (Exception ex)
        {
            // Errors appear as a snackbar. The selections are already cleared, but a list whose
            // fetch did not finish keeps its earlier contents. If the journal fetch fails, for
            // example, the transactions are fresh while the journal table still shows the old
            // entries.
            Snackbar.Add($"Error loading data: {ex.Message}", Severity.Error);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Sends the selected transaction id and journal entry id to ReconcileTransactionAsync. A
    /// failed Result shows its Error and leaves both selections in place, so the user can retry or
    /// pick another pair.
    /// </summary>
    private async Task MatchSelectedAsync()
    {
        if (_selectedTransaction == null || _selectedJournal == null) return;

        try
        {
            var result = await BankService.ReconcileTransactionAsync(_selectedTransaction.Id, _selectedJournal.Id);
            // On success the pair is cleared and both lists are fetched again, so the tables show
            // the service's current data for the account.
            if (result.IsSuccess)
            {
                Snackbar.Add("Transaction matched successfully.", Severity.Success);
                _selectedTransaction = null;
                _selectedJournal = null;
                await LoadDataAsync();
            }
            else
            {
                // No reload runs on failure, so both tables and both selections stay as they were.
                Snackbar.Add($"Match failed: {result.Error}", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the reload are caught inside LoadDataAsync, so this catch
            // handles errors from the reconcile call itself.
            Snackbar.Add($"Error matching: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Asks the bank service to match the selected account's transactions itself, and puts
    /// result.Value into the message as it is; a value of 3 gives "Auto-matched 3 transactions." A
    /// failed result shows its Error and skips the reload.
    /// </summary>
    private async Task AutoMatchAsync()
    {
        if (!_selectedAccountId.HasValue) return;

        // The flag stays true through the reload, so the button keeps its spinner until the
        // refreshed lists are in place, not just until the service replies.
        _matching = true;
        try
        {
            var result = await BankService.AutoMatchTransactionsAsync(_selectedAccountId.Value);
            if (result.IsSuccess)
            {
                Snackbar.Add($"Auto-matched {result.Value} transactions.", Severity.Success);
                await LoadDataAsync();
            }
            else
            {
                Snackbar.Add($"Auto-match failed: {result.Error}", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error during auto-match: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Reset in finally, so after success, failure or an exception the button shows its
            // label again and can be clicked.
            _matching = false;
        }
    }
}
