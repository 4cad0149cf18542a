/*
 * Reads Branch rows through the inherited DbSet, either one branch by exact code or every branch
 * flagged active, loaded into a list.
 */
using Microsoft.EntityFrameworkCore;
using Evvitra.Data.Abstracts.Repositories;
using Evvitra.Data.Context;
using Evvitra.Data.Entities;

namespace Evvitra.Data.Repositories;

public class BranchRepository : RepositoryBase<Branch>, IBranchRepository
{
    public BranchRepository(EvvitraDbContextBase context) : base(context)
    {
    }

    public async Task<Branch?> GetByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        // No match gives null, and if several rows share a code, whichever row the database
        // returns first is used.
        return await DbSet.FirstOrDefaultAsync(b => b.Code == code, cancellationToken);
    }

    public async Task<IEnumerable<Branch>> GetActiveAsync(CancellationToken cancellationToken = default)
    {
        return await DbSet
            .Where(b => b.IsActive)
            .ToListAsync(cancellationToken);
    }
}
