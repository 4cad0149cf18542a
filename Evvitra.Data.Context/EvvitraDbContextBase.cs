/*
 * Shared EF Core context that ties tenant-owned entities to one subscriber. A query filter built
 * at model creation reads CurrentSubscriberId for each query, and each save checks that added,
 * modified or deleted tenant rows belong to that subscriber. The subscriber comes from the
 * injected tenant context unless an explicit scope overrides it; BeginExplicitTenantScope opens
 * the scope and disposing its handle closes it. Saves also reject changes to security audit
 * records and stamp creation and update times.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Entities;
using Evvitra.Data.Entities.Base;

namespace Evvitra.Data.Context;

public abstract class EvvitraDbContextBase : DbContext
{
    private readonly ITenantContext? _tenantContext;
    /// <summary>
    /// Set together by BeginExplicitTenantScope and cleared together by disposing its handle; the
    /// flag, not a null id, tells whether an override is active.
    /// </summary>
    private int? _explicitSubscriberId;
    private bool _explicitTenantScopeActive;

    protected EvvitraDbContextBase(
        DbContextOptions options,
        ITenantContext? tenantContext = null)
        : base(options)
    {
        _tenantContext = tenantContext;
    }

    /// <summary>Las fechas se guardan y se leen siempre como UTC.</summary>
    protected static ValueConverter<DateTime, DateTime> UtcDateTimeConverter { get; } = new(
        value => value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime(),
        value => DateTime.SpecifyKind(value, DateTimeKind.Utc));

    /// <summary>
    /// An active explicit scope wins over the tenant context; outside one, a context built without
    /// ITenantContext gives null, which hides all tenant rows and blocks tenant writes.
    /// </summary>
    public int? CurrentSubscriberId =>
        _explicitTenantScopeActive ? _explicitSubscriberId : _tenantContext?.CurrentSubscriberId;

    /// <summary>
    /// Arguments and nesting are checked before any state changes, so a rejected call leaves the
    /// current scope intact. Example: after BeginExplicitTenantScope(7), CurrentSubscriberId is 7
    /// until the handle is disposed; a second call before that throws, and so does 0, which the
    /// save check treats as an unset owner.
    /// </summary>
    internal IDisposable BeginExplicitTenantScope(int subscriberId)
    {
        if (subscriberId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(subscriberId));
        }

        if (_explicitTenantScopeActive)
        {
            throw new InvalidOperationException("Ya existe un alcance tenant explícito activo.");
        }

        _explicitSubscriberId = subscriberId;
        _explicitTenantScopeActive = true;
        return new ExplicitTenantScope(this);
    }

    // Tablas globales de administración SaaS
    public DbSet<Subscriber> Subscribers { get; set; } = null!;
    public DbSet<PlatformUser> PlatformUsers { get; set; } = null!;

    public DbSet<Branch> Branches { get; set; } = null!;
    public DbSet<Category> Categories { get; set; } = null!;
    public DbSet<Product> Products { get; set; } = null!;
    public DbSet<User> Users { get; set; } = null!;
    public DbSet<Customer> Customers { get; set; } = null!;

    // Inventario y Ventas
    public DbSet<Inventory> Inventories { get; set; } = null!;
    public DbSet<InventoryMovement> InventoryMovements { get; set; } = null!;
    public DbSet<Sale> Sales { get; set; } = null!;
    public DbSet<SaleDetail> SaleDetails { get; set; } = null!;
    public DbSet<SalePayment> SalePayments { get; set; } = null!;

    // Caja y Sincronización
    public DbSet<CashSession> CashSessions { get; set; } = null!;
    public DbSet<CashMovement> CashMovements { get; set; } = null!;
    public DbSet<SyncLog> SyncLogs { get; set; } = null!;
    public DbSet<SecurityAuditRecord> SecurityAuditEvents { get; set; } = null!;
    public DbSet<AuthenticationSession> AuthenticationSessions { get; set; } = null!;
    public DbSet<RefreshCredential> RefreshCredentials { get; set; } = null!;
    public DbSet<Device> Devices { get; set; } = null!;
    public DbSet<DeviceCredential> DeviceCredentials { get; set; } = null!;
    public DbSet<DeviceEnrollment> DeviceEnrollments { get; set; } = null!;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.HasDefaultSchema("tenants");
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(EvvitraDbContextBase).Assembly);

        // Otorgar filtros globales de consulta de forma dinámica
        ConfigureGlobalQueryFilters(modelBuilder);
        // Runs after the assembly configurations, so 18,2 replaces any decimal precision they set;
        // for example, a decimal price maps to numeric(18,2).
        ConfigureDecimalPrecision(modelBuilder);
    }

    public override int SaveChanges()
    {
        // Both checks throw before timestamps are set or anything is sent to the database.
        EnforceTenantWriteIsolation();
        EnforceSecurityAuditAppendOnly();
        UpdateAuditFields();
        return base.SaveChanges();
    }

    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        EnforceTenantWriteIsolation();
        EnforceSecurityAuditAppendOnly();
        UpdateAuditFields();
        return base.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Only the matching stamp is set: an added entity gets CreatedAt but keeps whatever UpdatedAt
    /// it carried, and deleted or unchanged entries are left alone.
    /// </summary>
    private void UpdateAuditFields()
    {
        var entries = ChangeTracker.Entries<BaseEntity>();
        foreach (var entry in entries)
        {
            if (entry.State == EntityState.Modified)
            {
                entry.Entity.UpdatedAt = DateTime.UtcNow;
            }
            else if (entry.State == EntityState.Added)
            {
                entry.Entity.CreatedAt = DateTime.UtcNow;
            }
        }
    }

    private void EnforceTenantWriteIsolation()
    {
        var modifiedTenantEntries = ChangeTracker
            .Entries<TenantEntity>()
            .Where(entry => entry.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .ToArray();

        // Saves that touch no tenant entities need no active tenant.
        if (modifiedTenantEntries.Length == 0)
        {
            return;
        }

        var currentSubscriberId = CurrentSubscriberId
            ?? throw new TenantIsolationException("No se puede escribir una entidad tenant sin un tenant activo.");

        foreach (var entry in modifiedTenantEntries)
        {
            // A new entity with SubscriberId 0 is treated as unset and given the active tenant.
            if (entry.State == EntityState.Added && entry.Entity.SubscriberId == 0)
            {
                entry.Entity.SubscriberId = currentSubscriberId;
            }

            // For modified and deleted rows the owner comes from the originally loaded value, so
            // reassigning SubscriberId cannot hide the row's real owner. Example with active
            // tenant 7: a row loaded as 5 fails on the original value even if set to 7, and a row
            // loaded as 7 but changed to 5 fails on the current value.
            var ownerId = entry.State == EntityState.Added
                ? entry.Entity.SubscriberId
                : entry.OriginalValues.GetValue<int>(nameof(TenantEntity.SubscriberId));

            if (ownerId != currentSubscriberId || entry.Entity.SubscriberId != currentSubscriberId)
            {
                throw new TenantIsolationException(
                    $"La entidad {entry.Metadata.ClrType.Name} no pertenece al tenant activo.");
            }
        }
    }

    private void EnforceSecurityAuditAppendOnly()
    {
        // Added records pass; any modified or deleted one fails the whole save.
        var modifiedAuditEntries = ChangeTracker
            .Entries<SecurityAuditRecord>()
            .Where(entry => entry.State is EntityState.Modified or EntityState.Deleted)
            .ToArray();

        if (modifiedAuditEntries.Length > 0)
        {
            throw new InvalidOperationException("La evidencia de seguridad es inmutable.");
        }
    }

    private void ConfigureGlobalQueryFilters(ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            var clrType = entityType.ClrType;

            // Builds e => CurrentSubscriberId.HasValue && (int?)e.SubscriberId ==
            // CurrentSubscriberId for each type deriving from TenantEntity; the property is read
            // through the context instance, so its value is taken when each query runs rather than
            // when the model is built.
            if (typeof(TenantEntity).IsAssignableFrom(clrType))
            {
                var parameter = Expression.Parameter(clrType, "e");
                var currentSubscriberId = Expression.Property(
                    Expression.Constant(this, typeof(EvvitraDbContextBase)),
                    nameof(CurrentSubscriberId));
                // Widening to int? lets Expression.Equal compare against the nullable property;
                // the HasValue test makes a null tenant match no rows.
                var entitySubscriberId = Expression.Convert(
                    Expression.Property(parameter, nameof(TenantEntity.SubscriberId)),
                    typeof(int?));
                var hasCurrentSubscriber = Expression.Property(
                    currentSubscriberId,
                    nameof(Nullable<int>.HasValue));
                var tenantMatchesFilter = Expression.Equal(entitySubscriberId, currentSubscriberId);

                var lambda = Expression.Lambda(Expression.AndAlso(hasCurrentSubscriber, tenantMatchesFilter), parameter);

                modelBuilder.Entity(clrType).HasQueryFilter(lambda);
            }
        }
    }

    private void ConfigureDecimalPrecision(ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            // Properties come from CLR reflection and are limited to writable decimal or nullable
            // decimal ones.
            var decimalProperties = entityType.ClrType
                .GetProperties()
                .Where(p => (p.PropertyType == typeof(decimal) || p.PropertyType == typeof(decimal?)) && p.CanWrite);

            foreach (var property in decimalProperties)
            {
                modelBuilder.Entity(entityType.Name)
                    .Property(property.Name)
                    .HasPrecision(18, 2);
            }
        }
    }

    private sealed class ExplicitTenantScope : IDisposable
    {
        private EvvitraDbContextBase? _owner;

        public ExplicitTenantScope(EvvitraDbContextBase owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            if (_owner is null)
            {
                return;
            }

            _owner._explicitSubscriberId = null;
            _owner._explicitTenantScopeActive = false;
            // Dropping the owner makes later Dispose calls no-ops, so a repeated dispose cannot
            // clear a scope opened afterwards.
            _owner = null;
        }
    }
}

/// <summary>
/// Derives from InvalidOperationException, so handlers for that type also catch tenant violations.
/// </summary>
public sealed class TenantIsolationException : InvalidOperationException
{
    public TenantIsolationException(string message) : base(message)
    {
    }
}
