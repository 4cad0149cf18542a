/*
 * Carries a device's identifiers together with the active, revocation, approval and expiry state
 * of the device, its branch and its subscriber.
 */
using Evvitra.Data.Enums;
using Evvitra.Data.Models;

namespace Evvitra.Modules.IdentityAccess.Application;

public sealed record DeviceStatus(
    Guid DeviceId,
    int SubscriberId,
    int BranchId,
    bool DeviceIsActive,
    DateTime? DeviceRevokedAtUtc,
    bool BranchIsActive,
    bool SubscriberIsApproved,
    bool SubscriberIsActive,
    DateTime? SubscriberExpiresAtUtc);
