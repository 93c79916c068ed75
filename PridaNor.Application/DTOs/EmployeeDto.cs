/*
 * Immutable record holding one employee's full details, including pay and banking fields; nullable
 * members such as TerminationDate may be absent.
 */
using PridaNor.Domain.Enums;

namespace PridaNor.Application.DTOs;

public record EmployeeDto(
    int Id,
    string EmployeeId,
    string FirstName,
    string LastName,
    string Email,
    string? Phone,
    string Department,
    string JobTitle,
    DateTime HireDate,
    DateTime? TerminationDate,
    EmploymentStatus Status,
    decimal MonthlySalary,
    string? BankAccountNumber,
    string? BankName,
    string? TaxIdNumber
);
