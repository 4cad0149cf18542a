/*
 * Groups repositories that share one database context and runs at most one explicit transaction on
 * that context. Each repository property creates its repository on first access, so every
 * repository tracks changes in the same context and a single save writes them together. The
 * transaction methods must be called in order: BeginTransactionAsync first, then either
 * CommitTransactionAsync or RollbackTransactionAsync. Each of those two clears the transaction, so
 * a new one can begin afterwards. Dispose releases any open transaction and the context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Evvitra.Data.Abstracts;
using Evvitra.Data.Abstracts.Repositories;
using Evvitra.Data.Context;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evvitra.Data.Repositories
{
    public class UnitOfWork : IUnitOfWork
    {
        private readonly EvvitraDbContextBase _context;
        /// <summary>
        /// Non-null only from BeginTransactionAsync until a commit or rollback finishes, and the
        /// guards in those methods use it to enforce call order.
        /// </summary>
        private IDbContextTransaction _currentTransaction;

        // Repositories (initialized lazily)
        private IProductRepository _productRepository;
        private ICategoryRepository _categoryRepository;
        private IBranchRepository _branchRepository;
        private IInventoryRepository _inventoryRepository;
        private ISaleRepository _saleRepository;
        private IUserRepository _userRepository;
        private ICustomerRepository _customerRepository;
        private ICashSessionRepository _cashSessionRepository;

        public UnitOfWork(EvvitraDbContextBase context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// ??= builds each repository on its first read and returns that same instance afterwards.
        /// </summary>
        public IProductRepository Products => _productRepository ??= new ProductRepository(_context);
        public ICategoryRepository Categories => _categoryRepository ??= new CategoryRepository(_context);
        public IBranchRepository Branches => _branchRepository ??= new BranchRepository(_context);
        public IInventoryRepository Inventories => _inventoryRepository ??= new InventoryRepository(_context);
        public ISaleRepository Sales => _saleRepository ??= new SaleRepository(_context);
        public IUserRepository Users => _userRepository ??= new UserRepository(_context);
        public ICustomerRepository Customers => _customerRepository ??= new CustomerRepository(_context);
        public ICashSessionRepository CashSessions => _cashSessionRepository ??= new CashSessionRepository(_context);

        public async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            return await _context.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Only saves changes and leaves any explicit transaction open; CommitTransactionAsync ends
        /// a transaction.
        /// </summary>
        public async Task<int> CommitAsync(CancellationToken cancellationToken = default)
        {
            return await SaveChangesAsync(cancellationToken);
        }

        public async Task BeginTransactionAsync(CancellationToken cancellationToken = default)
        {
            // Nested transactions are refused, so a second Begin before a commit or rollback
            // throws.
            if (_currentTransaction != null)
                throw new InvalidOperationException("Ya existe una transacción activa.");

            _currentTransaction = await _context.Database.BeginTransactionAsync(cancellationToken);
        }

        public async Task CommitTransactionAsync(CancellationToken cancellationToken = default)
        {
            if (_currentTransaction == null)
                throw new InvalidOperationException("No hay transacción activa para confirmar.");

            try
            {
                // Pending changes are saved inside the transaction before it commits, so callers
                // don't need to save first.
                await _context.SaveChangesAsync(cancellationToken);
                await _currentTransaction.CommitAsync(cancellationToken);
            }
            catch
            {
                // The rollback disposes and clears _currentTransaction before the original
                // exception is rethrown.
                await RollbackTransactionAsync(cancellationToken);
                throw;
            }
            finally
            {
                // This check is needed because the rollback in the catch path may already have
                // disposed and cleared the transaction.
                if (_currentTransaction != null)
                {
                    await _currentTransaction.DisposeAsync();
                    _currentTransaction = null;
                }
            }
        }

        public async Task RollbackTransactionAsync(CancellationToken cancellationToken = default)
        {
            if (_currentTransaction == null)
                throw new InvalidOperationException("No hay transacción activa para revertir.");

            try
            {
                await _currentTransaction.RollbackAsync(cancellationToken);
            }
            finally
            {
                // Disposal runs even if RollbackAsync throws, so the unit of work never keeps a
                // transaction after this call.
                if (_currentTransaction != null)
                {
                    await _currentTransaction.DisposeAsync();
                    _currentTransaction = null;
                }
            }
        }

        public void Dispose()
        {
            // The context is disposed here too, so nothing else should use it after this unit of
            // work is disposed.
            _currentTransaction?.Dispose();
            _context.Dispose();
        }
    }
}
