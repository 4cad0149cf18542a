/*
 * Manages online user sessions: a password login that creates a session with an access token and a
 * rotating refresh token, refresh with token rotation, revocation, and a check that an access
 * token's session is still valid. Each store write is paired with its audit event inside
 * ISecurityAuditTransaction.ExecuteAsync, so both run as one unit. Every rejection throws the same
 * UnauthorizedAccessException. Refresh tokens are single use: presenting one that has already been
 * consumed, or getting a Reused result from rotation, revokes the whole session through
 * RevokeForReuseWithAuditAsync.
 */
using Evvitra.Data.Enums;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Modules.Audit.Application;
using System.Collections.Generic;

namespace Evvitra.Modules.IdentityAccess.Application;

public sealed class OnlineSessionService : IOnlineSessionService
{
    private const string UnavailableMessage = "Credenciales inválidas o cuenta no disponible.";
    private readonly ITenantCredentialLookup _credentialLookup;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IAuthenticationSessionStore _sessionStore;
    private readonly IAccessTokenIssuer _accessTokenIssuer;
    private readonly IRefreshTokenProtector _refreshTokenProtector;
    private readonly IAuthenticationSessionLifetime _sessionLifetime;
    private readonly IUtcClock _clock;
    private readonly ISecurityAuditSink _audit;
    private readonly ISecurityAuditTransaction _auditTransaction;

    public OnlineSessionService(
        ITenantCredentialLookup credentialLookup,
        IPasswordHasher passwordHasher,
        IAuthenticationSessionStore sessionStore,
        IAccessTokenIssuer accessTokenIssuer,
        IRefreshTokenProtector refreshTokenProtector,
        IAuthenticationSessionLifetime sessionLifetime,
        IUtcClock clock,
        ISecurityAuditSink audit,
        ISecurityAuditTransaction auditTransaction)
    {
        _credentialLookup = credentialLookup;
        _passwordHasher = passwordHasher;
        _sessionStore = sessionStore;
        _accessTokenIssuer = accessTokenIssuer;
        _refreshTokenProtector = refreshTokenProtector;
        _sessionLifetime = sessionLifetime;
        _clock = clock;
        _audit = audit;
        _auditTransaction = auditTransaction;
    }

    public async Task<OnlineTokenPair> LoginAsync(
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        // Blank input is rejected before any lookup and gets the same message as a wrong password.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            throw Unavailable();
        }
        TenantCredential? credential;
        try
        {
            // The username is trimmed before the lookup; an ambiguous lookup is reported with the
            // same generic error.
            credential = await _credentialLookup.FindAsync(username.Trim(), cancellationToken);
        }
        catch (TenantCredentialAmbiguousException)
        {
            throw Unavailable();
        }
        var now = _clock.UtcNow;
        // A missing credential, an inactive account or subscription and a wrong password all look
        // the same to the caller, and failed logins are not audited here.
        if (credential is null || !CredentialIsActive(credential, now) ||
            !PasswordMatches(password, credential.PasswordHash))
        {
            throw Unavailable();
        }

        var sessionId = Guid.NewGuid();
        // The session and its first refresh credential share this expiry; replacement credentials
        // issued later by RefreshAsync take the session's stored expiry.
        var sessionExpiresAt = now.Add(_sessionLifetime.RefreshTokenLifetime);
        var refresh = _refreshTokenProtector.Generate();
        // The access token is issued before the session is stored; if the transaction throws, the
        // exception propagates and the token is never returned.
        var access = _accessTokenIssuer.Issue(ToSubject(credential), sessionId, now);
        // Creating the session and writing the login audit event run in one audit transaction.
        await _auditTransaction.ExecuteAsync(async () =>
        {
            await _sessionStore.CreateAsync(
                new NewAuthenticationSession(sessionId, credential.SubscriberId, credential.UserId, sessionExpiresAt),
                new NewRefreshCredential(refresh.CredentialId, refresh.SecretHash, sessionExpiresAt),
                cancellationToken);
            await _audit.AppendAsync(new SecurityAuditEvent(
                "session.login", SecurityAuditOutcome.Succeeded, "session", sessionId.ToString("N"), null,
                new Dictionary<string, string> { ["username"] = credential.Username, ["session_id"] = sessionId.ToString("N") },
                Subject(credential)), cancellationToken);
        }, cancellationToken);
        return ToPair(access, refresh.Token, sessionExpiresAt);
    }

    public async Task<OnlineTokenPair> RefreshAsync(
        string refreshToken,
        CancellationToken cancellationToken = default)
    {
        // The credential id is read from the token first so that the stored secret hash can be
        // looked up and then checked against the whole token.
        if (!_refreshTokenProtector.TryGetCredentialId(refreshToken, out var credentialId))
        {
            throw Unavailable();
        }
        var credential = await _sessionStore.FindRefreshCredentialAsync(credentialId, cancellationToken);
        if (credential is null || !_refreshTokenProtector.Verify(refreshToken, credential.CredentialId, credential.SecretHash))
        {
            throw Unavailable();
        }
        var now = _clock.UtcNow;
        if (credential.ConsumedAtUtc.HasValue)
        {
            // Presentar un token consumido revoca su sesión y no la reactiva con otro
            // refresh token. La siguiente solicitud queda sin credencial vigente.
            await RevokeForReuseWithAuditAsync(credential, now, cancellationToken);
            throw Unavailable();
        }

        // The status is resolved by session and subscriber. It must belong to the same user and
        // still be active, and the refresh credential itself must not have expired.
        var status = await _sessionStore.GetResolvedStatusAsync(
            credential.SessionId, credential.SubscriberId, cancellationToken);
        if (status is null || status.UserId != credential.UserId ||
            !StatusIsActive(status, now) || credential.ExpiresAtUtc <= now)
        {
            throw Unavailable();
        }
        // The replacement credential inherits the session's expiry, so rotation never extends the
        // session.
        var replacement = _refreshTokenProtector.Generate();
        // The new access token is built from the current status, so role and branch changes made
        // since login show up in it.
        var access = _accessTokenIssuer.Issue(ToSubject(status), status.SessionId, now);
        var result = await _auditTransaction.ExecuteAsync(async () =>
        {
            // The success audit is appended only when the store reports Rotated; every result is
            // returned so it can be handled after the transaction ends.
            var rotation = await _sessionStore.RotateAsync(
                credential.CredentialId, credential.SecretHash, now,
                new NewRefreshCredential(replacement.CredentialId, replacement.SecretHash, status.ExpiresAtUtc),
                cancellationToken);
            if (rotation == RefreshRotationResult.Rotated)
            {
                await _audit.AppendAsync(new SecurityAuditEvent(
                    "session.refresh", SecurityAuditOutcome.Succeeded, "session", status.SessionId.ToString("N"), null,
                    new Dictionary<string, string> { ["session_id"] = status.SessionId.ToString("N") },
                    Subject(status)), cancellationToken);
            }
            return rotation;
        }, cancellationToken);
        // A Reused result is handled like a consumed token: the session is revoked and audited in
        // a separate transaction after the rotation transaction has finished.
        if (result == RefreshRotationResult.Reused)
        {
            await RevokeForReuseWithAuditAsync(credential, now, cancellationToken);
            throw Unavailable();
        }
        // Any other result that is not Rotated is rejected without revoking the session.
        if (result != RefreshRotationResult.Rotated)
        {
            throw Unavailable();
        }
        return ToPair(access, replacement.Token, status.ExpiresAtUtc);
    }

    /// <summary>
    /// Revocation and its audit event share one transaction. The reason "logout", compared
    /// ordinally and so case-sensitively, is audited as session.logout; any other reason is audited
    /// as session.revoke, and neither event has an actor subject.
    /// </summary>
    public Task RevokeAsync(Guid sessionId, string reason, CancellationToken cancellationToken = default)
    {
        return _auditTransaction.ExecuteAsync(async () =>
        {
            await _sessionStore.RevokeAsync(sessionId, _clock.UtcNow, reason, cancellationToken);
            await _audit.AppendAsync(new SecurityAuditEvent(
                string.Equals(reason, "logout", StringComparison.Ordinal) ? "session.logout" : "session.revoke",
                SecurityAuditOutcome.Succeeded, "session", sessionId.ToString("N"), null,
                new Dictionary<string, string> { ["session_id"] = sessionId.ToString("N") }, null), cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// Revokes the credential's session with the reason refresh-reuse and appends a Denied audit
    /// event attributed to the user and subscriber, with no branch.
    /// </summary>
    private async Task RevokeForReuseWithAuditAsync(
        RefreshCredentialSnapshot credential,
        DateTime revokedAtUtc,
        CancellationToken cancellationToken) =>
        await _auditTransaction.ExecuteAsync(async () =>
        {
            await _sessionStore.RevokeResolvedAsync(
                credential.SessionId, credential.SubscriberId, revokedAtUtc,
                "refresh-reuse", cancellationToken);
            await _audit.AppendAsync(new SecurityAuditEvent(
                "session.refresh_reuse", SecurityAuditOutcome.Denied, "session",
                credential.SessionId.ToString("N"), "credential_reuse",
                new Dictionary<string, string> { ["session_id"] = credential.SessionId.ToString("N") },
                new SecurityAuditSubject(SecurityAuditActorKind.User, credential.UserId.ToString(), credential.SubscriberId, null, null)), cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Compares a token's claimed identity with the stored session. The session must still be
    /// active, and the user, subscriber, branch and role must all match the stored values, so a
    /// changed role or branch makes this return false for tokens issued earlier.
    /// </summary>
    public async Task<bool> IsValidAsync(
        AccessSessionIdentity identity,
        CancellationToken cancellationToken = default)
    {
        var status = await _sessionStore.GetResolvedStatusAsync(identity.SessionId, identity.SubscriberId, cancellationToken);
        return status is not null
            && StatusIsActive(status, _clock.UtcNow)
            && status.UserId == identity.UserId
            && status.SubscriberId == identity.SubscriberId
            && status.BranchId == identity.BranchId
            && status.Role == identity.Role;
    }

    /// <summary>
    /// Any exception thrown by the hasher counts as a mismatch, so it surfaces as the generic
    /// unavailable error.
    /// </summary>
    private bool PasswordMatches(string password, string hash)
    {
        try { return _passwordHasher.Verify(password, hash); }
        catch { return false; }
    }

    /// <summary>
    /// Unlike the session check, this ignores branch and role; a null subscriber expiry means the
    /// subscription never ends.
    /// </summary>
    private static bool CredentialIsActive(TenantCredential credential, DateTime now) =>
        credential.UserIsActive &&
        credential.SubscriberIsApproved &&
        credential.SubscriberIsActive &&
        (credential.SubscriberExpiresAtUtc is null || credential.SubscriberExpiresAtUtc > now);

    /// <summary>
    /// Adds session revocation and session expiry to the account and subscription checks; every
    /// expiry must be strictly later than now.
    /// </summary>
    private static bool StatusIsActive(AuthenticationSessionStatus status, DateTime now) =>
        status.RevokedAtUtc is null &&
        status.ExpiresAtUtc > now &&
        status.UserIsActive &&
        status.SubscriberIsApproved &&
        status.SubscriberIsActive &&
        (status.SubscriberExpiresAtUtc is null || status.SubscriberExpiresAtUtc > now);

    private static AccessTokenSubject ToSubject(TenantCredential credential) => new(
        credential.UserId, credential.Username, credential.SubscriberId, credential.BranchId, credential.Role);

    private static AccessTokenSubject ToSubject(AuthenticationSessionStatus status) => new(
        status.UserId, status.Username, status.SubscriberId, status.BranchId, status.Role);

    /// <summary>
    /// Builds the audit actor from the user id as a string plus the subscriber and branch, with no
    /// device.
    /// </summary>
    private static SecurityAuditSubject Subject(TenantCredential credential) =>
        new(SecurityAuditActorKind.User, credential.UserId.ToString(), credential.SubscriberId, credential.BranchId, null);

    private static SecurityAuditSubject Subject(AuthenticationSessionStatus status) =>
        new(SecurityAuditActorKind.User, status.UserId.ToString(), status.SubscriberId, status.BranchId, null);

    private static OnlineTokenPair ToPair(
        IssuedAccessToken access,
        string refreshToken,
        DateTime refreshExpiresAtUtc) => new(
            access.Token,
            refreshToken,
            access.ExpiresAtUtc,
            refreshExpiresAtUtc);

    private static UnauthorizedAccessException Unavailable() => new(UnavailableMessage);
}
