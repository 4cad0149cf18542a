using Evvitra.Data.Enums;

namespace Evvitra.Modules.IdentityAccess.Application;

public enum RefreshRotationResult
{
    Rotated,
    Reused,
    Invalid,
}

public static class TenantPermissions
{
    public const string CatalogRead = "catalog.read";
    public const string CatalogManage = "catalog.manage";
    public const string CashOperate = "cash.operate";
    public const string SalesCreate = "sales.create";
    public const string InventoryRead = "inventory.read";
    public const string InventoryAdjust = "inventory.adjust";
    public const string InventoryTransfer = "inventory.transfer";
    public const string PurchasingReceive = "purchasing.receive";
    public const string CustomersManage = "customers.manage";
    public const string ReportsRead = "reports.read";
    public const string UsersManage = "users.manage";
    public const string BranchesManage = "branches.manage";

    public static IReadOnlyCollection<string> All { get; } =
        Enum.GetValues<UserRole>().SelectMany(PredefinedRolePermissions.For).ToHashSet(StringComparer.Ordinal);
}

public static class PredefinedRolePermissions
{
    private static readonly IReadOnlySet<string> Empty = new HashSet<string>(StringComparer.Ordinal);

    private static readonly Dictionary<UserRole, IReadOnlySet<string>> Permissions = new()
    {
        [UserRole.Admin] = Set(
            TenantPermissions.CatalogRead, TenantPermissions.CatalogManage, TenantPermissions.CashOperate,
            TenantPermissions.SalesCreate, TenantPermissions.InventoryRead, TenantPermissions.InventoryAdjust,
            TenantPermissions.InventoryTransfer, TenantPermissions.PurchasingReceive,
            TenantPermissions.CustomersManage, TenantPermissions.ReportsRead, TenantPermissions.UsersManage,
            TenantPermissions.BranchesManage),
        [UserRole.Manager] = Set(
            TenantPermissions.CatalogRead, TenantPermissions.CatalogManage, TenantPermissions.CashOperate,
            TenantPermissions.SalesCreate, TenantPermissions.InventoryRead, TenantPermissions.InventoryAdjust,
            TenantPermissions.InventoryTransfer, TenantPermissions.PurchasingReceive,
            TenantPermissions.CustomersManage, TenantPermissions.ReportsRead),
        [UserRole.Cashier] = Set(
            TenantPermissions.CatalogRead, TenantPermissions.CashOperate, TenantPermissions.SalesCreate,
            TenantPermissions.InventoryRead),
        [UserRole.Warehouse] = Set(
            TenantPermissions.CatalogRead, TenantPermissions.InventoryRead, TenantPermissions.InventoryAdjust,
            TenantPermissions.InventoryTransfer, TenantPermissions.PurchasingReceive),
    };

    public static IReadOnlySet<string> For(UserRole role) =>
        Permissions.TryGetValue(role, out var permissions) ? permissions : Empty;

    private static IReadOnlySet<string> Set(params string[] permissions) =>
        new HashSet<string>(permissions, StringComparer.Ordinal);
}

public interface ITenantPermissionEvaluator
{
    bool IsGranted(string permission);

    void EnsureGranted(string permission)
    {
        if (!IsGranted(permission))
            throw new UnauthorizedAccessException($"No tienes el permiso '{permission}' para esta operación.");
    }
}

public sealed record OnlineTokenPair(
    string AccessToken,
    string RefreshToken,
    DateTime AccessTokenExpiresAtUtc,
    DateTime RefreshTokenExpiresAtUtc);

public sealed record AccessSessionIdentity(
    Guid SessionId,
    int UserId,
    int SubscriberId,
    int? BranchId,
    UserRole Role);

public interface IOnlineSessionService
{
    Task<OnlineTokenPair> LoginAsync(string username, string password, CancellationToken cancellationToken = default);
    Task<OnlineTokenPair> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default);
    Task RevokeAsync(Guid sessionId, string reason, CancellationToken cancellationToken = default);
    Task<bool> IsValidAsync(AccessSessionIdentity identity, CancellationToken cancellationToken = default);
}

public sealed record TenantCredential(
    int UserId,
    string Username,
    string PasswordHash,
    int SubscriberId,
    int? BranchId,
    UserRole Role,
    bool UserIsActive,
    bool SubscriberIsApproved,
    bool SubscriberIsActive,
    DateTime? SubscriberExpiresAtUtc);

public sealed class TenantCredentialAmbiguousException : Exception
{
    public TenantCredentialAmbiguousException()
        : base("El usuario existe en más de un tenant.")
    {
    }
}

public interface ITenantCredentialLookup
{
    Task<TenantCredential?> FindAsync(string username, CancellationToken cancellationToken = default);
}

public interface IRefreshTokenProtector
{
    IssuedRefreshToken Generate();
    bool TryGetCredentialId(string token, out Guid credentialId);
    bool Verify(string token, Guid credentialId, string secretHash);
}

public interface IDeviceSecretProtector
{
    IssuedDeviceSecret GenerateEnrollmentCode();
    IssuedDeviceSecret GenerateCredential();
    bool TryGetEnrollmentId(string enrollmentCode, out Guid enrollmentId);
    bool TryGetCredentialId(string credential, out Guid credentialId);
    bool VerifyEnrollmentCode(string enrollmentCode, Guid enrollmentId, string secretHash);
    bool VerifyCredential(string credential, Guid credentialId, string secretHash);
}

public interface ITenantUserContext
{
    TenantUserIdentity? Current { get; }
}

public interface IDeviceIdentityService
{
    Task<IssuedDeviceEnrollment> CreateEnrollmentAsync(int branchId, string deviceName, CancellationToken cancellationToken = default);
    Task<RegisteredDeviceIdentity> RegisterAsync(string enrollmentCode, CancellationToken cancellationToken = default);
    Task<RotatedDeviceCredential> RotateAsync(string currentCredential, CancellationToken cancellationToken = default);
    Task<DeviceIdentity?> ValidateAsync(string credential, CancellationToken cancellationToken = default);
    Task RevokeAsync(Guid deviceId, string reason, CancellationToken cancellationToken = default);
}

public interface IDeviceIdentityStore
{
    Task CreateEnrollmentAsync(NewDeviceEnrollment enrollment, CancellationToken cancellationToken = default);
    Task<DeviceEnrollmentSnapshot?> FindEnrollmentAsync(Guid enrollmentId, CancellationToken cancellationToken = default);

    Task<DeviceRegistrationResult> RegisterAsync(
        Guid enrollmentId,
        string expectedSecretHash,
        DateTime consumedAtUtc,
        NewDevice device,
        NewDeviceCredential credential,
        CancellationToken cancellationToken = default);

    Task<DeviceCredentialSnapshot?> FindCredentialAsync(Guid credentialId, CancellationToken cancellationToken = default);

    Task<DeviceCredentialRotationResult> RotateAsync(
        Guid currentCredentialId,
        string expectedSecretHash,
        DateTime rotatedAtUtc,
        NewDeviceCredential replacement,
        CancellationToken cancellationToken = default);

    Task<DeviceStatus?> GetResolvedStatusAsync(Guid deviceId, int subscriberId, CancellationToken cancellationToken = default);

    Task RevokeResolvedAsync(
        Guid deviceId,
        int subscriberId,
        int? revokedByUserId,
        DateTime revokedAtUtc,
        string reason,
        CancellationToken cancellationToken = default);
}

public interface IOfflineAuthorizationIssuanceService
{
    Task<IssuedOfflineAuthorization> IssueAsync(string username, string password, CancellationToken cancellationToken = default);
}

public interface IOfflineAuthorizationSubjectStore
{
    Task<OfflineAuthorizationSubject?> FindAsync(DeviceIdentity device, string username, CancellationToken cancellationToken = default);
}

public interface IOfflineAuthorizationLifetime
{
    TimeSpan Lifetime { get; }
}

public interface IOfflineAuthorizationCodec
{
    byte[] Encode(OfflineAuthorizationPayload payload);
    OfflineAuthorizationPayload Decode(ReadOnlySpan<byte> encoded);
}

public interface IOfflineAuthorizationSigner
{
    OfflineAuthorizationEnvelope Sign(OfflineAuthorizationPayload payload);
}

public interface IOfflineAuthorizationVerifier
{
    bool TryVerify(OfflineAuthorizationEnvelope envelope, out OfflineAuthorizationPayload? payload);
}

public interface IOfflinePasswordProofProtector
{
    OfflinePasswordProof Protect(string password, Guid authorizationId, int iterations = OfflineAuthorizationContract.MinimumPbkdf2Iterations);
    bool Verify(string password, Guid authorizationId, OfflinePasswordProof proof);
}

public interface ILocalOfflineAuthorizationStore
{
    Task<OfflineAuthorizationEnvelope?> ReadAsync(string username, CancellationToken cancellationToken = default);
    Task UpsertAsync(string username, OfflineAuthorizationEnvelope authorization, CancellationToken cancellationToken = default);
    Task DeleteAsync(string username, CancellationToken cancellationToken = default);
    Task DeleteAllAsync(CancellationToken cancellationToken = default);
    Task<DateTime?> ReadLastTrustedUtcAsync(CancellationToken cancellationToken = default);
    Task AdvanceLastTrustedUtcAsync(DateTime observedUtc, CancellationToken cancellationToken = default);
}

public interface ILocalIdentityProfileStore
{
    Task SaveAsync(
        OfflineAuthorizedSubscriber subscriber,
        OfflineAuthorizedBranch branch,
        OfflineAuthorizedUser user,
        CancellationToken cancellationToken = default);

    Task<OfflineAuthorizedUser?> FindUserAsync(
        int subscriberId,
        int branchId,
        string username,
        CancellationToken cancellationToken = default);
}
