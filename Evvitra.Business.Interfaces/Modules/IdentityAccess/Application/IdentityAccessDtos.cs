/*
 * Sealed, immutable records that only carry values for the identity-access application layer and
 * hold no logic; equality compares all fields by value.
 */
namespace Evvitra.Modules.IdentityAccess.Application;

public sealed record IssuedRefreshToken(
    string Token,
    Guid CredentialId,
    string SecretHash);

public sealed record IssuedDeviceSecret(
    string Token,
    Guid SelectorId,
    string SecretHash);

/// <summary>
/// BranchId is nullable here, so a user identity may have no branch, while the device records below
/// always carry a BranchId.
/// </summary>
public sealed record TenantUserIdentity(
    int UserId,
    int SubscriberId,
    int? BranchId);

public sealed record IssuedDeviceEnrollment(
    string EnrollmentCode,
    Guid EnrollmentId,
    int BranchId,
    string DeviceName,
    DateTime ExpiresAtUtc);

public sealed record RegisteredDeviceIdentity(
    Guid DeviceId,
    int SubscriberId,
    int BranchId,
    string Credential,
    DateTime CredentialExpiresAtUtc);

/// <summary>
/// Holds only the device and credential fields, without the subscriber and branch that
/// RegisteredDeviceIdentity carries.
/// </summary>
public sealed record RotatedDeviceCredential(
    Guid DeviceId,
    string Credential,
    DateTime CredentialExpiresAtUtc);

public sealed record DeviceIdentity(
    Guid DeviceId,
    Guid CredentialId,
    int SubscriberId,
    int BranchId);
