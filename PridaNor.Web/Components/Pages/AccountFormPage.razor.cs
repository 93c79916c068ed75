/*
 * Serves a page that both creates and edits an account: the /accounts/new route leaves Id null,
 * while /accounts/{Id} loads that account. OnInitializedAsync fills the parent-account list and
 * the account being edited, then clears _loading. SaveAsync validates the form, adds or updates
 * the account through the repository, commits through the unit of work, and returns to the account
 * list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;

namespace PridaNor.Web.Components.Pages;

[Route("/accounts/new")]
[Route("/accounts/{Id:int}")]
public partial class AccountFormPage : ComponentBase
{
    [Parameter] public int? Id { get; set; }
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IUnitOfWork UnitOfWork { get; set; } = default!;
    [Inject] private IRepository<Account> AccountRepo { get; set; } = default!;

    /// <summary>
    /// Id is null only on the /accounts/new route, so this flag chooses between add and update in
    /// SaveAsync.
    /// </summary>
    private bool IsNew => Id is null;
    private bool _loading = true;
    private bool _saving;
    private bool _formValid;
    private MudForm _form = default!;
    /// <summary>
    /// New accounts start active; when editing, this default is replaced by the loaded entity.
    /// </summary>
    private Account _account = new() { IsActive = true };
    private List<Account> _allAccounts = new();

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Loaded before the edit lookup so the parent list is ready either way; it leaves out
            // the account being edited, so it can't be picked as its own parent.
            _allAccounts = [.. (await AccountRepo.GetAllAsync()).Where(a => a.Id != Id).OrderBy(a => a.Code)];
            if (!IsNew)
            {
                // IsNew is false here, so Id has a value.
                var acc = await AccountRepo.GetByIdAsync(Id!.Value);
                if (acc is null)
                {
                    Snackbar.Add("Account not found.", Severity.Error);
                    Navigation.NavigateTo("/accounts");
                    return;
                }
                _account = acc;
            }
        }
        finally { _loading = false; }
    }

    private async Task SaveAsync()
    {
        await _form.Validate();
        // If validation fails, the method returns before anything is saved and _saving is never
        // set.
        if (!_formValid) return;
        _saving = true;

        try
        {
            if (IsNew)
                await AccountRepo.AddAsync(_account);
            else
                await AccountRepo.UpdateAsync(_account);

            // The change is committed here; any exception from adding, updating or committing is
            // shown in the snackbar, and the page stays open for another try.
            await UnitOfWork.SaveChangesAsync();
            Snackbar.Add(IsNew ? "Account created successfully." : "Account updated successfully.", Severity.Success);
            Navigation.NavigateTo("/accounts");
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error saving account: {ex.Message}", Severity.Error);
        }
        finally { _saving = false; }
    }
}
