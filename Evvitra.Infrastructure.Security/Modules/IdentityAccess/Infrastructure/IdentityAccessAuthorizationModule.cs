/*
 * Sets up authorization for the identity module. It registers a permission handler and a fallback
 * policy that demands an authenticated user. It adds role policies split by the user_type claim, a
 * device policy, and one policy per tenant permission. Each role policy pairs a user_type value
 * with a set of roles, so a platform user whose role name matches a tenant role still fails the
 * tenant policies.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Modules.IdentityAccess.Infrastructure;

public static class IdentityAccessAuthorizationModule
{
    public static IServiceCollection AddIdentityAccessAuthorization(this IServiceCollection services)
    {
        // Registered as an IAuthorizationHandler so the authorization service runs it for the
        // PermissionRequirement instances that the per-permission policies below add.
        services.AddScoped<IAuthorizationHandler, Evvitra.Infrastructure.Security.PermissionAuthorizationHandler>();
        services.AddAuthorization(options =>
        {
            // The fallback applies to any endpoint that has no authorization metadata of its own,
            // so such endpoints reject anonymous callers unless they explicitly allow anonymous
            // access.
            options.FallbackPolicy = new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build();
            options.AddPolicy("PlatformAccess", policy => policy.RequireAuthenticatedUser()
                .RequireClaim("user_type", "platform")
                .RequireRole("PlatformAdmin", "Support"));
            options.AddPolicy("PlatformAdmin", policy => policy.RequireAuthenticatedUser()
                .RequireClaim("user_type", "platform")
                .RequireRole("PlatformAdmin"));
            options.AddPolicy("TenantAccess", policy => policy.RequireAuthenticatedUser()
                .RequireClaim("user_type", "tenant")
                .RequireRole("Admin", "Manager", "Cashier", "Warehouse"));
            options.AddPolicy("TenantManagement", policy => policy.RequireAuthenticatedUser()
                .RequireClaim("user_type", "tenant")
                .RequireRole("Admin", "Manager"));
            options.AddPolicy("TenantAdmin", policy => policy.RequireAuthenticatedUser()
                .RequireClaim("user_type", "tenant")
                .RequireRole("Admin"));
            // This policy authenticates only through the "Device" scheme, and each of the last
            // four claims must be present, with any value.
            options.AddPolicy("DeviceAccess", policy => policy
                .AddAuthenticationSchemes("Device")
                .RequireAuthenticatedUser()
                .RequireClaim("user_type", "device")
                .RequireClaim("device_id")
                .RequireClaim("device_credential_id")
                .RequireClaim("subscriber_id")
                .RequireClaim("branch_id"));
            // Each permission gets its own policy, named through PermissionPolicy.Name, which
            // pairs the name with a single PermissionRequirement.
            foreach (var permission in TenantPermissions.All)
                options.AddPolicy(Evvitra.Infrastructure.Security.PermissionPolicy.Name(permission), policy =>
                    policy.RequireAuthenticatedUser().AddRequirements(new Evvitra.Infrastructure.Security.PermissionRequirement(permission)));
        });
        return services;
    }
}
