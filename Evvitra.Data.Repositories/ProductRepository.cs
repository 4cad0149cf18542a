/*
 * Reads and writes Product rows through the inherited DbSet. Most queries eager-load the product's
 * Category. It also answers whether a product has inventory movements or sale lines by querying
 * those sets on the shared context. Creation and update go through a ProductConverter that maps
 * IProductData onto the entity, then hand the entity to the base class's add or update methods.
 */
using Microsoft.EntityFrameworkCore;
using Evvitra.Data.Abstracts.Repositories;
using Evvitra.Data.Contracts;
using Evvitra.Data.Context;
using Evvitra.Data.Converters;
using Evvitra.Data.Entities;

namespace Evvitra.Data.Repositories;

public class ProductRepository : RepositoryBase<Product>, IProductRepository
{
    private readonly IEntityConverter<Product, IProductData> _converter;

    public ProductRepository(EvvitraDbContextBase context) : base(context)
    {
        // The converter is built here directly, not injected, so every repository instance has its
        // own converter.
        _converter = new Converters.ProductConverter();
    }

    public async Task<Product?> GetByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        return await DbSet
            .Include(p => p.Category)
            .FirstOrDefaultAsync(p => p.Code == code, cancellationToken);
    }

    public async Task<Product?> GetByBarcodeAsync(string barcode, CancellationToken cancellationToken = default)
    {
        return await DbSet
            .Include(p => p.Category)
            .FirstOrDefaultAsync(p => p.Barcode == barcode, cancellationToken);
    }

    public async Task<Product?> GetByIdWithDetailsAsync(int id, CancellationToken cancellationToken = default)
    {
        return await DbSet
            .Include(p => p.Category)
            .Include(p => p.Inventories)
            .FirstOrDefaultAsync(p => p.Id == id, cancellationToken);
    }

    public async Task<IEnumerable<Product>> GetByCategoryAsync(int categoryId, CancellationToken cancellationToken = default)
    {
        return await DbSet
            .Include(p => p.Category)
            .Where(p => p.CategoryId == categoryId)
            .ToListAsync(cancellationToken);
    }

    public async Task<IEnumerable<Product>> GetActiveProductsAsync(CancellationToken cancellationToken = default)
    {
        // Unlike GetAllActiveAsync below, this query does not load Inventories.
        return await DbSet
            .Include(p => p.Category)
            .Where(p => p.IsActive)
            .ToListAsync(cancellationToken);
    }

    public async Task<List<Product>> GetAllActiveAsync(CancellationToken cancellationToken = default)
    {
        // Loads both Category and Inventories and returns a concrete List for callers that need
        // one.
        return await DbSet
            .Include(p => p.Category)
            .Include(p => p.Inventories)
            .Where(p => p.IsActive)
            .ToListAsync(cancellationToken);
    }

    public async Task<IEnumerable<Product>> SearchAsync(string searchTerm, CancellationToken cancellationToken = default)
    {
        // Both the term and each column are lowercased, so the match ignores case. For example,
        // "ab" matches the code "AB-01". A null barcode is skipped instead of being lowercased.
        var lower = searchTerm.ToLower();
        return await DbSet
            .Include(p => p.Category)
            .Where(p => p.Code.ToLower().Contains(lower) ||
                        p.Name.ToLower().Contains(lower) ||
                        (p.Barcode != null && p.Barcode.ToLower().Contains(lower)))
            .ToListAsync(cancellationToken);
    }

    public async Task<bool> HasInventoryMovementsAsync(int productId, CancellationToken cancellationToken = default)
    {
        // Movements are matched to the product through their Inventory's ProductId, because a
        // movement is tied to an inventory row rather than to a product.
        return await Context.Set<InventoryMovement>()
            .Include(im => im.Inventory)
            .AnyAsync(im => im.Inventory.ProductId == productId, cancellationToken);
    }

    public async Task<bool> HasSalesAsync(int productId, CancellationToken cancellationToken = default)
    {
        // True as soon as any sale line refers to the product.
        return await Context.Set<SaleDetail>()
            .AnyAsync(sd => sd.ProductId == productId, cancellationToken);
    }

    public async Task<Product> CreateFromDataAsync(IProductData data, CancellationToken cancellationToken = default)
    {
        // The entity is built from the data and passed to the base AddAsync. The same instance is
        // returned, so the caller sees any values set on it later.
        var entity = _converter.ToEntity(data);
        await AddAsync(entity, cancellationToken);
        return entity;
    }

    public Task UpdateFromDataAsync(Product product, IProductData data, CancellationToken cancellationToken = default)
    {
        // The converter changes the tracked product in place. The work is synchronous, so the
        // method returns a completed task.
        _converter.UpdateEntity(product, data);
        Update(product);
        return Task.CompletedTask;
    }
}
