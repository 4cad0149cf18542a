/*
 * Declares the contract for obtaining an offline authorization from credentials, plus three
 * failure categories the API client can report.
 */
namespace Evvitra.Infrastructure.Sync;

using System.Net.Http.Json;
using System.Text.Json;
using Evvitra.Data.Models.DTOs;

public interface IOfflineAuthorizationApiClient
{
    Task<OfflineAuthorizationDto> IssueAsync(
        string username,
        string password,
        CancellationToken cancellationToken = default);
}

public enum OfflineAuthorizationApiFailureKind
{
    Denied = 1,
    DeviceRejected = 2,
    Transient = 3,
}
