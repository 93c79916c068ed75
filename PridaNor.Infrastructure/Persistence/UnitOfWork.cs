/*
 * Forwards saves to the context, so callers get its audit, soft-delete and tenant stamping, and
 * disposes that context along with itself.
 */
using PridaNor.Application.Common.Interfaces;

namespace PridaNor.Infrastructure.Persistence;

public class UnitOfWork(PridaNorDbContext context) : IUnitOfWork, IDisposable
{
    public async Task<int> SaveChangesAsync(CancellationToken ct = default)
        => await context.SaveChangesAsync(ct);

    public void Dispose()
        => context.Dispose();
}
