/*
 * Registers the identity access module by chaining its application and infrastructure
 * registrations with WPF-specific security audit context and tenant context registrations, then
 * returns the same collection for further chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using Evvitra.Modules.Audit.Infrastructure;
using Evvitra.Modules.IdentityAccess.Application;
using Evvitra.Modules.IdentityAccess.Infrastructure;
using Evvitra.Infrastructure.Security;

namespace Evvitra.UI.Orchestration.Modules;

public static class IdentityAccessModuleRegistration
{
    public static IServiceCollection AddIdentityAccessModule(this IServiceCollection services)
    {
        return services
            .AddIdentityAccessApplication()
            .AddIdentityAccessInfrastructure()
            .AddWpfSecurityAuditContext()
            .AddWpfTenantContext();
    }
}
