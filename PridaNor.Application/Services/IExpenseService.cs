/*
 * Declares create, read, update and delete for expenses, and listing, creating and updating
 * expense categories; this contract gives categories no delete call.
 */
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;

namespace PridaNor.Application.Services;

public interface IExpenseService
{
    /// <summary>
    /// Both dates default to null, so a caller may omit either bound of the range.
    /// </summary>
    Task<IReadOnlyList<ExpenseListDto>> GetExpensesAsync(DateTime? startDate = null, DateTime? endDate = null, CancellationToken ct = default);
    Task<ExpenseDto> GetByIdAsync(int id, CancellationToken ct = default);
    Task<Result<ExpenseDto>> CreateExpenseAsync(ExpenseDto dto, CancellationToken ct = default);
    Task<Result<ExpenseDto>> UpdateExpenseAsync(ExpenseDto dto, CancellationToken ct = default);
    Task<Result> DeleteExpenseAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Categories are read as one list, with no filter or paging arguments.
    /// </summary>
    Task<IReadOnlyList<ExpenseCategoryDto>> GetCategoriesAsync(CancellationToken ct = default);
    Task<Result<ExpenseCategoryDto>> CreateCategoryAsync(ExpenseCategoryDto dto, CancellationToken ct = default);
    Task<Result<ExpenseCategoryDto>> UpdateCategoryAsync(ExpenseCategoryDto dto, CancellationToken ct = default);
}
