/*
 * Issues a signed authorization that lets the current device act for a user while offline, after
 * checking the password and the device, credential, branch, subscriber and user records.
 * IssueAsync normalizes the input, loads the subject for the current device and runs the checks in
 * a fixed order. On each failure it appends a Denied audit event and then throws one generic
 * UnauthorizedAccessException, so callers cannot tell which check failed. On success it caps the
 * expiry by configuration, credential and subscription, and packs a protected password proof and
 * the role's sorted permissions into a payload. It then signs the payload, audits the issue and
 * returns the envelope together with the subscriber, branch and user details.
 */
using Evvitra.Data.Enums;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Modules.Audit.Application;
using System.Collections.Generic;
using System.Linq;

namespace Evvitra.Modules.IdentityAccess.Application;

public sealed class OfflineAuthorizationIssuanceService : IOfflineAuthorizationIssuanceService
{
    /// <summary>
    /// Every denial throws with this one message, so the caller cannot tell which check rejected
    /// the request.
    /// </summary>
    private const string UnavailableMessage = "Credenciales inválidas o autorización offline no disponible.";
    private readonly IDeviceContext _deviceContext;
    private readonly IOfflineAuthorizationSubjectStore _subjects;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IOfflinePasswordProofProtector _proofProtector;
    private readonly IOfflineAuthorizationSigner _signer;
    private readonly IOfflineAuthorizationLifetime _lifetime;
    private readonly IUtcClock _clock;
    private readonly ISecurityAuditSink _audit;

    public OfflineAuthorizationIssuanceService(
        IDeviceContext deviceContext,
        IOfflineAuthorizationSubjectStore subjects,
        IPasswordHasher passwordHasher,
        IOfflinePasswordProofProtector proofProtector,
        IOfflineAuthorizationSigner signer,
        IOfflineAuthorizationLifetime lifetime,
        IUtcClock clock,
        ISecurityAuditSink audit)
    {
        _deviceContext = deviceContext;
        _subjects = subjects;
        _passwordHasher = passwordHasher;
        _proofProtector = proofProtector;
        _signer = signer;
        _lifetime = lifetime;
        _clock = clock;
        _audit = audit;
    }

    public async Task<IssuedOfflineAuthorization> IssueAsync(
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        var device = _deviceContext.Current;
        // A null or whitespace-only username becomes null; any other username is trimmed before
        // the length check and the lookup.
        var normalizedUsername = string.IsNullOrWhiteSpace(username) ? null : username.Trim();
        // The audit event gets the username only when it is at most 100 characters, which keeps
        // oversized input out of the audit record.
        var auditUsername = normalizedUsername is not null && normalizedUsername.Length <= 100
            ? normalizedUsername
            : null;
        // Input bounds are a current device identity, a trimmed username of 1 to 100 characters
        // and a password of 1 to 256 characters; each failure is audited with the reason
        // invalid_credentials.
        if (device is null || string.IsNullOrEmpty(normalizedUsername) ||
            normalizedUsername.Length > 100 || string.IsNullOrEmpty(password) || password.Length > 256)
        {
            await DeniedAsync(device, auditUsername, "invalid_credentials", cancellationToken);
            throw Unavailable();
        }

        var subject = await _subjects.FindAsync(device, normalizedUsername, cancellationToken);
        // The clock must return a DateTimeKind.Utc value because every expiry comparison below is
        // against UTC; any other kind throws InvalidOperationException instead of producing a
        // denial.
        var issuedAt = _clock.UtcNow;
        if (issuedAt.Kind != DateTimeKind.Utc)
        {
            throw new InvalidOperationException("El reloj de autorización offline debe producir UTC.");
        }
        // A subject found under this name but bound to a different device, credential, subscriber
        // or branch is treated exactly like a missing subject.
        if (subject is null || !ScopeMatches(device, subject))
        {
            await DeniedAsync(device, normalizedUsername, "invalid_credentials", cancellationToken);
            throw Unavailable();
        }
        // The checks run in this order: device, then tenant, then user and password, each with its
        // own audit reason. The password is verified only after the device and subscription checks
        // pass.
        if (!DeviceIsActive(subject, issuedAt))
        {
            await DeniedAsync(device, subject.Username, "device_credential_invalid", cancellationToken);
            throw Unavailable();
        }
        if (!TenantIsActive(subject, issuedAt))
        {
            await DeniedAsync(device, subject.Username, "subscription_unavailable", cancellationToken);
            throw Unavailable();
        }
        if (!UserIsActive(subject) || !PasswordMatches(password, subject.PasswordHash))
        {
            await DeniedAsync(device, subject.Username, "invalid_credentials", cancellationToken);
            throw Unavailable();
        }

        // Example: issued at 10:00, with a configured lifetime of 8 hours, a credential expiring
        // at 14:00 and no subscription end, the expiry is 14:00.
        var expiresAt = Earliest(issuedAt.Add(_lifetime.Lifetime), subject.CredentialExpiresAtUtc, subject.SubscriberExpiresAtUtc);
        // An effective lifetime that is zero, negative or longer than the contract maximum throws
        // InvalidOperationException, and no audit event is written, unlike the denials above.
        if (expiresAt <= issuedAt || expiresAt - issuedAt > OfflineAuthorizationContract.MaximumLifetime)
        {
            throw new InvalidOperationException("La vigencia offline efectiva no es válida.");
        }
        var authorizationId = Guid.NewGuid();
        // The new authorization id goes to the proof protector together with the contract's
        // minimum PBKDF2 iteration count.
        var proof = _proofProtector.Protect(password, authorizationId, OfflineAuthorizationContract.MinimumPbkdf2Iterations);
        // Ordinal sorting gives the permission list a stable order inside the signed payload.
        var permissions = PredefinedRolePermissions.For(subject.Role).Order(StringComparer.Ordinal);
        var payload = new OfflineAuthorizationPayload(
            authorizationId, OfflineAuthorizationContract.FormatVersion, OfflineAuthorizationContract.PermissionCatalogVersion, issuedAt, issuedAt, expiresAt,
            device.DeviceId, device.SubscriberId, device.BranchId,
            subject.UserId, subject.Username, subject.Role, permissions, proof);
        var envelope = _signer.Sign(payload);
        await _audit.AppendAsync(new SecurityAuditEvent(
            "offline_authorization.issue", SecurityAuditOutcome.Succeeded,
            "offline_authorization", authorizationId.ToString("N"), null,
            new Dictionary<string, string> { ["username"] = subject.Username, ["role"] = subject.Role.ToString() },
            DeviceSubject(device)), cancellationToken);
        // The returned user takes the device's BranchId; ScopeMatches and UserIsActive have
        // already made it equal to the user's own branch.
        return new IssuedOfflineAuthorization(
            envelope,
            new OfflineAuthorizedSubscriber(
                subject.SubscriberId, subject.SubscriberCode, subject.SubscriberName,
                subject.SubscriberTaxId, subject.SubscriberEmail, subject.SubscriberPhone,
                subject.SubscriberPlan, subject.SubscriberSubscribedAtUtc,
                subject.SubscriberExpiresAtUtc, subject.SubscriberCreatedAtUtc),
            new OfflineAuthorizedBranch(subject.BranchId, subject.BranchCode, subject.BranchName, subject.BranchAddress, subject.BranchPhone, subject.BranchCreatedAtUtc),
            new OfflineAuthorizedUser(subject.UserId, subject.Username, subject.Email, subject.FirstName, subject.LastName, device.BranchId, subject.Role, subject.UserCreatedAtUtc));
    }

    /// <summary>
    /// Appends a Denied audit event. The username entry is left out when it is blank, and the
    /// device subject is left out when there is no device.
    /// </summary>
    private async Task DeniedAsync(DeviceIdentity device, string? username, string reason, CancellationToken ct) =>
        await _audit.AppendAsync(new SecurityAuditEvent(
            "offline_authorization.issue", SecurityAuditOutcome.Denied,
            "offline_authorization", null, reason,
            string.IsNullOrWhiteSpace(username) ? null : new Dictionary<string, string> { ["username"] = username },
            device is null ? null : DeviceSubject(device)), ct);

    /// <summary>
    /// Any exception thrown by the hasher counts as a mismatch, so it ends in the same generic
    /// denial as a wrong password.
    /// </summary>
    private bool PasswordMatches(string password, string hash)
    {
        try { return _passwordHasher.Verify(password, hash); }
        catch { return false; }
    }

    private static bool ScopeMatches(DeviceIdentity device, OfflineAuthorizationSubject subject) =>
        subject.DeviceId == device.DeviceId &&
        subject.CredentialId == device.CredentialId &&
        subject.SubscriberId == device.SubscriberId &&
        subject.BranchId == device.BranchId;

    /// <summary>
    /// The credential expiry must be strictly later than now, so a credential that expires exactly
    /// now counts as inactive.
    /// </summary>
    private static bool DeviceIsActive(OfflineAuthorizationSubject subject, DateTime now) =>
        subject.DeviceIsActive && subject.DeviceRevokedAtUtc is null &&
        subject.CredentialIsActive && subject.CredentialExpiresAtUtc > now &&
        subject.BranchIsActive;

    /// <summary>
    /// A null subscription end means the subscription never expires.
    /// </summary>
    private static bool TenantIsActive(OfflineAuthorizationSubject subject, DateTime now) =>
        subject.SubscriberIsApproved && subject.SubscriberIsActive &&
        (subject.SubscriberExpiresAtUtc is null || subject.SubscriberExpiresAtUtc > now);

    /// <summary>
    /// The user must be active and assigned to the subject's branch, and must hold a defined role
    /// that maps to at least one predefined permission.
    /// </summary>
    private static bool UserIsActive(OfflineAuthorizationSubject subject) =>
        subject.UserIsActive && subject.UserBranchId == subject.BranchId &&
        Enum.IsDefined(subject.Role) && PredefinedRolePermissions.For(subject.Role).Count > 0;

    /// <summary>
    /// Returns the earliest of the three instants and ignores the subscription end when it is null;
    /// when values are equal, the configured value is kept.
    /// </summary>
    private static DateTime Earliest(DateTime configured, DateTime credential, DateTime? subscription)
    {
        var value = configured <= credential ? configured : credential;
        return subscription is { } end && end < value ? end : value;
    }

    /// <summary>
    /// Builds the audit actor for device events from the device id in D format plus the subscriber,
    /// branch and device ids.
    /// </summary>
    private static SecurityAuditSubject DeviceSubject(DeviceIdentity device) =>
        new(SecurityAuditActorKind.Device, device.DeviceId.ToString("D"),
            device.SubscriberId, device.BranchId, device.DeviceId);

    private static UnauthorizedAccessException Unavailable() => new(UnavailableMessage);
}
