/*
 * Smaller employee record with identity, role, status and salary, leaving out contact, dates and
 * bank details.
 */
using PridaNor.Domain.Enums;

namespace PridaNor.Application.DTOs;

public record EmployeeListDto(
    int Id,
    string EmployeeId,
    string FirstName,
    string LastName,
    string Department,
    string JobTitle,
    EmploymentStatus Status,
    decimal MonthlySalary
);
