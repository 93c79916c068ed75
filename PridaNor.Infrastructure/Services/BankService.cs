/*
 * Moves bank accounts between entities and DTOs, lists an account's transactions within an
 * optional date range, and reconciles transactions against journal entries. Statement import is
 * handed to a static routine on ImportExportService along with this service's repositories.
 * Reconciliation either links one transaction to a given entry or runs a pass that pairs
 * transactions with posted entries by date and net ledger movement. Each write ends with a single
 * SaveChangesAsync call on the shared unit of work.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;

namespace PridaNor.Infrastructure.Services;

public class BankService : IBankService
{
    private readonly IRepository<Domain.Entities.BankAccount> _bankAccountRepo;
    private readonly IBankTransactionRepository _transactionRepo;
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Used only by AutoMatchTransactionsAsync, to load the journal entries that touch the bank
    /// account's ledger account.
    /// </summary>
    private readonly IJournalRepository _journalRepo;

    public BankService(IRepository<Domain.Entities.BankAccount> bankAccountRepo, IBankTransactionRepository transactionRepo, IUnitOfWork unitOfWork, IJournalRepository journalRepo)
    {
        _journalRepo = journalRepo;
        _bankAccountRepo = bankAccountRepo;
        _transactionRepo = transactionRepo;
        _unitOfWork = unitOfWork;
    }

    public async Task<IReadOnlyList<BankAccountDto>> GetBankAccountsAsync(CancellationToken ct = default)
    {
        var accounts = await _bankAccountRepo.GetAllAsync(ct);
        // The ledger account name is null whenever the Account navigation is null on a returned
        // entity.
        return accounts.Select(a => new BankAccountDto(a.Id, a.AccountId, a.Account?.Name, a.BankName, a.AccountNumber, a.AccountName, a.Currency, a.CurrentBalance, a.IsActive)).ToList();
    }

    public async Task<BankAccountDto?> GetBankAccountByIdAsync(int id, CancellationToken ct = default)
    {
        var a = await _bankAccountRepo.GetByIdAsync(id, ct);
        // A missing id gives null here rather than a failed Result.
        if (a is null) return null;
        return new BankAccountDto(a.Id, a.AccountId, a.Account?.Name, a.BankName, a.AccountNumber, a.AccountName, a.Currency, a.CurrentBalance, a.IsActive);
    }

    public async Task<Result<BankAccountDto>> CreateBankAccountAsync(BankAccountDto dto, CancellationToken ct = default)
    {
        var entity = new Domain.Entities.BankAccount
        {
            AccountId = dto.AccountId,
            BankName = dto.BankName,
            AccountNumber = dto.AccountNumber,
            AccountName = dto.BankAccountName,
            Currency = dto.Currency,
            CurrentBalance = dto.CurrentBalance,
            IsActive = dto.IsActive
        };
        await _bankAccountRepo.AddAsync(entity, ct);
        // The DTO is built after the save, so it carries entity.Id as it stands after the save;
        // the account name position is passed null.
        await _unitOfWork.SaveChangesAsync(ct);
        return Result<BankAccountDto>.Success(new BankAccountDto(entity.Id, entity.AccountId, null, entity.BankName, entity.AccountNumber, entity.AccountName, entity.Currency, entity.CurrentBalance, entity.IsActive));
    }

    public async Task<Result<BankAccountDto>> UpdateBankAccountAsync(BankAccountDto dto, CancellationToken ct = default)
    {
        // AccountId is never copied from the DTO, so the linked ledger account keeps its stored
        // value.
        var entity = await _bankAccountRepo.GetByIdAsync(dto.Id, ct);
        if (entity is null)
            return Result<BankAccountDto>.Failure("Bank account not found.");
        entity.BankName = dto.BankName;
        entity.AccountNumber = dto.AccountNumber;
        // Reads BankAccountName, not AccountName, from the DTO; the returned DTO carries the stored
        // value back in that same position.
        entity.AccountName = dto.BankAccountName;
        entity.Currency = dto.Currency;
        // The balance is overwritten with the DTO value, not recomputed from transactions.
        entity.CurrentBalance = dto.CurrentBalance;
        entity.IsActive = dto.IsActive;
        await _bankAccountRepo.UpdateAsync(entity, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        return Result<BankAccountDto>.Success(new BankAccountDto(entity.Id, entity.AccountId, null, entity.BankName, entity.AccountNumber, entity.AccountName, entity.Currency, entity.CurrentBalance, entity.IsActive));
    }

    public async Task<IReadOnlyList<BankTransactionDto>> GetTransactionsAsync(int bankAccountId, DateTime? startDate = null, DateTime? endDate = null, CancellationToken ct = default)
    {
        var items = await _transactionRepo.GetByBankAccountAsync(bankAccountId, startDate, endDate, ct);
        // Both enums reach the DTO as their member names through ToString.
        return items.Select(t => new BankTransactionDto(t.Id, t.BankAccountId, t.TransactionDate, t.Description, t.Reference, t.Amount, t.TransactionType.ToString(), t.ReconciliationStatus.ToString(), t.MatchedJournalEntryId)).ToList();
    }

    public Task<Result<BankImportResultDto>> ImportStatementAsync(int bankAccountId, Stream fileStream, string fileName, CancellationToken ct = default)
    {
        // Reads the CSV through the same code as IImportExportService.ImportBankStatementCsvAsync.
        return ImportExportService.ImportStatementAsync(_bankAccountRepo, _transactionRepo, _unitOfWork, bankAccountId, fileStream, ct);
    }

    public async Task<Result> ReconcileTransactionAsync(int transactionId, int journalEntryId, CancellationToken ct = default)
    {
        var t = await _transactionRepo.GetByIdAsync(transactionId, ct);
        if (t is null)
            return Result.Failure("Transaction not found.");
        // There is no check on the journal entry here, and any earlier match on this transaction
        // is replaced.
        t.MatchedJournalEntryId = journalEntryId;
        t.ReconciliationStatus = Domain.Enums.ReconciliationStatus.Matched;
        await _transactionRepo.UpdateAsync(t, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        return Result.Success();
    }

    public async Task<Result<int>> AutoMatchTransactionsAsync(int bankAccountId, CancellationToken ct = default)
    {
        // Each unreconciled transaction is matched to a posted entry of the same date whose net
        // movement on the bank account's ledger account equals its amount; an entry matched
        // before, here or earlier, is not used again.
        var bankAccount = await _bankAccountRepo.GetByIdAsync(bankAccountId, ct);
        if (bankAccount is null)
            return Result<int>.Failure("Bank account not found.");
        // Collects matched entry ids from transactions of every bank account, not just this one,
        // so an entry claimed elsewhere is excluded too.
        var taken = (await _transactionRepo.FindAsync(t => t.MatchedJournalEntryId != null, ct)).Select(t => t.MatchedJournalEntryId!.Value).ToHashSet();
        var entries = (await _journalRepo.GetByAccountAsync(bankAccount.AccountId, ct))
            .Where(j => j.Status == Domain.Enums.JournalEntryStatus.Posted && !taken.Contains(j.Id)).ToList();
        var matched = 0;
        foreach (var t in await _transactionRepo.GetUnreconciledAsync(bankAccountId, ct))
        {
            // Time of day is ignored, and only lines on the bank's ledger account count: a
            // transaction of 250 matches an entry debiting that account 250, while one of -80
            // matches an entry crediting it 80. The first candidate in list order wins.
            var entry = entries.FirstOrDefault(j => j.Date.Date == t.TransactionDate.Date
                && j.Lines.Where(l => l.AccountId == bankAccount.AccountId).Sum(l => l.DebitAmount - l.CreditAmount) == t.Amount);
            if (entry is null) continue;
            // Removing the entry keeps a second transaction in this run from claiming it.
            entries.Remove(entry);
            // Unlike ReconcileTransactionAsync, no UpdateAsync call is made before the save.
            t.MatchedJournalEntryId = entry.Id;
            t.ReconciliationStatus = Domain.Enums.ReconciliationStatus.Matched;
            matched++;
        }
        // One save covers every match in the pass; it still runs when nothing matched, and the
        // count returned is then 0.
        await _unitOfWork.SaveChangesAsync(ct);
        return Result<int>.Success(matched);
    }
}
