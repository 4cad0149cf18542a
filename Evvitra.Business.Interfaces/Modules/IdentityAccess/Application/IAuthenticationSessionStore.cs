/*
 * Declares storage for authentication sessions and their refresh credentials, plus a refresh-token
 * lifetime setting. A session is created together with its first refresh credential. A refresh
 * looks up a credential by id, then rotates it by passing the current credential id, the secret
 * hash expected for it, the consumption time and a replacement credential. Status reads and
 * revocations each come in two forms: one takes the session id alone, and the resolved form also
 * takes a subscriber id.
 */
namespace Evvitra.Modules.IdentityAccess.Application;

public interface IAuthenticationSessionLifetime
{
    TimeSpan RefreshTokenLifetime { get; }
}

public interface IAuthenticationSessionStore
{
    Task CreateAsync(
        NewAuthenticationSession session,
        NewRefreshCredential refreshCredential,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle a credential id that finds nothing.
    /// </summary>
    Task<RefreshCredentialSnapshot?> FindRefreshCredentialAsync(
        Guid credentialId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The outcome comes back as a RefreshRotationResult value, so callers branch on that value
    /// instead of relying on plain completion.
    /// </summary>
    Task<RefreshRotationResult> RotateAsync(
        Guid currentCredentialId,
        string expectedSecretHash,
        DateTime consumedAtUtc,
        NewRefreshCredential replacement,
        CancellationToken cancellationToken = default);

    Task<AuthenticationSessionStatus> GetStatusAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default);

    Task<AuthenticationSessionStatus> GetResolvedStatusAsync(
        Guid sessionId,
        int subscriberId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The revocation time and a free-text reason are both passed in by the caller.
    /// </summary>
    Task RevokeAsync(
        Guid sessionId,
        DateTime revokedAtUtc,
        string reason,
        CancellationToken cancellationToken = default);

    Task RevokeResolvedAsync(
        Guid sessionId,
        int subscriberId,
        DateTime revokedAtUtc,
        string reason,
        CancellationToken cancellationToken = default);
}
