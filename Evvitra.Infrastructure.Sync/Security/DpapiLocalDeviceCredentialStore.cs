/*
 * Keeps one device credential as a versioned JSON document inside a DPAPI-protected file written
 * through DpapiFile. A single-slot semaphore lets only one read, write or delete run at a time on
 * this instance. Storage, decryption, format and validation failures surface as
 * InvalidOperationException with a fixed message. ReadAsync returns null only when the file is
 * absent, while a wrong version or invalid content throws.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evvitra.Business.Interfaces.Services;

namespace Evvitra.Infrastructure.Sync;

/// <summary>Credencial Device de esta instalación, protegida con DPAPI del usuario actual.</summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiLocalDeviceCredentialStore : ILocalDeviceCredentialStore, IDisposable
{
    /// <summary>
    /// On read, a document with any other version is rejected rather than converted.
    /// </summary>
    private const int StoreVersion = 1;
    /// <summary>
    /// Files written with this entropy can only be read back with the same bytes, so changing it
    /// makes existing files unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Evvavo.DeviceCredential.v1");
    /// <summary>
    /// Only calls on this instance are serialized; other instances or processes using the same path
    /// are not coordinated.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _path;

    public DpapiLocalDeviceCredentialStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("La ruta de la credencial del dispositivo es obligatoria.", nameof(path));
        // Resolved once to an absolute path, relative to the current directory at construction.
        _path = Path.GetFullPath(path);
    }

    /// <summary>
    /// Checked without the semaphore, so the answer can change before a later read.
    /// </summary>
    public bool Exists => File.Exists(_path);

    public async Task<LocalDeviceCredential?> ReadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (!File.Exists(_path)) return null;
            var plainBytes = await DpapiFile.ReadAsync(_path, Entropy, cancellationToken);
            try
            {
                // A JSON "null" document deserializes to null and is treated like a wrong version.
                var document = JsonSerializer.Deserialize<StoreDocument>(plainBytes);
                if (document is null || document.Version != StoreVersion) throw Unavailable();
                ValidateCredential(document.Credential);
                return document.Credential;
            }
            finally { CryptographicOperations.ZeroMemory(plainBytes); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or ArgumentException)
        { throw Unavailable(ex); }
        finally { _gate.Release(); }
    }

    public async Task WriteAsync(LocalDeviceCredential credential, CancellationToken cancellationToken = default)
    {
        // Validation runs before the semaphore and outside the try, so an invalid credential
        // throws ArgumentException directly instead of the wrapped error.
        ValidateCredential(credential);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The serialized bytes are passed in directly, and DpapiFile zeroes them after
            // encryption.
            await DpapiFile.WriteAsync(
                _path, JsonSerializer.SerializeToUtf8Bytes(new StoreDocument(StoreVersion, credential)), Entropy, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { throw Unavailable(ex); }
        finally { _gate.Release(); }
    }

    public async Task DeleteAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Deleting when no file exists does nothing.
            if (File.Exists(_path)) File.Delete(_path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw Unavailable(ex); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Disposing the semaphore makes any later read, write or delete throw ObjectDisposedException.
    /// </summary>
    public void Dispose() => _gate.Dispose();

    private static void ValidateCredential(LocalDeviceCredential? credential)
    {
        ArgumentNullException.ThrowIfNull(credential);
        // Example: a SubscriberId of 0, a BranchId of -1, an empty DeviceId or a blank credential
        // string is rejected.
        if (credential.DeviceId == Guid.Empty || credential.SubscriberId <= 0 || credential.BranchId <= 0 || string.IsNullOrWhiteSpace(credential.Credential))
            throw new ArgumentException("La credencial local del dispositivo no es válida.", nameof(credential));
    }

    private static InvalidOperationException Unavailable(Exception? inner = null) => new("La credencial protegida del dispositivo no está disponible.", inner);

    /// <summary>
    /// Defines the stored JSON shape: a Version number plus the credential object.
    /// </summary>
    private sealed record StoreDocument(int Version, LocalDeviceCredential Credential);
}
