/*
 * Extension methods that register the identity and access services in the dependency injection
 * container, one group per method. Each method returns the same collection, so the calls can be
 * chained.
 */
using Microsoft.Extensions.DependencyInjection;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Business.Services.Implementation;

namespace Evvitra.Modules.IdentityAccess.Application;

public static class IdentityAccessApplicationModule
{
    public static IServiceCollection AddIdentityAccessApplication(
        this IServiceCollection services)
    {
        // All of these are scoped, so each scope, such as a request, gets its own instance.
        services.AddScoped<IUserManagementService, UserManagementService>();
        services.AddScoped<IPlatformAuthService, PlatformAuthService>();
        return services;
    }

    public static IServiceCollection AddOnlineSessionApplication(this IServiceCollection services)
    {
        services.AddScoped<IOnlineSessionService, OnlineSessionService>();
        return services;
    }

    public static IServiceCollection AddDeviceIdentityApplication(
        this IServiceCollection services)
    {
        // DeviceIdentityService is resolved with its constructor dependencies, which must be
        // registered elsewhere in the container.
        services.AddScoped<IDeviceIdentityService, DeviceIdentityService>();
        return services;
    }

    public static IServiceCollection AddOfflineAuthorizationIssuanceApplication(
        this IServiceCollection services)
    {
        services.AddScoped<IOfflineAuthorizationIssuanceService, OfflineAuthorizationIssuanceService>();
        return services;
    }
}
