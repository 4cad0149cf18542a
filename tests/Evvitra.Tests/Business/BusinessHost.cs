/*
 * Composes the desktop services over a fresh SQLite file, or the API services over a PostgreSQL
 * test database, with the same registration methods the program uses, then migrates the schema
 * before returning. Tests resolve services through Get, and each call opens its own scope, which
 * the host keeps until disposal. Desktop tests sign in by seeding a tenant and calling Login on
 * the session context. API tests set the request principal through Act, using the principals built
 * by Tenant, Platform and Device. DisposeAsync releases the scopes, then the provider, then the
 * database or file.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Business.Services;
using Evvitra.Data.Context;
using Evvitra.Data.Entities;
using Evvitra.Data.Enums;
using Evvitra.Data.LocalContext;
using Evvitra.Data.Models.DTOs;
using Evvitra.Data.Repositories;
using Evvitra.Infrastructure.Security;
using Evvitra.Modules.Audit.Infrastructure;
using Evvitra.Modules.IdentityAccess.Application;
using Evvitra.Modules.IdentityAccess.Infrastructure;
using Evvitra.Modules.Platform.Application;
using Evvitra.Modules.Platform.Infrastructure;
using Evvitra.Tests.Support;

namespace Evvitra.Tests.Business;

/// <summary>
/// El escritorio (SQLite en un archivo temporal) o la API (PostgreSQL) compuestos con sus métodos de registro;
/// cada <see cref="Get{T}"/> sale de un alcance nuevo, como una pantalla o una petición.
/// </summary>
public sealed class BusinessHost : IAsyncDisposable
{
    /// <summary>
    /// Holds every scope opened by Get, so that the services it handed out stay usable until
    /// DisposeAsync disposes them all.
    /// </summary>
    private readonly List<IServiceScope> _scopes = [];
    /// <summary>
    /// Exactly one of this field and _sqlitePath is non-null, depending on the factory used, and
    /// DisposeAsync uses that to decide what to tear down.
    /// </summary>
    private readonly PostgresDatabase? _postgres;
    private readonly string? _sqlitePath;

    private BusinessHost(PostgresDatabase? postgres, string? sqlitePath)
    {
        _postgres = postgres;
        _sqlitePath = sqlitePath;
    }

    /// <summary>
    /// Assigned by the factories right after construction. It is null until the factory has built
    /// the provider, so nothing should touch it before DesktopAsync or ApiAsync returns.
    /// </summary>
    public ServiceProvider Services { get; private set; } = null!;

    public static async Task<BusinessHost> DesktopAsync()
    {
        // A GUID in "N" format gives each host its own database file, so tests running in parallel
        // never share a SQLite database.
        var host = new BusinessHost(null, Path.Combine(Path.GetTempPath(), $"evvitra-{Guid.NewGuid():N}.db"));
        host.Services = new ServiceCollection()
            .ConfigureSqlite($"Data Source={host._sqlitePath}")
            .AddDataRepositories().AddUnitOfWork().AddSecurityAuditPersistence().AddBusinessServices()
            .AddSecurityServices().AddWpfTenantContext().AddWpfSecurityAuditContext()
            .BuildServiceProvider();
        // The migration runs through a scope taken from Get, before the host is returned, so every
        // test starts on the complete schema.
        await host.Get<EvvitraDbContextBase>().Database.MigrateAsync();
        return host;
    }

    public static async Task<BusinessHost> ApiAsync()
    {
        var postgres = new PostgresDatabase();
        // The database must be initialized before its ConnectionString is read during composition
        // below.
        await postgres.InitializeAsync();
        // A new P-256 key is made per host, and its PKCS#8 export is stored as a base64 string in
        // configuration. Disposing the ECDsa object at the end of the method does not affect the
        // string copy.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // These in-memory settings feed both the IConfiguration singleton and the registration
        // methods that take the configuration as an argument.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Jwt:Key"] = new string('k', 48), ["Jwt:Issuer"] = "evvitra", ["Jwt:Audience"] = "evvitra-api",
            ["OfflineAuthorization:SigningKeyId"] = "test-key",
            ["OfflineAuthorization:SigningPrivateKeyPkcs8Base64"] = Convert.ToBase64String(key.ExportPkcs8PrivateKey()),
        }).Build();
        // The host is created first so that Services can be assigned once the provider has been
        // built.
        var host = new BusinessHost(postgres, null);
        host.Services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(configuration)
            .ConfigurePostgreSql(postgres.ConnectionString)
            .AddApiTenantContext(configuration).AddApiAuthenticationTokenInfrastructure().AddApiDeviceIdentityInfrastructure()
            .AddApiOfflineAuthorizationInfrastructure(configuration).AddApiSecurityAuditContext()
            .AddAuthenticationSessionStore().AddSecurityAuditPersistence().AddOnlineSessionApplication()
            .AddDeviceIdentityApplication().AddOfflineAuthorizationIssuanceApplication().AddPlatformApplication()
            .AddSecurityServices().AddDataRepositories().AddUnitOfWork().AddBusinessServices().AddIdentityAccessApplication()
            .AddScoped<IDeviceIdentityStore, DeviceIdentityStore>()
            .AddScoped<ITenantCredentialLookup, TenantCredentialLookup>()
            .AddScoped<IOfflineAuthorizationSubjectStore, OfflineAuthorizationSubjectStore>()
            .AddScoped<IPlatformTenantAccess, PlatformTenantAccess>()
            .BuildServiceProvider();
        // This is the same migration step as in the desktop host, here run against PostgreSQL.
        await host.Get<EvvitraDbContextBase>().Database.MigrateAsync();
        return host;
    }

    public T Get<T>() where T : notnull
    {
        // Each call makes a new scope, so two Get calls never share a scoped service such as the
        // database context, just as two screens or two requests would not; singletons are still
        // shared.
        var scope = Services.CreateScope();
        _scopes.Add(scope);
        return scope.ServiceProvider.GetRequiredService<T>();
    }

    /// <summary>Escritorio: siembra un suscriptor con sucursal y usuario, y deja a ese usuario con sesión.</summary>
    public async Task<User> SignInAsync(string code, UserRole role)
    {
        // Seeding uses its own TestTenant and a context built directly on the same file, not the
        // container's tenant context.
        var tenant = new TestTenant();
        // The seeding context is disposed when the method ends, after Login has run.
        await using var db = new EvvitraLocalDbContext(
            new DbContextOptionsBuilder<EvvitraLocalDbContext>().UseSqlite($"Data Source={_sqlitePath}").Options, tenant);
        var user = await Seed.TenantAsync(db, tenant, code, role);
        // Login comes after seeding so that the session carries the ids of the user that was
        // actually stored.
        Login(user, role);
        return user;
    }

    /// <summary>
    /// The session context is resolved from the root provider, not through Get. The tests rely on a
    /// later Login here changing what services from later Get calls see. Only FirstName is copied
    /// into FullName.
    /// </summary>
    public void Login(User user, UserRole role) => Services.GetRequiredService<ISessionContext>().Login(new LoggedUserDto
    {
        Id = user.Id, Username = user.Username, FullName = user.FirstName, Role = role,
        BranchId = user.BranchId, SubscriberId = user.SubscriberId,
    });

    /// <summary>API: la petición en curso la hace este usuario (null: anónima).</summary>
    public void Act(ClaimsPrincipal? user) =>
        Services.GetRequiredService<IHttpContextAccessor>().HttpContext =
            new DefaultHttpContext { User = user ?? new ClaimsPrincipal(new ClaimsIdentity()) };

    /// <summary>
    /// The "Bearer" authentication type makes the identity authenticated, and each permission of
    /// the role in PredefinedRolePermissions.For becomes its own "permission" claim.
    /// </summary>
    public static ClaimsPrincipal Tenant(TenantCredential c) => Principal("Bearer",
        [
            new("sub", c.UserId.ToString()), new("user_type", "tenant"), new("subscriber_id", c.SubscriberId.ToString()),
            new("branch_id", c.BranchId.ToString()!), new("role", c.Role.ToString()),
            .. PredefinedRolePermissions.For(c.Role).Select(p => new Claim("permission", p)),
        ]);

    /// <summary>
    /// A platform principal carries only the subject and the user type, with no subscriber or
    /// branch claims.
    /// </summary>
    public static ClaimsPrincipal Platform(int id) =>
        Principal("AdminCookie", [new("sub", id.ToString()), new("user_type", "platform")]);

    /// <summary>
    /// A device principal has no "sub" claim; it is identified by its device id and credential id,
    /// along with the subscriber and branch claims.
    /// </summary>
    public static ClaimsPrincipal Device(DeviceIdentity d) => Principal("Device",
        [
            new("user_type", "device"), new("device_id", d.DeviceId.ToString()), new("device_credential_id", d.CredentialId.ToString()),
            new("subscriber_id", d.SubscriberId.ToString()), new("branch_id", d.BranchId.ToString()),
        ]);

    /// <summary>
    /// Passing the scheme as the authentication type is what makes IsAuthenticated true, whereas
    /// the empty ClaimsIdentity used by Act for null stays anonymous.
    /// </summary>
    private static ClaimsPrincipal Principal(string scheme, Claim[] claims) => new(new ClaimsIdentity(claims, scheme));

    public async ValueTask DisposeAsync()
    {
        // Scopes are disposed before the provider that created them, and the database is dropped
        // only after both are gone.
        foreach (var scope in _scopes) scope.Dispose();
        await Services.DisposeAsync();
        if (_postgres is not null) await _postgres.DisposeAsync();
        // An API host has no local file to remove.
        if (_sqlitePath is null) return;
        // Pooled SQLite connections can keep the file open, which can make the delete below fail.
        SqliteConnection.ClearAllPools();
        File.Delete(_sqlitePath);
    }
}
