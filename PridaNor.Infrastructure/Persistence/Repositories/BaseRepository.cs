using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Interfaces;

namespace PridaNor.Infrastructure.Persistence.Repositories;

/// <summary>
/// Add, Update and Delete only stage changes; IUnitOfWork.SaveChangesAsync commits them. Queries
/// stay tracked and keep the context's company and soft-delete filters.
/// </summary>
public class BaseRepository<T>(PridaNorDbContext context) : IRepository<T> where T : class, IEntity
{
    /// <summary>
    /// Navigations the list pages read after a plain GetAllAsync, so they are loaded with every
    /// query of that type.
    /// </summary>
    private static readonly Dictionary<Type, string[]> Includes = new()
    {
        [typeof(Payment)] = ["Invoice.Contact"],
        [typeof(Invoice)] = ["Contact"],
        [typeof(Expense)] = ["ExpenseCategory"],
    };

    protected readonly PridaNorDbContext _context = context;
    protected readonly DbSet<T> _dbSet = context.Set<T>();

    protected IQueryable<T> Query()
    {
        IQueryable<T> query = _dbSet;
        foreach (var path in Includes.GetValueOrDefault(typeof(T), []))
            query = query.Include(path);
        return query;
    }

    public virtual Task<T?> GetByIdAsync(int id, CancellationToken ct = default)
        => Query().FirstOrDefaultAsync(e => e.Id == id, ct);

    public virtual async Task<IReadOnlyList<T>> GetAllAsync(CancellationToken ct = default)
        => await Query().ToListAsync(ct);

    public virtual async Task<IReadOnlyList<T>> FindAsync(Expression<Func<T, bool>> predicate, CancellationToken ct = default)
        => await Query().Where(predicate).ToListAsync(ct);

    public virtual async Task<T> AddAsync(T entity, CancellationToken ct = default)
    {
        await _dbSet.AddAsync(entity, ct);
        return entity;
    }

    public virtual Task UpdateAsync(T entity, CancellationToken ct = default)
    {
        // A tracked entity needs nothing here: its changes, lines added to or removed from its
        // collections included, are detected on save. Only a detached one is attached.
        if (_context.Entry(entity).State == EntityState.Detached)
            _dbSet.Update(entity);
        return Task.CompletedTask;
    }

    public virtual Task DeleteAsync(T entity, CancellationToken ct = default)
    {
        // The context's save turns this into a soft delete for ISoftDeletable types.
        _dbSet.Remove(entity);
        return Task.CompletedTask;
    }

    public virtual Task<int> CountAsync(Expression<Func<T, bool>>? predicate = null, CancellationToken ct = default)
        => predicate is null ? _dbSet.CountAsync(ct) : _dbSet.CountAsync(predicate, ct);

    public virtual Task<bool> AnyAsync(Expression<Func<T, bool>> predicate, CancellationToken ct = default)
        => _dbSet.AnyAsync(predicate, ct);

    /// <summary>
    /// Next "{prefix}{seq:D6}" after the highest number of that prefix; blank or foreign numbers
    /// are ignored. A page may peek at the number without saving, so it is not reserved.
    /// </summary>
    protected static async Task<string> NextNumberAsync(IQueryable<string?> numbers, string prefix, CancellationToken ct)
    {
        var taken = await numbers.Where(n => n != null && n.StartsWith(prefix)).ToListAsync(ct);
        var last = taken.Select(n => int.TryParse(n![prefix.Length..], out var seq) ? seq : 0).DefaultIfEmpty(0).Max();
        return $"{prefix}{last + 1:D6}";
    }
}
