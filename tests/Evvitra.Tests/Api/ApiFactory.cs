/*
 * Each factory instance gets a random JWT key, a P-256 key for offline-authorization signatures
 * and a root platform user with a known password. Its helpers build ready-made clients: a platform
 * client signed in through the login form, an approved subscriber with its admin's bearer client,
 * and a device registered through an admin-issued enrollment code that carries a Device header.
 * HttpTestExtensions unwrap ApiResponse envelopes and assert success, so a failed step reports its
 * path, status and body.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Evvitra.Data.Models.DTOs;
using Evvitra.Data.Models.Responses;
using Evvitra.Modules.IdentityAccess.Application;
using Evvitra.Tests.Support;

namespace Evvitra.Tests.Api;

/// <summary>La API real (Program) sobre una base PostgreSQL propia, con llaves hechas en la prueba.</summary>
public sealed class ApiFactory : WebApplicationFactory<Program>, IAsyncLifetime
{
    public const string RootPassword = "raiz-secreta-1";
    private readonly PostgresDatabase _database = new();

    /// <summary>
    /// Tests verify issued offline authorizations with the public half, while the private half is
    /// handed to the API as PKCS#8.
    /// </summary>
    public ECDsa SigningKey { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public string ConnectionString => _database.ConnectionString;

    public Evvitra.Data.Context.EvvitraCloudDbContext CreateDbContext() => _database.CreateContext();

    /// <summary>
    /// These settings point the app at this instance's database and replace its keys, and the JWT
    /// key is 48 new random bytes for each factory.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder
        .UseSetting("EVVAVO_CLOUD_CONNECTION", _database.ConnectionString)
        .UseSetting("Jwt:Key", Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)))
        .UseSetting("OfflineAuthorization:SigningPrivateKeyPkcs8Base64", Convert.ToBase64String(SigningKey.ExportPkcs8PrivateKey()))
        .UseSetting("PlatformBootstrap:Username", "root")
        .UseSetting("PlatformBootstrap:Password", RootPassword);

    public Task InitializeAsync() => _database.InitializeAsync();

    /// <summary>
    /// The web host is disposed before the database it uses.
    /// </summary>
    async Task IAsyncLifetime.DisposeAsync()
    {
        await DisposeAsync();
        await _database.DisposeAsync();
    }

    /// <summary>
    /// Redirects are not followed, so the login response itself is checked and either success or a
    /// redirect passes; the client's cookie handling keeps the signed-in session for later calls.
    /// </summary>
    public HttpClient PlatformClient()
    {
        var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        client.PostAsync("/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = "root", ["password"] = RootPassword,
        })).GetAwaiter().GetResult().EnsureSuccessOrRedirect();
        return client;
    }

    /// <summary>Suscriptor registrado y aprobado; devuelve un cliente con el token de su administrador.</summary>
    public async Task<(HttpClient Admin, SubscriberDto Subscriber)> ApprovedTenantAsync(string code)
    {
        var subscriber = await CreateClient().PostDataAsync<SubscriberDto>("api/subscribers/register", new RegisterSubscriberDto
        {
            Code = code, Name = "Tienda " + code, TaxId = "RFC" + code, Email = code + "@example.com", Phone = "555",
            AdminUsername = "admin-" + code, AdminPassword = "Clave-" + code, AdminFirstName = "Ana", AdminLastName = code,
        });
        (await PlatformClient().PostAsync($"/suscriptores/{subscriber.Id}/aprobar", null)).EnsureSuccessOrRedirect();
        // The admin credentials follow from the code; code CH gives admin-CH with password
        // Clave-CH.
        return (await LoginAsync("admin-" + code, "Clave-" + code), subscriber);
    }

    public async Task<HttpClient> LoginAsync(string username, string password)
    {
        var tokens = await CreateClient().PostDataAsync<OnlineTokenPair>("api/auth/login", new { username, password });
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
        return client;
    }

    /// <summary>Dispositivo registrado en la sucursal con un código de alta emitido por el administrador.</summary>
    public async Task<(HttpClient Device, RegisteredDeviceIdentity Identity)> RegisteredDeviceAsync(HttpClient admin, int branchId)
    {
        var enrollment = await admin.PostDataAsync<IssuedDeviceEnrollment>("api/devices/enrollments", new { branchId, deviceName = "Caja 1" });
        // Registration uses a fresh client with no credentials, and only the returned credential
        // authenticates the device client.
        var identity = await CreateClient().PostDataAsync<RegisteredDeviceIdentity>(
            "api/devices/register", new { enrollmentCode = enrollment.EnrollmentCode });
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Device", identity.Credential);
        return (client, identity);
    }
}

public static class HttpTestExtensions
{
    public static async Task<T> PostDataAsync<T>(this HttpClient client, string path, object? body)
    {
        var response = await client.PostAsJsonAsync(path, body);
        // The failure message carries the path, numeric status and body, so a broken step names
        // its endpoint.
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<ApiResponse<T>>())!.Data!;
    }

    public static async Task<T> GetDataAsync<T>(this HttpClient client, string path) =>
        (await client.GetFromJsonAsync<ApiResponse<T>>(path))!.Data!;

    /// <summary>
    /// Any 2xx or 3xx status passes, because the platform's form posts are read without following
    /// redirects; 302 passes and 400 fails.
    /// </summary>
    public static void EnsureSuccessOrRedirect(this HttpResponseMessage response) =>
        Assert.True((int)response.StatusCode is >= 200 and < 400, $"{response.RequestMessage?.RequestUri}: {(int)response.StatusCode}");
}
