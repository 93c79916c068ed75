/*
 * Declares journal entry listing over an optional date range, reading, creating and updating
 * entries, and posting or voiding an entry by id.
 */
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;

namespace PridaNor.Application.Services;

public interface IJournalService
{
    Task<IReadOnlyList<JournalEntryDto>> GetEntriesAsync(DateTime? startDate = null, DateTime? endDate = null, CancellationToken ct = default);
    Task<JournalEntryDto> GetByIdAsync(int id, CancellationToken ct = default);
    Task<Result<JournalEntryDto>> CreateEntryAsync(JournalEntryDto dto, CancellationToken ct = default);
    Task<Result<JournalEntryDto>> UpdateEntryAsync(JournalEntryDto dto, CancellationToken ct = default);
    /// <summary>
    /// Posting and voiding take only an id and return a Result that carries no value.
    /// </summary>
    Task<Result> PostEntryAsync(int id, CancellationToken ct = default);
    Task<Result> VoidEntryAsync(int id, CancellationToken ct = default);
}
