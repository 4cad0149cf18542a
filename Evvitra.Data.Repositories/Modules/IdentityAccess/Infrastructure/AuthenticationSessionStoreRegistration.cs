/*
 * Registers the authentication session store so that resolving IAuthenticationSessionStore yields
 * AuthenticationSessionStore.
 */
using Microsoft.Extensions.DependencyInjection;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Modules.IdentityAccess.Infrastructure;

public static class AuthenticationSessionStoreRegistration
{
    public static IServiceCollection AddAuthenticationSessionStore(this IServiceCollection services)
    {
        // Scoped lifetime shares one store instance within each service scope, and returning the
        // collection lets registrations chain.
        return services.AddScoped<IAuthenticationSessionStore, AuthenticationSessionStore>();
    }
}
