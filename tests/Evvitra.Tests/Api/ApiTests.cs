/*
 * End-to-end HTTP tests that share one ApiFactory host and database through IClassFixture, with
 * each test using its own tenant code (CH, SE, PE, DV, PL). They cover sign-up through device
 * sales upload with auditing, and the platform's form-based subscriber administration. They also
 * check single-use refresh tokens and logout, the mapping of permission and service errors to
 * status codes, and device credential rotation and revocation. Outcomes are checked through
 * responses and, where needed, directly in the database.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Evvitra.Data.Enums;
using Evvitra.Data.Models.DTOs;
using Evvitra.Modules.IdentityAccess.Application;
using Evvitra.Modules.IdentityAccess.Infrastructure;

namespace Evvitra.Tests.Api;

public sealed class ApiTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    [Fact]
    public async Task Sign_up_to_sales_upload_works_over_http_and_every_step_is_audited()
    {
        var (admin, subscriber) = await api.ApprovedTenantAsync("CH");
        // A freshly approved subscriber has exactly one branch, so Single succeeds.
        var branch = (await admin.GetDataAsync<List<BranchDto>>("api/branches")).Single();
        var category = await admin.PostDataAsync<CategoryDto>("api/categories", new CategoryDto { Name = "Bebidas" });
        var product = await admin.PostDataAsync<ProductDto>("api/products", new CreateProductDto
        {
            Code = "AGUA", Name = "Agua", CategoryId = category.Id, UnitPrice = 10m, Cost = 5m, MaxStock = 10,
        });
        var (device, identity) = await api.RegisteredDeviceAsync(admin, branch.Id);

        // The device client, authenticated only by its Device header, requests an offline
        // authorization with the admin's password.
        var issued = await device.PostDataAsync<OfflineAuthorizationDto>("api/offline-authorizations",
            new OfflineAuthorizationRequestDto { Username = "admin-CH", Password = "Clave-CH" });
        // The verifier knows only the factory's public key under a fixed key id, so a successful
        // TryVerify shows the API signed with that key.
        using var verifier = new EcdsaOfflineAuthorizationVerifier(
            new Dictionary<string, string> { ["evvavo-1"] = api.SigningKey.ExportSubjectPublicKeyInfoPem() }, new OfflineAuthorizationCodec());
        Assert.True(verifier.TryVerify(new(issued.KeyId, issued.Algorithm, issued.Payload, issued.Signature), out var payload));
        // The signed payload names the device that registered, and the issued user belongs to that
        // branch with the Admin role.
        Assert.Equal((identity.DeviceId, branch.Id, UserRole.Admin), (payload!.DeviceId, issued.User.BranchId, issued.User.Role));

        var catalog = await device.GetDataAsync<CatalogDto>("api/sync/catalog");
        Assert.Equal(("Bebidas", "AGUA"), (catalog.Categories.Single().Name, catalog.Products.Single().Code));

        var sale = new SyncSaleUploadDto
        {
            SaleNumber = "V-CH-1", UserId = issued.User.Id, SaleDate = DateTime.UtcNow, SubTotal = 10m, Total = 10m,
            Status = SaleStatus.Completed, Details = [new() { ProductId = product.Id, Quantity = 1, UnitPrice = 10m }],
            Payments = [new() { PaymentMethod = PaymentMethod.Cash, Amount = 10m, ReceivedAt = DateTime.UtcNow }],
        };
        // The same sale twice in one batch and once more in a later batch all report success,
        // while only one row is stored below, so repeated uploads are accepted without duplicating
        // the sale.
        var first = await device.PostDataAsync<List<SyncItemResultDto>>("api/sync/sales", new[] { sale, sale });
        var again = await device.PostDataAsync<List<SyncItemResultDto>>("api/sync/sales", new[] { sale });
        // A product id that does not exist makes that item fail, yet the request itself still
        // succeeds, as PostDataAsync asserts.
        var foreign = await device.PostDataAsync<List<SyncItemResultDto>>("api/sync/sales",
            new[] { new SyncSaleUploadDto { SaleNumber = "V-X", UserId = issued.User.Id, Details = [new() { ProductId = 999_999, Quantity = 1 }] } });
        Assert.All(first.Concat(again), result => Assert.True(result.Success));
        Assert.False(foreign.Single().Success);

        await using var db = api.CreateDbContext();
        // Query filters are bypassed and the sale is found by subscriber id; SingleAsync would
        // fail if the repeated uploads had stored duplicates.
        var stored = await db.Sales.IgnoreQueryFilters().Include(s => s.Details).SingleAsync(s => s.SubscriberId == subscriber.Id);
        Assert.Equal((branch.Id, 10m, 1), (stored.BranchId, stored.Total, stored.Details.Count));
        // Only succeeded events are gathered, across every tenant in the shared database, and each
        // listed type must appear at least once.
        var events = await db.SecurityAuditEvents.Where(e => e.Outcome == "Succeeded").Select(e => e.EventType).ToListAsync();
        Assert.Subset(events.ToHashSet(), new HashSet<string>
        {
            "user.create", "platform.cross_tenant_operation", "session.login", "device.enrollment_create",
            "device.register", "offline_authorization.issue",
        });
    }

    [Fact]
    public async Task Platform_administration_signs_in_and_manages_subscribers()
    {
        // Redirects are not followed, so the redirect from the root page to /login can be checked.
        var anonymous = api.CreateClient(new() { AllowAutoRedirect = false });
        Assert.Equal("/login", (await anonymous.GetAsync("/")).Headers.Location?.AbsolutePath);
        // A wrong password answers with the login page showing an error text.
        var denied = await anonymous.PostAsync("/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "root", ["password"] = "mala" }));
        Assert.Contains("Credenciales", await denied.Content.ReadAsStringAsync());

        var platform = api.PlatformClient();
        var form = new Dictionary<string, string> { ["Code"] = "PL", ["Name"] = "Plataforma", ["TaxId"] = "R", ["Email"] = "p@x.com", ["Phone"] = "1", ["Plan"] = "Professional" };
        (await platform.PostAsync("/suscriptores/nuevo", new FormUrlEncodedContent(form))).EnsureSuccessOrRedirect();
        // Posting the same form a second time is refused with a code-in-use message.
        Assert.Contains("en uso", await (await platform.PostAsync("/suscriptores/nuevo", new FormUrlEncodedContent(form))).Content.ReadAsStringAsync());
        await using var db = api.CreateDbContext();
        var id = (await db.Subscribers.SingleAsync(s => s.Code == "PL")).Id;
        Assert.Contains("Pendientes", await platform.GetStringAsync("/"));

        // The edit sets a new name with IsActive true, and the deactivate step that follows wins,
        // so the check expects the new name, the unchanged plan and an inactive subscriber.
        form["Name"] = "Plataforma 2";
        form["IsApproved"] = "false";
        form["IsActive"] = "true";
        (await platform.PostAsync($"/suscriptores/{id}/editar", new FormUrlEncodedContent(form))).EnsureSuccessOrRedirect();
        (await platform.PostAsync($"/suscriptores/{id}/desactivar", null)).EnsureSuccessOrRedirect();
        // Clearing the tracker forces a reload, so the entity tracked earlier does not hide the
        // changes the API made.
        db.ChangeTracker.Clear();
        var edited = await db.Subscribers.SingleAsync(s => s.Id == id);
        Assert.Equal(("Plataforma 2", SubscriberPlan.Professional, false), (edited.Name, edited.Plan, edited.IsActive));

        (await platform.PostAsync($"/suscriptores/{id}/rechazar", null)).EnsureSuccessOrRedirect();
        // Rejection removes the subscriber row.
        Assert.False(await db.Subscribers.AnyAsync(s => s.Id == id));
        (await platform.PostAsync("/logout", null)).EnsureSuccessOrRedirect();
        // After logout the root page redirects to login again.
        Assert.Equal(HttpStatusCode.Redirect, (await platform.GetAsync("/")).StatusCode);
    }

    [Fact]
    public async Task Sessions_refresh_once_and_a_reused_or_logged_out_token_is_refused()
    {
        await api.ApprovedTenantAsync("SE");
        var anonymous = api.CreateClient();
        // A wrong password on the JSON login gives 401.
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await anonymous.PostAsJsonAsync("api/auth/login", new { username = "admin-SE", password = "mala" })).StatusCode);

        var tokens = await anonymous.PostDataAsync<OnlineTokenPair>("api/auth/login", new { username = "admin-SE", password = "Clave-SE" });
        var rotated = await anonymous.PostDataAsync<OnlineTokenPair>("api/auth/refresh", new { refreshToken = tokens.RefreshToken });
        // Presenting the first refresh token again after it was rotated is refused.
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await anonymous.PostAsJsonAsync("api/auth/refresh", new { refreshToken = tokens.RefreshToken })).StatusCode);
        var bearer = api.CreateClient();
        bearer.DefaultRequestHeaders.Authorization = new("Bearer", rotated.AccessToken);
        // That reuse also ends the rotated session, so its access token is now refused as well.
        Assert.Equal(HttpStatusCode.Unauthorized, (await bearer.GetAsync("api/branches")).StatusCode);

        // A separate login opens a new session that works until logout, after which its bearer
        // token gets 401.
        var other = await api.LoginAsync("admin-SE", "Clave-SE");
        Assert.Equal(HttpStatusCode.OK, (await other.GetAsync("api/branches")).StatusCode);
        (await other.PostAsync("api/auth/logout", null)).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.GetAsync("api/branches")).StatusCode);
    }

    [Fact]
    public async Task Tenant_administration_maps_permissions_and_service_errors_to_status_codes()
    {
        var (admin, _) = await api.ApprovedTenantAsync("PE");
        var branchId = (await admin.GetDataAsync<List<BranchDto>>("api/branches")).Single().Id;
        await admin.PostDataAsync<UserAdminDto>("api/users", new CreateUserDto
        {
            Username = "cajero-PE", Password = "Cajero-PE1", Email = "c@pe.com", FirstName = "Caro", LastName = "PE", BranchId = branchId, Role = UserRole.Cashier,
        });
        var customer = await admin.PostDataAsync<CustomerAdminDto>("api/customers", new CreateCustomerDto { Code = "c1", Name = "Cliente" });
        // The customer code comes back upper-cased (c1 becomes C1), so C1 below conflicts with it.
        Assert.Equal("C1", customer.Code);
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("api/customers", new CreateCustomerDto { Code = "C1", Name = "Otro" })).StatusCode);
        // An unknown id gives 404, and an empty category gives 400.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("api/customers/999999")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("api/categories", new CategoryDto())).StatusCode);

        // A cashier may read categories but gets 403 when creating a branch or a device
        // enrollment.
        var cashier = await api.LoginAsync("cajero-PE", "Cajero-PE1");
        Assert.Equal(HttpStatusCode.OK, (await cashier.GetAsync("api/categories")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await cashier.PostAsJsonAsync("api/branches", new CreateBranchDto { Code = "N", Name = "Norte" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await cashier.PostAsJsonAsync("api/devices/enrollments", new { branchId, deviceName = "X" })).StatusCode);
    }

    [Fact]
    public async Task Device_credentials_rotate_once_and_revoked_or_invalid_ones_are_refused()
    {
        var (admin, _) = await api.ApprovedTenantAsync("DV");
        var branchId = (await admin.GetDataAsync<List<BranchDto>>("api/branches")).Single().Id;
        var anonymous = api.CreateClient();
        // An enrollment code that was never issued is answered with 401.
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await anonymous.PostAsJsonAsync("api/devices/register", new { enrollmentCode = "AAAAAAAAAAAAAAAAAAAAAA.BBBBBBBBBBBBBBBBBBBBBBBB" })).StatusCode);

        var (device, _) = await api.RegisteredDeviceAsync(admin, branchId);
        // Rotation is authenticated by the current Device header and sends no body.
        var rotated = await device.PostDataAsync<RotatedDeviceCredential>("api/devices/rotate", null);
        var renewed = api.CreateClient();
        renewed.DefaultRequestHeaders.Authorization = new("Device", rotated.Credential);
        Assert.Equal(HttpStatusCode.OK, (await renewed.GetAsync("api/sync/catalog")).StatusCode);
        // The old credential cannot rotate a second time, and that attempt also invalidates the
        // new credential.
        Assert.Equal(HttpStatusCode.Unauthorized, (await device.PostAsync("api/devices/rotate", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await renewed.GetAsync("api/sync/catalog")).StatusCode);

        // A second device is registered so that revocation is tested on a credential that was
        // never rotated.
        var (second, identity) = await api.RegisteredDeviceAsync(admin, branchId);
        (await admin.PostAsJsonAsync($"api/devices/{identity.DeviceId}/revoke", new { reason = "robo" })).EnsureSuccessStatusCode();
        // After the admin revokes the device, its catalog requests get 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await second.GetAsync("api/sync/catalog")).StatusCode);
    }
}
