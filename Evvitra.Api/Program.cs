/*
 * Starts the API: reads the PostgreSQL connection string, registers module, security, data and
 * business services plus four stores, and adds ApiExceptionFilter to every controller. Before
 * serving, it applies pending migrations and, when the platform-user table is empty, seeds one
 * PlatformAdmin from configuration. It then runs authentication and authorization ahead of
 * controller routing.
 */
using Microsoft.EntityFrameworkCore;
using Evvitra.Api;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Business.Services;
using Evvitra.Data.Context;
using Evvitra.Data.Entities;
using Evvitra.Data.Repositories;
using Evvitra.Infrastructure.Security;
using Evvitra.Modules.Audit.Infrastructure;
using Evvitra.Modules.IdentityAccess.Application;
using Evvitra.Modules.IdentityAccess.Infrastructure;
using Evvitra.Modules.Platform.Application;
using Evvitra.Modules.Platform.Infrastructure;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;
// A missing EVVAVO_CLOUD_CONNECTION stops startup here, before any service is registered.
var connectionString = configuration["EVVAVO_CLOUD_CONNECTION"]
    ?? throw new InvalidOperationException("EVVAVO_CLOUD_CONNECTION es obligatoria para iniciar la API.");

builder.Services
    .ConfigurePostgreSql(connectionString)
    .AddApiTenantContext(configuration)
    .AddApiAuthenticationTokenInfrastructure()
    .AddApiDeviceIdentityInfrastructure()
    .AddApiOfflineAuthorizationInfrastructure(configuration)
    .AddApiSecurityAuditContext()
    .AddIdentityAccessAuthorization()
    .AddAuthenticationSessionStore()
    .AddSecurityAuditPersistence()
    .AddOnlineSessionApplication()
    .AddDeviceIdentityApplication()
    .AddOfflineAuthorizationIssuanceApplication()
    .AddPlatformApplication()
    .AddSecurityServices()
    .AddDataRepositories()
    .AddUnitOfWork()
    .AddBusinessServices()
    .AddIdentityAccessApplication();

// Almacenes que ningún módulo registra.
builder.Services
    .AddScoped<IDeviceIdentityStore, DeviceIdentityStore>()
    .AddScoped<ITenantCredentialLookup, TenantCredentialLookup>()
    .AddScoped<IOfflineAuthorizationSubjectStore, OfflineAuthorizationSubjectStore>()
    .AddScoped<IPlatformTenantAccess, PlatformTenantAccess>();
builder.Services.AddControllersWithViews(options => options.Filters.Add<ApiExceptionFilter>());

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<EvvitraDbContextBase>();
    // Migrations run before the seed so the PlatformUsers table exists when it is queried.
    db.Database.Migrate();
    var username = configuration["PlatformBootstrap:Username"];
    var password = configuration["PlatformBootstrap:Password"];
    // Seeding needs both settings to be non-blank and happens only while no platform user exists,
    // so changing these settings later alters no existing account.
    if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password) && !db.PlatformUsers.Any())
    {
        // The username is trimmed and also used as the full name, while the password is hashed
        // exactly as given.
        db.PlatformUsers.Add(new PlatformUser
        {
            Username = username.Trim(),
            PasswordHash = scope.ServiceProvider.GetRequiredService<IPasswordHasher>().Hash(password),
            FullName = username.Trim(),
            Role = "PlatformAdmin",
            IsActive = true,
        });
        db.SaveChanges();
    }
}

// Authentication has to run first so the authorization policies see the signed-in user or device.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program;
