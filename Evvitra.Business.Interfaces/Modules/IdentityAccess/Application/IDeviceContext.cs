/*
 * Exposes the current device identity through one read-only property.
 */
namespace Evvitra.Modules.IdentityAccess.Application;

public interface IDeviceContext
{
    DeviceIdentity Current { get; }
}
