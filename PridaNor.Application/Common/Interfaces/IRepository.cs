/*
 * Provides generic data access for any class implementing IEntity, keyed by an int id: lookup,
 * listing, filtering by expression, add, update, delete, counting and existence tests.
 */
using System.Linq.Expressions;
using PridaNor.Domain.Interfaces;

namespace PridaNor.Application.Common.Interfaces;

public interface IRepository<T> where T : class, IEntity
{
    Task<T?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<IReadOnlyList<T>> GetAllAsync(CancellationToken ct = default);
    Task<IReadOnlyList<T>> FindAsync(Expression<Func<T, bool>> predicate, CancellationToken ct = default);
    Task<T> AddAsync(T entity, CancellationToken ct = default);
    Task UpdateAsync(T entity, CancellationToken ct = default);
    Task DeleteAsync(T entity, CancellationToken ct = default);
    /// <summary>
    /// The predicate can be omitted here, unlike FindAsync and AnyAsync, where it is required.
    /// </summary>
    Task<int> CountAsync(Expression<Func<T, bool>>? predicate = null, CancellationToken ct = default);
    Task<bool> AnyAsync(Expression<Func<T, bool>> predicate, CancellationToken ct = default);
}
