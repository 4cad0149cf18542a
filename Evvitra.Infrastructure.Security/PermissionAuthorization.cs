/*
 * Turns permission names into policy names and grants such a policy only to a tenant principal
 * that carries a matching "permission" claim. Other principals, including device ones, are never
 * granted it.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;

namespace Evvitra.Infrastructure.Security;

public static class PermissionPolicy
{
    /// <summary>
    /// A permission "x" becomes the policy "permission:x".
    /// </summary>
    public static string Name(string permission) => "permission:" + permission;
}

public sealed record PermissionRequirement(string Permission) : IAuthorizationRequirement;

/// <summary>Concede la política de un permiso al usuario tenant cuyo JWT lo incluye.</summary>
public sealed class PermissionAuthorizationHandler : AuthorizationHandler<PermissionRequirement>
{
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement)
    {
        // When there is no match, Fail is not called, so other handlers for the same requirement
        // can still succeed.
        if (IsGranted(context.User, requirement.Permission)) context.Succeed(requirement);
        return Task.CompletedTask;
    }

    internal static bool IsGranted(ClaimsPrincipal user, string permission) =>
        user.FindFirst("user_type")?.Value == "tenant" && user.HasClaim("permission", permission);
}
