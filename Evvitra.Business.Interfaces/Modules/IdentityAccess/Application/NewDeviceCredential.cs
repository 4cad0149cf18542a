namespace Evvitra.Modules.IdentityAccess.Application;

// Payload para emitir la credencial de un dispositivo.
public sealed record NewDeviceCredential(
    Guid CredentialId,
    string SecretHash,
    DateTime ExpiresAtUtc);
