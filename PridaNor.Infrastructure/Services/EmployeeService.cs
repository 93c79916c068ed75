/*
 * Manages employee records and enforces a licensed cap on how many employees are not terminated.
 * Lists are read straight from the database context, while single lookups and writes go through
 * the employee repository and are committed by a unit-of-work save. Creating an employee, or
 * moving a terminated one to any other status, first validates the license. The change is refused
 * when the count of non-terminated employees already meets the license maximum. Results carry a
 * failure message instead of throwing when a record is missing or the cap is hit.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;
using Quaverix.UpdateClient;
using Microsoft.EntityFrameworkCore;

namespace PridaNor.Infrastructure.Services;

public class EmployeeService : IEmployeeService
{
    private readonly PridaNorDbContext _db;
    private readonly IRepository<Employee> _employeeRepo;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILicenseService _licenseService;

    public EmployeeService(PridaNorDbContext db, IRepository<Employee> employeeRepo, IUnitOfWork unitOfWork, ILicenseService licenseService)
    {
        _db = db;
        _employeeRepo = employeeRepo;
        _unitOfWork = unitOfWork;
        _licenseService = licenseService;
    }

    /// <summary>
    /// Ordered by last name then first name and loaded, then projected to list DTOs in memory.
    /// </summary>
    public async Task<IReadOnlyList<EmployeeListDto>> GetEmployeesAsync(CancellationToken ct = default)
    {
        return (await _db.Employees
            .OrderBy(e => e.LastName)
            .ThenBy(e => e.FirstName)
            .ToListAsync(ct))
            .Select(e => new EmployeeListDto(e.Id, e.EmployeeId, e.FirstName, e.LastName,
                e.Department, e.JobTitle, e.Status, e.MonthlySalary))
            .ToList();
    }

    public async Task<EmployeeDto?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        var entity = await _employeeRepo.GetByIdAsync(id, ct);
        return entity == null ? null : MapEmployee(entity);
    }

    /// <summary>
    /// Any employee whose status is not Terminated is counted, whatever its other status.
    /// </summary>
    public async Task<int> GetActiveCountAsync(CancellationToken ct = default)
    {
        return await _db.Employees.CountAsync(e => e.Status != EmploymentStatus.Terminated, ct);
    }

    public async Task<Result<EmployeeDto>> CreateEmployeeAsync(EmployeeDto dto, CancellationToken ct = default)
    {
        var license = await _licenseService.ValidateAsync(ct);
        // The cap applies only to a valid license with a positive maximum; an invalid license or a
        // maximum of zero lets the employee be created. With a maximum of 5, four active employees
        // pass and the new one makes five, while five active employees cause a refusal.
        if (license.Valid && license.MaxEmployees > 0)
        {
            var activeCount = await GetActiveCountAsync(ct);
            if (activeCount >= license.MaxEmployees)
                return Result<EmployeeDto>.Failure(
                    $"Employee limit reached ({license.MaxEmployees}). Upgrade your license to add more employees.");
        }

        var entity = new Employee
        {
            EmployeeId = dto.EmployeeId,
            FirstName = dto.FirstName,
            LastName = dto.LastName,
            Email = dto.Email,
            Phone = dto.Phone,
            Department = dto.Department,
            JobTitle = dto.JobTitle,
            HireDate = dto.HireDate,
            TerminationDate = dto.TerminationDate,
            Status = dto.Status,
            MonthlySalary = dto.MonthlySalary,
            BankAccountNumber = dto.BankAccountNumber,
            BankName = dto.BankName,
            TaxIdNumber = dto.TaxIdNumber,
        };
        await _employeeRepo.AddAsync(entity, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        return Result<EmployeeDto>.Success(MapEmployee(entity));
    }

    public async Task<Result<EmployeeDto>> UpdateEmployeeAsync(EmployeeDto dto, CancellationToken ct = default)
    {
        var entity = await _employeeRepo.GetByIdAsync(dto.Id, ct);
        if (entity == null)
            return Result<EmployeeDto>.Failure("Employee not found.");

        // If reactivating a terminated employee, enforce license limit
        if (entity.Status == EmploymentStatus.Terminated && dto.Status != EmploymentStatus.Terminated)
        {
            // Only the move from Terminated to a non-terminated status is checked. The employee
            // being reactivated is not yet in the active count, so the same limit test as creation
            // applies.
            var license = await _licenseService.ValidateAsync(ct);
            if (license.Valid && license.MaxEmployees > 0)
            {
                var activeCount = await GetActiveCountAsync(ct);
                if (activeCount >= license.MaxEmployees)
                    return Result<EmployeeDto>.Failure(
                        $"Employee limit reached ({license.MaxEmployees}). Upgrade your license to reactivate employees.");
            }
        }

        // Every field is overwritten from the DTO, and the status and termination date are copied
        // independently of each other.
        entity.EmployeeId = dto.EmployeeId;
        entity.FirstName = dto.FirstName;
        entity.LastName = dto.LastName;
        entity.Email = dto.Email;
        entity.Phone = dto.Phone;
        entity.Department = dto.Department;
        entity.JobTitle = dto.JobTitle;
        entity.HireDate = dto.HireDate;
        entity.TerminationDate = dto.TerminationDate;
        entity.Status = dto.Status;
        entity.MonthlySalary = dto.MonthlySalary;
        entity.BankAccountNumber = dto.BankAccountNumber;
        entity.BankName = dto.BankName;
        entity.TaxIdNumber = dto.TaxIdNumber;

        await _employeeRepo.UpdateAsync(entity, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        return Result<EmployeeDto>.Success(MapEmployee(entity));
    }

    /// <summary>
    /// A missing Id gives a failure result; otherwise the entity is removed and the change saved.
    /// </summary>
    public async Task<Result> DeleteEmployeeAsync(int id, CancellationToken ct = default)
    {
        var entity = await _employeeRepo.GetByIdAsync(id, ct);
        if (entity == null)
            return Result.Failure("Employee not found.");
        await _employeeRepo.DeleteAsync(entity, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Single mapping used by get, create and update, so all three return the same detail shape,
    /// including the bank and tax fields.
    /// </summary>
    private static EmployeeDto MapEmployee(Employee e) =>
        new(e.Id, e.EmployeeId, e.FirstName, e.LastName, e.Email, e.Phone,
            e.Department, e.JobTitle, e.HireDate, e.TerminationDate,
            e.Status, e.MonthlySalary, e.BankAccountNumber,
            e.BankName, e.TaxIdNumber);
}
