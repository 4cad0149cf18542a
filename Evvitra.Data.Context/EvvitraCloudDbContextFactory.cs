/*
 * Builds the cloud context for EF design-time tools outside dependency injection, so no tenant
 * context is passed and CurrentSubscriberId stays null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Evvitra.Business.Interfaces.Services;

namespace Evvitra.Data.Context;

public class EvvitraCloudDbContextFactory : IDesignTimeDbContextFactory<EvvitraCloudDbContext>
{
    public EvvitraCloudDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<EvvitraCloudDbContext>();

        var connectionString = Environment.GetEnvironmentVariable("EVVAVO_CLOUD_CONNECTION")
            ?? throw new InvalidOperationException(
                "EVVAVO_CLOUD_CONNECTION es obligatoria para ejecutar herramientas EF.");

        // The history table and schema must match the runtime registration so tools and the
        // application read the same migration history; this builder also names the migrations
        // assembly.
        optionsBuilder.UseNpgsql(
            connectionString,
            b => b
                .MigrationsAssembly("Evvitra.Data.Context")
                .MigrationsHistoryTable("__ef_migrations_history", "tenants"))
            .UseSnakeCaseNamingConvention();

        return new EvvitraCloudDbContext(optionsBuilder.Options);
    }
}
