/*
 * Declares bank account maintenance, reading transactions over an optional date range, importing a
 * statement from a stream, and reconciling transactions against journal entries either one pair at
 * a time or by automatic matching for a whole bank account.
 */
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;

namespace PridaNor.Application.Services;

public interface IBankService
{
    Task<IReadOnlyList<BankAccountDto>> GetBankAccountsAsync(CancellationToken ct = default);
    Task<BankAccountDto> GetBankAccountByIdAsync(int id, CancellationToken ct = default);
    Task<Result<BankAccountDto>> CreateBankAccountAsync(BankAccountDto dto, CancellationToken ct = default);
    Task<Result<BankAccountDto>> UpdateBankAccountAsync(BankAccountDto dto, CancellationToken ct = default);

    /// <summary>
    /// Both dates default to null, so a caller may omit either bound of the range.
    /// </summary>
    Task<IReadOnlyList<BankTransactionDto>> GetTransactionsAsync(int bankAccountId, DateTime? startDate = null, DateTime? endDate = null, CancellationToken ct = default);
    /// <summary>
    /// The file name is passed separately from the stream that carries the statement contents.
    /// </summary>
    Task<Result<BankImportResultDto>> ImportStatementAsync(int bankAccountId, Stream fileStream, string fileName, CancellationToken ct = default);

    /// <summary>
    /// Links one bank transaction to one journal entry, both given by id.
    /// </summary>
    Task<Result> ReconcileTransactionAsync(int transactionId, int journalEntryId, CancellationToken ct = default);
    Task<Result<int>> AutoMatchTransactionsAsync(int bankAccountId, CancellationToken ct = default);
}
