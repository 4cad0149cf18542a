/*
 * Posts the username and password as JSON to a relative endpoint on the injected HttpClient and
 * unwraps the DTO from an ApiResponse envelope. Non-success statuses go through Classify, which
 * turns them into an exception carrying a failure kind, the status and the first failure-header
 * value. A successful status whose envelope reports failure or has no data is reported as Denied.
 * Every kind shares the same generic message.
 */
using System.Net;
using System.Net.Http.Json;
using Evvitra.Data.Models.DTOs;
using Evvitra.Data.Models.Responses;

namespace Evvitra.Infrastructure.Sync;

/// <summary>Resultado clasificado de solicitar una autorización offline.</summary>
public sealed class OfflineAuthorizationApiException : Exception
{
    /// <summary>
    /// The base message is fixed for every kind, so callers must branch on Kind, StatusCode or
    /// ReasonCode.
    /// </summary>
    public OfflineAuthorizationApiException(OfflineAuthorizationApiFailureKind kind, HttpStatusCode? statusCode = null, Exception? innerException = null, string? reasonCode = null)
        : base("Usuario o contraseña incorrectos o autorización offline no disponible.", innerException) { Kind = kind; StatusCode = statusCode; ReasonCode = reasonCode; }
    public OfflineAuthorizationApiFailureKind Kind { get; }
    public HttpStatusCode? StatusCode { get; }
    public string? ReasonCode { get; }
}

public sealed class HttpOfflineAuthorizationApiClient : IOfflineAuthorizationApiClient
{
    private readonly HttpClient _http;
    public HttpOfflineAuthorizationApiClient(HttpClient http) => _http = http;

    public async Task<OfflineAuthorizationDto> IssueAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        // The relative path resolves against the HttpClient's BaseAddress.
        using var response = await _http.PostAsJsonAsync("api/offline-authorizations", new OfflineAuthorizationRequestDto { Username = username, Password = password }, cancellationToken);
        if (!response.IsSuccessStatusCode) throw Classify(response);
        var envelope = await response.Content.ReadFromJsonAsync<ApiResponse<OfflineAuthorizationDto>>(cancellationToken);
        // A null envelope, Success false or null Data all yield Denied, carrying the success
        // status code.
        return envelope is { Success: true, Data: { } data } ? data :
            throw new OfflineAuthorizationApiException(OfflineAuthorizationApiFailureKind.Denied, response.StatusCode);
    }

    private static OfflineAuthorizationApiException Classify(HttpResponseMessage response)
    {
        var status = response.StatusCode;
        // Only the first header value is kept as the reason code, and it is attached in every
        // branch.
        var reason = response.Headers.TryGetValues("X-Evvavo-Failure", out var failure) ? failure.FirstOrDefault() : null;
        // Status 408, 429 and any status of 500 or above count as transient.
        if (status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or >= HttpStatusCode.InternalServerError)
            return new OfflineAuthorizationApiException(OfflineAuthorizationApiFailureKind.Transient, status, reasonCode: reason);
        // A 401 or 403 is Denied only if some header value is exactly "user-denied"; otherwise it
        // is DeviceRejected. Example: a 403 without the header gives DeviceRejected.
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return new OfflineAuthorizationApiException(response.Headers.TryGetValues("X-Evvavo-Failure", out var values) && values.Contains("user-denied", StringComparer.Ordinal) ?
                OfflineAuthorizationApiFailureKind.Denied : OfflineAuthorizationApiFailureKind.DeviceRejected, status, reasonCode: reason);
        // Remaining statuses, such as 400 or 404, fall back to Denied.
        return new OfflineAuthorizationApiException(OfflineAuthorizationApiFailureKind.Denied, status, reasonCode: reason);
    }
}
