/*
 * Manages the lifecycle of a device's identity: an authorized tenant user issues a one-time
 * enrollment code for a branch, the device exchanges that code for a credential, and then it
 * rotates the credential or presents it for validation. Every credential path runs through
 * ResolveCredentialAsync, which checks the token against its stored hash and loads current device,
 * branch and subscriber status. The IdentityIsActive method then decides whether the identity is
 * still usable. Each state change and its audit event are grouped in one
 * auditTransaction.ExecuteAsync call. If a credential that was already consumed is presented
 * again, the device is revoked.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Modules.Audit.Application;

namespace Evvitra.Modules.IdentityAccess.Application;

/// <summary>
/// Every rejection of a code or credential surfaces as the same UnauthorizedAccessException from
/// Unavailable(), so callers cannot tell an unknown token from an expired, consumed or mismatched
/// one.
/// </summary>
public sealed class DeviceIdentityService(
    IDeviceIdentityStore store,
    IDeviceSecretProtector protector,
    IDeviceIdentityLifetime lifetime,
    ITenantUserContext tenantUser,
    ITenantPermissionEvaluator permissions,
    IUtcClock clock,
    ISecurityAuditSink audit,
    ISecurityAuditTransaction auditTransaction) : IDeviceIdentityService
{
    private const string UnavailableMessage = "La identidad del dispositivo no está disponible.";

    public async Task<IssuedDeviceEnrollment> CreateEnrollmentAsync(
        int branchId,
        string deviceName,
        CancellationToken cancellationToken = default)
    {
        // The permission check runs before the identity and input checks, so an unauthorized
        // caller gets a permission failure even when the input is invalid.
        permissions.EnsureGranted("branches.manage");
        var actor = RequireTenantUser();
        var normalizedName = NormalizeDeviceName(deviceName);
        // Name validation runs first, so a blank name is reported before a non-positive branchId.
        if (branchId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(branchId));
        }

        var issued = protector.GenerateEnrollmentCode();
        // Example: UtcNow 10:00 with a 15-minute EnrollmentLifetime gives an expiry of 10:15.
        var expiresAtUtc = clock.UtcNow.Add(lifetime.EnrollmentLifetime);
        await auditTransaction.ExecuteAsync(async () =>
        {
            // Only the secret hash is stored; the plaintext issued.Token goes only to the caller
            // in the return value.
            await store.CreateEnrollmentAsync(
                new NewDeviceEnrollment(
                    issued.SelectorId,
                    actor.SubscriberId,
                    branchId,
                    actor.UserId,
                    normalizedName,
                    issued.SecretHash,
                    expiresAtUtc),
                cancellationToken);
            await audit.AppendAsync(new SecurityAuditEvent(
                "device.enrollment_create",
                SecurityAuditOutcome.Succeeded,
                "device_enrollment",
                issued.SelectorId.ToString("N"),
                Metadata: new Dictionary<string, string> { ["device_name"] = normalizedName },
                Subject: new SecurityAuditSubject(
                    SecurityAuditActorKind.User,
                    actor.UserId.ToString(),
                    actor.SubscriberId,
                    branchId)), cancellationToken);
        }, cancellationToken);
        return new IssuedDeviceEnrollment(
            issued.Token,
            issued.SelectorId,
            branchId,
            normalizedName,
            expiresAtUtc);
    }

    public async Task<RegisteredDeviceIdentity> RegisterAsync(
        string enrollmentCode,
        CancellationToken cancellationToken = default)
    {
        // The enrollment id is read from the code itself, so a code the protector cannot parse is
        // rejected before any store lookup.
        if (!protector.TryGetEnrollmentId(enrollmentCode, out var enrollmentId))
        {
            throw Unavailable();
        }

        var enrollment = await store.FindEnrollmentAsync(enrollmentId, cancellationToken);
        var now = clock.UtcNow;
        // An expiry equal to now counts as expired. The hash check runs last, after the cheap
        // state checks have passed.
        if (enrollment is null
            || enrollment.ConsumedAtUtc is not null
            || enrollment.ExpiresAtUtc <= now
            || !protector.VerifyEnrollmentCode(enrollmentCode, enrollment.EnrollmentId, enrollment.SecretHash))
        {
            throw Unavailable();
        }

        // The device id is created here, outside the transaction, so the same id goes into the
        // stored device, the audit event and the returned identity.
        var deviceId = Guid.NewGuid();
        var issuedCredential = protector.GenerateCredential();
        var credentialExpiresAtUtc = now.Add(lifetime.CredentialLifetime);
        var registration = await auditTransaction.ExecuteAsync(async () =>
        {
            // The store is given the enrollment id, its hash and the time of use, and it decides
            // the outcome. Any result other than Registered is turned into Unavailable after the
            // transaction, and no audit event is written for it.
            var result = await store.RegisterAsync(
                enrollment.EnrollmentId,
                enrollment.SecretHash,
                now,
                new NewDevice(deviceId, enrollment.DeviceName),
                new NewDeviceCredential(
                    issuedCredential.SelectorId,
                    issuedCredential.SecretHash,
                    credentialExpiresAtUtc),
                cancellationToken);
            if (result == DeviceRegistrationResult.Registered)
            {
                await audit.AppendAsync(new SecurityAuditEvent(
                    "device.register",
                    SecurityAuditOutcome.Succeeded,
                    "device",
                    deviceId.ToString("D"),
                    Metadata: new Dictionary<string, string>
                    {
                        ["device_name"] = enrollment.DeviceName,
                    },
                    Subject: new SecurityAuditSubject(
                        SecurityAuditActorKind.Device,
                        deviceId.ToString("D"),
                        enrollment.SubscriberId,
                        enrollment.BranchId,
                        deviceId)), cancellationToken);
            }

            return result;
        }, cancellationToken);
        if (registration != DeviceRegistrationResult.Registered)
        {
            throw Unavailable();
        }

        // Subscriber and branch come from the stored enrollment, never from the caller of this
        // method.
        return new RegisteredDeviceIdentity(
            deviceId,
            enrollment.SubscriberId,
            enrollment.BranchId,
            issuedCredential.Token,
            credentialExpiresAtUtc);
    }

    public async Task<RotatedDeviceCredential> RotateAsync(
        string currentCredential,
        CancellationToken cancellationToken = default)
    {
        var resolved = await ResolveCredentialAsync(currentCredential, cancellationToken);
        var now = clock.UtcNow;
        // This check must come before IdentityIsActive. IdentityIsActive also rejects consumed
        // credentials, but it would do so without revoking the device.
        if (resolved.Credential.ConsumedAtUtc is not null)
        {
            await RevokeForReuseAsync(resolved, now, cancellationToken);
            throw Unavailable();
        }

        if (!IdentityIsActive(resolved, now))
        {
            throw Unavailable();
        }

        var replacement = protector.GenerateCredential();
        var expiresAtUtc = now.Add(lifetime.CredentialLifetime);
        var rotation = await auditTransaction.ExecuteAsync(async () =>
        {
            // The store compares the credential id and hash with their current state, so the
            // replacement is issued only if the old credential is still unconsumed at write time.
            var result = await store.RotateAsync(
                resolved.Credential.CredentialId,
                resolved.Credential.SecretHash,
                now,
                new NewDeviceCredential(replacement.SelectorId, replacement.SecretHash, expiresAtUtc),
                cancellationToken);
            if (result == DeviceCredentialRotationResult.Rotated)
            {
                await audit.AppendAsync(new SecurityAuditEvent(
                    "device.credential_rotate",
                    SecurityAuditOutcome.Succeeded,
                    "device",
                    resolved.Credential.DeviceId.ToString("D"),
                    Subject: DeviceSubject(resolved)), cancellationToken);
            }

            return result;
        }, cancellationToken);
        // AlreadyConsumed means another rotation consumed the credential after it was read, which
        // counts as reuse. The revocation runs in its own transaction after this one has returned.
        if (rotation == DeviceCredentialRotationResult.AlreadyConsumed)
        {
            await RevokeForReuseAsync(resolved, now, cancellationToken);
            throw Unavailable();
        }

        // Any other non-Rotated result fails without revoking the device.
        if (rotation != DeviceCredentialRotationResult.Rotated)
        {
            throw Unavailable();
        }

        return new RotatedDeviceCredential(
            resolved.Credential.DeviceId,
            replacement.Token,
            expiresAtUtc);
    }

    public async Task<DeviceIdentity?> ValidateAsync(
        string credential,
        CancellationToken cancellationToken = default)
    {
        // Unlike RotateAsync, every failure here becomes null instead of an exception, and no
        // reuse revocation takes place.
        ResolvedDeviceCredential resolved;
        try
        {
            resolved = await ResolveCredentialAsync(credential, cancellationToken);
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }

        return IdentityIsActive(resolved, clock.UtcNow)
            ? new DeviceIdentity(
                resolved.Credential.DeviceId,
                resolved.Credential.CredentialId,
                resolved.Credential.SubscriberId,
                resolved.Credential.BranchId)
            : null;
    }

    public async Task RevokeAsync(
        Guid deviceId,
        string reason,
        CancellationToken cancellationToken = default)
    {
        permissions.EnsureGranted("branches.manage");
        var actor = RequireTenantUser();
        if (deviceId == Guid.Empty)
        {
            throw new ArgumentException("El dispositivo es obligatorio.", nameof(deviceId));
        }

        // The lookup is scoped to the actor's subscriber, so a device belonging to another
        // subscriber looks the same as a missing one. The BranchId it returns is used for the
        // audit subject.
        var status = await store.GetResolvedStatusAsync(
                        deviceId,
                        actor.SubscriberId,
                        cancellationToken)
                    ?? throw Unavailable();
        await auditTransaction.ExecuteAsync(async () =>
        {
            await store.RevokeResolvedAsync(
                deviceId,
                actor.SubscriberId,
                actor.UserId,
                clock.UtcNow,
                reason,
                cancellationToken);
            await audit.AppendAsync(new SecurityAuditEvent(
                "device.revoke",
                SecurityAuditOutcome.Succeeded,
                "device",
                deviceId.ToString("D"),
                "administrative_action",
                Subject: new SecurityAuditSubject(
                    SecurityAuditActorKind.User,
                    actor.UserId.ToString(),
                    actor.SubscriberId,
                    status.BranchId,
                    deviceId)), cancellationToken);
        }, cancellationToken);
    }

    private async Task<ResolvedDeviceCredential> ResolveCredentialAsync(
        string token,
        CancellationToken cancellationToken)
    {
        // This is the shared resolution step for rotation and validation. It throws Unavailable
        // for an unparsable token, an unknown id or a hash mismatch.
        if (!protector.TryGetCredentialId(token, out var credentialId))
        {
            throw Unavailable();
        }

        var credential = await store.FindCredentialAsync(credentialId, cancellationToken);
        if (credential is null
            || !protector.VerifyCredential(token, credential.CredentialId, credential.SecretHash))
        {
            throw Unavailable();
        }

        var status = await store.GetResolvedStatusAsync(
            credential.DeviceId,
            credential.SubscriberId,
            cancellationToken);
        // The status must agree with the credential's branch and subscriber. If the device has
        // moved to another branch since the credential was issued, the credential is rejected.
        if (status is null
            || status.BranchId != credential.BranchId
            || status.SubscriberId != credential.SubscriberId)
        {
            throw Unavailable();
        }

        return new ResolvedDeviceCredential(credential, status);
    }

    private Task RevokeForReuseAsync(
        ResolvedDeviceCredential resolved,
        DateTime revokedAtUtc,
        CancellationToken cancellationToken)
    {
        // A null revokedByUserId marks the revocation as system-initiated. The audit event reuses
        // the rotation event name with a Denied outcome and a credential_reuse reason.
        return auditTransaction.ExecuteAsync(async () =>
        {
            await store.RevokeResolvedAsync(
                resolved.Credential.DeviceId,
                resolved.Credential.SubscriberId,
                revokedByUserId: null,
                revokedAtUtc,
                "device-credential-reuse",
                cancellationToken);
            await audit.AppendAsync(new SecurityAuditEvent(
                "device.credential_rotate",
                SecurityAuditOutcome.Denied,
                "device",
                resolved.Credential.DeviceId.ToString("D"),
                "credential_reuse",
                Subject: DeviceSubject(resolved)), cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// The credential snapshot and the freshly loaded status both carry device flags, and both sets
    /// must pass. Expiries are strict: a credential with ExpiresAtUtc equal to now is inactive. A
    /// null subscriber expiry means the subscriber never expires.
    /// </summary>
    private static bool IdentityIsActive(ResolvedDeviceCredential resolved, DateTime now)
    {
        return resolved.Credential.ConsumedAtUtc is null
               && resolved.Credential.RevokedAtUtc is null
               && resolved.Credential.ExpiresAtUtc > now
               && resolved.Credential.DeviceIsActive
               && resolved.Credential.DeviceRevokedAtUtc is null
               && resolved.Status.DeviceIsActive
               && resolved.Status.DeviceRevokedAtUtc is null
               && resolved.Status.BranchIsActive
               && resolved.Status.SubscriberIsApproved
               && resolved.Status.SubscriberIsActive
               && (resolved.Status.SubscriberExpiresAtUtc is null
                   || resolved.Status.SubscriberExpiresAtUtc > now);
    }

    private TenantUserIdentity RequireTenantUser()
    {
        var identity = tenantUser.Current;
        // Both ids must be positive, so an identity with a zero UserId or SubscriberId is treated
        // as missing.
        if (identity is null || identity.UserId <= 0 || identity.SubscriberId <= 0)
        {
            throw new UnauthorizedAccessException("Se requiere una identidad tenant vigente.");
        }

        return identity;
    }

    private static string NormalizeDeviceName(string deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            throw new ArgumentException("El nombre del dispositivo es obligatorio.", nameof(deviceName));
        }

        // Trimming happens before the length check. "  Caja 1  " becomes "Caja 1", and a name of
        // 100 characters after trimming is accepted while one of 101 is rejected.
        var normalized = deviceName.Trim();
        if (normalized.Length > 100)
        {
            throw new ArgumentException("El nombre del dispositivo excede 100 caracteres.", nameof(deviceName));
        }

        return normalized;
    }

    private static UnauthorizedAccessException Unavailable()
    {
        return new UnauthorizedAccessException(UnavailableMessage);
    }

    /// <summary>
    /// Subscriber and branch come from the credential snapshot, not from the status.
    /// </summary>
    private static SecurityAuditSubject DeviceSubject(ResolvedDeviceCredential resolved)
    {
        return new SecurityAuditSubject(
            SecurityAuditActorKind.Device,
            resolved.Credential.DeviceId.ToString("D"),
            resolved.Credential.SubscriberId,
            resolved.Credential.BranchId,
            resolved.Credential.DeviceId);
    }

    /// <summary>
    /// Pairs the verified credential with the status loaded for it, so later checks use one
    /// consistent read.
    /// </summary>
    private sealed record ResolvedDeviceCredential(
        DeviceCredentialSnapshot Credential,
        DeviceStatus Status);
}
