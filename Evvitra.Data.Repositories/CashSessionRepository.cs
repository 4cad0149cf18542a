/*
 * Reads cash sessions through the base repository's DbSet and eagerly loads each session's branch,
 * user and movements, plus sales with their payments in one query. It offers three lookups: the
 * open session of a branch, a session by id, and a branch's sessions filtered by an optional range
 * of opening dates. The single-session lookups return null when nothing matches, and the list
 * returns an empty list.
 */
using Microsoft.EntityFrameworkCore;
using Evvitra.Data.Abstracts.Repositories;
using Evvitra.Data.Context;
using Evvitra.Data.Entities;
using Evvitra.Data.Enums;

namespace Evvitra.Data.Repositories
{
    public class CashSessionRepository : RepositoryBase<CashSession>, ICashSessionRepository
    {
        public CashSessionRepository(EvvitraDbContextBase context) : base(context)
        {
        }

        public async Task<CashSession> GetActiveByBranchAsync(int branchId, CancellationToken cancellationToken = default)
        {
            // No ordering is applied, so if a branch had more than one Open session, whichever the
            // database returns first is used. This is the only query here that also loads sales
            // and their payments.
            return await DbSet
                .Include(cs => cs.Branch)
                .Include(cs => cs.User)
                .Include(cs => cs.Movements)
                .Include(cs => cs.Sales)
                    .ThenInclude(s => s.Payments)
                .FirstOrDefaultAsync(cs => cs.BranchId == branchId && cs.Status == CashSessionStatus.Open, cancellationToken);
        }

        public async Task<CashSession> GetByIdWithNavigationAsync(int id, CancellationToken cancellationToken = default)
        {
            // Sales are not loaded here, unlike in GetActiveByBranchAsync.
            return await DbSet
                .Include(cs => cs.Branch)
                .Include(cs => cs.User)
                .Include(cs => cs.Movements)
                .FirstOrDefaultAsync(cs => cs.Id == id, cancellationToken);
        }

        public async Task<IEnumerable<CashSession>> GetByBranchAsync(int branchId, DateTime? fromDate = null, DateTime? toDate = null, CancellationToken cancellationToken = default)
        {
            var query = DbSet
                .Include(cs => cs.User)
                .Include(cs => cs.Movements)
                .Where(cs => cs.BranchId == branchId);

            // Both bounds are inclusive and compare against OpenedAt only, so a toDate at midnight
            // leaves out sessions opened later that same day.
            if (fromDate.HasValue)
                query = query.Where(cs => cs.OpenedAt >= fromDate.Value);
            if (toDate.HasValue)
                query = query.Where(cs => cs.OpenedAt <= toDate.Value);

            // Results come newest first by opening time.
            return await query.OrderByDescending(cs => cs.OpenedAt).ToListAsync(cancellationToken);
        }
    }
}
