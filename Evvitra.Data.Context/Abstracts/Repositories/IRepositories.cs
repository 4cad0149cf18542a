/*
 * Declares the data-access contracts. A generic repository offers id lookup, full listing, a
 * composable query, add, update and delete. Per-entity interfaces add code lookups, reads that
 * load related data, and filters by branch, category or status. SaleService queries inventory rows
 * directly through GetQueryable. It relies on ISaleRepository.GetByIdWithDetailsAsync to bring in
 * lines and payments.
 */
using Evvitra.Data.Contracts;
using Evvitra.Data.Entities;

namespace Evvitra.Data.Abstracts.Repositories;

public interface IRepository<TEntity> where TEntity : class
{
    Task<TEntity?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<IEnumerable<TEntity>> GetAllAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a query the caller can compose further and run with its own async operator, as
    /// FindInventoryAsync and EnsureBranchAsync do.
    /// </summary>
    IQueryable<TEntity> GetQueryable();
    Task AddAsync(TEntity entity, CancellationToken cancellationToken = default);
    void Update(TEntity entity);
    void Delete(TEntity entity);
}

public interface IProductRepository : IRepository<Product>
{
    Task<Product?> GetByCodeAsync(string code, CancellationToken cancellationToken = default);
    Task<Product?> GetByBarcodeAsync(string barcode, CancellationToken cancellationToken = default);
    Task<Product?> GetByIdWithDetailsAsync(int id, CancellationToken cancellationToken = default);
    Task<IEnumerable<Product>> GetByCategoryAsync(int categoryId, CancellationToken cancellationToken = default);
    Task<IEnumerable<Product>> GetActiveProductsAsync(CancellationToken cancellationToken = default);
    Task<List<Product>> GetAllActiveAsync(CancellationToken cancellationToken = default);
    Task<IEnumerable<Product>> SearchAsync(string searchTerm, CancellationToken cancellationToken = default);
    Task<bool> HasInventoryMovementsAsync(int productId, CancellationToken cancellationToken = default);
    Task<bool> HasSalesAsync(int productId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Creates a product from any IProductData source; UpdateFromDataAsync applies the same kind of
    /// data to an existing product.
    /// </summary>
    Task<Product> CreateFromDataAsync(IProductData data, CancellationToken cancellationToken = default);
    Task UpdateFromDataAsync(Product product, IProductData data, CancellationToken cancellationToken = default);
}

public interface ICategoryRepository : IRepository<Category>
{
    Task<Category?> GetByIdWithDetailsAsync(int id, CancellationToken cancellationToken = default);
    Task<IEnumerable<Category>> GetRootCategoriesAsync(CancellationToken cancellationToken = default);
    Task<IEnumerable<Category>> GetSubCategoriesAsync(int parentId, CancellationToken cancellationToken = default);
    Task<IEnumerable<Category>> GetActiveAsync(CancellationToken cancellationToken = default);
}

public interface IBranchRepository : IRepository<Branch>
{
    Task<Branch?> GetByCodeAsync(string code, CancellationToken cancellationToken = default);
    Task<IEnumerable<Branch>> GetActiveAsync(CancellationToken cancellationToken = default);
}

public interface IInventoryRepository : IRepository<Inventory>
{
    /// <summary>Productos inventariables del tenant con su fila de inventario en la sucursal, o ninguna.</summary>
    Task<IEnumerable<(Product Product, Inventory? Inventory)>> GetAllInventoriableByBranchAsync(
        int branchId, CancellationToken cancellationToken = default);

    Task<Inventory?> GetByIdWithNavigationAsync(int id, CancellationToken cancellationToken = default);
}

public interface ISaleRepository : IRepository<Sale>
{
    /// <summary>
    /// SaleService depends on this loading each sale's Details, every detail's Product and the
    /// Payments. ConfirmSaleAsync reads d.Product without a null check, and Recalculate and ToDto
    /// read the lines and payments.
    /// </summary>
    Task<Sale?> GetByIdWithDetailsAsync(int id, CancellationToken cancellationToken = default);
}

public interface IUserRepository : IRepository<User>
{
}

public interface ICustomerRepository : IRepository<Customer>
{
    Task<Customer?> GetByCodeAsync(string code, CancellationToken cancellationToken = default);
}

public interface ICashSessionRepository : IRepository<CashSession>
{
    /// <summary>
    /// Returns the session currently open for the branch, or null. SaleService refuses to create a
    /// sale when this is null.
    /// </summary>
    Task<CashSession?> GetActiveByBranchAsync(int branchId, CancellationToken cancellationToken = default);
    Task<CashSession?> GetByIdWithNavigationAsync(int id, CancellationToken cancellationToken = default);
    Task<IEnumerable<CashSession>> GetByBranchAsync(int branchId, DateTime? fromDate = null, DateTime? toDate = null, CancellationToken cancellationToken = default);
}
