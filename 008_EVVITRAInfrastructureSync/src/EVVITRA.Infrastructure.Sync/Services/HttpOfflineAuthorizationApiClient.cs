using System.Net;
using System.Net.Http.Json;
using Evvitra.Data.Models.DTOs;
using Evvitra.Data.Models.Responses;

namespace Evvitra.Infrastructure.Sync;

/// <summary>Cliente de autorizaciones offline del operador de la instalación.</summary>
public interface IOfflineAuthorizationApiClient
{
    Task<OfflineAuthorizationDto> IssueAsync(string username, string password, CancellationToken cancellationToken = default);
}

/// <summary>Resultado clasificado de solicitar una autorización offline.</summary>
public sealed class OfflineAuthorizationApiException : Exception
{
    public OfflineAuthorizationApiException(OfflineAuthorizationApiFailureKind kind, HttpStatusCode? statusCode = null, Exception? innerException = null)
        : base("Usuario o contraseña incorrectos o autorización offline no disponible.", innerException) { Kind = kind; StatusCode = statusCode; }
    public OfflineAuthorizationApiFailureKind Kind { get; }
    public HttpStatusCode? StatusCode { get; }
}

public sealed class HttpOfflineAuthorizationApiClient : IOfflineAuthorizationApiClient
{
    private readonly HttpClient _http;
    public HttpOfflineAuthorizationApiClient(HttpClient http) => _http = http;

    public async Task<OfflineAuthorizationDto> IssueAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync("api/offline-authorizations", new OfflineAuthorizationRequestDto { Username = username, Password = password }, cancellationToken);
        if (!response.IsSuccessStatusCode) throw Classify(response);
        var envelope = await response.Content.ReadFromJsonAsync<ApiResponse<OfflineAuthorizationDto>>(cancellationToken);
        return envelope is { Success: true, Data: { } data } ? data :
            throw new OfflineAuthorizationApiException(OfflineAuthorizationApiFailureKind.Denied, response.StatusCode);
    }

    private static OfflineAuthorizationApiException Classify(HttpResponseMessage response)
    {
        var status = response.StatusCode;
        if (status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or >= HttpStatusCode.InternalServerError)
            return new OfflineAuthorizationApiException(OfflineAuthorizationApiFailureKind.Transient, status);
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return new OfflineAuthorizationApiException(response.Headers.TryGetValues("X-Evvavo-Failure", out var values) && values.Contains("user-denied", StringComparer.Ordinal) ?
                OfflineAuthorizationApiFailureKind.SessionDenied : OfflineAuthorizationApiFailureKind.SignInDenied, status);
        return new OfflineAuthorizationApiException(OfflineAuthorizationApiFailureKind.Denied, status);
    }
}
