/*
 * Supplies invoice lookups built on the base Query(), sorted by due date or issue date, and picks
 * the next number for an invoice type. Numbering reads the current user's CompanyId and passes
 * every matching InvoiceNumber, with query filters lifted, to the base NextNumberAsync together
 * with the type's prefix.
 */
using Microsoft.EntityFrameworkCore;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using PridaNor.Shared.Helpers;

namespace PridaNor.Infrastructure.Persistence.Repositories;

public class InvoiceRepository(PridaNorDbContext context, ICurrentUserService currentUser)
    : BaseRepository<Invoice>(context), IInvoiceRepository
{
    /// <summary>
    /// Same rule as InvoiceService.GetOverdueInvoicesAsync: due before today, not paid or voided.
    /// </summary>
    public async Task<IReadOnlyList<Invoice>> GetOverdueAsync(CancellationToken ct = default)
    {
        // DateTime.Today is the local date at midnight, so an invoice due today does not count as
        // overdue yet.
        var today = DateTime.Today;
        return await Query()
            .Where(i => i.DueDate < today && i.Status != InvoiceStatus.Paid && i.Status != InvoiceStatus.Voided)
            .OrderBy(i => i.DueDate).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<Invoice>> GetByContactAsync(int contactId, CancellationToken ct = default)
        => await Query().Where(i => i.ContactId == contactId).OrderByDescending(i => i.IssueDate).ToListAsync(ct);

    public async Task<IReadOnlyList<Invoice>> GetByTypeAsync(InvoiceType type, CancellationToken ct = default)
        => await Query().Where(i => i.InvoiceType == type).OrderByDescending(i => i.IssueDate).ToListAsync(ct);

    public Task<Invoice?> GetWithLinesAsync(int id, CancellationToken ct = default)
        => Query().Include(i => i.Lines).FirstOrDefaultAsync(i => i.Id == id, ct);

    /// <summary>
    /// Each type keeps its own sequence (INV-000001, BILL-000001), counting the company's deleted
    /// invoices too.
    /// </summary>
    public Task<string> GenerateNextInvoiceNumberAsync(InvoiceType type, CancellationToken ct = default)
    {
        var companyId = currentUser.CompanyId;
        // Formatting number 0 and dropping its last six characters keeps only the prefix, such as
        // INV- for the six-digit format in the summary.
        var prefix = InvoiceNumberGenerator.Generate(type, 0)[..^6];
        // IgnoreQueryFilters lifts every global filter, and a null CompanyId makes the Where keep
        // the numbers of all companies.
        return NextNumberAsync(_dbSet.IgnoreQueryFilters()
            .Where(i => companyId == null || i.CompanyId == companyId)
            .Select(i => i.InvoiceNumber), prefix, ct);
    }
}
