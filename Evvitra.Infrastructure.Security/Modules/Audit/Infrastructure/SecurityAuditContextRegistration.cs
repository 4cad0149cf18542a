/*
 * Registers the HTTP-based audit context per scope, together with the context accessor it reads
 * from.
 */
using Microsoft.Extensions.DependencyInjection;
using Evvitra.Modules.Audit.Application;

namespace Evvitra.Modules.Audit.Infrastructure;

public static class SecurityAuditContextRegistration
{
    public static IServiceCollection AddApiSecurityAuditContext(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        services.AddScoped<ISecurityAuditContext, HttpSecurityAuditContext>();
        return services;
    }
}
