/*
 * Composes the desktop client's services against the API running in the same process, then drives
 * them through device activation, online and offline sign-in, and catalog and sale sync. Each test
 * calls StartDesktopAsync to get a scope with a fresh shared-cache in-memory SQLite database. It
 * then creates an approved tenant through the API and enrolls the device with a code issued by
 * that tenant's admin. The clock, the credential store, the offline-authorization store and the
 * _offline flag are fields registered or captured into the container. Flipping them mid-test
 * changes what the client sees on its next call.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Context;
using Evvitra.Data.Enums;
using Evvitra.Data.Models.DTOs;
using Evvitra.Infrastructure.Sync;
using Evvitra.Modules.IdentityAccess.Application;
using Evvitra.Modules.IdentityAccess.Infrastructure;
using Evvitra.Tests.Api;
using Evvitra.UI.Orchestration;

namespace Evvitra.Tests.Desktop;

/// <summary>La caja compuesta como en App (Evvitra.UI, Evvitra.Infrastructure.Sync y Evvitra.Infrastructure.Security) contra la API en el mismo proceso.</summary>
public sealed class DesktopClientTests(ApiFactory api) : IClassFixture<ApiFactory>, IDisposable
{
    /// <summary>
    /// Every connection opened with this string reaches the same named in-memory database, and the
    /// GUID gives each class instance its own database.
    /// </summary>
    private readonly string _localDatabase = $"Data Source=file:desk{Guid.NewGuid():N}?mode=memory&cache=shared";
    /// <summary>
    /// An in-memory SQLite database is dropped when its last connection closes, so this connection
    /// stays open to keep the migrated schema and data alive between the DbContext's own
    /// short-lived connections.
    /// </summary>
    private SqliteConnection? _keepAlive;
    /// <summary>
    /// The clock and both stores are registered as singletons below, so the test can set the time
    /// and inspect what the client wrote.
    /// </summary>
    private readonly TestClock _clock = new();
    private readonly MemoryDeviceCredentialStore _credentials = new();
    private readonly MemoryOfflineAuthorizationStore _authorizations = new();
    /// <summary>
    /// Read through a closure on every HTTP request, so setting it takes effect on the client's
    /// next call without rebuilding the container.
    /// </summary>
    private bool _offline;

    private async Task<IServiceScope> StartDesktopAsync()
    {
        // Publishes the API's signing public key, Base64 SubjectPublicKeyInfo, under
        // OfflineAuthorization:PublicKeys for the offline-authorization infrastructure.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["OfflineAuthorization:PublicKeys:evvavo-1"] = Convert.ToBase64String(api.SigningKey.ExportSubjectPublicKeyInfo()),
        }).Build();
        // The test doubles are added after the Add* extensions, and dependency injection resolves
        // the last registration of a service type, so these replace any clock or stores those
        // extensions register.
        var services = new ServiceCollection()
            .AddUiInfrastructure(_localDatabase)
            .AddUiSyncService(new SyncSettings { ApiBaseUrl = api.Server.BaseAddress.ToString() })
            .AddWpfOfflineAuthorizationInfrastructure(configuration)
            .AddLogging()
            .AddSingleton<IUtcClock>(_clock)
            .AddSingleton<ILocalDeviceCredentialStore>(_credentials)
            .AddSingleton<ILocalOfflineAuthorizationStore>(_authorizations);
        // Applies to every named HttpClient: the primary handler forwards to the test server's
        // in-memory handler, so all API traffic stays in process and can be cut with _offline.
        services.ConfigureAll<HttpClientFactoryOptions>(options => options.HttpMessageHandlerBuilderActions.Add(
            builder => builder.PrimaryHandler = new NetworkHandler(api.Server.CreateHandler(), () => _offline)));
        var scope = services.BuildServiceProvider().CreateScope();
        // The connection is opened before migrating so the database outlives the DbContext's
        // connection.
        _keepAlive ??= new SqliteConnection(_localDatabase);
        await _keepAlive.OpenAsync();
        // Creates the local schema in the empty in-memory database.
        await scope.ServiceProvider.GetRequiredService<EvvitraDbContextBase>().Database.MigrateAsync();
        return scope;
    }

    /// <summary>
    /// Returns the tenant admin's client and the id of its branch; Single throws unless the API
    /// lists exactly one branch.
    /// </summary>
    private async Task<(HttpClient Admin, int BranchId)> TenantAsync(string code)
    {
        var (admin, _) = await api.ApprovedTenantAsync(code);
        return (admin, (await admin.GetDataAsync<List<BranchDto>>("api/branches")).Single().Id);
    }

    /// <summary>
    /// The admin issues an enrollment code for the branch over the API, and the desktop redeems it,
    /// which fills the device credential store.
    /// </summary>
    private static async Task ActivateAsync(IServiceProvider desktop, HttpClient admin, int branchId)
    {
        var enrollment = await admin.PostDataAsync<IssuedDeviceEnrollment>("api/devices/enrollments", new { branchId, deviceName = "Caja" });
        await desktop.GetRequiredService<IDeviceProvisioningService>().RegisterAsync(enrollment.EnrollmentCode);
    }

    [Fact]
    public async Task The_device_is_activated_with_a_code_made_through_the_api()
    {
        using var desktop = await StartDesktopAsync();
        var (admin, branchId) = await TenantAsync("D1");
        var provisioning = desktop.ServiceProvider.GetRequiredService<IDeviceProvisioningService>();
        // Before enrollment the credential store is empty, and provisioning reports that
        // enrollment is needed.
        Assert.True(await provisioning.CheckRequiresEnrollmentAsync());

        await ActivateAsync(desktop.ServiceProvider, admin, branchId);
        // Captured before rotation so the rotated credential can be compared with it.
        var registered = await _credentials.ReadAsync();
        await provisioning.RotateAsync();

        Assert.False(await provisioning.CheckRequiresEnrollmentAsync());
        // Rotation keeps the device id and branch but replaces the secret.
        Assert.Equal((registered!.DeviceId, branchId), (_credentials.Current!.DeviceId, _credentials.Current.BranchId));
        Assert.NotEqual(registered.Credential, _credentials.Current.Credential);
    }

    [Fact]
    public async Task Sign_in_works_online_then_offline_and_refuses_bad_password_foreign_device_and_clock_rollback()
    {
        using var desktop = await StartDesktopAsync();
        var (admin, branchId) = await TenantAsync("D2");
        await ActivateAsync(desktop.ServiceProvider, admin, branchId);
        var auth = desktop.ServiceProvider.GetRequiredService<IAuthService>();
        var session = desktop.ServiceProvider.GetRequiredService<ISessionContext>();

        // The offline attempts later in this test come after this online login for the same user.
        var online = await auth.LoginAsync("admin-D2", "Clave-D2");
        Assert.Equal((UserRole.Admin, branchId), (online!.Role, online.BranchId));
        await Assert.ThrowsAnyAsync<UnauthorizedAccessException>(() => auth.LoginAsync("admin-D2", "mala"));

        // From here every request throws HttpRequestException, so the next login must succeed
        // without the API and return the same user id.
        _offline = true;
        auth.Logout();
        Assert.Equal(online.Id, (await auth.LoginAsync("admin-D2", "Clave-D2"))!.Id);
        Assert.True(session.IsAuthenticated);
        await Assert.ThrowsAnyAsync<UnauthorizedAccessException>(() => auth.LoginAsync("admin-D2", "mala"));

        // Sets the clock one hour behind real time, behind times already observed; sign-in must
        // fail, and resetting Fixed to null restores the system clock.
        _clock.Fixed = DateTime.UtcNow.AddHours(-1);
        await Assert.ThrowsAnyAsync<UnauthorizedAccessException>(() => auth.LoginAsync("admin-D2", "Clave-D2"));
        _clock.Fixed = null;

        // Back online the user logs in again and the device enrolls a second time. The
        // authorization still stored for the user was obtained before re-enrollment. Offline login
        // then fails, and the client deletes that entry.
        _offline = false;
        await auth.LoginAsync("admin-D2", "Clave-D2");
        await ActivateAsync(desktop.ServiceProvider, admin, branchId);
        _offline = true;
        Assert.NotNull(await _authorizations.ReadAsync("admin-D2"));
        await Assert.ThrowsAnyAsync<UnauthorizedAccessException>(() => auth.LoginAsync("admin-D2", "Clave-D2"));
        Assert.Null(await _authorizations.ReadAsync("admin-D2"));
    }

    [Fact]
    public async Task Sync_downloads_the_catalog_and_uploads_a_confirmed_sale_once()
    {
        using var desktop = await StartDesktopAsync();
        var (admin, branchId) = await TenantAsync("D8");
        // The cloud catalog gets one category and one product, matching the (1, 1, 0) counts of
        // the first sync.
        var category = await admin.PostDataAsync<CategoryDto>("api/categories", new CategoryDto { Name = "Abarrotes" });
        await admin.PostDataAsync<ProductDto>("api/products", new CreateProductDto
        {
            Code = "ARROZ", Name = "Arroz", CategoryId = category.Id, UnitPrice = 20m, Cost = 12m, MaxStock = 10,
        });
        await ActivateAsync(desktop.ServiceProvider, admin, branchId);
        var services = desktop.ServiceProvider;
        await services.GetRequiredService<IAuthService>().LoginAsync("admin-D8", "Clave-D8");
        var sync = services.GetRequiredService<ISyncService>();

        var first = await sync.SyncAllAsync();
        Assert.True(first.IsSuccess, string.Join("; ", first.Errors));
        Assert.Equal((1, 1, 0), (first.CategoriesSynced, first.ProductsSynced, first.SalesUploaded));

        // A cash session is opened before any sale is made.
        await services.GetRequiredService<ICashSessionService>().OpenSessionAsync(new OpenCashSessionDto { InitialCash = 100m });
        var sales = services.GetRequiredService<ISaleService>();
        // Each sale is created, given one line with BypassInventory set, paid in cash for exactly
        // its total, then confirmed.
        async Task<SaleDto> SellAsync(int productId, int quantity)
        {
            var sale = await sales.CreateSaleAsync(new CreateSaleDto());
            sale = await sales.AddDetailAsync(sale.Id, new AddSaleDetailDto { ProductId = productId, Quantity = quantity, BypassInventory = true });
            await sales.AddPaymentAsync(sale.Id, new AddSalePaymentDto { PaymentMethod = PaymentMethod.Cash, Amount = sale.Total });
            return await sales.ConfirmSaleAsync(sale.Id);
        }
        var product = await services.GetRequiredService<IProductService>().GetProductByCodeAsync("ARROZ");
        var sale = await SellAsync(product!.Id, 2);

        // The first upload sends the one confirmed sale; the second finds nothing pending, so a
        // sale is uploaded only once.
        Assert.Equal(1, await sync.UploadPendingSalesAsync());
        Assert.Equal(0, await sync.UploadPendingSalesAsync());
        await using var cloud = api.CreateDbContext();
        // IgnoreQueryFilters lets this context, with no tenant set, find the sale by its number.
        var uploaded = await cloud.Sales.IgnoreQueryFilters().SingleAsync(s => s.SaleNumber == sale.SaleNumber);
        Assert.Equal((branchId, sale.Total), (uploaded.BranchId, uploaded.Total));

        // This product exists only in the local database, so the server has no match for it.
        var local = await services.GetRequiredService<IProductService>().CreateProductAsync(new CreateProductDto
        {
            Code = "LOCAL", Name = "Sólo en caja", CategoryId = category.Id, UnitPrice = 5m, Cost = 3m, MaxStock = 10,
        });
        await SellAsync(local.Id, 1);
        // The earlier sale is not counted again, and the sale of the local-only product fails,
        // giving 0 uploaded and 1 failed.
        var summary = await sync.SyncAllAsync();
        Assert.Equal((0, 1), (summary.SalesUploaded, summary.SalesFailed));
    }

    /// <summary>
    /// Closing the keep-alive connection releases the in-memory database.
    /// </summary>
    public void Dispose() => _keepAlive?.Dispose();

    /// <summary>
    /// Simulates lost connectivity: while offline() is true, each request throws
    /// HttpRequestException instead of reaching the test server.
    /// </summary>
    private sealed class NetworkHandler(HttpMessageHandler server, Func<bool> offline) : DelegatingHandler(server)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            offline() ? throw new HttpRequestException("Sin conexión.") : base.SendAsync(request, cancellationToken);
    }
}

/// <summary>Reloj de la prueba: el del sistema salvo que la prueba fije otro instante.</summary>
public sealed class TestClock : IUtcClock
{
    public DateTime? Fixed { get; set; }
    /// <summary>
    /// With Fixed null the clock follows the system time.
    /// </summary>
    public DateTime UtcNow => Fixed ?? DateTime.UtcNow;
}

/// <summary>Sustituye al almacén DPAPI de la credencial Device, que sólo existe en Windows.</summary>
public sealed class MemoryDeviceCredentialStore : ILocalDeviceCredentialStore
{
    /// <summary>
    /// Holds one credential at a time: WriteAsync replaces it, DeleteAsync clears it, and Exists
    /// reflects whether one is held.
    /// </summary>
    public LocalDeviceCredential? Current { get; private set; }
    public bool Exists => Current is not null;
    public Task<LocalDeviceCredential?> ReadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Current);
    public Task WriteAsync(LocalDeviceCredential credential, CancellationToken cancellationToken = default) => Task.FromResult(Current = credential);
    public Task DeleteAsync(CancellationToken cancellationToken = default) => Task.FromResult(Current = null);
}

/// <summary>Sustituye al almacén DPAPI de autorizaciones offline, que sólo existe en Windows.</summary>
public sealed class MemoryOfflineAuthorizationStore : ILocalOfflineAuthorizationStore
{
    /// <summary>
    /// Keyed by username with the default case-sensitive string comparison; UpsertAsync overwrites,
    /// and ReadAsync gives null for an unknown user.
    /// </summary>
    private readonly Dictionary<string, OfflineAuthorizationEnvelope> _items = new();
    private DateTime? _lastTrusted;
    public Task<OfflineAuthorizationEnvelope?> ReadAsync(string username, CancellationToken cancellationToken = default) =>
        Task.FromResult(_items.GetValueOrDefault(username));
    public Task UpsertAsync(string username, OfflineAuthorizationEnvelope authorization, CancellationToken cancellationToken = default) =>
        Task.FromResult(_items[username] = authorization);
    public Task DeleteAsync(string username, CancellationToken cancellationToken = default) => Task.FromResult(_items.Remove(username));
    public Task DeleteAllAsync(CancellationToken cancellationToken = default) { _items.Clear(); return Task.CompletedTask; }
    public Task<DateTime?> ReadLastTrustedUtcAsync(CancellationToken cancellationToken = default) => Task.FromResult(_lastTrusted);
    /// <summary>
    /// The stored time only moves forward; for example, with 10:00 stored, 09:00 is ignored and
    /// 11:00 replaces it.
    /// </summary>
    public Task AdvanceLastTrustedUtcAsync(DateTime observedUtc, CancellationToken cancellationToken = default)
    {
        if (_lastTrusted is null || observedUtc > _lastTrusted) _lastTrusted = observedUtc;
        return Task.CompletedTask;
    }
}
