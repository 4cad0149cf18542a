/*
 * Reads the credential store on every send and leaves Authorization untouched when nothing is
 * stored, so requests made before enrollment go out without that header.
 */
using System.Net.Http.Headers;
using Evvitra.Business.Interfaces.Services;

namespace Evvitra.Infrastructure.Sync;

/// <summary>Añade <c>Authorization: Device &lt;credencial&gt;</c> desde la credencial guardada.</summary>
internal sealed class DeviceCredentialHandler(ILocalDeviceCredentialStore credentials) : DelegatingHandler
{
    /// <summary>
    /// Shared with HttpDeviceProvisioningService, which sets the same scheme by hand when rotating.
    /// </summary>
    internal const string Scheme = "Device";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var device = await credentials.ReadAsync(cancellationToken);
        if (device is not null) request.Headers.Authorization = new AuthenticationHeaderValue(Scheme, device.Credential);
        return await base.SendAsync(request, cancellationToken);
    }
}
