/*
 * Runs the chart-of-accounts operations against the EF context, partly through the account
 * repository and unit of work. Since all three are scoped, they share one context within a scope.
 * Reads map entities to AccountDto, and writes return a Result carrying a failure message instead
 * of throwing for expected rule breaks. GetAccountBalanceAsync computes a balance from posted
 * journal lines, while the DTOs carry the Balance stored on the entity.
 */
using Microsoft.EntityFrameworkCore;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;

namespace PridaNor.Infrastructure.Services;

public class AccountService : IAccountService
{
    private readonly PridaNorDbContext _db;
    private readonly IAccountRepository _accountRepo;
    private readonly IUnitOfWork _unitOfWork;

    public AccountService(PridaNorDbContext db, IAccountRepository accountRepo, IUnitOfWork unitOfWork)
    {
        _db = db;
        _accountRepo = accountRepo;
        _unitOfWork = unitOfWork;
    }

    public async Task<IReadOnlyList<AccountDto>> GetChartOfAccountsAsync(CancellationToken ct = default)
    {
        // Ordered by code, so parent and child accounts appear in code order, not by hierarchy.
        var accounts = await _db.Accounts.OrderBy(a => a.Code).ToListAsync(ct);
        return accounts.Select(MapAccount).ToList();
    }

    public async Task<IReadOnlyList<AccountDto>> GetByTypeAsync(AccountType type, CancellationToken ct = default)
    {
        var accounts = await _accountRepo.GetByTypeAsync(type, ct);
        return accounts.Select(MapAccount).ToList();
    }

    public async Task<AccountDto?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        var account = await _accountRepo.GetByIdAsync(id, ct);
        return account == null ? null : MapAccount(account);
    }

    public async Task<Result<AccountDto>> CreateAccountAsync(AccountDto dto, CancellationToken ct = default)
    {
        // A duplicate code is refused before anything is added, so nothing is saved on failure.
        var existing = await _accountRepo.GetByCodeAsync(dto.Code, ct);
        if (existing != null)
            return Result<AccountDto>.Failure($"Account code '{dto.Code}' already exists.");

        var entity = new Account
        {
            Code = dto.Code, Name = dto.Name, AccountType = dto.AccountType,
            AccountSubType = dto.AccountSubType, ParentAccountId = dto.ParentAccountId,
            Description = dto.Description, IsSystemAccount = dto.IsSystemAccount,
            IsActive = dto.IsActive, Balance = 0
        };

        await _accountRepo.AddAsync(entity, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        return Result<AccountDto>.Success(MapAccount(entity));
    }

    public async Task<Result<AccountDto>> UpdateAccountAsync(AccountDto dto, CancellationToken ct = default)
    {
        var entity = await _accountRepo.GetByIdAsync(dto.Id, ct);
        if (entity == null) return Result<AccountDto>.Failure("Account not found.");

        // IsSystemAccount and Balance are never copied from the DTO on update, so neither can be
        // changed here.
        entity.Code = dto.Code; entity.Name = dto.Name; entity.AccountType = dto.AccountType;
        entity.AccountSubType = dto.AccountSubType; entity.ParentAccountId = dto.ParentAccountId;
        entity.Description = dto.Description; entity.IsActive = dto.IsActive;

        await _accountRepo.UpdateAsync(entity, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        return Result<AccountDto>.Success(MapAccount(entity));
    }

    public async Task<Result> DeleteAccountAsync(int id, CancellationToken ct = default)
    {
        var entity = await _accountRepo.GetByIdAsync(id, ct);
        if (entity == null) return Result.Failure("Account not found.");
        if (entity.IsSystemAccount) return Result.Failure("Cannot delete a system account.");

        // Lines of any journal status count here, not just posted ones, so even a draft entry
        // blocks deletion.
        var hasTransactions = await _db.JournalEntryLines.AnyAsync(l => l.AccountId == id, ct);
        if (hasTransactions) return Result.Failure("Cannot delete account with existing transactions.");

        await _accountRepo.DeleteAsync(entity, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        return Result.Success();
    }

    public async Task<decimal> GetAccountBalanceAsync(int accountId, DateTime? asOfDate = null, CancellationToken ct = default)
    {
        // Only lines of posted entries count toward the balance. Include loads the entry so its
        // status and date can be read.
        var query = _db.JournalEntryLines.Include(l => l.JournalEntry)
            .Where(l => l.AccountId == accountId && l.JournalEntry.Status == JournalEntryStatus.Posted);

        if (asOfDate.HasValue)
            query = query.Where(l => l.JournalEntry.Date <= asOfDate.Value);

        var lines = await query.ToListAsync(ct);
        var account = await _accountRepo.GetByIdAsync(accountId, ct);
        // An unknown account id gives 0, even when lines for that id were found.
        if (account == null) return 0;

        // Assets and expenses carry a debit balance and all other types a credit balance. For
        // example, lines debiting 100 and crediting 30 give 70 for an asset, but -70 for a
        // liability.
        return account.AccountType is AccountType.Asset or AccountType.Expense
            ? lines.Sum(l => l.DebitAmount - l.CreditAmount)
            : lines.Sum(l => l.CreditAmount - l.DebitAmount);
    }

    private static AccountDto MapAccount(Account a) => new(a.Id, a.Code, a.Name, a.AccountType, a.AccountSubType, a.ParentAccountId, a.Description, a.IsSystemAccount, a.IsActive, a.Balance);
}
