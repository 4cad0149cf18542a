/*
 * Stores authentication sessions and their refresh credentials through the EF Core context.
 * CreateAsync saves a session together with its first credential. RotateAsync consumes a
 * credential and adds a replacement under the same session, linking the old one to the new through
 * ReplacedByCredentialId. Refresh-credential lookups bypass global query filters. Writes, and the
 * "Resolved" variants, run inside an explicit tenant scope for the subscriber. RevokeAsync stamps
 * the session, and RotateAsync then answers Invalid for any of its credentials.
 */
using Microsoft.EntityFrameworkCore;
using Evvitra.Data.Context;
using Evvitra.Data.Entities;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Modules.IdentityAccess.Infrastructure;
public sealed class AuthenticationSessionStore : IAuthenticationSessionStore
{
    private readonly EvvitraDbContextBase _db;
    public AuthenticationSessionStore(EvvitraDbContextBase db) => _db = db;

    public async Task CreateAsync(NewAuthenticationSession session, NewRefreshCredential refreshCredential, CancellationToken cancellationToken = default)
    {
        // Throws ArgumentException before any scope is opened or anything is added to the context.
        ValidateNewSession(session, refreshCredential);
        // The scope is disposed only when the method returns, so it still covers SaveChangesAsync.
        using var tenantScope = _db.BeginExplicitTenantScope(session.SubscriberId);
        // The credential is nested in the session's collection, so one SaveChangesAsync inserts
        // both rows and EF fills in the credential's session key.
        _db.AuthenticationSessions.Add(new AuthenticationSession
        {
            SessionId = session.SessionId,
            SubscriberId = session.SubscriberId,
            UserId = session.UserId,
            ExpiresAtUtc = session.ExpiresAtUtc,
            RefreshCredentials = new List<RefreshCredential>(1)
            {
                new()
                {
                    CredentialId = refreshCredential.CredentialId,
                    SubscriberId = session.SubscriberId,
                    SecretHash = refreshCredential.SecretHash,
                    ExpiresAtUtc = refreshCredential.ExpiresAtUtc,
                },
            },
        });
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task<RefreshCredentialSnapshot?> FindRefreshCredentialAsync(Guid credentialId, CancellationToken cancellationToken = default)
    {
        // The session is loaded because ToSnapshot reads the session's id, user, expiry and
        // revocation fields.
        var credential = await AllRefreshCredentials()
            .AsNoTracking()
            .Include(item => item.AuthenticationSession)
            .SingleOrDefaultAsync(item => item.CredentialId == credentialId, cancellationToken);
        return credential is null ? null : ToSnapshot(credential);
    }

    public async Task<RefreshRotationResult> RotateAsync(Guid currentCredentialId, string expectedSecretHash, DateTime consumedAtUtc, NewRefreshCredential replacement, CancellationToken cancellationToken = default)
    {
        // A transaction is opened here only when the caller has none. Otherwise this stays null
        // and the outer transaction decides the commit. A transaction disposed without commit is
        // rolled back.
        await using var transaction = _db.Database.CurrentTransaction is null
            ? await _db.Database.BeginTransactionAsync(cancellationToken)
            : null;
        RefreshCredential? current = await AllRefreshCredentials()
            .AsNoTracking()
            .Include(item => item.AuthenticationSession)
            .SingleOrDefaultAsync(item => item.CredentialId == currentCredentialId, cancellationToken);
        // These checks run before the consumed check. So a consumed credential presented with a
        // wrong hash yields Invalid, not Reused. A replacement whose expiry is later than the
        // session's expiry is also Invalid.
        if (current is null || !string.Equals(current.SecretHash, expectedSecretHash, StringComparison.Ordinal)
            || current.AuthenticationSession.RevokedAtUtc is not null
            || current.AuthenticationSession.ExpiresAtUtc <= consumedAtUtc
            || current.ExpiresAtUtc <= consumedAtUtc
            || replacement.CredentialId == Guid.Empty || string.IsNullOrWhiteSpace(replacement.SecretHash)
            || replacement.SecretHash.Length != 64 || replacement.ExpiresAtUtc > current.AuthenticationSession.ExpiresAtUtc)
            return RefreshRotationResult.Invalid;
        // Only a credential that passes every check above but was already used counts as reuse.
        if (current.ConsumedAtUtc is not null) return RefreshRotationResult.Reused;
        using var tenantScope = _db.BeginExplicitTenantScope(current.SubscriberId);

        // This update acts as a compare-and-set. It matches the row only if it is still unconsumed
        // and has the same hash. If a concurrent rotation consumed it after the read above, zero
        // rows change.
        int consumed = await _db.RefreshCredentials
            .Where(item => item.Id == current.Id && item.SecretHash == expectedSecretHash && item.ConsumedAtUtc == null)
            .ExecuteUpdateAsync(setters => setters.SetProperty(item => item.ConsumedAtUtc, consumedAtUtc), cancellationToken);
        // Returning here skips the commit, so a transaction opened in this method rolls back when
        // disposed.
        if (consumed != 1) return RefreshRotationResult.Reused;

        var replacementEntity = new RefreshCredential
        {
            CredentialId = replacement.CredentialId,
            SubscriberId = current.SubscriberId,
            AuthenticationSessionId = current.AuthenticationSessionId,
            SecretHash = replacement.SecretHash,
            ExpiresAtUtc = replacement.ExpiresAtUtc,
        };
        _db.RefreshCredentials.Add(replacementEntity);
        // Saving first gives the replacement its generated Id, which the back-link below needs.
        await _db.SaveChangesAsync(cancellationToken);
        // The old row was loaded untracked, so ExecuteUpdateAsync writes the link straight to the
        // database.
        await _db.RefreshCredentials
            .Where(item => item.Id == current.Id)
            .ExecuteUpdateAsync(setters => setters.SetProperty(item => item.ReplacedByCredentialId, replacementEntity.Id), cancellationToken);
        if (transaction is not null) await transaction.CommitAsync(cancellationToken);
        return RefreshRotationResult.Rotated;
    }

    /// <summary>
    /// Returns null when no session matches. This query keeps the context's query filters, unlike
    /// the refresh-credential lookups.
    /// </summary>
    public async Task<AuthenticationSessionStatus?> GetStatusAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => await _db.AuthenticationSessions
            .AsNoTracking()
            .Where(session => session.SessionId == sessionId)
            .Select(session => new AuthenticationSessionStatus(
                session.SessionId, session.SubscriberId, session.UserId,
                session.User.Username, session.User.BranchId, session.User.Role,
                session.ExpiresAtUtc, session.RevokedAtUtc, session.User.IsActive,
                session.Subscriber.IsApproved, session.Subscriber.IsActive, session.Subscriber.ExpiresAt))
            .SingleOrDefaultAsync(cancellationToken);

    public async Task<AuthenticationSessionStatus?> GetResolvedStatusAsync(Guid sessionId, int subscriberId, CancellationToken cancellationToken = default)
    {
        // The scope lasts through the awaited query, so GetStatusAsync runs under this subscriber.
        using var tenantScope = _db.BeginExplicitTenantScope(subscriberId);
        return await GetStatusAsync(sessionId, cancellationToken);
    }

    public async Task RevokeAsync(Guid sessionId, DateTime revokedAtUtc, string reason, CancellationToken cancellationToken = default)
    {
        // Blank or whitespace becomes "revoked". Otherwise the trimmed text is cut to 200
        // characters, so "  logout " becomes "logout" and a 250-character reason keeps its first
        // 200.
        string normalizedReason = string.IsNullOrWhiteSpace(reason) ? "revoked" : reason.Trim()[..Math.Min(reason.Trim().Length, 200)];
        // The RevokedAtUtc == null condition keeps the first revocation time and reason. Repeat
        // calls and unknown ids change nothing and raise no error.
        await _db.AuthenticationSessions
            .Where(session => session.SessionId == sessionId && session.RevokedAtUtc == null)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(session => session.RevokedAtUtc, revokedAtUtc)
                .SetProperty(session => session.RevocationReason, normalizedReason), cancellationToken);
    }

    public async Task RevokeResolvedAsync(Guid sessionId, int subscriberId, DateTime revokedAtUtc, string reason, CancellationToken cancellationToken = default)
    {
        using var tenantScope = _db.BeginExplicitTenantScope(subscriberId);
        await RevokeAsync(sessionId, revokedAtUtc, reason, cancellationToken);
    }

    /// <summary>
    /// Both refresh lookups share this, so they bypass global query filters.
    /// </summary>
    private IQueryable<RefreshCredential> AllRefreshCredentials() => _db.RefreshCredentials.IgnoreQueryFilters();
    private static RefreshCredentialSnapshot ToSnapshot(RefreshCredential credential) => new(
        credential.CredentialId, credential.SecretHash, credential.ExpiresAtUtc, credential.ConsumedAtUtc,
        credential.AuthenticationSession.SessionId, credential.SubscriberId,
        credential.AuthenticationSession.UserId, credential.AuthenticationSession.ExpiresAtUtc,
        credential.AuthenticationSession.RevokedAtUtc);
    /// <summary>
    /// Applies the same replacement rules that RotateAsync checks: a non-empty id, a 64-character
    /// hash, and an expiry no later than the session's.
    /// </summary>
    private static void ValidateNewSession(NewAuthenticationSession session, NewRefreshCredential credential)
    {
        if (session.SessionId == Guid.Empty) throw new ArgumentException("La sesión requiere un identificador.", nameof(session));
        if (session.SubscriberId <= 0 || session.UserId <= 0) throw new ArgumentException("La sesión requiere tenant y usuario válidos.", nameof(session));
        if (credential.CredentialId == Guid.Empty || string.IsNullOrWhiteSpace(credential.SecretHash)
            || credential.SecretHash.Length != 64 || credential.ExpiresAtUtc > session.ExpiresAtUtc)
            throw new ArgumentException("La credencial refresh no es válida.", nameof(credential));
    }
}
