/*
 * Loads the bank accounts when the page starts, then imports a chosen statement file into a chosen
 * account through the bank service. Picking a file clears the previous result. An import needs
 * both an account and a file, keeps a busy flag set while it runs, and reports success, failure or
 * exceptions as snackbar messages.
 */
using PridaNor.Application.DTOs;
using PridaNor.Application.Common.Models;
using PridaNor.Application.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using MudBlazor;

namespace PridaNor.Web.Components.Pages;

public partial class BankImportPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IBankService BankService { get; set; } = null!;

    /// <summary>
    /// Starts empty so the page can render before OnInitializedAsync has loaded the accounts.
    /// </summary>
    private IReadOnlyList<BankAccountDto> _bankAccounts = Array.Empty<BankAccountDto>();
    private bool _importing;
    private int? _selectedAccountId;
    private IBrowserFile? _selectedFile;
    private BankImportResultDto? _importResult;

    protected override async Task OnInitializedAsync()
    {
        _bankAccounts = await BankService.GetBankAccountsAsync();
    }

    private void OnFileSelected(IBrowserFile file)
    {
        _selectedFile = file;
        // Clears the last result so it isn't shown next to a newly picked file.
        _importResult = null;
    }

    private async Task ImportAsync()
    {
        if (_selectedAccountId == null || _selectedFile == null)
            return;

        _importing = true;
        _importResult = null;

        try
        {
            // Caps the read at 10 × 1024 × 1024 = 10,485,760 bytes; a larger file makes reading
            // throw, which lands in the catch below.
            using var stream = _selectedFile.OpenReadStream(10 * 1024 * 1024);
            var result = await BankService.ImportStatementAsync(
                _selectedAccountId.Value,
                stream,
                _selectedFile.Name);

            if (result.IsSuccess)
            {
                _importResult = result.Value;
                Snackbar.Add("Import completed successfully.", Severity.Success);
            }
            else
            {
                Snackbar.Add($"Import failed: {result.Error}", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error during import: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Runs in finally so the busy flag clears even after an exception.
            _importing = false;
        }
    }
}
