/*
 * Answers tenant, permission, user and device questions from the request's authenticated
 * principal. Every class goes through RequestClaims, which yields nothing when there is no
 * HttpContext or the identity is not authenticated, and which reads numeric claims as strictly
 * positive invariant integers. The user_type claim decides which answer applies. Both tenant and
 * device give a subscriber, only tenant gives a user identity and permissions, and only device
 * gives a device identity.
 */
using System.Globalization;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Infrastructure.Security;

/// <summary>Tenant de la petición: el suscriptor del JWT tenant o de la credencial Device.</summary>
public sealed class HttpTenantContext(IHttpContextAccessor accessor) : ITenantContext
{
    public int? CurrentSubscriberId
    {
        get
        {
            var user = RequestClaims.Authenticated(accessor);
            // Any other user_type, or a missing or non-positive subscriber_id, yields null.
            return user?.FindFirst("user_type")?.Value is "tenant" or "device" ? RequestClaims.PositiveInt(user, "subscriber_id") : null;
        }
    }
}

/// <summary>Permisos de la petición: los claims "permission" de un JWT tenant.</summary>
public sealed class HttpTenantPermissionEvaluator(IHttpContextAccessor accessor) : ITenantPermissionEvaluator
{
    /// <summary>
    /// Uses the handler's rule, so direct checks agree with permission policies, including the
    /// requirement that user_type be tenant.
    /// </summary>
    public bool IsGranted(string permission) =>
        RequestClaims.Authenticated(accessor) is { } user && PermissionAuthorizationHandler.IsGranted(user, permission);
}

public sealed class HttpTenantUserContext(IHttpContextAccessor accessor) : ITenantUserContext
{
    public TenantUserIdentity? Current
    {
        get
        {
            var user = RequestClaims.Authenticated(accessor);
            if (user?.FindFirst("user_type")?.Value != "tenant") return null;
            // NameIdentifier is tried first and "sub" second; "42" becomes 42, while "0" or "-3"
            // gives null and the whole identity becomes null.
            var userId = RequestClaims.PositiveInt(user, ClaimTypes.NameIdentifier) ?? RequestClaims.PositiveInt(user, "sub");
            var subscriberId = RequestClaims.PositiveInt(user, "subscriber_id");
            return userId is null || subscriberId is null
                ? null
                : new TenantUserIdentity(userId.Value, subscriberId.Value, RequestClaims.PositiveInt(user, "branch_id"));
        }
    }
}

/// <summary>Dispositivo autenticado por el esquema Device (ver DeviceAuthenticationHandler).</summary>
public sealed class HttpDeviceContext(IHttpContextAccessor accessor) : IDeviceContext
{
    public DeviceIdentity Current
    {
        get
        {
            var user = RequestClaims.Authenticated(accessor);
            // All five checks must pass, and both Guids must parse and be non-empty.
            if (user?.FindFirst("user_type")?.Value == "device"
                && Guid.TryParse(user.FindFirst("device_id")?.Value, out var deviceId) && deviceId != Guid.Empty
                && Guid.TryParse(user.FindFirst("device_credential_id")?.Value, out var credentialId) && credentialId != Guid.Empty
                && RequestClaims.PositiveInt(user, "subscriber_id") is { } subscriberId
                && RequestClaims.PositiveInt(user, "branch_id") is { } branchId)
                return new DeviceIdentity(deviceId, credentialId, subscriberId, branchId);
            // Unlike the other contexts, this one throws instead of returning null.
            throw new UnauthorizedAccessException("Se requiere una credencial Device vigente.");
        }
    }
}

internal static class RequestClaims
{
    public static ClaimsPrincipal? Authenticated(IHttpContextAccessor accessor) =>
        accessor.HttpContext?.User is { Identity.IsAuthenticated: true } user ? user : null;

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, so "+5", " 5" and "1,000" fail; "0"
    /// parses but fails value &gt; 0, and values beyond int range fail TryParse.
    /// </summary>
    public static int? PositiveInt(ClaimsPrincipal user, string claimType) =>
        int.TryParse(user.FindFirst(claimType)?.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : null;
}
