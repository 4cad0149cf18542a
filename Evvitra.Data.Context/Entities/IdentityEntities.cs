/*
 * Tenant-owned identity records: online authentication sessions with their refresh credentials,
 * registered devices with their own credentials, and device enrollments. Each record is looked up
 * by a Guid with a unique index, while the int Id carries the foreign keys between them. Secret
 * material is kept in SecretHash columns.
 */
using Evvitra.Data.Entities.Base;

namespace Evvitra.Data.Entities;

public class AuthenticationSession : TenantEntity
{
    public Guid SessionId { get; set; }
    public int UserId { get; set; }
    public User User { get; set; } = null!;
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
    public string? RevocationReason { get; set; }
    public ICollection<RefreshCredential> RefreshCredentials { get; set; } = new List<RefreshCredential>();
}

public class RefreshCredential : TenantEntity
{
    public Guid CredentialId { get; set; }
    public int AuthenticationSessionId { get; set; }
    public AuthenticationSession AuthenticationSession { get; set; } = null!;
    public string SecretHash { get; set; } = string.Empty;
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime? ConsumedAtUtc { get; set; }
    /// <summary>
    /// This is an int row Id, not a Guid CredentialId, and it has no foreign key in the migration.
    /// </summary>
    public int? ReplacedByCredentialId { get; set; }
}

public class Device : TenantEntity
{
    public Guid DeviceId { get; set; }
    public int BranchId { get; set; }
    public Branch Branch { get; set; } = null!;
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    /// <summary>
    /// RegisteredByUserId and RevokedByUserId are plain ints with no navigation property and no
    /// foreign key in the migration.
    /// </summary>
    public int RegisteredByUserId { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
    public string? RevocationReason { get; set; }
    public int? RevokedByUserId { get; set; }
    public ICollection<DeviceCredential> Credentials { get; set; } = new List<DeviceCredential>();
}

public class DeviceCredential : TenantEntity
{
    public Guid CredentialId { get; set; }
    /// <summary>
    /// Holds the int Id of the Device row; the Guid DeviceId lives on Device.
    /// </summary>
    public int DeviceRecordId { get; set; }
    public Device Device { get; set; } = null!;
    public string SecretHash { get; set; } = string.Empty;
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime? ConsumedAtUtc { get; set; }
    /// <summary>
    /// The offline subject store treats a credential as usable only while both ConsumedAtUtc and
    /// RevokedAtUtc are null.
    /// </summary>
    public DateTime? RevokedAtUtc { get; set; }
    public int? ReplacedByCredentialId { get; set; }
}

public class DeviceEnrollment : TenantEntity
{
    public Guid EnrollmentId { get; set; }
    public int BranchId { get; set; }
    public Branch Branch { get; set; } = null!;
    public int RequestedByUserId { get; set; }
    public User RequestedByUser { get; set; } = null!;
    public string DeviceName { get; set; } = string.Empty;
    public string SecretHash { get; set; } = string.Empty;
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime? ConsumedAtUtc { get; set; }
    public int? ConsumedByDeviceRecordId { get; set; }
}
