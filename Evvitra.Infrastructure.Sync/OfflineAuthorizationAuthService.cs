/*
 * Signs a user in with a server-signed authorization tied to this installation's device
 * credential, and falls back to a locally stored copy when the server cannot be used. LoginAsync
 * normalizes the input, requires an unexpired device, then calls the API. An online response is
 * verified, checked against its unsigned fields and the password proof, and saved along with the
 * profile before a session opens. Explicit 401, 403, 409 and 429 answers are audited and end the
 * attempt as a denial. Other API errors, transport failures and transport timeouts take the
 * offline path, which re-verifies the stored envelope against the saved profile. Both paths share
 * a stored last-trusted UTC time that VerifyAsync reads to detect clock rollback and that each
 * success advances.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Enums;
using Evvitra.Data.Models.DTOs;
using Evvitra.Modules.Audit.Application;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Infrastructure.Sync;

/// <summary>
/// Session cannot be established without a server-signed tenant/branch/user/role authorization
/// bound to the local Device identity.
/// </summary>
public sealed class OfflineAuthorizationAuthService : IAuthService
{
    /// <summary>
    /// Every denial, whether from a status code or a failed check, carries this same message. The
    /// specific cause lives only in the reason code and the audit record.
    /// </summary>
    internal const string DeniedMessage = "Usuario o contraseña incorrectos o autorización offline no disponible.";
    /// <summary>
    /// Used twice in VerifyAsync: a stored trusted time may run up to five minutes ahead of the
    /// local clock, and NotBefore may sit up to five minutes past the effective now.
    /// </summary>
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(5);

    private readonly IOfflineAuthorizationApiClient _api;
    private readonly ILocalDeviceCredentialStore _devices;
    private readonly ILocalOfflineAuthorizationStore _authorizations;
    private readonly ILocalIdentityProfileStore _profiles;
    private readonly IOfflineAuthorizationVerifier _verifier;
    private readonly IOfflinePasswordProofProtector _proofs;
    private readonly ISessionContext _session;
    private readonly IUtcClock _clock;
    private readonly ISecurityAuditSink _audit;
    private readonly ILogger<OfflineAuthorizationAuthService> _logger;

    public OfflineAuthorizationAuthService(
        IOfflineAuthorizationApiClient api,
        ILocalDeviceCredentialStore devices,
        ILocalOfflineAuthorizationStore authorizations,
        ILocalIdentityProfileStore profiles,
        IOfflineAuthorizationVerifier verifier,
        IOfflinePasswordProofProtector proofs,
        ISessionContext session,
        IUtcClock clock,
        ISecurityAuditSink audit,
        ILogger<OfflineAuthorizationAuthService> logger)
    {
        _api = api;
        _devices = devices;
        _authorizations = authorizations;
        _profiles = profiles;
        _verifier = verifier;
        _proofs = proofs;
        _session = session;
        _clock = clock;
        _audit = audit;
        _logger = logger;
    }

    public async Task<LoggedUserDto> LoginAsync(
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        // Input is rejected here before any device read or audit. Only the username is trimmed, so
        // "  ana " becomes "ana" while the password is passed on exactly as typed.
        var trimmedUsername = Normalize(username, password);
        // A missing or expired device throws InvalidOperationException, not a login denial, and
        // happens before the try block, so it is neither audited nor sent offline.
        var device = await ReadActiveDeviceAsync(cancellationToken);
        try
        {
            var response = await _api.IssueAsync(trimmedUsername, password, cancellationToken);
            return await CompleteOnlineAsync(
                response, device, trimmedUsername, password, cancellationToken);
        }
        catch (OfflineAuthorizationApiException ex) when (
            ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // A 401 never reaches the offline path, so a stored authorization cannot sign in a
            // user whom the server has just rejected.
            await RecordDeniedAsync(trimmedUsername, device, "invalid_credentials", cancellationToken);
            throw new UnauthorizedAccessException(DeniedMessage, ex);
        }
        catch (OfflineAuthorizationApiException ex) when (ex.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Conflict)
        {
            // Only this exact ordinal reason code is kept. Any other code, or a 403 or 409 without
            // one, is audited as access_denied.
            var reason = string.Equals(
                ex.ReasonCode,
                "offline_authorization_not_permitted",
                StringComparison.Ordinal)
                ? "offline_authorization_not_permitted"
                : "access_denied";
            await RecordDeniedAsync(trimmedUsername, device, reason, cancellationToken);
            throw new UnauthorizedAccessException(DeniedMessage, ex);
        }
        catch (OfflineAuthorizationApiException ex) when (
            ex.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            await RecordDeniedAsync(trimmedUsername, device, "login_throttled", cancellationToken);
            throw new UnauthorizedAccessException(DeniedMessage, ex);
        }
        catch (HttpRequestException)
        {
            // When the server cannot be reached, the user signs in with the authorization saved by
            // an earlier online login, if there is one.
            return await CompleteOfflineAsync(device, trimmedUsername, password, cancellationToken);
        }
        catch (OfflineAuthorizationApiException)
        {
            // Catches API errors that no filtered clause above matched, such as server errors. It
            // must stay after those clauses because catch clauses are tried in order.
            return await CompleteOfflineAsync(device, trimmedUsername, password, cancellationToken);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient reports a transport timeout as TaskCanceledException.
            return await CompleteOfflineAsync(device, trimmedUsername, password, cancellationToken);
        }
    }

    /// <summary>
    /// Only the in-memory session is cleared. The stored envelope, profile and trusted time stay
    /// for the next offline login.
    /// </summary>
    public void Logout() => _session.Logout();

    private async Task<LoggedUserDto> CompleteOnlineAsync(
        OfflineAuthorizationDto response,
        LocalDeviceCredential device,
        string username,
        string password,
        CancellationToken cancellationToken)
    {
        // The envelope is rebuilt from the raw signed parts, so the bytes verified here are the
        // same ones stored and verified again on later offline logins.
        var envelope = new OfflineAuthorizationEnvelope(
            response.KeyId,
            response.Algorithm,
            response.Payload,
            response.Signature);
        // The signed payload is the authority. ValidateResponse then requires the unsigned DTO
        // fields to agree with it.
        var payload = await VerifyAsync(envelope, device, username, cancellationToken);
        ValidateResponse(response, payload);
        // The proof is checked locally even after the server accepted the password, using the same
        // check the offline path relies on.
        if (!_proofs.Verify(password, payload.AuthorizationId, payload.PasswordProof))
            throw Denied("invalid_credentials");
        if (!response.User.BranchId.HasValue)
            throw Denied("offline_authorization_invalid");
        var branchId = response.User.BranchId.Value;

        // The profile is saved before the envelope. CompleteOfflineAsync later finds it by
        // subscriber, branch and username and compares it field by field with the payload.
        await _profiles.SaveAsync(
            new OfflineAuthorizedSubscriber(
                response.Subscriber.Id,
                response.Subscriber.Code,
                response.Subscriber.Name,
                response.Subscriber.TaxId,
                response.Subscriber.Email,
                response.Subscriber.Phone,
                response.Subscriber.Plan,
                response.Subscriber.SubscribedAt,
                response.Subscriber.ExpiresAt,
                response.Subscriber.CreatedAt),
            new OfflineAuthorizedBranch(
                response.Branch.Id,
                response.Branch.Code,
                response.Branch.Name,
                response.Branch.Address,
                response.Branch.Phone,
                response.Branch.CreatedAt),
            new OfflineAuthorizedUser(
                response.User.Id,
                response.User.Username,
                response.User.Email,
                response.User.FirstName,
                response.User.LastName,
                branchId,
                response.User.Role,
                response.User.CreatedAt),
            cancellationToken);
        await _authorizations.UpsertAsync(username, envelope, cancellationToken);
        // The baseline moves to the later of the local clock and the server's issue time. For
        // example, a local time of 10:00 with IssuedAt of 10:03 stores 10:03, and a later offline
        // login at a local time of 10:02 still passes because the gap is within five minutes.
        await _authorizations.AdvanceLastTrustedUtcAsync(
            Later(CurrentUtc(), payload.IssuedAtUtc), cancellationToken);
        await RecordSucceededAsync(payload, "online", cancellationToken);
        return OpenSession(response.User, payload.SubscriberId);
    }

    private async Task<LoggedUserDto> CompleteOfflineAsync(
        LocalDeviceCredential device,
        string username,
        string password,
        CancellationToken cancellationToken)
    {
        // A missing stored envelope is denied here. Unlike the status-code denials in LoginAsync,
        // it is not audited.
        var envelope = await _authorizations.ReadAsync(username, cancellationToken)
            ?? throw Denied("offline_authorization_invalid");
        OfflineAuthorizationPayload payload;
        // Any verification failure deletes the stored envelope, including clock_rollback and
        // session_expired. After that, only an online login can restore offline access.
        try { payload = await VerifyAsync(envelope, device, username, cancellationToken); }
        catch (UnauthorizedAccessException)
        {
            await _authorizations.DeleteAsync(username, cancellationToken);
            throw;
        }
        // A wrong password does not delete the envelope, so the user can try again offline.
        if (!_proofs.Verify(password, payload.AuthorizationId, payload.PasswordProof))
            throw Denied("invalid_credentials");

        var profile = await _profiles.FindUserAsync(
            payload.SubscriberId, payload.BranchId, username, cancellationToken);
        // The payload and the saved profile must agree on user, branch, role and exact username.
        // Any mismatch or a missing profile discards the envelope.
        if (profile is null || profile.UserId != payload.UserId
            || profile.BranchId != payload.BranchId || profile.Role != payload.Role
            || !string.Equals(profile.Username, payload.Username, StringComparison.Ordinal))
        {
            await _authorizations.DeleteAsync(username, cancellationToken);
            throw Denied("offline_authorization_invalid");
        }

        // No server time is available offline, so only the local clock is offered to advance the
        // baseline.
        await _authorizations.AdvanceLastTrustedUtcAsync(CurrentUtc(), cancellationToken);
        await RecordSucceededAsync(payload, "offline", cancellationToken);
        return OpenSession(profile, payload.SubscriberId);
    }

    private async Task<OfflineAuthorizationPayload> VerifyAsync(
        OfflineAuthorizationEnvelope envelope,
        LocalDeviceCredential device,
        string username,
        CancellationToken cancellationToken)
    {
        // The signature is checked first, and every later check reads only the verified payload.
        if (!_verifier.TryVerify(envelope, out var payload) || payload is null)
            throw Denied("offline_authorization_invalid");
        var observedUtc = CurrentUtc();
        var previouslyTrustedUtc = await _authorizations.ReadLastTrustedUtcAsync(cancellationToken);
        // For example, a baseline of 12:00 with a clock reading 11:54 is six minutes behind and is
        // denied. A reading of 11:57 passes and is treated as 12:00.
        if (previouslyTrustedUtc is { } baseline
            && baseline - observedUtc > ClockRollbackTolerance)
            throw Denied("clock_rollback");
        // The effective now is never earlier than the baseline, so winding the clock back within
        // tolerance cannot extend expiry.
        var now = previouslyTrustedUtc is null ? observedUtc : Later(observedUtc, previouslyTrustedUtc.Value);
        // The authorization must name this device's id, subscriber and branch, and the exact
        // case-sensitive username.
        if (payload.DeviceId != device.DeviceId || payload.SubscriberId != device.SubscriberId
            || payload.BranchId != device.BranchId
            || !string.Equals(payload.Username, username, StringComparison.Ordinal))
            throw Denied("offline_authorization_invalid");
        // A clock too far behind the issuer is also treated as rollback. With NotBefore 10:10 and
        // now 10:04, 10:09 is still earlier, so the login is denied.
        if (now + ClockRollbackTolerance < payload.NotBeforeUtc)
            throw Denied("clock_rollback");
        // Expiry is exclusive, so a now equal to ExpiresAtUtc is already expired.
        if (now >= payload.ExpiresAtUtc)
            throw Denied("session_expired");
        return payload;
    }

    private static void ValidateResponse(OfflineAuthorizationDto response, OfflineAuthorizationPayload payload)
    {
        // Missing sections are denied. A null User.BranchId compares unequal to the payload branch
        // and is denied here too.
        if (response.Subscriber is null || response.Branch is null || response.User is null
            || response.Subscriber.Id != payload.SubscriberId
            || response.Branch.Id != payload.BranchId
            || response.User.Id != payload.UserId
            || response.User.BranchId != payload.BranchId
            || response.User.Role != payload.Role
            || !string.Equals(response.User.Username, payload.Username, StringComparison.Ordinal))
            throw Denied("offline_authorization_invalid");
    }

    /// <summary>
    /// Device expiry uses the raw local clock, not the trusted baseline, and a device expiring
    /// exactly now counts as expired.
    /// </summary>
    private async Task<LocalDeviceCredential> ReadActiveDeviceAsync(CancellationToken cancellationToken)
    {
        var device = await _devices.ReadAsync(cancellationToken);
        if (device is null || device.ExpiresAtUtc <= CurrentUtc())
            throw new InvalidOperationException(
                "Esta instalación no tiene una identidad Device vigente.");
        return device;
    }

    private LoggedUserDto OpenSession(BootstrapUserDto user, int subscriberId)
    {
        // Unwraps the branch, which every session requires.
        if (!user.BranchId.HasValue) throw Denied("offline_authorization_invalid");
        return OpenSession(new OfflineAuthorizedUser(
            user.Id,
            user.Username,
            user.Email,
            user.FirstName,
            user.LastName,
            user.BranchId.Value,
            user.Role,
            user.CreatedAt), subscriberId);
    }

    private LoggedUserDto OpenSession(OfflineAuthorizedUser user, int subscriberId)
    {
        var dto = new LoggedUserDto
        {
            Id = user.UserId,
            Username = user.Username,
            FullName = $"{user.FirstName} {user.LastName}".Trim(),
            Role = user.Role,
            BranchId = user.BranchId,
            SubscriberId = subscriberId
        };
        _session.Login(dto);
        return dto;
    }

    private static string Normalize(string username, string password)
    {
        // A password made only of whitespace is accepted, while an empty password or a blank
        // username is denied.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            throw Denied("invalid_credentials");
        var trimmed = username.Trim();
        // The limit applies after trimming, so surrounding spaces do not count toward the 100
        // characters.
        if (trimmed.Length > 100) throw Denied("invalid_credentials");
        return trimmed;
    }

    private DateTime CurrentUtc()
    {
        var now = _clock.UtcNow;
        // Comparisons against stored UTC values would be wrong with local or unspecified kinds, so
        // those are refused outright.
        if (now.Kind != DateTimeKind.Utc) throw new InvalidOperationException("El reloj local debe producir UTC.");
        return now;
    }

    private async Task RecordSucceededAsync(
        OfflineAuthorizationPayload payload, string mode, CancellationToken cancellationToken)
    {
        // Sink failures propagate here. Because OpenSession runs after this call, a success that
        // cannot be audited opens no session.
        await _audit.AppendAsync(new SecurityAuditEvent(
            "session.login",
            SecurityAuditOutcome.Succeeded,
            "user", payload.UserId.ToString(), null,
            new Dictionary<string, string>
            {
                ["username"] = payload.Username,
                ["role"] = payload.Role.ToString(),
                ["authentication_mode"] = mode
            },
            new SecurityAuditSubject(
                SecurityAuditActorKind.User,
                payload.UserId.ToString(),
                payload.SubscriberId,
                payload.BranchId,
                payload.DeviceId)), cancellationToken);
    }

    private async Task RecordDeniedAsync(
        string username,
        LocalDeviceCredential? device,
        string reason,
        CancellationToken cancellationToken)
    {
        // Sink failures are logged and swallowed, so the caller still throws its
        // UnauthorizedAccessException with the generic message.
        try
        {
            await _audit.AppendAsync(new SecurityAuditEvent(
                "session.login",
                SecurityAuditOutcome.Failed,
                null,
                null,
                reason,
                string.IsNullOrWhiteSpace(username) ? null : new Dictionary<string, string>
                {
                    ["username"] = username.Trim()
                },
                device is null ? null : new SecurityAuditSubject(
                    SecurityAuditActorKind.Device,
                    device.DeviceId.ToString("D"),
                    device.SubscriberId,
                    device.BranchId,
                    device.DeviceId)), cancellationToken);
        }
        catch (Exception ex)
        {
            // Denied authentication remains terminal for UI/session purposes. The failure is sanitized.
            _logger.LogError(ex, "No fue posible conservar la denegación de login offline.");
        }
    }

    /// <summary>
    /// On a tie the left value is returned. Both values are UTC, so the comparison is meaningful.
    /// </summary>
    private static DateTime Later(DateTime left, DateTime right) => left >= right ? left : right;

    private static OfflineLoginDeniedException Denied(string reason) => new(reason);

    /// <summary>
    /// Derives from UnauthorizedAccessException, so callers and the catch in CompleteOfflineAsync
    /// treat every denial alike. ReasonCode holds the specific cause.
    /// </summary>
    private sealed class OfflineLoginDeniedException(string reasonCode)
        : UnauthorizedAccessException(DeniedMessage)
    {
        public string ReasonCode { get; } = reasonCode;
    }
}
