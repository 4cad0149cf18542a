/*
 * Concrete repositories built on RepositoryBase that add queries with eager loading. The inventory
 * repository pairs every inventoriable product with a branch's stock row, the sale repository
 * loads lines with their products and payments, and the customer repository looks up a customer by
 * code. UserRepository adds nothing to the base.
 */
using Microsoft.EntityFrameworkCore;
using Evvitra.Data.Abstracts.Repositories;
using Evvitra.Data.Context;
using Evvitra.Data.Entities;

namespace Evvitra.Data.Repositories;

public class InventoryRepository : RepositoryBase<Inventory>, IInventoryRepository
{
    public InventoryRepository(EvvitraDbContextBase context) : base(context)
    {
    }

    public async Task<IEnumerable<(Product Product, Inventory? Inventory)>> GetAllInventoriableByBranchAsync(
        int branchId, CancellationToken cancellationToken = default)
    {
        // All inventoriable products are loaded, whichever branch they belong to, with their
        // category, in name order.
        var products = await Context.Products
            .Include(p => p.Category)
            .Where(p => p.IsInventoriable)
            .OrderBy(p => p.Name)
            .ToListAsync(cancellationToken);
        // ToDictionaryAsync throws if the branch has two inventory rows for the same product.
        var inventories = await DbSet
            .Include(i => i.Branch)
            .Where(i => i.BranchId == branchId)
            .ToDictionaryAsync(i => i.ProductId, cancellationToken);
        // A product with no row in the branch is paired with null, rows for non-inventoriable
        // products are dropped, and the name order is kept.
        return products.Select(p => (p, inventories.GetValueOrDefault(p.Id))).ToList();
    }

    public async Task<Inventory?> GetByIdWithNavigationAsync(int id, CancellationToken cancellationToken = default) =>
        await DbSet
            .Include(i => i.Product).ThenInclude(p => p.Category)
            .Include(i => i.Branch)
            .FirstOrDefaultAsync(i => i.Id == id, cancellationToken);
}

public class SaleRepository : RepositoryBase<Sale>, ISaleRepository
{
    public SaleRepository(EvvitraDbContextBase context) : base(context)
    {
    }

    public async Task<Sale?> GetByIdWithDetailsAsync(int id, CancellationToken cancellationToken = default) =>
        await DbSet
            .Include(s => s.Details).ThenInclude(d => d.Product)
            .Include(s => s.Payments)
            .FirstOrDefaultAsync(s => s.Id == id, cancellationToken);
}

public class UserRepository : RepositoryBase<User>, IUserRepository
{
    public UserRepository(EvvitraDbContextBase context) : base(context)
    {
    }
}

public class CustomerRepository : RepositoryBase<Customer>, ICustomerRepository
{
    public CustomerRepository(EvvitraDbContextBase context) : base(context)
    {
    }

    /// <summary>
    /// Returns the first customer with that exact code, or null.
    /// </summary>
    public async Task<Customer?> GetByCodeAsync(string code, CancellationToken cancellationToken = default) =>
        await DbSet.FirstOrDefaultAsync(c => c.Code == code, cancellationToken);
}
