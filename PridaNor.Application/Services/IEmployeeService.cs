/*
 * Declares create, read, update and delete for employees, with EmployeeListDto rows for the list
 * and full EmployeeDto records for single reads and writes.
 */
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;

namespace PridaNor.Application.Services;

public interface IEmployeeService
{
    Task<IReadOnlyList<EmployeeListDto>> GetEmployeesAsync(CancellationToken ct = default);
    Task<EmployeeDto> GetByIdAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Returns only a count of active employees, not the records themselves.
    /// </summary>
    Task<int> GetActiveCountAsync(CancellationToken ct = default);
    Task<Result<EmployeeDto>> CreateEmployeeAsync(EmployeeDto dto, CancellationToken ct = default);
    Task<Result<EmployeeDto>> UpdateEmployeeAsync(EmployeeDto dto, CancellationToken ct = default);
    Task<Result> DeleteEmployeeAsync(int id, CancellationToken ct = default);
}
