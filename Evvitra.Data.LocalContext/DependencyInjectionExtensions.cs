/*
 * Registers the SQLite-backed context so that code asking the container for EvvitraDbContextBase
 * receives an EvvitraLocalDbContext built from the given connection string.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Evvitra.Data.Context;

namespace Evvitra.Data.LocalContext
{
    public static class DependencyInjectionExtensions
    {
        public static IServiceCollection ConfigureSqlite(this IServiceCollection services, string connectionString)
        {
            // The migrations assembly is the same one the design-time factory names, so the
            // runtime and the EF tooling use the same migrations.
            services.AddDbContext<EvvitraDbContextBase, EvvitraLocalDbContext>(options =>
                options.UseSqlite(connectionString, b =>
                    b.MigrationsAssembly("Evvitra.Data.LocalContext")
                )
            );
            return services;
        }
    }
}
