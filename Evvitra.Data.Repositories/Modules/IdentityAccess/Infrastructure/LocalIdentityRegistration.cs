/*
 * Registers the local identity profile store and the installed tenant credential lookup as scoped
 * services, one extension method each, so a host can add either one alone.
 */
using Microsoft.Extensions.DependencyInjection;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Modules.IdentityAccess.Infrastructure;

public static class LocalIdentityRegistration
{
    public static IServiceCollection AddLocalIdentityProfileStore(this IServiceCollection services)
        => services.AddScoped<ILocalIdentityProfileStore, LocalIdentityProfileStore>();

    public static IServiceCollection AddInstalledTenantCredentialLookup(this IServiceCollection services)
        => services.AddScoped<ITenantCredentialLookup, TenantCredentialLookup>();
}
