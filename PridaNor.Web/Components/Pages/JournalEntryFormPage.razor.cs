/*
 * Creates a new journal entry or edits an existing one, with its balancing debit and credit lines,
 * as a Blazor page whose markup is built by hand with RenderTreeBuilder. OnInitializedAsync loads
 * the active accounts sorted by code, then either loads the entry for Id or seeds two blank lines,
 * and _loading keeps the page to a progress bar until then. BuildRenderTree hands off to
 * BuildFormContent, which calls BuildLineRow once per line; every input callback writes straight
 * into _entry, _entryDate or the JournalEntryLine objects held in _lines. Totals are recomputed
 * from _lines on each render. SaveAsync validates, checks the balance, copies the date and lines
 * onto the entry, adds or updates it, then commits through the unit of work and returns to the
 * list.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using PridaNor.Shared.Constants;

namespace PridaNor.Web.Components.Pages;

/// <summary>
/// Without a segment the page is in create mode (IsNew is true); "/journals/5" binds Id = 5 and
/// loads that entry, and the :int constraint keeps a non-numeric segment from matching either
/// route.
/// </summary>
[Route("/journals/new")]
[Route("/journals/{Id:int}")]
public class JournalEntryFormPage : ComponentBase
{
    /// <summary>
    /// Starts true because the first render happens while OnInitializedAsync is still awaiting, so
    /// only the title and progress bar appear; it is cleared in that method's finally block.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// True for the length of SaveAsync, which disables the Save button and changes its caption to
    /// "Saving...".
    /// </summary>
    private bool _saving = false;
    /// <summary>
    /// Mirrors MudForm's validity through the IsValidChanged callback wired in BuildRenderTree; it
    /// gates the Save button and is checked again in SaveAsync.
    /// </summary>
    private bool _formValid = false;
    /// <summary>
    /// Set by the reference capture when the form first renders; SaveAsync is only reachable from a
    /// button inside this form, so the reference exists by then.
    /// </summary>
    private MudForm _form = null!;

    /// <summary>
    /// In edit mode this is replaced by the loaded entity, and the Description and Reference fields
    /// write straight into it.
    /// </summary>
    private JournalEntry _entry = new();
    /// <summary>
    /// Held apart from _entry because the picker works with a nullable date; SaveAsync copies it
    /// onto _entry.Date.
    /// </summary>
    private DateTime? _entryDate = DateTime.Today;
    /// <summary>
    /// Each row edits its own JournalEntryLine in place, which is why the totals below see changes
    /// without any copying.
    /// </summary>
    private List<JournalEntryLine> _lines = new();
    /// <summary>
    /// Only active accounts, ordered by code; these are the options offered in every line's account
    /// select.
    /// </summary>
    private List<Account> _accounts = [];

    [Parameter] public int? Id { get; set; }

    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IUnitOfWork UnitOfWork { get; set; } = default!;
    [Inject] private IRepository<Account> AccountRepo { get; set; } = default!;
    [Inject] private IJournalRepository JournalRepo { get; set; } = default!;

    private bool IsNew => !Id.HasValue;

    /// <summary>
    /// Summed afresh on every read, so each render shows the current values.
    /// </summary>
    private decimal TotalDebits => _lines.Sum(l => l.DebitAmount);
    private decimal TotalCredits => _lines.Sum(l => l.CreditAmount);
    /// <summary>
    /// A positive total is also required, so lines that are all zero give 0 == 0 but still fail;
    /// debits 100 against credits 100 pass, debits 100 against credits 90 fail and show a
    /// difference of 10.00.
    /// </summary>
    private bool DebitsEqualCredits => TotalDebits == TotalCredits && TotalDebits > 0;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h4);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(title =>
            title.AddContent(0, IsNew ? "New Journal Entry" : "Edit Journal Entry")));
        builder.CloseComponent();

        // Returning here skips the form entirely, so _form is not captured until loading ends.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(4);
            builder.AddComponentParameter(5, "Color", Color.Primary);
            builder.AddComponentParameter(6, "Indeterminate", true);
            builder.AddComponentParameter(7, "Class", "mb-4");
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudForm>(8);
        builder.AddComponentParameter(9, "IsValid", _formValid);
        // IsValid and IsValidChanged together bind the form's validity to _formValid by hand.
        builder.AddComponentParameter(10, "IsValidChanged",
            EventCallback.Factory.Create<bool>(this, value => _formValid = value));
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)BuildFormContent);
        builder.AddComponentReferenceCapture(12, value => _form = (MudForm)value);
        builder.CloseComponent();
    }

    private void BuildFormContent(RenderTreeBuilder builder)
    {
        // Header fields
        builder.OpenComponent<MudGrid>(0);
        // Three equal columns from md up (4 + 4 + 4 = 12 grid units), stacked full width at xs.
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(0);
            grid.AddComponentParameter(1, "xs", 12);
            grid.AddComponentParameter(2, "md", 4);
            grid.AddComponentParameter(3, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudDatePicker>(0);
                item.AddComponentParameter(1, "Label", "Date");
                item.AddComponentParameter(2, "Required", true);
                item.AddComponentParameter(3, "RequiredError", "Date is required");
                item.AddComponentParameter(4, "DateFormat", AccountingConstants.DateFormat);
                item.AddComponentParameter(5, "Date", _entryDate);
                // Required makes the form invalid while the date is cleared to null.
                item.AddComponentParameter(6, "DateChanged",
                    EventCallback.Factory.Create<DateTime?>(this, value => _entryDate = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(4);
            grid.AddComponentParameter(5, "xs", 12);
            grid.AddComponentParameter(6, "md", 4);
            grid.AddComponentParameter(7, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(0);
                item.AddComponentParameter(1, "Label", "Description");
                item.AddComponentParameter(2, "Value", _entry.Description);
                item.AddComponentParameter(3, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => _entry.Description = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(8);
            grid.AddComponentParameter(9, "xs", 12);
            grid.AddComponentParameter(10, "md", 4);
            grid.AddComponentParameter(11, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(0);
                item.AddComponentParameter(1, "Label", "Reference");
                item.AddComponentParameter(2, "Value", _entry.Reference);
                item.AddComponentParameter(3, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => _entry.Reference = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(2);
        builder.AddComponentParameter(3, "Typo", Typo.h6);
        builder.AddComponentParameter(4, "Class", "mt-6 mb-2");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Entry Lines")));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(6);
        builder.AddComponentParameter(7, "Class", "mb-3");
        builder.CloseComponent();

        // Lines table
        builder.OpenComponent<MudTable<JournalEntryLine>>(8);
        // The table reads the same list that AddLine and RemoveLine change, and the EventCallback
        // on those buttons rerenders the page afterwards, so rows appear and vanish at once.
        builder.AddComponentParameter(9, "Items", _lines);
        builder.AddComponentParameter(10, "Hover", true);
        builder.AddComponentParameter(11, "Dense", true);
        builder.AddComponentParameter(12, "Elevation", 0);
        builder.AddComponentParameter(13, "HeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudTh>(0);
            header.AddComponentParameter(1, "ChildContent", (RenderFragment)(th => th.AddContent(0, "Account")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(2);
            header.AddComponentParameter(3, "ChildContent", (RenderFragment)(th => th.AddContent(0, "Description")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(4);
            header.AddComponentParameter(5, "Style", "text-align:right");
            header.AddComponentParameter(6, "ChildContent", (RenderFragment)(th => th.AddContent(0, "Debit")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(7);
            header.AddComponentParameter(8, "Style", "text-align:right");
            header.AddComponentParameter(9, "ChildContent", (RenderFragment)(th => th.AddContent(0, "Credit")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(10);
            header.AddComponentParameter(11, "ChildContent", (RenderFragment)(th => th.AddContent(0, "Actions")));
            header.CloseComponent();
        }));
        // Curried fragment: the table supplies each line, and BuildLineRow renders its cells
        // against that exact object.
        builder.AddComponentParameter(14, "RowTemplate", (RenderFragment<JournalEntryLine>)(line => row => BuildLineRow(row, line)));
        // Shown only when _lines is empty, for example after every row has been deleted.
        builder.AddComponentParameter(15, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudText>(0);
            empty.AddComponentParameter(1, "Class", "pa-4");
            empty.AddComponentParameter(2, "ChildContent", (RenderFragment)(text =>
                text.AddContent(0, "Add at least two lines to create a journal entry.")));
            empty.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(16);
        builder.AddComponentParameter(17, "Variant", Variant.Text);
        builder.AddComponentParameter(18, "Color", Color.Primary);
        builder.AddComponentParameter(19, "StartIcon", Icons.Material.Filled.Add);
        builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddLine));
        builder.AddComponentParameter(21, "Class", "mt-2");
        builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Add Line")));
        builder.CloseComponent();

        // Totals
        builder.OpenComponent<MudGrid>(23);
        builder.AddComponentParameter(24, "Class", "mt-4");
        builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(0);
            grid.AddComponentParameter(1, "xs", 12);
            grid.AddComponentParameter(2, "md", 6);
            grid.AddComponentParameter(3, "ChildContent", (RenderFragment)(item =>
            {
                // With two all-zero lines DebitsEqualCredits is false and Count is 2, so the
                // warning appears with a difference of 0.00.
                if (!DebitsEqualCredits && _lines.Count > 0)
                {
                    item.OpenComponent<MudAlert>(0);
                    item.AddComponentParameter(1, "Severity", Severity.Warning);
                    item.AddComponentParameter(2, "Dense", true);
                    item.AddComponentParameter(3, "ChildContent", (RenderFragment)(alert =>
                    {
                        alert.AddContent(0, "Debits and Credits must be equal. Difference: ");
                        // Math.Abs makes the figure the same whichever side is larger; debits 120
                        // against credits 150 show 30.00.
                        alert.AddContent(1, Math.Abs(TotalDebits - TotalCredits).ToString("N2"));
                    }));
                    item.CloseComponent();
                }
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(4);
            grid.AddComponentParameter(5, "xs", 12);
            grid.AddComponentParameter(6, "md", 3);
            grid.AddComponentParameter(7, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudText>(0);
                item.AddComponentParameter(1, "Typo", Typo.subtitle1);
                item.AddComponentParameter(2, "ChildContent", (RenderFragment)(text =>
                {
                    // The markup is a fixed literal, only the total itself goes through
                    // AddContent.
                    text.AddMarkupContent(0, "<strong>Total Debits:</strong> ");
                    text.AddContent(1, TotalDebits.ToString("N2"));
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(8);
            grid.AddComponentParameter(9, "xs", 12);
            grid.AddComponentParameter(10, "md", 3);
            grid.AddComponentParameter(11, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudText>(0);
                item.AddComponentParameter(1, "Typo", Typo.subtitle1);
                item.AddComponentParameter(2, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(0, "<strong>Total Credits:</strong> ");
                    text.AddContent(1, TotalCredits.ToString("N2"));
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(26);
        builder.AddComponentParameter(27, "Class", "my-4");
        builder.CloseComponent();

        // Actions
        builder.OpenComponent<MudStack>(28);
        builder.AddComponentParameter(29, "Row", true);
        builder.AddComponentParameter(30, "Spacing", 2);
        builder.AddComponentParameter(31, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudButton>(0);
            stack.AddComponentParameter(1, "Variant", Variant.Filled);
            stack.AddComponentParameter(2, "Color", Color.Primary);
            stack.AddComponentParameter(3, "StartIcon", Icons.Material.Filled.Save);
            // Save is enabled only when the form is valid, no save is running, the lines balance
            // with a positive total and there are at least two lines; a single line of 50 debit
            // and 50 credit balances but is still blocked by the count.
            stack.AddComponentParameter(4, "Disabled", !_formValid || _saving || !DebitsEqualCredits || _lines.Count < 2);
            stack.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            stack.AddComponentParameter(6, "ChildContent", (RenderFragment)(text => text.AddContent(0, _saving ? "Saving..." : "Save")));
            stack.CloseComponent();

            stack.OpenComponent<MudButton>(7);
            stack.AddComponentParameter(8, "Variant", Variant.Outlined);
            stack.AddComponentParameter(9, "Color", Color.Default);
            // Leaves through a plain link, so nothing is saved.
            stack.AddComponentParameter(10, "Href", "/journals");
            stack.AddComponentParameter(11, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Cancel")));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the five cells of one row; every callback closes over the given line, so edits land
    /// on that object and nowhere else.
    /// </summary>
    private void BuildLineRow(RenderTreeBuilder row, JournalEntryLine line)
    {
        row.OpenComponent<MudTd>(0);
        row.AddComponentParameter(1, "DataLabel", "Account");
        row.AddComponentParameter(2, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudSelect<int>>(0);
            cell.AddComponentParameter(1, "Label", "Account");
            cell.AddComponentParameter(2, "Dense", true);
            cell.AddComponentParameter(3, "Margin", Margin.Dense);
            cell.AddComponentParameter(4, "Value", line.AccountId);
            cell.AddComponentParameter(5, "ValueChanged",
                EventCallback.Factory.Create<int>(this, value => line.AccountId = value));
            cell.AddComponentParameter(6, "ChildContent", (RenderFragment)(options =>
            {
                // An existing line whose account is now inactive has no matching option here,
                // since _accounts holds only active accounts.
                foreach (var account in _accounts)
                {
                    options.OpenComponent<MudSelectItem<int>>(0);
                    options.AddComponentParameter(1, "Value", account.Id);
                    options.AddComponentParameter(2, "ChildContent", (RenderFragment)(text =>
                    {
                        // Each option reads as the account code, " - ", then the name.
                        text.AddContent(0, account.Code);
                        text.AddContent(1, " - ");
                        text.AddContent(2, account.Name);
                    }));
                    options.CloseComponent();
                }
            }));
            // A line left without an account holds 0, which would be saved as its account.
            cell.AddComponentParameter(7, "Validation", new Func<int, string?>(id => id == 0 ? "Account is required" : null));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(3);
        row.AddComponentParameter(4, "DataLabel", "Description");
        row.AddComponentParameter(5, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudTextField<string>>(0);
            cell.AddComponentParameter(1, "Margin", Margin.Dense);
            cell.AddComponentParameter(2, "Value", line.Description);
            cell.AddComponentParameter(3, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => line.Description = value));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(6);
        row.AddComponentParameter(7, "DataLabel", "Debit");
        row.AddComponentParameter(8, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudNumericField<decimal>>(0);
            cell.AddComponentParameter(1, "Format", "N2");
            cell.AddComponentParameter(2, "Margin", Margin.Dense);
            // Min 0 keeps amounts entered here from going below zero; debit and credit are
            // separate non-negative fields rather than one signed value.
            cell.AddComponentParameter(3, "Min", 0m);
            cell.AddComponentParameter(4, "Value", line.DebitAmount);
            cell.AddComponentParameter(5, "ValueChanged",
                EventCallback.Factory.Create<decimal>(this, value => line.DebitAmount = value));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(9);
        row.AddComponentParameter(10, "DataLabel", "Credit");
        row.AddComponentParameter(11, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudNumericField<decimal>>(0);
            cell.AddComponentParameter(1, "Format", "N2");
            cell.AddComponentParameter(2, "Margin", Margin.Dense);
            cell.AddComponentParameter(3, "Min", 0m);
            cell.AddComponentParameter(4, "Value", line.CreditAmount);
            cell.AddComponentParameter(5, "ValueChanged",
                EventCallback.Factory.Create<decimal>(this, value => line.CreditAmount = value));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(12);
        row.AddComponentParameter(13, "DataLabel", "Actions");
        row.AddComponentParameter(14, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudIconButton>(0);
            cell.AddComponentParameter(1, "Icon", Icons.Material.Filled.Delete);
            cell.AddComponentParameter(2, "Size", Size.Small);
            cell.AddComponentParameter(3, "Color", Color.Error);
            cell.AddComponentParameter(4, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveLine(line)));
            cell.CloseComponent();
        }));
        row.CloseComponent();
    }

    /// <summary>
    /// Loads all data the page needs before the form is shown; an exception still propagates after
    /// the finally block clears _loading.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            var allAccounts = await AccountRepo.GetAllAsync();
            // Filtering and sorting happen in memory on the full result of GetAllAsync.
            _accounts = allAccounts.Where(a => a.IsActive).OrderBy(a => a.Code).ToList();

            if (!IsNew)
            {
                // Id has a value here because IsNew is false.
                var entry = await JournalRepo.GetWithLinesAsync(Id!.Value);
                if (entry is null)
                {
                    // When no entry exists the user is told, sent back to the list and the method
                    // returns; the finally block still runs.
                    Snackbar.Add("Journal entry not found.", Severity.Error);
                    Navigation.NavigateTo("/journals");
                    return;
                }

                _entry = entry;
                _entryDate = entry.Date;
                // ToList gives the page its own list: field edits change the loaded line objects,
                // while added or removed rows reach the entry only when SaveAsync assigns _lines
                // back.
                _lines = entry.Lines.ToList();
            }
            else
            {
                // Add two empty lines for a new entry
                AddLine();
                AddLine();
            }
        }
        finally
        {
            _loading = false;
        }
    }

    private void AddLine()
    {
        _lines.Add(new JournalEntryLine());
    }

    private void RemoveLine(JournalEntryLine line)
    {
        // List.Remove takes out the first element equal to line.
        _lines.Remove(line);
    }

    private async Task SaveAsync()
    {
        // Validate runs every field's rules, including the account check on each row, before
        // _formValid is read.
        await _form.Validate();
        if (!_formValid || !DebitsEqualCredits)
            return;

        _saving = true;
        try
        {
            // A cleared date falls back to today, though the Required rule normally stops a save
            // before this point.
            _entry.Date = _entryDate ?? DateTime.Today;
            // Hands the page's list to the entry so added and removed rows are what get saved.
            _entry.Lines = _lines;

            if (IsNew)
            {
                // Generate next entry number for new entries, at save time, so two forms opened
                // together don't both get the same one
                _entry.EntryNumber = await JournalRepo.GenerateNextEntryNumberAsync();
                // Both paths only stage the change through the repository; the single
                // SaveChangesAsync call below commits it.
                await JournalRepo.AddAsync(_entry);
            }
            else
            {
                await JournalRepo.UpdateAsync(_entry);
            }

            await UnitOfWork.SaveChangesAsync();

            // IsNew still reflects the route Id, which the save does not change, so the message
            // matches the mode.
            Snackbar.Add(IsNew ? "Journal entry created successfully." : "Journal entry updated successfully.",
                Severity.Success);
            // Navigation happens only after the commit succeeds.
            Navigation.NavigateTo("/journals");
        }
        catch (Exception ex)
        {
            // On failure the page stays open with all edits intact, and the exception's message is
            // shown to the user.
            Snackbar.Add($"Error saving journal entry: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Runs on success and failure alike, so the Save button becomes usable again.
            _saving = false;
        }
    }
}
