/*
 * Seeds a real PostgreSQL database, then reads it through a context with no tenant, testing the
 * credential lookup across tenants and the offline subject lookup. A new database is created and
 * disposed for each test instance through IAsyncLifetime. Seeding leaves "user-A" in two tenants,
 * so the lookup reports ambiguity. The offline subject is then matched by the device's subscriber
 * and credential as well as the username.
 */
using Microsoft.EntityFrameworkCore;
using Evvitra.Data.Entities;
using Evvitra.Data.Enums;
using Evvitra.Modules.IdentityAccess.Application;
using Evvitra.Modules.IdentityAccess.Infrastructure;
using Evvitra.Tests.Support;

namespace Evvitra.Tests.Security;

public sealed class IdentityStoreTests : IAsyncLifetime
{
    private readonly PostgresDatabase _database = new();

    public Task InitializeAsync() => _database.InitializeAsync();

    public Task DisposeAsync() => _database.DisposeAsync();

    [Fact]
    public async Task Credential_lookup_and_offline_subject_stay_within_the_right_tenant()
    {
        var tenant = new TestTenant();
        DeviceIdentity device;
        int tenantB;
        // The seeding context is bound to TestTenant, whose current subscriber changes to B once
        // Seed.TenantAsync seeds B.
        await using (var db = _database.CreateContext(tenant))
        {
            await db.Database.MigrateAsync();
            var userA = await Seed.TenantAsync(db, tenant, "A", UserRole.Cashier, "hash-a");
            // One active device with one credential in user-A's branch, expiring a day later.
            var registered = new Device
            {
                DeviceId = Guid.NewGuid(), BranchId = userA.BranchId!.Value, Name = "Caja 1", IsActive = true, RegisteredByUserId = userA.Id,
                Credentials = { new DeviceCredential { CredentialId = Guid.NewGuid(), SecretHash = new string('a', 64), ExpiresAtUtc = DateTime.UtcNow.AddDays(1) } },
            };
            db.Devices.Add(registered);
            await db.SaveChangesAsync();
            // Built from the stored values, with the seeded user's subscriber, for the offline
            // lookups below.
            device = new DeviceIdentity(registered.DeviceId, registered.Credentials.Single().CredentialId, userA.SubscriberId, registered.BranchId);

            await Seed.TenantAsync(db, tenant, "B", UserRole.Manager);
            tenantB = tenant.CurrentSubscriberId!.Value;
            // Added while the tenant points at B, so the username "user-A" now exists in two
            // tenants.
            db.Users.Add(new User { Username = "user-A", Email = "otra@example.com", FirstName = "Otra", LastName = "A", Role = UserRole.Admin, IsActive = true });
            await db.SaveChangesAsync();
        }

        // No tenant is set here, so both lookups search every tenant.
        await using var store = _database.CreateContext();
        var lookup = new TenantCredentialLookup(store);
        // The name found in two tenants throws, an unknown name gives null, and user-B resolves to
        // tenant B.
        await Assert.ThrowsAsync<TenantCredentialAmbiguousException>(() => lookup.FindAsync("user-A"));
        Assert.Null(await lookup.FindAsync("nadie"));
        var found = await lookup.FindAsync("user-B");
        Assert.Equal(("user-B", tenantB, UserRole.Manager, true, true, true), (found!.Username, found.SubscriberId, found.Role, found.UserIsActive, found.SubscriberIsApproved, found.SubscriberIsActive));

        var subjects = new OfflineAuthorizationSubjectStore(store);
        var subject = await subjects.FindAsync(device, "user-A");
        Assert.NotNull(subject);
        Assert.Equal((device.DeviceId, device.CredentialId, device.SubscriberId, device.BranchId, "hash-a", UserRole.Cashier, device.BranchId, true, true),
            (subject.DeviceId, subject.CredentialId, subject.SubscriberId, subject.BranchId, subject.PasswordHash, subject.Role, subject.UserBranchId, subject.CredentialIsActive, subject.BranchIsActive));
        Assert.Equal(("A", "Matriz A", "Ana"), (subject.SubscriberCode, subject.BranchName, subject.FirstName));

        // user-B belongs to another tenant, and the device copies made with "with" change only the
        // subscriber or the credential; each gives null.
        Assert.Null(await subjects.FindAsync(device, "user-B"));
        Assert.Null(await subjects.FindAsync(device with { SubscriberId = tenantB }, "user-A"));
        Assert.Null(await subjects.FindAsync(device with { CredentialId = Guid.NewGuid() }, "user-A"));
    }
}
