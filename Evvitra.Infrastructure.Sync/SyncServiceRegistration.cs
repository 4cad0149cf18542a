/*
 * Registers the sync-side services. DPAPI-backed stores for offline authorizations and the device
 * credential are placed in one folder under local application data, next to the
 * offline-authorization auth service. With no API base URL, null or unavailable implementations
 * are registered. Otherwise typed HTTP clients are registered that share one base address and
 * timeout, and only the sync and offline-authorization clients attach the Device credential
 * handler.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Infrastructure.Sync;

[SupportedOSPlatform("windows")]
public static class SyncServiceRegistration
{
    public static IServiceCollection AddSyncService(this IServiceCollection services, SyncSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.Validate();

        // TryAdd leaves any store that was registered earlier in place, so callers can substitute
        // their own before this runs.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evvavo");
        services.TryAddSingleton<ILocalOfflineAuthorizationStore>(
            _ => new DpapiOfflineAuthorizationStore(Path.Combine(folder, "offline-authorizations.dat")));
        services.TryAddSingleton<ILocalDeviceCredentialStore>(
            _ => new DpapiLocalDeviceCredentialStore(Path.Combine(folder, "device-credential.dat")));
        services.AddScoped<IAuthService, OfflineAuthorizationAuthService>();

        // A blank URL registers no HTTP clients at all, and the dependent interfaces resolve to
        // the null or unavailable implementations.
        if (string.IsNullOrWhiteSpace(settings.ApiBaseUrl))
        {
            services.AddSingleton<ISyncService, NullSyncService>();
            services.AddSingleton<IDeviceProvisioningService, NullDeviceProvisioningService>();
            services.AddSingleton<IOfflineAuthorizationApiClient, UnavailableOfflineAuthorizationApiClient>();
            return services;
        }

        // Trimming trailing slashes and adding exactly one lets relative paths such as
        // api/devices/register resolve beneath the base path; a base ending in /app or /app/ both
        // become /app/, so the last segment is never replaced.
        var baseAddress = new Uri(settings.ApiBaseUrl.TrimEnd('/') + "/");
        var timeout = TimeSpan.FromSeconds(settings.TimeoutSeconds);
        void Configure(HttpClient http) { http.BaseAddress = baseAddress; http.Timeout = timeout; }

        services.AddTransient<DeviceCredentialHandler>();
        services.AddHttpClient<ISyncService, SyncService>(Configure).AddHttpMessageHandler<DeviceCredentialHandler>();
        services.AddHttpClient<IOfflineAuthorizationApiClient, HttpOfflineAuthorizationApiClient>(Configure)
            .AddHttpMessageHandler<DeviceCredentialHandler>();
        // El registro es anónimo; la rotación pone ella misma la credencial guardada.
        services.AddHttpClient<IDeviceProvisioningService, HttpDeviceProvisioningService>(Configure);
        return services;
    }
}
