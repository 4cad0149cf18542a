using System;

namespace Evvitra.Business.Interfaces.Services;

/// <summary>
/// Represents a local device credential.
/// </summary>
public sealed record LocalDeviceCredential(
    Guid DeviceId,
    int SubscriberId,
    int BranchId,
    string Credential,
    DateTime ExpiresAtUtc);
