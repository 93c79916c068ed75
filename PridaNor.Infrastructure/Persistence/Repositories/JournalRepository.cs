using Microsoft.EntityFrameworkCore;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Entities;

namespace PridaNor.Infrastructure.Persistence.Repositories;

public class JournalRepository(PridaNorDbContext context, ICurrentUserService currentUser)
    : BaseRepository<JournalEntry>(context), IJournalRepository
{
    public async Task<IReadOnlyList<JournalEntry>> GetByPeriodAsync(DateTime startDate, DateTime endDate, CancellationToken ct = default)
        => await _dbSet.Include(j => j.Lines)
            .Where(j => j.Date >= startDate && j.Date <= endDate)
            .OrderBy(j => j.Date).ToListAsync(ct);

    /// <summary>
    /// Entries with at least one line on the account, with all their lines.
    /// </summary>
    public async Task<IReadOnlyList<JournalEntry>> GetByAccountAsync(int accountId, CancellationToken ct = default)
        => await _dbSet.Include(j => j.Lines)
            .Where(j => j.Lines.Any(l => l.AccountId == accountId))
            .OrderBy(j => j.Date).ToListAsync(ct);

    public Task<JournalEntry?> GetWithLinesAsync(int id, CancellationToken ct = default)
        => _dbSet.Include(j => j.Lines).FirstOrDefaultAsync(j => j.Id == id, ct);

    /// <summary>
    /// Counts the company's deleted entries too, so a number is never given twice.
    /// </summary>
    public Task<string> GenerateNextEntryNumberAsync(CancellationToken ct = default)
    {
        var companyId = currentUser.CompanyId;
        return NextNumberAsync(_dbSet.IgnoreQueryFilters()
            .Where(j => companyId == null || j.CompanyId == companyId)
            .Select(j => j.EntryNumber), "JE-", ct);
    }
}
