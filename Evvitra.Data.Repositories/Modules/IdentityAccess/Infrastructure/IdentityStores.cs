/*
 * Reads identity data for sign-in. The credential lookup searches usernames across all tenants
 * without tracking and rejects ambiguous matches. The offline store opens an explicit tenant scope
 * for a device's subscriber and gathers device, credential, branch, subscriber and user state into
 * one subject, returning null whenever a piece is missing.
 */
using Microsoft.EntityFrameworkCore;
using Evvitra.Data.Context;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Modules.IdentityAccess.Infrastructure;

/// <summary>Busca la credencial de un usuario en todos los tenants; el nombre debe ser único entre ellos.</summary>
public sealed class TenantCredentialLookup(EvvitraDbContextBase db) : ITenantCredentialLookup
{
    public async Task<TenantCredential?> FindAsync(string username, CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace name returns null without querying.
        if (string.IsNullOrWhiteSpace(username)) return null;
        // IgnoreQueryFilters lifts the context's tenant filter so every subscriber's users are
        // searched. Take(2) is enough to tell one match from several.
        var matches = await db.Users
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(user => user.Username == username)
            .Select(user => new TenantCredential(
                user.Id, user.Username, user.PasswordHash, user.SubscriberId, user.BranchId, user.Role,
                user.IsActive, user.Subscriber.IsApproved, user.Subscriber.IsActive, user.Subscriber.ExpiresAt))
            .Take(2)
            .ToListAsync(cancellationToken);
        // Two or more matches, such as the same username under two subscribers, throw instead of
        // picking one.
        return matches.Count switch
        {
            0 => null,
            1 => matches[0],
            _ => throw new TenantCredentialAmbiguousException(),
        };
    }
}

/// <summary>Reúne, dentro del tenant del dispositivo, lo que la emisión de una autorización offline comprueba.</summary>
public sealed class OfflineAuthorizationSubjectStore(EvvitraDbContextBase db) : IOfflineAuthorizationSubjectStore
{
    public async Task<OfflineAuthorizationSubject?> FindAsync(DeviceIdentity device, string username, CancellationToken cancellationToken = default)
    {
        if (device is null || device.SubscriberId <= 0 || string.IsNullOrWhiteSpace(username)) return null;
        // The queries below run inside the scope for the device's subscriber, which is disposed
        // when the method returns.
        using var tenantScope = db.BeginExplicitTenantScope(device.SubscriberId);
        var registered = await db.Devices.AsNoTracking()
            .SingleOrDefaultAsync(item => item.DeviceId == device.DeviceId, cancellationToken);
        if (registered is null) return null;
        // The credential must carry the presented CredentialId and also belong to this device row,
        // so another device's credential is not found.
        var credential = await db.DeviceCredentials.AsNoTracking()
            .SingleOrDefaultAsync(item => item.CredentialId == device.CredentialId && item.DeviceRecordId == registered.Id, cancellationToken);
        var branch = await db.Branches.AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == registered.BranchId, cancellationToken);
        var subscriber = await db.Subscribers.AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == registered.SubscriberId, cancellationToken);
        // Take(2) together with the Count check below rejects a name that is missing or appears
        // more than once in this tenant.
        var users = await db.Users.AsNoTracking()
            .Where(item => item.Username == username)
            .Take(2)
            .ToListAsync(cancellationToken);
        if (credential is null || branch is null || subscriber is null || users.Count != 1) return null;
        var user = users[0];
        // Credential usability is reduced to not consumed and not revoked. Expiry dates and active
        // flags are passed through unchanged; this store decides only presence and uniqueness.
        return new OfflineAuthorizationSubject(
            registered.DeviceId, credential.CredentialId, registered.SubscriberId, registered.BranchId,
            registered.IsActive, registered.RevokedAtUtc,
            credential.ConsumedAtUtc is null && credential.RevokedAtUtc is null, credential.ExpiresAtUtc,
            branch.IsActive, subscriber.IsApproved, subscriber.IsActive, subscriber.ExpiresAt,
            user.Id, user.Username, user.PasswordHash, user.Email, user.FirstName, user.LastName, user.Role,
            user.IsActive, user.BranchId, user.CreatedAt,
            subscriber.Code, subscriber.Name, subscriber.TaxId, subscriber.Email, subscriber.Phone, subscriber.Plan,
            subscriber.SubscribedAt, subscriber.CreatedAt,
            branch.Code, branch.Name, branch.Address, branch.Phone, branch.CreatedAt);
    }
}
