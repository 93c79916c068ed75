/*
 * Builds the application's root dashboard page. OnInitializedAsync fills the private fields from
 * the injected repositories, and BuildRenderTree reads only those fields. While `_loading` is true
 * the page shows just a heading and a progress bar; otherwise it shows four money cards, a
 * recent-journal table, quick-action links and a count summary. The markup is produced by hand
 * with RenderTreeBuilder calls. Helper methods such as AddStatCard and AddCell each wrap their
 * output in a region, so every helper can number its own frames from zero.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using PridaNor.Shared.Constants;

namespace PridaNor.Web.Components.Pages;

/// <summary>
/// The component is served at the site root.
/// </summary>
[Route("/")]
public class Home : ComponentBase
{
    /// <summary>
    /// The icon constants are strings that AddActionButton passes to MudButton's StartIcon
    /// parameter.
    /// </summary>
    private const string AddIcon = Icons.Material.Filled.Add;
    private const string InvoiceIcon = Icons.Material.Filled.Receipt;
    private const string ExpenseIcon = Icons.Material.Filled.ReceiptLong;
    private const string ReportIcon = Icons.Material.Filled.Assessment;
    private const string UploadIcon = Icons.Material.Filled.Upload;

    /// <summary>
    /// The repositories and the snackbar are supplied by dependency injection and are only used
    /// inside OnInitializedAsync.
    /// </summary>
    [Inject] private IRepository<JournalEntry> JournalRepo { get; set; } = null!;
    [Inject] private IRepository<BankAccount> BankAccountRepo { get; set; } = null!;
    [Inject] private IRepository<Contact> ContactRepo { get; set; } = null!;
    [Inject] private IRepository<Expense> ExpenseRepo { get; set; } = null!;
    [Inject] private IRepository<Invoice> InvoiceRepo { get; set; } = null!;
    [Inject] private IRepository<Account> AccountRepo { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;

    /// <summary>
    /// This starts as true, so the first render, which can happen before the awaited loads finish,
    /// shows the progress bar instead of zeroed figures.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// These four amounts are sums in the currency's units and are shown on the stat cards through
    /// the current culture's currency format.
    /// </summary>
    private decimal _totalRevenue;
    private decimal _totalExpenses;
    private decimal _accountsReceivable;
    private decimal _accountsPayable;
    /// <summary>
    /// These counts feed the Summary panel, and each stays at 0 if the load fails before reaching
    /// it.
    /// </summary>
    private int _accountCount;
    private int _contactCount;
    private int _overdueCount;
    private int _bankAccountCount;
    /// <summary>
    /// This holds at most ten entries, newest first, and starts empty so the table branch is
    /// skipped until data arrives.
    /// </summary>
    private List<JournalEntry> _recentJournals = new();

    /// <summary>
    /// The sequence numbers are literals tied to their position in the code, which is what Blazor's
    /// diffing relies on to match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h4);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddComponentParameter(3, "ChildContent", Text("Dashboard"));
        builder.CloseComponent();

        // While loading, this returns right after the progress bar, so none of the grids are
        // built.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(4);
            builder.AddComponentParameter(5, "Color", Color.Primary);
            builder.AddComponentParameter(6, "Indeterminate", true);
            builder.AddComponentParameter(7, "Class", "mb-4");
            builder.CloseComponent();
            return;
        }

        // The stat cards pass 0 to 3 as region sequences, which keeps each card's frames separate
        // even though AddStatCard numbers its contents from zero.
        builder.OpenComponent<MudGrid>(8);
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(grid =>
        {
            AddStatCard(grid, 0, "Total Revenue (YTD)", _totalRevenue, "background: #E3F2FD;");
            AddStatCard(grid, 1, "Total Expenses (YTD)", _totalExpenses, "background: #E8F5E9;");
            AddStatCard(grid, 2, "Accounts Receivable", _accountsReceivable, "background: #FFF3E0;");
            AddStatCard(grid, 3, "Accounts Payable", _accountsPayable, "background: #F3E5F5;");
        }));
        builder.CloseComponent();

        // On extra-small screens each column takes all 12 grid columns; from the medium breakpoint
        // up, the transactions column takes 8 and the side panel takes 4.
        builder.OpenComponent<MudGrid>(10);
        builder.AddComponentParameter(11, "Class", "mt-4");
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(0);
            grid.AddComponentParameter(1, "xs", 12);
            grid.AddComponentParameter(2, "md", 8);
            grid.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildRecentTransactions);
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(4);
            grid.AddComponentParameter(5, "xs", 12);
            grid.AddComponentParameter(6, "md", 4);
            grid.AddComponentParameter(7, "ChildContent", (RenderFragment)BuildSidePanel);
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// This wraps the recent-journal table in a paper, or wraps a plain message when
    /// `_recentJournals` is empty.
    /// </summary>
    private void BuildRecentTransactions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddComponentParameter(2, "Class", "pa-4");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(paper =>
        {
            AddSectionTitle(paper, 0, "Recent Transactions");

            // The table is only built when there is at least one entry; the message at sequence 9
            // covers the empty case.
            if (_recentJournals.Any())
            {
                paper.OpenComponent<MudTable<JournalEntry>>(1);
                paper.AddComponentParameter(2, "Items", _recentJournals);
                paper.AddComponentParameter(3, "Hover", true);
                paper.AddComponentParameter(4, "Dense", true);
                paper.AddComponentParameter(5, "Striped", true);
                paper.AddComponentParameter(6, "HeaderContent", (RenderFragment)(header =>
                {
                    // The header titles appear in the same order as the AddCell calls in
                    // RowTemplate, so each header lines up with its column.
                    foreach (var title in new[] { "Entry #", "Date", "Description", "Status" })
                    {
                        header.OpenComponent<MudTh>(0);
                        header.AddComponentParameter(1, "ChildContent", Text(title));
                        header.CloseComponent();
                    }
                }));
                // RowTemplate is a function from one JournalEntry to a fragment, and MudTable
                // calls it once for each item in `_recentJournals`.
                paper.AddComponentParameter(7, "RowTemplate", (RenderFragment<JournalEntry>)(entry => row =>
                {
                    AddCell(row, 0, "Entry #", cell => cell.AddContent(0, entry.EntryNumber));
                    // The date is formatted with the shared AccountingConstants.DateFormat pattern
                    // instead of the culture default.
                    AddCell(row, 1, "Date", Text(entry.Date.ToString(AccountingConstants.DateFormat)));
                    AddCell(row, 2, "Description", cell => cell.AddContent(0, entry.Description));
                    AddCell(row, 3, "Status", cell =>
                    {
                        cell.OpenComponent<MudChip<string>>(0);
                        // The enum value is turned into its name before lookup, so a status of
                        // Posted gives the string "Posted", which maps to Color.Success.
                        cell.AddComponentParameter(1, "Color", (Color?)GetStatusColor(entry.Status.ToString()));
                        cell.AddComponentParameter(2, "Size", (Size?)Size.Small);
                        cell.AddComponentParameter(3, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, entry.Status)));
                        cell.CloseComponent();
                    });
                }));
                paper.AddComponentParameter(8, "NoRecordsContent", (RenderFragment)(empty =>
                {
                    empty.OpenComponent<MudText>(0);
                    empty.AddComponentParameter(1, "Class", "pa-4");
                    empty.AddComponentParameter(2, "ChildContent", Text("No journal entries yet."));
                    empty.CloseComponent();
                }));
                paper.CloseComponent();
                return;
            }

            // These sequence numbers continue after those of the table branch, so the two
            // alternatives never share a number.
            paper.OpenComponent<MudText>(9);
            paper.AddComponentParameter(10, "Class", "pa-4");
            paper.AddComponentParameter(11, "Color", Color.Secondary);
            paper.AddComponentParameter(12, "ChildContent", Text("No transactions recorded yet. Start by creating a journal entry."));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// This builds two stacked papers: navigation buttons first, then the count summary, which gets
    /// a top margin.
    /// </summary>
    private void BuildSidePanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddComponentParameter(2, "Class", "pa-4");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(paper =>
        {
            AddSectionTitle(paper, 0, "Quick Actions");

            paper.OpenComponent<MudStack>(1);
            paper.AddComponentParameter(2, "Spacing", 2);
            paper.AddComponentParameter(3, "ChildContent", (RenderFragment)(stack =>
            {
                // Each button is a plain link via Href; none of these buttons has a click handler.
                AddActionButton(stack, 0, "New Journal Entry", AddIcon, "/journals/new");
                AddActionButton(stack, 1, "New Sales Invoice", InvoiceIcon, "/invoices/new/Sales");
                AddActionButton(stack, 2, "Record Expense", ExpenseIcon, "/expenses/new");
                AddActionButton(stack, 3, "View P&L Report", ReportIcon, "/reports/pnl");
                AddActionButton(stack, 4, "Import Bank Statement", UploadIcon, "/banking/import");
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();

        // The second paper takes sequence 4 so it stays distinct from the first paper, which uses
        // 0 to 3.
        builder.OpenComponent<MudPaper>(4);
        builder.AddComponentParameter(5, "Elevation", 2);
        builder.AddComponentParameter(6, "Class", "pa-4 mt-4");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(paper =>
        {
            AddSectionTitle(paper, 0, "Summary");

            paper.OpenComponent<MudStack>(1);
            paper.AddComponentParameter(2, "Spacing", 1);
            paper.AddComponentParameter(3, "ChildContent", (RenderFragment)(stack =>
            {
                AddSummaryLine(stack, 0, "Accounts: ", _accountCount);
                AddSummaryLine(stack, 1, "Contacts: ", _contactCount);
                AddSummaryLine(stack, 2, "Overdue Invoices: ", _overdueCount);
                AddSummaryLine(stack, 3, "Bank Accounts: ", _bankAccountCount);
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// This wraps a string into a fragment that writes it as a text node, and the fragment is used
    /// as ChildContent throughout the page.
    /// </summary>
    private static RenderFragment Text(string text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// This renders one responsive card: full width on extra-small screens, half width from small
    /// up, and a quarter from medium up, so the four cards fill one row on wide screens.
    /// </summary>
    private static void AddStatCard(RenderTreeBuilder builder, int sequence, string title, decimal amount, string style)
    {
        // The caller's sequence opens the region, and inside it the numbering restarts at 0, so
        // repeated calls don't clash.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "sm", 6);
        builder.AddComponentParameter(3, "md", 3);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudPaper>(0);
            item.AddComponentParameter(1, "Elevation", 0);
            item.AddComponentParameter(2, "Class", "pa-3");
            item.AddComponentParameter(3, "Style", style);
            item.AddComponentParameter(4, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudText>(0);
                paper.AddComponentParameter(1, "Typo", Typo.caption);
                paper.AddComponentParameter(2, "ChildContent", Text(title));
                paper.CloseComponent();

                paper.OpenComponent<MudText>(3);
                paper.AddComponentParameter(4, "Typo", Typo.h5);
                // The "C" format uses the current culture, so 1234.5 shows with that culture's
                // currency symbol and two decimals.
                paper.AddComponentParameter(5, "ChildContent", Text(amount.ToString("C")));
                paper.CloseComponent();
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// This adds an h6 heading in the primary color followed by a divider, both with a bottom
    /// margin.
    /// </summary>
    private static void AddSectionTitle(RenderTreeBuilder builder, int sequence, string title)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h6);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddComponentParameter(3, "Class", "mb-3");
        builder.AddComponentParameter(4, "ChildContent", Text(title));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(5);
        builder.AddComponentParameter(6, "Class", "mb-3");
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// DataLabel gives the cell its column name, which MudTable can show beside the value when a
    /// row is laid out on a narrow screen.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, string label, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", label);
        builder.AddComponentParameter(2, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// This renders a full-width outlined button that navigates to href, with the icon placed
    /// before the text.
    /// </summary>
    private static void AddActionButton(RenderTreeBuilder builder, int sequence, string text, string icon, string href)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddComponentParameter(3, "FullWidth", true);
        builder.AddComponentParameter(4, "StartIcon", icon);
        builder.AddComponentParameter(5, "Href", href);
        builder.AddComponentParameter(6, "ChildContent", Text(text));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The label and the number are written as two adjacent text nodes, so "Overdue Invoices: "
    /// with 3 reads "Overdue Invoices: 3".
    /// </summary>
    private static void AddSummaryLine(RenderTreeBuilder builder, int sequence, string label, int count)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.body2);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(0, label);
            text.AddContent(1, count);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Loads every figure one repository call at a time. Any exception leaves the remaining fields
    /// at zero or empty, is reported, and finally still ends the loading state.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // The calls are awaited one after another, and fields assigned before a failure keep
            // their loaded values.
            _accountCount = await AccountRepo.CountAsync();
            _contactCount = await ContactRepo.CountAsync();
            _bankAccountCount = await BankAccountRepo.CountAsync();
            // An invoice counts as overdue when its due date is earlier than the current UTC time
            // and it is neither Paid nor Voided, so Draft invoices can count too.
            _overdueCount = await InvoiceRepo.CountAsync(i => i.DueDate < DateTime.UtcNow && i.Status != InvoiceStatus.Paid && i.Status != InvoiceStatus.Voided);

            // All invoices are fetched once, and the revenue, receivable and payable figures below
            // are all computed in memory from this single list.
            var invoices = await InvoiceRepo.GetAllAsync();
            // The year start comes from the local date: in any year it is January 1 at midnight,
            // local time.
            var yearStart = new DateTime(DateTime.Today.Year, 1, 1);
            // For example, a non-voided sales invoice issued this year with Total 500 adds 500,
            // while a purchase invoice or one issued last year adds nothing.
            _totalRevenue = invoices.Where(i => i.InvoiceType == InvoiceType.Sales && i.IssueDate >= yearStart && i.Status != InvoiceStatus.Voided).Sum(i => i.Total);
            // Expenses are filtered through the repository instead of in memory, and only the
            // year-start condition applies, with no status filter.
            var expenses = await ExpenseRepo.FindAsync(e => e.Date >= yearStart);
            _totalExpenses = expenses.Sum(e => e.Amount);

            // The outstanding amount per invoice is Total minus AmountPaid, with no date limit: a
            // Total of 1000 with 400 paid adds 600, even if the invoice is from an earlier year.
            _accountsReceivable = invoices.Where(i => i.InvoiceType == InvoiceType.Sales && i.Status != InvoiceStatus.Paid && i.Status != InvoiceStatus.Voided).Sum(i => i.Total - i.AmountPaid);
            // This is the same calculation as for receivables, but over purchase invoices.
            _accountsPayable = invoices.Where(i => i.InvoiceType == InvoiceType.Purchase && i.Status != InvoiceStatus.Paid && i.Status != InvoiceStatus.Voided).Sum(i => i.Total - i.AmountPaid);

            var journals = await JournalRepo.GetAllAsync();
            // Every entry is loaded, sorted by Date descending, and cut to the first ten; with
            // fewer than ten entries, all of them are kept.
            _recentJournals = journals.OrderByDescending(j => j.Date).Take(10).ToList();
        }
        catch (Exception ex)
        {
            // The figures not loaded stay at zero, so the failure is reported rather than passed off as them.
            Snackbar.Add($"Error loading the dashboard: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Clearing the flag here ensures the re-render after initialization shows the grids,
            // whether or not loading succeeded.
            _loading = false;
        }
    }

    /// <summary>
    /// This maps a status name to a chip color; any name not listed here, matched by its exact
    /// casing, falls back to Color.Default.
    /// </summary>
    private Color GetStatusColor(string status) => status switch
    {
        "Posted" or "Paid" or "Approved" => Color.Success,
        "Draft" or "Pending" => Color.Warning,
        "Voided" or "Rejected" => Color.Error,
        _ => Color.Default
    };
}
