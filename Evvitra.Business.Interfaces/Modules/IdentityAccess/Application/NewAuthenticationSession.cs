using System;

namespace Evvitra.Modules.IdentityAccess.Application;

/// <summary>
/// Represents the values of a new authentication session.
/// </summary>
public sealed record NewAuthenticationSession(
    Guid SessionId,
    int SubscriberId,
    int UserId,
    DateTime ExpiresAtUtc);
