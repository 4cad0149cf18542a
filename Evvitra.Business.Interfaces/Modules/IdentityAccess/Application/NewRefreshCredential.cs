using System;

namespace Evvitra.Modules.IdentityAccess.Application;

/// <summary>
/// Represents the values of a new refresh credential.
/// </summary>
public sealed record NewRefreshCredential(
    Guid CredentialId,
    string SecretHash,
    DateTime ExpiresAtUtc);
