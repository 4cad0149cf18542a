/*
 * Groups service registrations into chainable IServiceCollection extension methods, each
 * forwarding to a registration method from another layer and returning the collection.
 * AddUiInfrastructure composes them in a fixed order: SQLite context, repositories and stores,
 * unit of work, identity access module, then business services. Sync registration is separate and
 * needs explicit settings.
 */
using Microsoft.Extensions.DependencyInjection;
using Evvitra.Business.Services;
using Evvitra.Data.LocalContext;
using Evvitra.Data.Repositories;
using Evvitra.Infrastructure.Sync;
using Evvitra.Modules.Audit.Infrastructure;
using Evvitra.Modules.IdentityAccess.Infrastructure;
using Evvitra.UI.Orchestration.Modules;

namespace Evvitra.UI.Orchestration;

public static class DependencyInjectionExtensions
{
    /// <summary>
    /// The connection string goes unchanged to ConfigureSqlite, with no checks here.
    /// </summary>
    public static IServiceCollection AddUiDbContext(this IServiceCollection services, string connectionString)
    {
        return services.ConfigureSqlite(connectionString);
    }

    public static IServiceCollection AddUiDataRepositories(this IServiceCollection services)
    {
        return services
            .AddDataRepositories()
            .AddSecurityAuditPersistence()
            .AddInstalledTenantCredentialLookup()
            .AddLocalIdentityProfileStore();
    }

    public static IServiceCollection AddUiUnitOfWork(this IServiceCollection services)
    {
        return services.AddUnitOfWork();
    }

    public static IServiceCollection AddUiBusinessServices(this IServiceCollection services)
    {
        return services.AddBusinessServices();
    }

    public static IServiceCollection AddUiSyncService(this IServiceCollection services, SyncSettings settings)
    {
        return services.AddSyncService(settings);
    }

    /// <summary>
    /// Each call returns the same collection, so every step adds to one container, in the order of
    /// the chain.
    /// </summary>
    public static IServiceCollection AddUiInfrastructure(this IServiceCollection services, string connectionString)
    {
        return services
            .AddUiDbContext(connectionString)
            .AddUiDataRepositories()
            .AddUiUnitOfWork()
            .AddIdentityAccessModule()
            .AddUiBusinessServices();
    }
}
