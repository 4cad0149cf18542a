/*
 * Immutable positional records group the data for a refresh credential with its session, a
 * session's user and subscriber status, the subject of an access token, and an issued token with
 * its expiry.
 */
using Evvitra.Data.Enums;

namespace Evvitra.Modules.IdentityAccess.Application;

/// <summary>
/// Holds both credential and session fields, so one value carries two separate expiry times.
/// </summary>
public sealed record RefreshCredentialSnapshot(
    Guid CredentialId,
    string SecretHash,
    DateTime ExpiresAtUtc,
    DateTime? ConsumedAtUtc,
    Guid SessionId,
    int SubscriberId,
    int UserId,
    DateTime SessionExpiresAtUtc,
    DateTime? SessionRevokedAtUtc);

public sealed record AuthenticationSessionStatus(
    Guid SessionId,
    int SubscriberId,
    int UserId,
    string Username,
    int? BranchId,
    UserRole Role,
    DateTime ExpiresAtUtc,
    DateTime? RevokedAtUtc,
    bool UserIsActive,
    bool SubscriberIsApproved,
    bool SubscriberIsActive,
    DateTime? SubscriberExpiresAtUtc);

public sealed record AccessTokenSubject(
    int UserId,
    string Username,
    int SubscriberId,
    int? BranchId,
    UserRole Role);

public sealed record IssuedAccessToken(
    string Token,
    DateTime ExpiresAtUtc);
