/*
 * Staff record of a company, soft-deletable, with pay and bank details beside employment dates.
 * HireDate is required and TerminationDate is nullable, and nothing in the type ties either date
 * to Status. MonthlySalary is a decimal, kept as exact digits.
 */
using PridaNor.Domain.Enums;
using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

/// <summary>
/// EmployeeId is the business code; Id stays the key.
/// </summary>
public class Employee : BaseEntity, ICompanyEntity, ISoftDeletable
{
    public int CompanyId { get; set; }
    /// <summary>
    /// Corresponds to the EmployeeCode column of the Employees table.
    /// </summary>
    public string EmployeeId { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string Department { get; set; } = string.Empty;
    public string JobTitle { get; set; } = string.Empty;
    public DateTime HireDate { get; set; }
    public DateTime? TerminationDate { get; set; }
    public EmploymentStatus Status { get; set; }
    public decimal MonthlySalary { get; set; }
    public string? BankAccountNumber { get; set; }
    public string? BankName { get; set; }
    public string? TaxIdNumber { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }
}
