/*
 * Queries the category tree stored as rows that point to a parent by ParentCategoryId. It can
 * fetch a root level, the direct children of one parent, the active categories, or one category
 * with its related rows. Each list query runs at once into a list, so callers get loaded data
 * rather than a deferred query.
 */
using Microsoft.EntityFrameworkCore;
using Evvitra.Data.Abstracts.Repositories;
using Evvitra.Data.Context;
using Evvitra.Data.Entities;

namespace Evvitra.Data.Repositories;

public class CategoryRepository : RepositoryBase<Category>, ICategoryRepository
{
    public CategoryRepository(EvvitraDbContextBase context) : base(context)
    {
    }

    public async Task<Category?> GetByIdWithDetailsAsync(int id, CancellationToken cancellationToken = default)
    {
        // Loads the parent, the products and the direct subcategories in the same query, but not
        // the children of those subcategories.
        return await DbSet
            .Include(c => c.ParentCategory)
            .Include(c => c.Products)
            .Include(c => c.SubCategories)
            .FirstOrDefaultAsync(c => c.Id == id, cancellationToken);
    }

    public async Task<IEnumerable<Category>> GetRootCategoriesAsync(CancellationToken cancellationToken = default)
    {
        // Roots are the categories whose parent id is null.
        return await DbSet
            .Where(c => c.ParentCategoryId == null)
            .ToListAsync(cancellationToken);
    }

    public async Task<IEnumerable<Category>> GetSubCategoriesAsync(int parentId, CancellationToken cancellationToken = default)
    {
        // Gives only the direct children of parentId. An id with no children, or one that does not
        // exist, gives an empty list.
        return await DbSet
            .Where(c => c.ParentCategoryId == parentId)
            .ToListAsync(cancellationToken);
    }

    public async Task<IEnumerable<Category>> GetActiveAsync(CancellationToken cancellationToken = default)
    {
        return await DbSet
            .Where(c => c.IsActive)
            .ToListAsync(cancellationToken);
    }
}
