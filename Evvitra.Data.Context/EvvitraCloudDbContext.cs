/*
 * Cloud variant of the tenant-aware context, always on PostgreSQL: it builds the shared base
 * model, then attaches the UTC converter to each DateTime and nullable DateTime property in that
 * model.
 */
using Microsoft.EntityFrameworkCore;
using Evvitra.Business.Interfaces.Services;

namespace Evvitra.Data.Context;

public class EvvitraCloudDbContext : EvvitraDbContextBase
{
    public EvvitraCloudDbContext(
        DbContextOptions<EvvitraCloudDbContext> options,
        ITenantContext? tenantContext = null)
        : base(options, tenantContext)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base model must be built first so that entity types added by the configurations
        // exist before the DateTime scan.
        base.OnModelCreating(modelBuilder);

        // Nube solo usa PostgreSQL
        ConfigurePostgreSqlSpecifics(modelBuilder);
    }

    private void ConfigurePostgreSqlSpecifics(ModelBuilder modelBuilder)
    {
        // Configuraciones específicas de PostgreSQL para SaaS
        foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(entity => entity.GetProperties())
                     .Where(property => property.ClrType == typeof(DateTime) || property.ClrType == typeof(DateTime?)))
        {
            property.SetValueConverter(UtcDateTimeConverter);
        }
    }
}
