/*
 * Declares local storage of one device credential: a synchronous existence check, a nullable
 * asynchronous read, a write and a delete.
 */
using Evvitra.Data.Models.DTOs;

namespace Evvitra.Business.Interfaces.Services;

public interface ILocalDeviceCredentialStore
{
    /// <summary>
    /// This check is synchronous, so callers can test for a credential without awaiting a read.
    /// </summary>
    bool Exists { get; }

    Task<LocalDeviceCredential?> ReadAsync(CancellationToken cancellationToken = default);

    Task WriteAsync(
        LocalDeviceCredential credential,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(CancellationToken cancellationToken = default);
}
