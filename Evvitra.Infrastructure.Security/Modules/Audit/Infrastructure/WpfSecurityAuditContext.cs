/*
 * A desktop audit context that reports a System actor with a fixed id and user agent, and no
 * subscriber, branch, device or address.
 */
using Microsoft.Extensions.DependencyInjection;
using Evvitra.Modules.Audit.Application;

namespace Evvitra.Modules.Audit.Infrastructure;

public sealed class WpfSecurityAuditContext : ISecurityAuditContext
{
    /// <summary>
    /// The property is evaluated on every read, so each snapshot gets its own new correlation id.
    /// </summary>
    public SecurityAuditContextSnapshot Current => new(
        SecurityAuditActorKind.System,
        "evvavo-wpf",
        null,
        null,
        null,
        Guid.NewGuid().ToString("N"),
        null,
        "Evvavo WPF");
}

public static class WpfSecurityAuditContextRegistration
{
    public static Microsoft.Extensions.DependencyInjection.IServiceCollection AddWpfSecurityAuditContext(this Microsoft.Extensions.DependencyInjection.IServiceCollection services) =>
        services.AddScoped<ISecurityAuditContext, WpfSecurityAuditContext>();
}
