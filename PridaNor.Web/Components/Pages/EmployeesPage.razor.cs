/*
 * Backs the Blazor page at /employees, which lists employees, filters them by a search string, and
 * creates, edits or deletes them through one dialog form. On first render it loads the employee
 * list and active count, then reads the license employee maximum. Create and edit share the form
 * model and _editingId, where 0 means create and a positive id means update. After a successful
 * save or delete, LoadDataAsync reloads both the list and the active count.
 */
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Enums;
using Quaverix.UpdateClient;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace PridaNor.Web.Components.Pages;

[RouteAttribute("/employees")]
public partial class EmployeesPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ILicenseService LicenseService { get; set; } = null!;
    [Inject] private IEmployeeService EmployeeService { get; set; } = null!;

    private bool _loading = true;
    private string _searchString = string.Empty;
    private List<EmployeeListDto> _employees = [];
    private bool _dialogVisible;
    /// <summary>
    /// Zero makes SaveEmployee call create; a positive value makes it update the employee with that
    /// id.
    /// </summary>
    private int _editingId;
    private EmployeeFormModel _form = new();
    private int _activeCount;
    /// <summary>
    /// Stays 0 when license validation reports the license as not valid.
    /// </summary>
    private int _licenseMaxEmployees;

    private IEnumerable<EmployeeListDto> FilteredEmployees
    {
        get
        {
            // Empty or whitespace-only search text returns the full list unfiltered.
            if (string.IsNullOrWhiteSpace(_searchString))
            {
                return _employees;
            }

            // Case-insensitive substring match on first name, last name, employee ID or
            // department, so "ann" matches "Joanna"; a null department counts as no match.
            return _employees.Where(e =>
                e.FirstName.Contains(_searchString, StringComparison.OrdinalIgnoreCase) ||
                e.LastName.Contains(_searchString, StringComparison.OrdinalIgnoreCase) ||
                e.EmployeeId.Contains(_searchString, StringComparison.OrdinalIgnoreCase) ||
                (e.Department?.Contains(_searchString, StringComparison.OrdinalIgnoreCase) ?? false));
        }
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            await LoadDataAsync();

            // Runs only after the data load succeeds, because an exception from LoadDataAsync
            // skips it.
            var license = await LicenseService.ValidateAsync();
            if (license.Valid)
            {
                _licenseMaxEmployees = license.MaxEmployees;
            }
        }
        finally
        {
            // Cleared in finally so the loading state ends even when a load or license call
            // throws.
            _loading = false;
        }
    }

    private async Task LoadDataAsync()
    {
        var employees = await EmployeeService.GetEmployeesAsync();
        _employees = employees.ToList();
        _activeCount = await EmployeeService.GetActiveCountAsync();
    }

    private void OpenCreateDialog()
    {
        _editingId = 0;
        // A fresh model clears values left from an earlier edit; only the hire date gets a
        // default, today.
        _form = new EmployeeFormModel { HireDate = DateTime.Today };
        _dialogVisible = true;
    }

    private async Task OpenEditDialog(int id)
    {
        var employee = await EmployeeService.GetByIdAsync(id);
        // On a missing employee the dialog stays closed and the previous form and _editingId are
        // left unchanged.
        if (employee is null)
        {
            Snackbar.Add("Employee not found.", Severity.Error);
            return;
        }

        _editingId = id;
        _form = new EmployeeFormModel
        {
            EmployeeId = employee.EmployeeId,
            FirstName = employee.FirstName,
            LastName = employee.LastName,
            Email = employee.Email,
            Phone = employee.Phone,
            Department = employee.Department,
            JobTitle = employee.JobTitle,
            HireDate = employee.HireDate,
            TerminationDate = employee.TerminationDate,
            Status = employee.Status,
            MonthlySalary = employee.MonthlySalary,
            BankAccountNumber = employee.BankAccountNumber,
            BankName = employee.BankName,
            TaxIdNumber = employee.TaxIdNumber,
        };
        _dialogVisible = true;
    }

    private async Task SaveEmployee()
    {
        // Only these three fields are checked here, and whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(_form.EmployeeId) || string.IsNullOrWhiteSpace(_form.FirstName) || string.IsNullOrWhiteSpace(_form.LastName))
        {
            Snackbar.Add("Employee ID, First Name, and Last Name are required.", Severity.Warning);
            return;
        }

        // Null email, department and job title become empty strings, a missing hire date becomes
        // today, and phone and the bank and tax fields pass through as null.
        var dto = new EmployeeDto(
            _editingId,
            _form.EmployeeId,
            _form.FirstName,
            _form.LastName,
            _form.Email ?? "",
            _form.Phone,
            _form.Department ?? "",
            _form.JobTitle ?? "",
            _form.HireDate ?? DateTime.Today,
            _form.TerminationDate,
            _form.Status,
            _form.MonthlySalary,
            _form.BankAccountNumber,
            _form.BankName,
            _form.TaxIdNumber);

        var result = _editingId > 0
            ? await EmployeeService.UpdateEmployeeAsync(dto)
            : await EmployeeService.CreateEmployeeAsync(dto);

        if (result.IsSuccess)
        {
            Snackbar.Add(_editingId > 0 ? "Employee updated." : "Employee added.", Severity.Success);
            // The dialog closes only on success, so after a failure it stays open with the entered
            // values.
            _dialogVisible = false;
            await LoadDataAsync();
        }
        else
        {
            // Uses a generic message when the service returns no error text.
            Snackbar.Add(result.Error ?? "Failed to save employee.", Severity.Error);
        }
    }

    private async Task DeleteEmployee(int id)
    {
        var result = await EmployeeService.DeleteEmployeeAsync(id);

        if (result.IsSuccess)
        {
            Snackbar.Add("Employee deleted.", Severity.Success);
            await LoadDataAsync();
        }
        else
        {
            Snackbar.Add(result.Error ?? "Failed to delete employee.", Severity.Error);
        }
    }

    /// <summary>
    /// Terminated and any status not listed share the Default color.
    /// </summary>
    private static Color StatusColor(EmploymentStatus status) => status switch
    {
        EmploymentStatus.Active => Color.Success,
        EmploymentStatus.OnLeave => Color.Warning,
        EmploymentStatus.Terminated => Color.Default,
        _ => Color.Default,
    };

    /// <summary>
    /// Mutable binding target for the dialog; the required text fields start empty so they reach
    /// the whitespace check in SaveEmployee instead of being null.
    /// </summary>
    private class EmployeeFormModel
    {
        public string EmployeeId { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string? Email { get; set; }
        public string? Phone { get; set; }
        public string? Department { get; set; }
        public string? JobTitle { get; set; }
        public DateTime? HireDate { get; set; }
        public DateTime? TerminationDate { get; set; }
        public EmploymentStatus Status { get; set; }
        public decimal MonthlySalary { get; set; }
        public string? BankAccountNumber { get; set; }
        public string? BankName { get; set; }
        public string? TaxIdNumber { get; set; }
    }
}
