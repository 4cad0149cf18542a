/*
 * Builds the security-audit snapshot of who is acting, from the current HTTP context. With no HTTP
 * context the actor is System. Otherwise the user_type claim of an authenticated principal maps to
 * User, Platform or Device, and anything else, including unauthenticated callers, is Anonymous.
 * Subscriber, branch and device ids come from claims only for non-anonymous actors, alongside the
 * correlation id, remote IP and user agent.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Evvitra.Modules.Audit.Application;

namespace Evvitra.Modules.Audit.Infrastructure;

public sealed class HttpSecurityAuditContext(IHttpContextAccessor httpContextAccessor) : ISecurityAuditContext
{
    public SecurityAuditContextSnapshot Current
    {
        get
        {
            var context = httpContextAccessor.HttpContext;
            if (context is null)
                return new SecurityAuditContextSnapshot(
                    SecurityAuditActorKind.System,
                    null,
                    null,
                    null,
                    null,
                    CorrelationId(null),
                    null,
                    null);

            var principal = context.User;
            var principalType = principal.Identity?.IsAuthenticated == true
                ? principal.FindFirst("user_type")?.Value
                : null;
            var actorKind = principalType switch
            {
                "tenant" => SecurityAuditActorKind.User,
                "platform" => SecurityAuditActorKind.Platform,
                "device" => SecurityAuditActorKind.Device,
                _ => SecurityAuditActorKind.Anonymous
            };
            // User and Platform actors are identified by NameIdentifier or sub, Device actors by
            // device_id, and Anonymous actors get no id.
            var actorId = actorKind is SecurityAuditActorKind.User or SecurityAuditActorKind.Platform
                ? principal.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? principal.FindFirst("sub")?.Value
                : actorKind == SecurityAuditActorKind.Device ? principal.FindFirst("device_id")?.Value : null;
            var isAuthenticatedActor = actorKind != SecurityAuditActorKind.Anonymous;
            return new SecurityAuditContextSnapshot(
                actorKind,
                actorId,
                isAuthenticatedActor ? PositiveInt(principal.FindFirst("subscriber_id")?.Value) : null,
                isAuthenticatedActor ? PositiveInt(principal.FindFirst("branch_id")?.Value) : null,
                isAuthenticatedActor ? NonEmptyGuid(principal.FindFirst("device_id")?.Value) : null,
                CorrelationId(context.TraceIdentifier),
                context.Connection.RemoteIpAddress?.ToString(),
                context.Request.Headers.UserAgent.ToString());
        }
    }

    /// <summary>
    /// Unparsable, zero or negative values become null, so "0" or "-3" is never recorded as an id.
    /// </summary>
    private static int? PositiveInt(string? value) => int.TryParse(value, out var number) && number > 0 ? number : null;

    private static Guid? NonEmptyGuid(string? value) => Guid.TryParse(value, out var guid) && guid != Guid.Empty ? guid : null;

    /// <summary>
    /// Uses the request trace identifier if it is present, else the current Activity's trace id,
    /// else a new Guid in N format.
    /// </summary>
    private static string CorrelationId(string? traceIdentifier) =>
        string.IsNullOrWhiteSpace(traceIdentifier) ? System.Diagnostics.Activity.Current?.TraceId.ToString() ?? Guid.NewGuid().ToString("N") : traceIdentifier;
}
