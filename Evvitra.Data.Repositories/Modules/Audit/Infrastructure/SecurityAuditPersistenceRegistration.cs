/*
 * Registers the security audit sink and transaction as scoped services, so each scope gets its own
 * instances.
 */
using Microsoft.Extensions.DependencyInjection;
using Evvitra.Modules.Audit.Application;

namespace Evvitra.Modules.Audit.Infrastructure;

public static class SecurityAuditPersistenceRegistration
{
    public static IServiceCollection AddSecurityAuditPersistence(this IServiceCollection services) =>
        services.AddScoped<ISecurityAuditSink, SecurityAuditSink>()
            .AddScoped<ISecurityAuditTransaction, SecurityAuditTransaction>();
}
