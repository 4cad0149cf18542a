/*
 * Supplies two durations for device identity: how long an enrollment lasts and how long a
 * credential lasts.
 */
namespace Evvitra.Modules.IdentityAccess.Application;

public interface IDeviceIdentityLifetime
{
    TimeSpan EnrollmentLifetime { get; }

    TimeSpan CredentialLifetime { get; }
}
