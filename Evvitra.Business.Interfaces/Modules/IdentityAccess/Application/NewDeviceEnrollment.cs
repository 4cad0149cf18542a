namespace Evvitra.Modules.IdentityAccess.Application;

// Payload para emitir un nuevo enrolamiento de dispositivo.
public sealed record NewDeviceEnrollment(
    Guid EnrollmentId,
    int SubscriberId,
    int BranchId,
    int RequestedByUserId,
    string DeviceName,
    string SecretHash,
    DateTime ExpiresAtUtc);
