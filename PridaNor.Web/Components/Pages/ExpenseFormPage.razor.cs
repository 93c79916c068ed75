/*
 * Code-behind for a page that creates a new expense or edits an existing one. On initialization it
 * loads the active categories, tax codes and bank accounts, each sorted for display. When an Id is
 * given, it also loads that expense, or redirects to /expenses with an error if none is found.
 * SaveAsync validates the form, writes the chosen date onto the expense, adds or updates it, and
 * commits through the unit of work before navigating back.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace PridaNor.Web.Components.Pages;

public partial class ExpenseFormPage
{
    /// <summary>
    /// Cleared in the finally block so the loading state ends even if a lookup throws.
    /// </summary>
    private bool _loading = true;
    private bool _saving;
    private bool _formValid;
    private MudForm _form = null!;

    [Parameter]
    public int? Id { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private IUnitOfWork UnitOfWork { get; set; } = default!;

    [Inject]
    private IRepository<BankAccount> BankAccountRepo { get; set; } = default!;

    [Inject]
    private IRepository<TaxCode> TaxCodeRepo { get; set; } = default!;

    [Inject]
    private IRepository<ExpenseCategory> CategoryRepo { get; set; } = default!;

    [Inject]
    private IRepository<Expense> ExpenseRepo { get; set; } = default!;

    private Expense _expense = new();
    /// <summary>
    /// A nullable copy of the expense date; SaveAsync writes it back and uses today when it is
    /// null.
    /// </summary>
    private DateTime? _expenseDate = DateTime.Today;
    private List<ExpenseCategory> _categories = [];
    private List<TaxCode> _taxCodes = [];
    private List<BankAccount> _bankAccounts = [];

    /// <summary>
    /// A null route Id means create mode, and any value means edit mode.
    /// </summary>
    private bool IsNew => Id is null;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Load lookup data
            var categories = await CategoryRepo.GetAllAsync();
            _categories = categories.Where(c => c.IsActive).OrderBy(c => c.Name).ToList();

            var taxCodes = await TaxCodeRepo.GetAllAsync();
            _taxCodes = taxCodes.Where(t => t.IsActive).OrderBy(t => t.Code).ToList();

            var bankAccounts = await BankAccountRepo.GetAllAsync();
            _bankAccounts = bankAccounts.Where(b => b.IsActive).OrderBy(b => b.AccountName).ToList();

            // Load existing expense if editing
            if (!IsNew)
            {
                // Id is non-null here because IsNew is false.
                var expense = await ExpenseRepo.GetByIdAsync(Id!.Value);
                if (expense is null)
                {
                    Snackbar.Add("Expense not found.", Severity.Error);
                    Navigation.NavigateTo("/expenses");
                    return;
                }

                _expense = expense;
                _expenseDate = expense.Date;
            }
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task SaveAsync()
    {
        await _form.Validate();
        // Returns before _saving is set, so a failed validation never shows the saving state.
        if (!_formValid) return;

        _saving = true;
        try
        {
            _expense.Date = _expenseDate ?? DateTime.Today;

            if (IsNew)
            {
                await ExpenseRepo.AddAsync(_expense);
            }
            else
            {
                await ExpenseRepo.UpdateAsync(_expense);
            }

            // Any exception from the add, update or commit goes to the catch block, so there is no
            // navigation away.
            await UnitOfWork.SaveChangesAsync();
            Snackbar.Add(IsNew ? "Expense created successfully." : "Expense updated successfully.", Severity.Success);
            Navigation.NavigateTo("/expenses");
        }
        catch (Exception ex)
        {
            // The user stays on the page with their input intact and can try again.
            Snackbar.Add($"Error saving expense: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Resets the flag whether the save succeeded or failed.
            _saving = false;
        }
    }
}
