/*
 * Stores device enrollments, devices and device credentials through one Entity Framework context,
 * and checks and changes their state. An enrollment is created first; registration then consumes
 * it once and creates a device with its first credential. Rotation consumes a credential once and
 * links it to its replacement. Revocation turns off a device and its open credentials. Lookups
 * read rows with global query filters bypassed, then open an explicit tenant scope from the
 * subscriber found on the row before writing.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Evvitra.Data.Context;
using Evvitra.Data.Entities;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Modules.IdentityAccess.Infrastructure;

public sealed class DeviceIdentityStore : IDeviceIdentityStore
{
    /// <summary>
    /// Shared by every method, so each method's reads, inserts and bulk updates go through the same
    /// context and the same ambient transaction.
    /// </summary>
    private readonly EvvitraDbContextBase _db;
    public DeviceIdentityStore(EvvitraDbContextBase db)
    {
        _db = db;
    }

    public async Task CreateEnrollmentAsync(
        NewDeviceEnrollment enrollment,
        CancellationToken cancellationToken = default)
    {
        // Validation throws before any query runs, so malformed input never opens a tenant scope
        // or touches the database.
        ValidateEnrollment(enrollment);

        // The existence checks below run inside this scope, so the branch and the user are looked
        // up for the enrollment's subscriber and not for whatever tenant was active before.
        using var tenantScope = _db.BeginExplicitTenantScope(enrollment.SubscriberId);
        var branchExists = await _db.Branches.AnyAsync(
            branch => branch.Id == enrollment.BranchId && branch.IsActive,
            cancellationToken);
        var userExists = await _db.Users.AnyAsync(
            user => user.Id == enrollment.RequestedByUserId && user.IsActive,
            cancellationToken);
        if (!branchExists || !userExists)
        {
            throw new InvalidOperationException(
                "El alta requiere una sucursal y un usuario activos del mismo tenant.");
        }

        // ConsumedAtUtc is left unset here. That null value is what later lets RegisterAsync
        // consume the enrollment exactly once.
        _db.DeviceEnrollments.Add(new DeviceEnrollment
        {
            EnrollmentId = enrollment.EnrollmentId,
            SubscriberId = enrollment.SubscriberId,
            BranchId = enrollment.BranchId,
            RequestedByUserId = enrollment.RequestedByUserId,
            DeviceName = enrollment.DeviceName.Trim(),
            SecretHash = enrollment.SecretHash,
            ExpiresAtUtc = enrollment.ExpiresAtUtc,
        });
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task<DeviceEnrollmentSnapshot?> FindEnrollmentAsync(
        Guid enrollmentId,
        CancellationToken cancellationToken = default)
    {
        // Reads without query filters, because the tenant is not known until the row is found; the
        // snapshot carries SubscriberId so callers can scope later work.
        var enrollment = await AllEnrollments()
            .AsNoTracking()
            .SingleOrDefaultAsync(item => item.EnrollmentId == enrollmentId, cancellationToken);
        return enrollment is null
            ? null
            : new DeviceEnrollmentSnapshot(
                enrollment.EnrollmentId,
                enrollment.SubscriberId,
                enrollment.BranchId,
                enrollment.RequestedByUserId,
                enrollment.DeviceName,
                enrollment.SecretHash,
                enrollment.ExpiresAtUtc,
                enrollment.ConsumedAtUtc);
    }

    public async Task<DeviceRegistrationResult> RegisterAsync(
        Guid enrollmentId,
        string expectedSecretHash,
        DateTime consumedAtUtc,
        NewDevice device,
        NewDeviceCredential credential,
        CancellationToken cancellationToken = default)
    {
        // A transaction is started only when none is open. Under a caller's transaction this stays
        // null and committing is left to the caller. An early return disposes an owned transaction
        // uncommitted.
        await using var transaction =
            _db.Database.CurrentTransaction is null
                ? await _db.Database.BeginTransactionAsync(cancellationToken)
                : null;

        // Branch, requesting user and subscriber are loaded because EnrollmentIsActive reads all
        // three; without these includes those navigations would be null.
        var enrollment = await AllEnrollments()
            .AsNoTracking()
            .Include(item => item.Branch)
            .Include(item => item.RequestedByUser)
            .Include(item => item.Subscriber)
            .SingleOrDefaultAsync(item => item.EnrollmentId == enrollmentId, cancellationToken);
        if (!EnrollmentIsActive(enrollment, expectedSecretHash, consumedAtUtc)
            || !NewDeviceIsValid(device, credential, consumedAtUtc))
        {
            return DeviceRegistrationResult.NotActive;
        }

        // The consumed check follows the active check, so an enrollment that is both consumed and
        // expired reports NotActive rather than AlreadyConsumed.
        if (enrollment!.ConsumedAtUtc is not null)
        {
            return DeviceRegistrationResult.AlreadyConsumed;
        }

        using (_db.BeginExplicitTenantScope(enrollment.SubscriberId))
        {
            // Compare-and-set: the update matches only while ConsumedAtUtc is still null and the
            // hash and expiry still hold. If two registrations race on one enrollment, the first
            // stamps ConsumedAtUtc and updates 1 row. The second then matches 0 rows and returns
            // AlreadyConsumed.
            var consumed = await _db.DeviceEnrollments
                .Where(item => item.Id == enrollment!.Id
                    && item.SecretHash == expectedSecretHash
                    && item.ConsumedAtUtc == null
                    && item.ExpiresAtUtc > consumedAtUtc)
                .ExecuteUpdateAsync(setters => setters
                        .SetProperty(item => item.ConsumedAtUtc, consumedAtUtc),
                    cancellationToken);
            if (consumed != 1)
            {
                return DeviceRegistrationResult.AlreadyConsumed;
            }

            // The device takes its subscriber, branch and registering user from the stored
            // enrollment, not from the caller. The first credential is added through the
            // navigation so both rows are inserted by one save.
            var deviceEntity = new Device
            {
                DeviceId = device.DeviceId,
                SubscriberId = enrollment.SubscriberId,
                BranchId = enrollment.BranchId,
                Name = device.Name.Trim(),
                IsActive = true,
                RegisteredByUserId = enrollment.RequestedByUserId,
                Credentials =
                {
                    new DeviceCredential
                    {
                        CredentialId = credential.CredentialId,
                        SubscriberId = enrollment.SubscriberId,
                        SecretHash = credential.SecretHash,
                        ExpiresAtUtc = credential.ExpiresAtUtc,
                    },
                },
            };
            _db.Devices.Add(deviceEntity);
            // The update below reads deviceEntity.Id, which is only filled in by this insert, so
            // the save has to come first.
            await _db.SaveChangesAsync(cancellationToken);

            // Links the consumed enrollment to the device it produced. This is a separate bulk
            // update because the device key did not exist when the enrollment was stamped.
            await _db.DeviceEnrollments
                .Where(item => item.Id == enrollment.Id)
                .ExecuteUpdateAsync(setters => setters
                        .SetProperty(item => item.ConsumedByDeviceRecordId, deviceEntity.Id),
                    cancellationToken);

            if (transaction is not null)
            {
                await transaction.CommitAsync(cancellationToken);
            }
        }

        return DeviceRegistrationResult.Registered;
    }

    public async Task<DeviceCredentialSnapshot?> FindCredentialAsync(
        Guid credentialId,
        CancellationToken cancellationToken = default)
    {
        // Device and its branch are included because ToCredentialSnapshot reads the device's id,
        // branch, active flag and revocation time.
        var credential = await AllCredentials()
            .AsNoTracking()
            .Include(item => item.Device)
                .ThenInclude(device => device.Branch)
            .SingleOrDefaultAsync(item => item.CredentialId == credentialId, cancellationToken);
        return credential is null ? null : ToCredentialSnapshot(credential);
    }

    public async Task<DeviceCredentialRotationResult> RotateAsync(
        Guid currentCredentialId,
        string expectedSecretHash,
        DateTime rotatedAtUtc,
        NewDeviceCredential replacement,
        CancellationToken cancellationToken = default)
    {
        await using var transaction =
            _db.Database.CurrentTransaction is null
                ? await _db.Database.BeginTransactionAsync(cancellationToken)
                : null;

        // Device, branch and subscriber are all loaded because CredentialIsActive checks each of
        // them. Tracking is off, so the entity is only read, and later changes go through bulk
        // updates.
        var current = await AllCredentials()
            .AsNoTracking()
            .Include(item => item.Device)
                .ThenInclude(device => device.Branch)
            .Include(item => item.Device)
                .ThenInclude(device => device.Subscriber)
            .SingleOrDefaultAsync(item => item.CredentialId == currentCredentialId, cancellationToken);
        if (!CredentialIsActive(current, expectedSecretHash, rotatedAtUtc)
            || !NewCredentialIsValid(replacement, rotatedAtUtc))
        {
            return DeviceCredentialRotationResult.NotActive;
        }

        // A credential consumed by an earlier rotation but otherwise valid ends here. One that is
        // also revoked or expired already returned NotActive.
        if (current!.ConsumedAtUtc is not null)
        {
            return DeviceCredentialRotationResult.AlreadyConsumed;
        }

        using (_db.BeginExplicitTenantScope(current.SubscriberId))
        {
            // Same compare-and-set as registration, with the added rule that a revoked credential
            // cannot be consumed. Only one concurrent rotation of a credential can update 1 row.
            var consumed = await _db.DeviceCredentials
                .Where(item => item.Id == current!.Id
                    && item.SecretHash == expectedSecretHash
                    && item.ConsumedAtUtc == null
                    && item.RevokedAtUtc == null
                    && item.ExpiresAtUtc > rotatedAtUtc)
                .ExecuteUpdateAsync(setters => setters
                        .SetProperty(item => item.ConsumedAtUtc, rotatedAtUtc),
                    cancellationToken);
            if (consumed != 1)
            {
                return DeviceCredentialRotationResult.AlreadyConsumed;
            }

            // The replacement stays on the same device record and subscriber as the credential it
            // supersedes.
            var replacementEntity = new DeviceCredential
            {
                CredentialId = replacement.CredentialId,
                SubscriberId = current.SubscriberId,
                DeviceRecordId = current.DeviceRecordId,
                SecretHash = replacement.SecretHash,
                ExpiresAtUtc = replacement.ExpiresAtUtc,
            };
            _db.DeviceCredentials.Add(replacementEntity);
            await _db.SaveChangesAsync(cancellationToken);

            // Needs replacementEntity.Id from the save above. It chains the old credential to its
            // successor.
            await _db.DeviceCredentials
                .Where(item => item.Id == current.Id)
                .ExecuteUpdateAsync(setters => setters
                        .SetProperty(item => item.ReplacedByCredentialId, replacementEntity.Id),
                    cancellationToken);

            if (transaction is not null)
            {
                await transaction.CommitAsync(cancellationToken);
            }
        }

        return DeviceCredentialRotationResult.Rotated;
    }

    public async Task<DeviceStatus?> GetResolvedStatusAsync(
        Guid deviceId,
        int subscriberId,
        CancellationToken cancellationToken = default)
    {
        // An empty device id or a non-positive subscriber id returns null without querying, the
        // same result as an unknown device.
        if (deviceId == Guid.Empty || subscriberId <= 0)
        {
            return null;
        }

        using var tenantScope = _db.BeginExplicitTenantScope(subscriberId);
        // Query filters are bypassed, so the subscriber id is matched explicitly in the Where
        // clause. The projection runs in SQL, so branch and subscriber flags are read without
        // loading those entities.
        return await AllDevices()
            .AsNoTracking()
            .Where(device => device.DeviceId == deviceId && device.SubscriberId == subscriberId)
            .Select(device => new DeviceStatus(
                device.DeviceId,
                device.SubscriberId,
                device.BranchId,
                device.IsActive,
                device.RevokedAtUtc,
                device.Branch.IsActive,
                device.Subscriber.IsApproved,
                device.Subscriber.IsActive,
                device.Subscriber.ExpiresAt))
            .SingleOrDefaultAsync(cancellationToken);
    }

    public async Task RevokeResolvedAsync(
        Guid deviceId,
        int subscriberId,
        int? revokedByUserId,
        DateTime revokedAtUtc,
        string reason,
        CancellationToken cancellationToken = default)
    {
        if (deviceId == Guid.Empty || subscriberId <= 0)
        {
            throw new ArgumentException("La revocación requiere dispositivo y tenant válidos.");
        }
        // The pattern matches only a non-null value at or below zero; a null actor passes and the
        // revocation is recorded with no user.
        if (revokedByUserId is <= 0)
        {
            throw new ArgumentException("El usuario que revoca no es válido.");
        }
        var normalizedReason = NormalizeReason(reason);
        // This transaction is not under await using, so the finally block below disposes it on
        // every exit, including the early return and thrown exceptions.
        var transaction =
            _db.Database.CurrentTransaction is null
                ? await _db.Database.BeginTransactionAsync(cancellationToken)
                : null;
        try
        {
            using var tenantScope = _db.BeginExplicitTenantScope(subscriberId);
            // Unlike the All helpers, this lookup keeps the context's query filters while the
            // tenant scope is open. A user id that exists under another subscriber can therefore
            // fail this check.
            if (revokedByUserId is { } actorId)
            {
                var actorExistsInTenant = await _db.Users.AnyAsync(
                    user => user.Id == actorId,
                    cancellationToken);
                if (!actorExistsInTenant)
                {
                    throw new InvalidOperationException(
                        "El usuario que revoca no pertenece al tenant activo.");
                }
            }
            // An unknown device is not an error. The method returns without changes, and an owned
            // transaction is disposed uncommitted.
            var deviceRecordId = await _db.Devices
                .Where(device => device.DeviceId == deviceId)
                .Select(device => (int?)device.Id)
                .SingleOrDefaultAsync(cancellationToken);
            if (deviceRecordId is null)
            {
                return;
            }

            // Matching only rows with no RevokedAtUtc makes a repeated revocation keep the first
            // timestamp, reason and actor instead of overwriting them.
            await _db.Devices
                .Where(device => device.Id == deviceRecordId.Value && device.RevokedAtUtc == null)
                .ExecuteUpdateAsync(setters => setters
                        .SetProperty(device => device.IsActive, false)
                        .SetProperty(device => device.RevokedAtUtc, revokedAtUtc)
                        .SetProperty(device => device.RevocationReason, normalizedReason)
                        .SetProperty(device => device.RevokedByUserId, revokedByUserId),
                    cancellationToken);
            // Only credentials that are neither consumed nor already revoked get the revocation
            // time. Credentials already superseded by rotation keep their existing state.
            await _db.DeviceCredentials
                .Where(credential =>
                    credential.DeviceRecordId == deviceRecordId.Value
                    && credential.ConsumedAtUtc == null
                    && credential.RevokedAtUtc == null)
                .ExecuteUpdateAsync(setters => setters
                        .SetProperty(
                            credential => credential.RevokedAtUtc,
                            revokedAtUtc),
                    cancellationToken);
            if (transaction is not null)
            {
                await transaction.CommitAsync(cancellationToken);
            }
        }
        finally
        {
            if (transaction is not null)
            {
                await transaction.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Bypasses global query filters, so callers must either match the subscriber themselves or
    /// read SubscriberId from the row before acting.
    /// </summary>
    private IQueryable<DeviceEnrollment> AllEnrollments()
    {
        return _db.DeviceEnrollments.IgnoreQueryFilters();
    }

    private IQueryable<DeviceCredential> AllCredentials()
    {
        return _db.DeviceCredentials.IgnoreQueryFilters();
    }

    private IQueryable<Device> AllDevices()
    {
        return _db.Devices.IgnoreQueryFilters();
    }

    /// <summary>
    /// Requires Device to be loaded on the credential; both callers include it before calling.
    /// </summary>
    private static DeviceCredentialSnapshot ToCredentialSnapshot(
        DeviceCredential credential)
    {
        return new DeviceCredentialSnapshot(
            credential.CredentialId,
            credential.SecretHash,
            credential.ExpiresAtUtc,
            credential.ConsumedAtUtc,
            credential.RevokedAtUtc,
            credential.Device.DeviceId,
            credential.SubscriberId,
            credential.Device.BranchId,
            credential.Device.IsActive,
            credential.Device.RevokedAtUtc);
    }

    private static bool EnrollmentIsActive(
        DeviceEnrollment? enrollment,
        string expectedSecretHash,
        DateTime now)
    {
        // The hash must be exactly 64 characters and match by ordinal comparison. Expiry is
        // strict, so ExpiresAtUtc equal to now fails. The branch and the user must belong to the
        // enrollment's own subscriber. A subscriber with a null ExpiresAt never expires.
        return enrollment is not null
            && expectedSecretHash is { Length: 64 }
            && string.Equals(
                enrollment.SecretHash,
                expectedSecretHash,
                StringComparison.Ordinal)
            && enrollment.ExpiresAtUtc > now
            && enrollment.Branch.IsActive
            && enrollment.Branch.SubscriberId == enrollment.SubscriberId
            && enrollment.RequestedByUser.IsActive
            && enrollment.RequestedByUser.SubscriberId == enrollment.SubscriberId
            && enrollment.Subscriber.IsApproved
            && enrollment.Subscriber.IsActive
            && (enrollment.Subscriber.ExpiresAt is null
                || enrollment.Subscriber.ExpiresAt > now);
    }

    private static bool CredentialIsActive(
        DeviceCredential? credential,
        string expectedSecretHash,
        DateTime now)
    {
        // Checks the credential, its device, the device's branch and the subscriber together. A
        // credential that is still valid itself fails once its device is revoked or deactivated,
        // or once its subscriber expires, is unapproved or is inactive.
        return credential is not null
            && expectedSecretHash is { Length: 64 }
            && string.Equals(
                credential.SecretHash,
                expectedSecretHash,
                StringComparison.Ordinal)
            && credential.RevokedAtUtc is null
            && credential.ExpiresAtUtc > now
            && credential.Device.IsActive
            && credential.Device.RevokedAtUtc is null
            && credential.Device.Branch.IsActive
            && credential.Device.Branch.SubscriberId == credential.SubscriberId
            && credential.Device.Subscriber.IsApproved
            && credential.Device.Subscriber.IsActive
            && (credential.Device.Subscriber.ExpiresAt is null
                || credential.Device.Subscriber.ExpiresAt > now);
    }

    private static bool NewDeviceIsValid(
        NewDevice device,
        NewDeviceCredential credential,
        DateTime now)
    {
        // Length is measured after trimming, matching what RegisterAsync stores. A name of 100
        // characters plus surrounding spaces passes.
        return device.DeviceId != Guid.Empty
            && !string.IsNullOrWhiteSpace(device.Name)
            && device.Name.Trim().Length <= 100
            && NewCredentialIsValid(credential, now);
    }

    private static bool NewCredentialIsValid(
        NewDeviceCredential credential,
        DateTime now)
    {
        // Whitespace is rejected before the length test, so a 64-character hash must contain
        // non-space content. Expiry must lie strictly after now.
        return credential.CredentialId != Guid.Empty
            && !string.IsNullOrWhiteSpace(credential.SecretHash)
            && credential.SecretHash.Length == 64
            && credential.ExpiresAtUtc > now;
    }

    private static void ValidateEnrollment(NewDeviceEnrollment enrollment)
    {
        // Mirrors the registration rules: the trimmed name may have at most 100 characters and the
        // hash must be exactly 64. Ids must be non-empty or positive. Any single failure throws.
        if (enrollment.EnrollmentId == Guid.Empty
            || enrollment.SubscriberId <= 0
            || enrollment.BranchId <= 0
            || enrollment.RequestedByUserId <= 0
            || string.IsNullOrWhiteSpace(enrollment.DeviceName)
            || enrollment.DeviceName.Trim().Length > 100
            || string.IsNullOrWhiteSpace(enrollment.SecretHash)
            || enrollment.SecretHash.Length != 64)
        {
            throw new ArgumentException("El alta de dispositivo no es válida.", nameof(enrollment));
        }
    }

    private static string NormalizeReason(string reason)
    {
        // A null, empty or whitespace reason becomes "revoked". A reason of 250 characters after
        // trimming is cut to its first 200, and one of 12 is kept whole.
        var normalized = string.IsNullOrWhiteSpace(reason) ? "revoked" : reason.Trim();
        return normalized[..Math.Min(normalized.Length, 200)];
    }
}
