using System.Net.Http.Json;
using Evvitra.Data.Models.DTOs;
using Evvitra.Data.Models.Responses;

namespace Evvitra.Infrastructure.Sync;

/// <summary>Sin API configurada la operación de autorización offline falla de manera anticipada.</summary>
internal sealed class UnavailableOfflineAuthorizationApiClient : IOfflineAuthorizationApiClient
{
    /// <summary>
    /// Returns a faulted task instead of throwing, so the HttpRequestException surfaces on await;
    /// all arguments, including the token, are ignored.
    /// </summary>
    public Task<OfflineAuthorizationDto> IssueAsync(string username, string password, CancellationToken cancellationToken = default)
        => Task.FromException<OfflineAuthorizationDto>(new HttpRequestException("La API no está configurada."));
}
