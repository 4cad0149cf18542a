/*
 * Enrolls this installation with the API and renews its credential, keeping the result in the
 * local credential store. RegisterAsync posts the trimmed activation code without credentials and
 * writes the whole returned identity. RotateAsync reads the stored record, sends its credential in
 * a Device Authorization header and overwrites only the credential and its expiry. Both calls pass
 * their response through ReadAsync, which turns 401 or 403 into UnauthorizedAccessException with a
 * message specific to the call, and otherwise demands a successful ApiResponse envelope that
 * carries data.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Models.Responses;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Infrastructure.Sync;

/// <summary>Registro del dispositivo con un código de activación y renovación de su credencial.</summary>
public sealed class HttpDeviceProvisioningService : IDeviceProvisioningService
{
    private readonly HttpClient _http;
    private readonly ILocalDeviceCredentialStore _credentials;
    private readonly IUtcClock _clock;

    public HttpDeviceProvisioningService(HttpClient http, ILocalDeviceCredentialStore credentials, IUtcClock clock)
    {
        _http = http;
        _credentials = credentials;
        _clock = clock;
    }

    /// <summary>
    /// Only checks that a record exists, so an expired credential still counts as enrolled here,
    /// unlike CheckRequiresEnrollmentAsync.
    /// </summary>
    public bool RequiresEnrollment => !_credentials.Exists;

    /// <summary>
    /// True when nothing is stored or the stored expiry is at or before the clock's current UTC
    /// time; an expiry exactly equal to now already requires enrollment.
    /// </summary>
    public async Task<bool> CheckRequiresEnrollmentAsync(CancellationToken cancellationToken = default)
        => await _credentials.ReadAsync(cancellationToken) is not { } device || device.ExpiresAtUtc <= _clock.UtcNow;

    public async Task RegisterAsync(string enrollmentCode, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync("api/devices/register", new { enrollmentCode = enrollmentCode.Trim() }, cancellationToken);
        var device = await ReadAsync<RegisteredDeviceIdentity>(
            response, "El código de activación no es válido, expiró o ya fue utilizado.", cancellationToken);
        await _credentials.WriteAsync(new LocalDeviceCredential(
            device.DeviceId, device.SubscriberId, device.BranchId, device.Credential, device.CredentialExpiresAtUtc), cancellationToken);
    }

    public async Task RotateAsync(CancellationToken cancellationToken = default)
    {
        // With nothing stored there is no credential to present, so rotation throws before any
        // request is sent.
        var current = await _credentials.ReadAsync(cancellationToken)
            ?? throw new InvalidOperationException("Esta instalación no tiene una identidad Device vigente.");
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/devices/rotate");
        request.Headers.Authorization = new AuthenticationHeaderValue(DeviceCredentialHandler.Scheme, current.Credential);
        using var response = await _http.SendAsync(request, cancellationToken);
        var rotated = await ReadAsync<RotatedDeviceCredential>(
            response, "La API rechazó la credencial de este dispositivo.", cancellationToken);
        // The `with` copy keeps the device, subscriber and branch ids of the current record and
        // replaces only the credential and its expiry.
        await _credentials.WriteAsync(
            current with { Credential = rotated.Credential, ExpiresAtUtc = rotated.CredentialExpiresAtUtc }, cancellationToken);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, string refusedMessage, CancellationToken cancellationToken)
    {
        // Checked before EnsureSuccessStatusCode so that refusals surface as
        // UnauthorizedAccessException carrying the caller's message, not as HttpRequestException.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException(refusedMessage);
        response.EnsureSuccessStatusCode();
        var envelope = await response.Content.ReadFromJsonAsync<ApiResponse<T>>(cancellationToken);
        return envelope is { Success: true, Data: { } data }
            ? data
            : throw new InvalidOperationException("La API no devolvió la identidad del dispositivo.");
    }
}
