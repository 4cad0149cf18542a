namespace Evvitra.Modules.IdentityAccess.Application;

// Snapshot del estado de un enrolamiento.
public sealed record DeviceEnrollmentSnapshot(
    Guid EnrollmentId,
    int SubscriberId,
    int BranchId,
    int RequestedByUserId,
    string DeviceName,
    string SecretHash,
    DateTime ExpiresAtUtc,
    DateTime? ConsumedAtUtc);
