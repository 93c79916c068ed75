/*
 * Adds invoice queries beyond the generic repository: overdue invoices, invoices per contact or
 * per type, and one invoice loaded with its lines.
 */
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;

namespace PridaNor.Application.Common.Interfaces;

public interface IInvoiceRepository : IRepository<Invoice>
{
    Task<IReadOnlyList<Invoice>> GetOverdueAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Invoice>> GetByContactAsync(int contactId, CancellationToken ct = default);
    Task<IReadOnlyList<Invoice>> GetByTypeAsync(InvoiceType type, CancellationToken ct = default);
    Task<Invoice?> GetWithLinesAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Takes the invoice type, so the next number depends on which type is being issued.
    /// </summary>
    Task<string> GenerateNextInvoiceNumberAsync(InvoiceType type, CancellationToken ct = default);
}
