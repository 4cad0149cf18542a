/*
 * Declares the values that describe an audit actor and an outcome. A subject record names an actor
 * with optional subscriber, branch and device scope. The snapshot adds request details:
 * correlation id, IP address and user agent.
 */
namespace Evvitra.Modules.Audit.Application;

public enum SecurityAuditActorKind
{
    /// <summary>
    /// Members start at 1, so the enum's default of zero matches no named kind.
    /// </summary>
    Anonymous = 1,
    User = 2,
    Device = 3,
    Platform = 4,
    System = 5,
    LocalStoreUser = 6
}

public enum SecurityAuditOutcome
{
    /// <summary>
    /// These also start at 1, so a default zero is not a valid outcome.
    /// </summary>
    Succeeded = 1,
    Denied = 2,
    Failed = 3
}

public sealed record SecurityAuditSubject(
    SecurityAuditActorKind ActorKind,
    string? ActorId,
    int? SubscriberId = null,
    int? BranchId = null,
    Guid? DeviceId = null);

public sealed record SecurityAuditContextSnapshot(
    SecurityAuditActorKind ActorKind,
    string? ActorId,
    int? SubscriberId,
    int? BranchId,
    Guid? DeviceId,
    string? CorrelationId,
    string? IpAddress,
    string? UserAgent);
