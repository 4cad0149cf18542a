namespace Evvitra.Modules.IdentityAccess.Application;

// Payload para registrar un dispositivo.
public sealed record NewDevice(Guid DeviceId, string Name);
