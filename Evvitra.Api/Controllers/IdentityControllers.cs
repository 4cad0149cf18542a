/*
 * HTTP endpoints for tenant identity: subscriber self-registration, user login, refresh and
 * logout, device enrollment, registration, revocation and credential rotation, and issuing signed
 * offline authorizations. Each action hands its route or body values to one application service
 * and wraps the result with Envelope. Service failures reach ApiExceptionFilter, except in Issue,
 * which catches UnauthorizedAccessException itself. Anonymous actions take their credential from
 * the body or the Authorization header. The other actions rely on the TenantAccess or DeviceAccess
 * policy.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Models.DTOs;
using Evvitra.Data.Models.Responses;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Api.Controllers;

public sealed record LoginRequest(string Username, string Password);

public sealed record RefreshRequest(string RefreshToken);

public sealed record EnrollmentRequest(int BranchId, string DeviceName);

public sealed record DeviceRegistrationRequest(string EnrollmentCode);

public sealed record RevokeDeviceRequest(string? Reason);

[Route("api/subscribers")]
public sealed class SubscribersController(ISubscriberService subscribers) : ApiControllerBase
{
    [AllowAnonymous, HttpPost("register")]
    public async Task<ApiResponse<SubscriberDto>> Register(RegisterSubscriberDto dto, CancellationToken ct) =>
        Envelope(await subscribers.RegisterAsync(dto, ct));
}

[Route("api/auth")]
public sealed class AuthController(IOnlineSessionService sessions) : ApiControllerBase
{
    [AllowAnonymous, HttpPost("login")]
    public async Task<ApiResponse<OnlineTokenPair>> Login(LoginRequest request, CancellationToken ct) =>
        Envelope(await sessions.LoginAsync(request.Username, request.Password, ct));

    [AllowAnonymous, HttpPost("refresh")]
    public async Task<ApiResponse<OnlineTokenPair>> Refresh(RefreshRequest request, CancellationToken ct) =>
        Envelope(await sessions.RefreshAsync(request.RefreshToken, ct));

    [Authorize(Policy = "TenantAccess"), HttpPost("logout")]
    public async Task<ApiResponse<bool>> Logout(CancellationToken ct)
    {
        // Reads the session id from the sid claim, which must be 32 hex digits with no hyphens
        // (format N). A missing claim makes ParseExact throw ArgumentNullException, which the
        // filter turns into 400.
        await sessions.RevokeAsync(Guid.ParseExact(User.FindFirstValue("sid")!, "N"), "logout", ct);
        return Done();
    }
}

[Route("api/devices")]
public sealed class DevicesController(IDeviceIdentityService devices) : ApiControllerBase
{
    [Authorize(Policy = "TenantAccess"), HttpPost("enrollments")]
    public async Task<ApiResponse<IssuedDeviceEnrollment>> CreateEnrollment(EnrollmentRequest request, CancellationToken ct) =>
        Envelope(await devices.CreateEnrollmentAsync(request.BranchId, request.DeviceName, ct));

    [Authorize(Policy = "TenantAccess"), HttpPost("{deviceId:guid}/revoke")]
    public async Task<ApiResponse<bool>> Revoke(Guid deviceId, RevokeDeviceRequest? request, CancellationToken ct)
    {
        // A missing body and a null Reason both record the reason "revoked".
        await devices.RevokeAsync(deviceId, request?.Reason ?? "revoked", ct);
        return Done();
    }

    /// <summary>
    /// Anonymous: the only input is the enrollment code from the body, which is handed to the
    /// service as is.
    /// </summary>
    [AllowAnonymous, HttpPost("register")]
    public async Task<ApiResponse<RegisteredDeviceIdentity>> Register(DeviceRegistrationRequest request, CancellationToken ct) =>
        Envelope(await devices.RegisterAsync(request.EnrollmentCode, ct));

    /// <summary>Sin esquema Device: una credencial ya consumida debe llegar al servicio, que revoca el dispositivo.</summary>
    [AllowAnonymous, HttpPost("rotate")]
    public async Task<ApiResponse<RotatedDeviceCredential>> Rotate(CancellationToken ct)
    {
        var header = Request.Headers.Authorization.ToString();
        // The prefix test ignores case, so "device abc" is accepted too. A missing header reads as
        // an empty string and fails here; because the caller is anonymous, the filter answers 401.
        if (!header.StartsWith("Device ", StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("Se requiere la credencial Device.");
        }

        // Cuts off the seven-character prefix and trims the rest, so "Device  abc " passes "abc"
        // to the service.
        return Envelope(await devices.RotateAsync(header["Device ".Length..].Trim(), ct));
    }
}

/// <summary>
/// The class-level DeviceAccess policy guards Issue. The body carries a user's username and
/// password, which the issuance service checks.
/// </summary>
[Route("api/offline-authorizations"), Authorize(Policy = "DeviceAccess")]
public sealed class OfflineAuthorizationsController(IOfflineAuthorizationIssuanceService issuance) : ApiControllerBase
{
    [HttpPost]
    public async Task<ActionResult<ApiResponse<OfflineAuthorizationDto>>> Issue(OfflineAuthorizationRequestDto request, CancellationToken ct)
    {
        IssuedOfflineAuthorization issued;
        try
        {
            issued = await issuance.IssueAsync(request.Username, request.Password, ct);
        }
        catch (UnauthorizedAccessException exception)
        {
            // Caught here rather than in the filter so the 401 carries the X-Evvavo-Failure header
            // marking a refusal of the user's credentials. For an authenticated caller, the filter
            // would have answered 403 instead.
            Response.Headers["X-Evvavo-Failure"] = "user-denied";
            return Unauthorized(new ApiResponse<OfflineAuthorizationDto> { Message = exception.Message });
        }

        // Flattens the issued authorization (key id, algorithm, payload, signature) and the
        // subscriber, branch and user snapshots into one DTO. Source fields ending in Utc map to
        // DTO properties without the suffix.
        return Envelope(new OfflineAuthorizationDto
        {
            KeyId = issued.Authorization.KeyId,
            Algorithm = issued.Authorization.Algorithm,
            Payload = issued.Authorization.Payload,
            Signature = issued.Authorization.Signature,
            Subscriber = new BootstrapSubscriberDto
            {
                Id = issued.Subscriber.SubscriberId, Code = issued.Subscriber.Code, Name = issued.Subscriber.Name,
                TaxId = issued.Subscriber.TaxId, Email = issued.Subscriber.Email, Phone = issued.Subscriber.Phone,
                Plan = issued.Subscriber.Plan, SubscribedAt = issued.Subscriber.SubscribedAtUtc,
                ExpiresAt = issued.Subscriber.ExpiresAtUtc, CreatedAt = issued.Subscriber.CreatedAtUtc,
            },
            Branch = new BootstrapBranchDto
            {
                Id = issued.Branch.BranchId, Code = issued.Branch.Code, Name = issued.Branch.Name,
                Address = issued.Branch.Address, Phone = issued.Branch.Phone, CreatedAt = issued.Branch.CreatedAtUtc,
            },
            User = new BootstrapUserDto
            {
                Id = issued.User.UserId, Username = issued.User.Username, Email = issued.User.Email,
                FirstName = issued.User.FirstName, LastName = issued.User.LastName, BranchId = issued.User.BranchId,
                Role = issued.User.Role, CreatedAt = issued.User.CreatedAtUtc,
            },
        });
    }
}
