/*
 * Generic EF Core repository that wraps the context and its DbSet. Reads return entities or a
 * composable query. Add, update and delete only stage changes in the change tracker, so nothing is
 * persisted until someone calls SaveChanges on the same context.
 */
using Microsoft.EntityFrameworkCore;
using Evvitra.Data.Abstracts.Repositories;
using Evvitra.Data.Context;

namespace Evvitra.Data.Repositories;

public abstract class RepositoryBase<TEntity> : IRepository<TEntity> where TEntity : class
{
    protected RepositoryBase(EvvitraDbContextBase context)
    {
        Context = context;
        DbSet = context.Set<TEntity>();
    }

    protected EvvitraDbContextBase Context { get; }

    protected DbSet<TEntity> DbSet { get; }

    public virtual async Task<TEntity?> GetByIdAsync(int id, CancellationToken cancellationToken = default) =>
        await DbSet.FindAsync([id], cancellationToken);

    public virtual async Task<IEnumerable<TEntity>> GetAllAsync(CancellationToken cancellationToken = default) =>
        await DbSet.ToListAsync(cancellationToken);

    /// <summary>
    /// Returns the DbSet itself, so callers can add filters that still run in the database.
    /// </summary>
    public IQueryable<TEntity> GetQueryable() => DbSet;

    public async Task AddAsync(TEntity entity, CancellationToken cancellationToken = default) =>
        await DbSet.AddAsync(entity, cancellationToken);

    /// <summary>
    /// Update attaches the entity and marks it and its reachable graph as modified, so every column
    /// is written on save.
    /// </summary>
    public void Update(TEntity entity) => DbSet.Update(entity);

    public void Delete(TEntity entity) => DbSet.Remove(entity);
}
