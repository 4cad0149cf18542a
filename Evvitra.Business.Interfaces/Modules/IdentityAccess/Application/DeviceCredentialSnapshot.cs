namespace Evvitra.Modules.IdentityAccess.Application;

// Snapshot de una credencial con su dispositivo asociado.
public sealed record DeviceCredentialSnapshot(
    Guid CredentialId,
    string SecretHash,
    DateTime ExpiresAtUtc,
    DateTime? ConsumedAtUtc,
    DateTime? RevokedAtUtc,
    Guid DeviceId,
    int SubscriberId,
    int BranchId,
    bool DeviceIsActive,
    DateTime? DeviceRevokedAtUtc);
