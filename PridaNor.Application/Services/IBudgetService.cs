/*
 * Declares listing budgets for one fiscal year by its id, creating and updating a budget, and a
 * budget-versus-actual comparison for the same fiscal year id.
 */
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;

namespace PridaNor.Application.Services;

public interface IBudgetService
{
    Task<IReadOnlyList<BudgetDto>> GetBudgetsAsync(int fiscalYearId, CancellationToken ct = default);
    Task<Result<BudgetDto>> CreateBudgetAsync(BudgetDto dto, CancellationToken ct = default);
    Task<Result<BudgetDto>> UpdateBudgetAsync(BudgetDto dto, CancellationToken ct = default);
    Task<IReadOnlyList<BudgetVsActualDto>> GetBudgetVsActualAsync(int fiscalYearId, CancellationToken ct = default);
}
