/*
 * Groups the repositories behind one unit of work, with plain saves and explicit transaction
 * control. SaleService saves with CommitAsync and, when confirming a sale, wraps it in
 * BeginTransactionAsync and CommitTransactionAsync, or RollbackTransactionAsync on failure. The
 * branch and user services call SaveChangesAsync.
 */
using Evvitra.Data.Abstracts.Repositories;

namespace Evvitra.Data.Abstracts;

public interface IUnitOfWork : IDisposable
{
    IProductRepository Products { get; }
    ICategoryRepository Categories { get; }
    IBranchRepository Branches { get; }
    IInventoryRepository Inventories { get; }
    ISaleRepository Sales { get; }
    IUserRepository Users { get; }
    ICustomerRepository Customers { get; }
    ICashSessionRepository CashSessions { get; }

    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    Task<int> CommitAsync(CancellationToken cancellationToken = default);
    Task BeginTransactionAsync(CancellationToken cancellationToken = default);
    Task CommitTransactionAsync(CancellationToken cancellationToken = default);
    Task RollbackTransactionAsync(CancellationToken cancellationToken = default);
}
