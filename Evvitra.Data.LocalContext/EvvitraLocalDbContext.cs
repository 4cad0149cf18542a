/*
 * Adapts the shared base context to SQLite by running the base model setup and then attaching a
 * converter to each DateTime and nullable DateTime property of every entity type.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Evvitra.Data.Context;
using Evvitra.Business.Interfaces.Services;

namespace Evvitra.Data.LocalContext
{
    public class EvvitraLocalDbContext : EvvitraDbContextBase
    {
        /// <summary>
        /// The tenant context is optional; the design-time factory builds this context without one.
        /// </summary>
        public EvvitraLocalDbContext(
            DbContextOptions<EvvitraLocalDbContext> options,
            ITenantContext? tenantContext = null
        )
            : base(options, tenantContext) { }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The base setup must run first so that the entity types it registers exist when the
            // loop reads them.
            base.OnModelCreating(modelBuilder);

            ConfigureSqliteSpecifics(modelBuilder);
        }

        private void ConfigureSqliteSpecifics(ModelBuilder modelBuilder)
        {
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                // The entity's CLR properties are found by reflection, so DateTime CreatedAt and
                // DateTime? DeletedAt both match, while a DateTimeOffset property does not.
                var dateTimeProperties = entityType
                    .ClrType.GetProperties()
                    .Where(p =>
                        p.PropertyType == typeof(DateTime)
                        || p.PropertyType == typeof(DateTime?)
                    );

                foreach (var property in dateTimeProperties)
                {
                    // The property is addressed by name and gets UtcDateTimeConverter, which comes
                    // from the base context.
                    modelBuilder.Entity(entityType.ClrType).Property(property.Name).HasConversion(UtcDateTimeConverter);
                }
            }
        }
    }
}
