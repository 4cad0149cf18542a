/*
 * Carries out tenant data operations for platform administration over the shared DbContext. Every
 * method except the username check opens an explicit tenant scope for the subscriber and disposes
 * it when the method ends. CreateInitialAdministratorAsync adds the user without setting a branch,
 * and EnsurePrimaryBranchAsync later attaches every branchless user of the tenant to its first
 * branch, creating that branch if none exists.
 */
using Microsoft.EntityFrameworkCore;
using Evvitra.Data.Context;
using Evvitra.Data.Entities;
using Evvitra.Modules.Platform.Application;

namespace Evvitra.Modules.Platform.Infrastructure;

/// <summary>
/// Datos de tenant para la administración de plataforma: cada operación abre un alcance tenant explícito;
/// solo la verificación de nombre de usuario recorre todos los tenants.
/// </summary>
public sealed class PlatformTenantAccess : IPlatformTenantAccess
{
    private readonly EvvitraDbContextBase _db;

    public PlatformTenantAccess(EvvitraDbContextBase db)
    {
        _db = db;
    }

    public Task<bool> UsernameExistsAsync(string username, CancellationToken cancellationToken = default)
    {
        // Input is trimmed and lowercased, and stored names are lowercased but not trimmed: " Ana
        // " becomes "ana" and matches a stored "ANA".
        var normalized = username.Trim().ToLower();
        // IgnoreQueryFilters drops every global query filter on Users, not only the tenant one.
        return _db.Users.IgnoreQueryFilters().AnyAsync(u => u.Username.ToLower() == normalized, cancellationToken);
    }

    public async Task CreateInitialAdministratorAsync(
        InitialTenantAdministrator administrator, CancellationToken cancellationToken = default)
    {
        using var scope = _db.BeginExplicitTenantScope(administrator.SubscriberId);
        _db.Users.Add(new User
        {
            SubscriberId = administrator.SubscriberId,
            Username = administrator.Username.Trim(),
            Email = administrator.Email,
            PasswordHash = administrator.PasswordHash,
            FirstName = administrator.FirstName,
            LastName = administrator.LastName,
            Role = administrator.Role,
            IsActive = true
        });
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task EnsurePrimaryBranchAsync(int subscriberId, CancellationToken cancellationToken = default)
    {
        using var scope = _db.BeginExplicitTenantScope(subscriberId);
        // The branch with the lowest Id is treated as the primary branch.
        var branch = await _db.Branches.OrderBy(b => b.Id).FirstOrDefaultAsync(cancellationToken);
        if (branch is null)
        {
            // SingleAsync throws if the subscriber row does not exist, so the branch is never
            // created for an unknown subscriber.
            var subscriber = await _db.Subscribers.SingleAsync(s => s.Id == subscriberId, cancellationToken);
            branch = new Branch
            {
                SubscriberId = subscriberId, Code = "MATRIZ", Name = "Matriz", Address = string.Empty,
                Phone = subscriber.Phone, IsActive = true
            };
            _db.Branches.Add(branch);
        }

        // A new branch has no database id yet, so each user is linked through the navigation, and
        // EF sets BranchId when the save runs.
        foreach (var user in await _db.Users.Where(u => u.BranchId == null).ToListAsync(cancellationToken))
            user.Branch = branch;

        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task<PlatformTenantOverview> GetOverviewAsync(int subscriberId, CancellationToken cancellationToken = default)
    {
        using var scope = _db.BeginExplicitTenantScope(subscriberId);
        // The two counts run one after the other under the same scope, because one DbContext
        // cannot run queries concurrently.
        return new PlatformTenantOverview(
            await _db.Branches.CountAsync(cancellationToken),
            await _db.Users.CountAsync(cancellationToken));
    }
}
