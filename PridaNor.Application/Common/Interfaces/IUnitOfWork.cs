/*
 * Saves changes asynchronously, returning an int, and is disposable.
 */
namespace PridaNor.Application.Common.Interfaces;

public interface IUnitOfWork : IDisposable
{
    Task<int> SaveChangesAsync(CancellationToken ct = default);
}
