/*
 * Registers the cloud PostgreSQL context so that requests for the abstract base context resolve to
 * the cloud subclass, with snake_case names and the migrations history table kept in the tenants
 * schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Evvitra.Data.Context;

public static class DependencyInjectionExtensions
{
    public static IServiceCollection ConfigurePostgreSql(
        this IServiceCollection services,
        string connectionString)
    {
        services.AddDbContext<EvvitraDbContextBase, EvvitraCloudDbContext>(options =>
        {
            options
                .UseNpgsql(connectionString, b => b.MigrationsHistoryTable("__ef_migrations_history", "tenants"))
                .UseSnakeCaseNamingConvention();
        });

        return services;
    }
}
