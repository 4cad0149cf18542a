/*
 * Names three outcomes each for device registration and for device credential rotation, kept as
 * two separate enums.
 */
namespace Evvitra.Modules.IdentityAccess.Application;

public enum DeviceRegistrationResult
{
    /// <summary>
    /// This is first with value zero, so it is also the enum's default value.
    /// </summary>
    Registered,
    AlreadyConsumed,
    NotActive,
}

public enum DeviceCredentialRotationResult
{
    Rotated,
    AlreadyConsumed,
    NotActive,
}
