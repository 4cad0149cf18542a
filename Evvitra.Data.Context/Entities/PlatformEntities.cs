/*
 * Platform-level records outside tenant ownership: subscribers, which every TenantEntity
 * references, platform users, and a standalone security audit record. Subscriber and PlatformUser
 * take the int Id and timestamps of BaseEntity.
 */
using Evvitra.Data.Entities.Base;
using Evvitra.Data.Enums;

namespace Evvitra.Data.Entities;

public class Subscriber : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string TaxId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public SubscriberPlan Plan { get; set; }
    public bool IsApproved { get; set; }
    public bool IsActive { get; set; }
    public DateTime SubscribedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
}

public class PlatformUser : BaseEntity
{
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// Role is free text here, unlike the UserRole enum on tenant users.
    /// </summary>
    public string Role { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime? LastLoginAt { get; set; }
}

/// <summary>
/// A standalone record with a long key and no CreatedAt or UpdatedAt. Its nullable SubscriberId and
/// BranchId have no foreign keys, so events can be stored with or without a tenant.
/// SecurityAuditSink caps its texts at 100 or 256 characters.
/// </summary>
public class SecurityAuditRecord
{
    public long Id { get; set; }
    public DateTime OccurredAtUtc { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string Outcome { get; set; } = string.Empty;
    public string ActorKind { get; set; } = string.Empty;
    public string? ActorId { get; set; }
    public int? SubscriberId { get; set; }
    public int? BranchId { get; set; }
    public Guid? DeviceId { get; set; }
    public string? TargetType { get; set; }
    public string? TargetId { get; set; }
    public string? Reason { get; set; }
    public string? Metadata { get; set; }
    public string CorrelationId { get; set; } = string.Empty;
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
}
