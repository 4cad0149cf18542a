/*
 * Three registration helpers for identity services: one for the session, clock and password
 * hashing, one for bearer token issuing and validation, and one for per-request device and tenant
 * user contexts. IUtcClock is registered by two of them, both times as SystemUtcClock, so calling
 * both adds two descriptors of the same type.
 */
using Microsoft.Extensions.DependencyInjection;
using Evvitra.Infrastructure.Security;
using Evvitra.Modules.IdentityAccess.Application;
using Evvitra.Business.Interfaces.Services;

namespace Evvitra.Modules.IdentityAccess.Infrastructure;

public static class IdentityAccessInfrastructureModule
{
    public static IServiceCollection AddIdentityAccessInfrastructure(this IServiceCollection services)
    {
        // A singleton, so one session context instance is shared by every request and scope.
        services.AddSingleton<ISessionContext, InMemorySessionContext>();
        services.AddSingleton<IUtcClock, SystemUtcClock>();
        services.AddScoped<IPasswordHasher, BCryptPasswordHasher>();
        return services;
    }

    public static IServiceCollection AddApiAuthenticationTokenInfrastructure(this IServiceCollection services)
    {
        services.AddSingleton<IUtcClock, SystemUtcClock>();
        services.AddSingleton<IAuthenticationSessionLifetime, AuthenticationSessionLifetime>();
        services.AddSingleton<IRefreshTokenProtector, RefreshTokenProtector>();
        services.AddSingleton<JwtTokenService>();
        // Resolves IAccessTokenIssuer to the same JwtTokenService singleton instead of building a
        // second instance.
        services.AddSingleton<IAccessTokenIssuer>(provider => provider.GetRequiredService<JwtTokenService>());
        services.AddScoped<BearerSessionValidator>();
        return services;
    }

    public static IServiceCollection AddApiDeviceIdentityInfrastructure(this IServiceCollection services)
    {
        services.AddSingleton<IDeviceSecretProtector, DeviceSecretProtector>();
        services.AddSingleton<IDeviceIdentityLifetime, DeviceIdentityLifetime>();
        services.AddScoped<ITenantUserContext, HttpTenantUserContext>();
        services.AddScoped<IDeviceContext, HttpDeviceContext>();
        return services;
    }
}
