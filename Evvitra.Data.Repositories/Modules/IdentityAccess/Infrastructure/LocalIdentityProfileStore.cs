/*
 * Keeps a local copy of a subscriber, branch and user under the server's ids, and looks the user
 * up again by branch and username. SaveAsync opens an explicit tenant scope for the subscriber. It
 * then finds each of the three rows by primary key, adds any row that is missing, overwrites its
 * fields and commits everything with one SaveChangesAsync call. FindUserAsync reads under the
 * scope of the subscriber id it is given and maps the row back to an OfflineAuthorizedUser.
 */
using Microsoft.EntityFrameworkCore;
using Evvitra.Data.Context;
using Evvitra.Data.Entities;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Modules.IdentityAccess.Infrastructure;

/// <summary>Copia local (con los ids del servidor) del suscriptor, la sucursal y el usuario de una autorización offline.</summary>
public sealed class LocalIdentityProfileStore(EvvitraDbContextBase db) : ILocalIdentityProfileStore
{
    public async Task SaveAsync(
        OfflineAuthorizedSubscriber subscriber,
        OfflineAuthorizedBranch branch,
        OfflineAuthorizedUser user,
        CancellationToken cancellationToken = default)
    {
        // The scope is disposed only when the method returns, so it covers the final
        // SaveChangesAsync as well as the three lookups.
        using var tenantScope = db.BeginExplicitTenantScope(subscriber.SubscriberId);
        // FindAsync returns an already tracked entity if there is one and otherwise queries the
        // database; a new row takes the server's id rather than a generated one.
        var localSubscriber = await db.Subscribers.FindAsync([subscriber.SubscriberId], cancellationToken);
        if (localSubscriber is null)
            db.Subscribers.Add(localSubscriber = new Subscriber { Id = subscriber.SubscriberId });
        localSubscriber.Code = subscriber.Code;
        localSubscriber.Name = subscriber.Name;
        localSubscriber.TaxId = subscriber.TaxId;
        localSubscriber.Email = subscriber.Email;
        localSubscriber.Phone = subscriber.Phone;
        localSubscriber.Plan = subscriber.Plan;
        // Approval and activity are forced to true on every save, whatever the incoming subscriber
        // carries.
        localSubscriber.IsApproved = true;
        localSubscriber.IsActive = true;
        localSubscriber.SubscribedAt = subscriber.SubscribedAtUtc;
        localSubscriber.ExpiresAt = subscriber.ExpiresAtUtc;

        var localBranch = await db.Branches.FindAsync([branch.BranchId], cancellationToken);
        if (localBranch is null)
            db.Branches.Add(localBranch = new Branch { Id = branch.BranchId, SubscriberId = subscriber.SubscriberId });
        localBranch.Code = branch.Code;
        localBranch.Name = branch.Name;
        localBranch.Address = branch.Address;
        localBranch.Phone = branch.Phone;
        localBranch.IsActive = true;

        var localUser = await db.Users.FindAsync([user.UserId], cancellationToken);
        if (localUser is null)
            db.Users.Add(localUser = new User { Id = user.UserId, SubscriberId = subscriber.SubscriberId });
        localUser.Username = user.Username;
        localUser.Email = user.Email;
        // Any hash already stored for an existing user is replaced by the empty string on every
        // save.
        localUser.PasswordHash = string.Empty; // la contraseña sólo se comprueba con la prueba de la autorización
        localUser.FirstName = user.FirstName;
        localUser.LastName = user.LastName;
        // The user's branch comes from the user argument, not from the branch argument, so nothing
        // here makes the two match.
        localUser.BranchId = user.BranchId;
        localUser.Role = user.Role;
        localUser.IsActive = true;

        // Nothing reaches the database before this call; all three upserts are written here
        // together.
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<OfflineAuthorizedUser?> FindUserAsync(
        int subscriberId,
        int branchId,
        string username,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace username returns null without touching the database.
        if (string.IsNullOrWhiteSpace(username)) return null;
        using var tenantScope = db.BeginExplicitTenantScope(subscriberId);
        // Only active users of that branch match; if several rows share the username, the first
        // one returned is used.
        var user = await db.Users.AsNoTracking()
            .FirstOrDefaultAsync(item => item.Username == username && item.BranchId == branchId && item.IsActive, cancellationToken);
        // The branch id passed in is returned, which equals user.BranchId because the filter
        // requires it.
        return user is null
            ? null
            : new OfflineAuthorizedUser(
                user.Id, user.Username, user.Email, user.FirstName, user.LastName, branchId, user.Role, user.CreatedAt);
    }
}
