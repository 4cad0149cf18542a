/*
 * Checks the data layer in two ways. SchemaTests migrates the schema, stores at least one row of
 * every entity, and reads them all back; it runs once on PostgreSQL and once on SQLite through
 * CreateContext. TenantIsolationAndRepositoryTests uses SQLite to check that the tenant filter
 * governs reads and writes, that audit records cannot change, and that two repository queries load
 * what they should. In both, contexts share one TestTenant, whose current subscriber is set by
 * Seed.TenantAsync.
 */
using Microsoft.EntityFrameworkCore;
using Evvitra.Data.Context;
using Evvitra.Data.Entities;
using Evvitra.Data.Enums;
using Evvitra.Data.Repositories;
using Evvitra.Tests.Support;

namespace Evvitra.Tests.Data;

/// <summary>
/// xUnit runs the inherited test once for each concrete subclass, and each subclass supplies its
/// provider through CreateContext.
/// </summary>
public abstract class SchemaTests
{
    protected abstract EvvitraDbContextBase CreateContext(TestTenant tenant);

    [Fact]
    public async Task Migrations_create_the_whole_model_and_every_entity_round_trips()
    {
        var tenant = new TestTenant();
        await using (var db = CreateContext(tenant))
        {
            await db.Database.MigrateAsync();
            // No migration may remain pending after MigrateAsync.
            Assert.Empty(await db.Database.GetPendingMigrationsAsync());
            var user = await Seed.TenantAsync(db, tenant, "A");
            var product = await Seed.ProductAsync(db, "P1", 12.5m);
            // The inventory, session, sale and device all use the branch of the seeded user.
            var inventory = new Inventory { Product = product, BranchId = user.BranchId!.Value, CurrentStock = 5 };
            var session = new CashSession
            {
                SessionNumber = "CS-1", BranchId = user.BranchId.Value, User = user, OpenedAt = DateTime.UtcNow,
                InitialCash = 100m, Status = CashSessionStatus.Open,
                Movements = { new CashMovement { Amount = 5m, Reason = "fondo" } },
            };
            var sale = new Sale
            {
                SaleNumber = "V-1", BranchId = user.BranchId.Value, User = user, CashSession = session,
                Customer = new Customer { Code = "C1", Name = "Cliente" }, SaleDate = DateTime.UtcNow,
                Total = 12.5m, Status = SaleStatus.Completed,
                Details = { new SaleDetail { Product = product, Quantity = 1, UnitPrice = 12.5m, Total = 12.5m } },
                Payments = { new SalePayment { Amount = 12.5m, PaymentMethod = PaymentMethod.Cash, ReceivedAt = DateTime.UtcNow } },
            };
            var device = new Device
            {
                DeviceId = Guid.NewGuid(), BranchId = user.BranchId.Value, Name = "Caja 1", IsActive = true, RegisteredByUserId = user.Id,
                Credentials = { new DeviceCredential { CredentialId = Guid.NewGuid(), SecretHash = new string('a', 64), ExpiresAtUtc = DateTime.UtcNow.AddDays(1) } },
            };
            // The single SaveChangesAsync below stores the whole graph, including the children
            // added through navigation collections.
            db.AddRange(inventory, session, sale, device, new SyncLog { EntityType = "sales", Direction = "up" });
            db.Add(new InventoryMovement { Inventory = inventory, User = user, MovementType = InventoryMovementType.Purchase, Quantity = 5, StockAfter = 5 });
            db.Add(new DeviceEnrollment
            {
                EnrollmentId = Guid.NewGuid(), BranchId = user.BranchId.Value, RequestedByUser = user, DeviceName = "Caja 2",
                SecretHash = new string('b', 64), ExpiresAtUtc = DateTime.UtcNow.AddMinutes(30),
            });
            db.Add(new AuthenticationSession
            {
                SessionId = Guid.NewGuid(), User = user, ExpiresAtUtc = DateTime.UtcNow.AddDays(1),
                RefreshCredentials = { new RefreshCredential { CredentialId = Guid.NewGuid(), SecretHash = new string('c', 64), ExpiresAtUtc = DateTime.UtcNow.AddDays(1) } },
            });
            db.Add(new PlatformUser { Username = "root", PasswordHash = "x", FullName = "Root", Role = "PlatformAdmin", IsActive = true });
            db.Add(new SecurityAuditRecord { OccurredAtUtc = DateTime.UtcNow, EventType = "test", Outcome = "Succeeded", ActorKind = "System", CorrelationId = "c" });
            await db.SaveChangesAsync();
        }

        await using (var db = CreateContext(tenant))
        {
            // Every entity type in the model must have at least one stored row, so adding an
            // entity without seeding it here makes this test fail.
            foreach (var entityType in db.Model.GetEntityTypes())
            {
                // Type.EmptyTypes selects the parameterless Set method, which is made generic for
                // each CLR type so each table can be queried by reflection.
                var set = (IQueryable<object>)typeof(DbContext).GetMethod(nameof(DbContext.Set), Type.EmptyTypes)!
                    .MakeGenericMethod(entityType.ClrType).Invoke(db, null)!;
                Assert.True(set.Any(), entityType.ClrType.Name + " no se conservó.");
            }

            var product = await db.Products.Include(p => p.Inventories).SingleAsync();
            Assert.Equal(12.5m, product.UnitPrice);
            // ReservedStock is not set here; with CurrentStock 5, AvailableStock must also be 5
            // (the branch-stock test shows 7 − 2 = 5).
            Assert.Equal(5, product.Inventories.Single().AvailableStock);
            // The stored date must come back as UTC from both providers.
            Assert.Equal(DateTimeKind.Utc, (await db.Sales.SingleAsync()).SaleDate.Kind);
        }
    }
}

/// <summary>
/// xUnit makes a new instance for each test and calls InitializeAsync before it and DisposeAsync
/// after, so each run gets its own PostgreSQL database.
/// </summary>
public sealed class PostgresSchemaTests : SchemaTests, IAsyncLifetime
{
    private readonly PostgresDatabase _database = new();
    protected override EvvitraDbContextBase CreateContext(TestTenant tenant) => _database.CreateContext(tenant);
    public Task InitializeAsync() => _database.InitializeAsync();
    public Task DisposeAsync() => _database.DisposeAsync();
}

/// <summary>
/// Each test instance gets its own SQLite database, which is released through Dispose.
/// </summary>
public sealed class SqliteSchemaTests : SchemaTests, IDisposable
{
    private readonly SqliteDatabase _database = new();
    protected override EvvitraDbContextBase CreateContext(TestTenant tenant) => _database.CreateContext(tenant);
    public void Dispose() => _database.Dispose();
}

/// <summary>
/// Every context created here shares _tenant, so changing its current subscriber affects all of
/// them at once.
/// </summary>
public sealed class TenantIsolationAndRepositoryTests : IDisposable
{
    private readonly SqliteDatabase _database = new();
    private readonly TestTenant _tenant = new();

    /// <summary>
    /// Each call returns a new migrated context, and the caller disposes it.
    /// </summary>
    private async Task<EvvitraDbContextBase> MigratedAsync()
    {
        var db = _database.CreateContext(_tenant);
        await db.Database.MigrateAsync();
        return db;
    }

    [Fact]
    public async Task A_tenant_reads_and_writes_only_its_own_rows()
    {
        await using var db = await MigratedAsync();
        var userB = await Seed.TenantAsync(db, _tenant, "B");
        await Seed.ProductAsync(db, "PB");
        // Seeding A last leaves A as the current subscriber, as the assertion below confirms,
        // while the product PB belongs to B.
        var userA = await Seed.TenantAsync(db, _tenant, "A");
        // The tracker is cleared so the reads below go through the query filter and not through
        // entities already tracked.
        db.ChangeTracker.Clear();

        Assert.Equal(userA.SubscriberId, _tenant.CurrentSubscriberId);
        Assert.Empty(await db.Products.ToListAsync());
        Assert.Equal("user-A", (await db.Users.SingleAsync()).Username);

        // IgnoreQueryFilters can read B's product, but saving a change to it is still refused.
        var foreign = await db.Products.IgnoreQueryFilters().SingleAsync();
        foreign.Name = "robado";
        await Assert.ThrowsAsync<TenantIsolationException>(() => db.SaveChangesAsync());
        // The rejected change is dropped so that it does not fail the next save as well.
        db.ChangeTracker.Clear();

        db.Categories.Add(new Category { Name = "ajena", SubscriberId = userB.SubscriberId });
        await Assert.ThrowsAsync<TenantIsolationException>(() => db.SaveChangesAsync());
        db.ChangeTracker.Clear();

        // With no current subscriber, no tenant rows are visible and an insert without a
        // subscriber is refused.
        _tenant.CurrentSubscriberId = null;
        Assert.Empty(await db.Users.ToListAsync());
        db.Categories.Add(new Category { Name = "sin tenant" });
        await Assert.ThrowsAsync<TenantIsolationException>(() => db.SaveChangesAsync());
    }

    [Fact]
    public async Task Security_audit_records_refuse_update_and_delete()
    {
        await using var db = await MigratedAsync();
        var record = new SecurityAuditRecord { OccurredAtUtc = DateTime.UtcNow, EventType = "x", Outcome = "Denied", ActorKind = "Anonymous", CorrelationId = "c" };
        db.SecurityAuditEvents.Add(record);
        await db.SaveChangesAsync();

        record.Reason = "cambiado";
        // Once saved, an audit record refuses both a change and, below, a delete.
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.SaveChangesAsync());
        // The entry marked Modified by the failed update is switched to Deleted directly.
        db.Entry(record).State = EntityState.Deleted;
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.SaveChangesAsync());
    }

    [Fact]
    public async Task Branch_stock_lists_inventoriable_products_with_and_without_inventory_rows()
    {
        await using var db = await MigratedAsync();
        var user = await Seed.TenantAsync(db, _tenant, "A");
        var stocked = await Seed.ProductAsync(db, "P1");
        var unstocked = await Seed.ProductAsync(db, "P2");
        await Seed.ProductAsync(db, "SERV", inventoriable: false);
        // P2's only inventory row belongs to this other branch, and SERV is not inventoriable, so
        // it must not be listed.
        var otherBranch = new Branch { Code = "B2", Name = "Norte", IsActive = true };
        db.AddRange(
            new Inventory { Product = stocked, BranchId = user.BranchId!.Value, CurrentStock = 7, ReservedStock = 2 },
            new Inventory { Product = unstocked, Branch = otherBranch, CurrentStock = 50 });
        await db.SaveChangesAsync();

        var rows = (await new InventoryRepository(db).GetAllInventoriableByBranchAsync(user.BranchId.Value)).ToList();

        // The codes are sorted before comparing, so the check does not depend on the order the
        // repository returns.
        Assert.Equal(["P1", "P2"], rows.Select(r => r.Product.Code).Order());
        Assert.Equal(5, rows.Single(r => r.Product.Code == "P1").Inventory!.AvailableStock);
        // P2 is listed even though it has no inventory row in this branch, with a null Inventory.
        Assert.Null(rows.Single(r => r.Product.Code == "P2").Inventory);
    }

    [Fact]
    public async Task Active_cash_session_comes_with_its_sales_and_payments()
    {
        await using var db = await MigratedAsync();
        var user = await Seed.TenantAsync(db, _tenant, "A");
        var branchId = user.BranchId!.Value;
        // CS-1 is closed, so only CS-2 counts as the active session.
        db.CashSessions.Add(new CashSession { SessionNumber = "CS-1", BranchId = branchId, User = user, Status = CashSessionStatus.Closed });
        db.CashSessions.Add(new CashSession
        {
            SessionNumber = "CS-2", BranchId = branchId, User = user, Status = CashSessionStatus.Open,
            Sales = { new Sale { SaleNumber = "V-1", BranchId = branchId, User = user, Payments = { new SalePayment { Amount = 30m } } } },
        });
        await db.SaveChangesAsync();
        // The tracker is cleared so the sales and payments must be loaded by the repository query
        // itself, not linked up from entities already tracked.
        db.ChangeTracker.Clear();

        var active = await new CashSessionRepository(db).GetActiveByBranchAsync(branchId);

        Assert.Equal("CS-2", active!.SessionNumber);
        Assert.Equal(30m, active.Sales.Single().Payments.Single().Amount);
    }

    public void Dispose() => _database.Dispose();
}
