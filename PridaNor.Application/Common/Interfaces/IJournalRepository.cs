/*
 * Adds journal entry queries: entries within a start and end date, entries for one account id, one
 * entry loaded with its lines, and the next entry number.
 */
using PridaNor.Domain.Entities;

namespace PridaNor.Application.Common.Interfaces;

public interface IJournalRepository : IRepository<JournalEntry>
{
    Task<IReadOnlyList<JournalEntry>> GetByPeriodAsync(DateTime startDate, DateTime endDate, CancellationToken ct = default);
    Task<IReadOnlyList<JournalEntry>> GetByAccountAsync(int accountId, CancellationToken ct = default);
    Task<JournalEntry?> GetWithLinesAsync(int id, CancellationToken ct = default);
    Task<string> GenerateNextEntryNumberAsync(CancellationToken ct = default);
}
