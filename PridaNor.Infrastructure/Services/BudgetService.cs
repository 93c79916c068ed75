using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace PridaNor.Infrastructure.Services;

public class BudgetService : IBudgetService
{
    private readonly PridaNorDbContext _db;
    private readonly IRepository<Budget> _budgetRepo;
    private readonly IUnitOfWork _unitOfWork;

    public BudgetService(
        PridaNorDbContext db,
        IRepository<Budget> budgetRepo,
        IUnitOfWork unitOfWork)
    {
        _db = db;
        _budgetRepo = budgetRepo;
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Ordered by account code, then period.
    /// </summary>
    public async Task<IReadOnlyList<BudgetDto>> GetBudgetsAsync(int fiscalYearId, CancellationToken ct = default)
    {
        var results = await _db.Budgets
            .Include(b => b.Account)
            .Where(b => b.FiscalYearId == fiscalYearId)
            .OrderBy(b => b.Account.Code)
            .ThenBy(b => b.Period)
            .ToListAsync(ct);

        return results.Select(b => new BudgetDto(
            b.Id, b.FiscalYearId, b.AccountId, b.Account?.Name, b.Period, b.Amount)).ToList();
    }

    /// <summary>
    /// No check for an existing entry with the same year, account and period, so duplicates are
    /// summed in the variance report.
    /// </summary>
    public async Task<Result<BudgetDto>> CreateBudgetAsync(BudgetDto dto, CancellationToken ct = default)
    {
        var entity = new Budget
        {
            FiscalYearId = dto.FiscalYearId,
            AccountId = dto.AccountId,
            Period = dto.Period,
            Amount = dto.Amount
        };

        await _budgetRepo.AddAsync(entity, ct);
        await _unitOfWork.SaveChangesAsync(ct);

        // Id is read after SaveChangesAsync, once the store has assigned it.
        return Result<BudgetDto>.Success(dto with { Id = entity.Id });
    }

    public async Task<Result<BudgetDto>> UpdateBudgetAsync(BudgetDto dto, CancellationToken ct = default)
    {
        // Only Amount is changed; year, account and period in the DTO are ignored, and the reply
        // carries the stored ones.
        var entity = await _budgetRepo.GetByIdAsync(dto.Id, ct);
        if (entity is null)
            return Result<BudgetDto>.Failure("Budget entry not found.");

        entity.Amount = dto.Amount;

        await _budgetRepo.UpdateAsync(entity, ct);
        await _unitOfWork.SaveChangesAsync(ct);

        return Result<BudgetDto>.Success(dto with { FiscalYearId = entity.FiscalYearId, AccountId = entity.AccountId, Period = entity.Period });
    }

    public async Task<IReadOnlyList<BudgetVsActualDto>> GetBudgetVsActualAsync(int fiscalYearId, CancellationToken ct = default)
    {
        // An unknown fiscal year yields an empty list rather than a failure.
        var fiscalYear = await _db.FiscalYears.FindAsync([fiscalYearId], ct);
        if (fiscalYear is null)
            return [];

        // Budget totals per account for the fiscal year
        var budgetTotals = await _db.Budgets
            .Include(b => b.Account)
            .Where(b => b.FiscalYearId == fiscalYearId)
            .GroupBy(b => new { b.AccountId, AccountName = b.Account.Name, AccountCode = b.Account.Code, b.Account.AccountType })
            .Select(g => new
            {
                g.Key.AccountId,
                g.Key.AccountName,
                g.Key.AccountCode,
                g.Key.AccountType,
                BudgetTotal = g.Sum(b => b.Amount)
            })
            .ToListAsync(ct);

        // Actual amounts from posted journal entries within the fiscal year date range
        var actuals = await _db.JournalEntryLines
            .Include(l => l.JournalEntry)
            .Where(l => l.JournalEntry.Status == JournalEntryStatus.Posted
                     && l.JournalEntry.Date >= fiscalYear.StartDate
                     && l.JournalEntry.Date <= fiscalYear.EndDate)
            .GroupBy(l => l.AccountId)
            .Select(g => new
            {
                AccountId = g.Key,
                Total = g.Sum(l => l.DebitAmount - l.CreditAmount)
            })
            .ToListAsync(ct);

        // Keys are unique because the query groups by AccountId.
        var actualLookup = actuals.ToDictionary(a => a.AccountId, a => a.Total);

        return budgetTotals.Select(b =>
        {
            // Accounts with a budget but no posted lines in the year get an actual of 0; accounts
            // with postings but no budget never appear.
            // Actual follows the account's normal balance: debit minus credit for assets and
            // expenses, credit minus debit for liabilities, equity and revenue.
            var actualAmount = actualLookup.GetValueOrDefault(b.AccountId)
                * (b.AccountType is AccountType.Asset or AccountType.Expense ? 1 : -1);
            // Positive variance means actual is below budget. Example: budget 1000, actual 750
            // gives variance 250 and 25%.
            var variance = b.BudgetTotal - actualAmount;
            // A zero budget total reports 0% instead of dividing by zero, even when actual is
            // non-zero.
            var variancePercent = b.BudgetTotal != 0
                ? (variance / b.BudgetTotal) * 100m
                : 0m;

            return new BudgetVsActualDto(
                b.AccountName,
                b.AccountCode,
                b.BudgetTotal,
                actualAmount,
                variance,
                variancePercent);
        })
        .OrderBy(b => b.AccountCode)
        .ToList();
    }
}
