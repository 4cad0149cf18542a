/*
 * Reads and writes files encrypted with Windows DPAPI under the current user's scope, plus entropy
 * from the caller, and reading back needs that same entropy. WriteAsync encrypts the bytes, writes
 * them to path.tmp with write-through, flushes to disk and only then moves the temporary file over
 * the target. It removes any leftover temporary file afterwards.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Evvitra.Infrastructure.Sync;

/// <summary>Archivo protegido con DPAPI del usuario actual; se escribe de forma atómica (temporal y reemplazo).</summary>
[SupportedOSPlatform("windows")]
internal static class DpapiFile
{
    /// <summary>
    /// Unprotect throws CryptographicException when the file was protected by another user or with
    /// different entropy.
    /// </summary>
    public static async Task<byte[]> ReadAsync(string path, byte[] entropy, CancellationToken cancellationToken) =>
        ProtectedData.Unprotect(await File.ReadAllBytesAsync(path, cancellationToken), entropy, DataProtectionScope.CurrentUser);

    /// <summary>Protege y escribe <paramref name="plainBytes"/>, que queda en ceros.</summary>
    public static async Task WriteAsync(string path, byte[] plainBytes, byte[] entropy, CancellationToken cancellationToken)
    {
        // The temporary name is fixed per target, so writers to the same path must be serialized,
        // as the credential store does with its semaphore.
        var temporaryPath = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidOperationException("La ruta protegida no tiene directorio."));
            byte[] protectedBytes;
            // The caller's plaintext array is zeroed right after encryption, even if Protect
            // throws, and cannot be reused afterwards.
            try { protectedBytes = ProtectedData.Protect(plainBytes, entropy, DataProtectionScope.CurrentUser); }
            finally { CryptographicOperations.ZeroMemory(plainBytes); }
            await using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await stream.WriteAsync(protectedBytes, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                // Flush(true) asks the operating system to write its buffers to disk, which
                // FlushAsync alone does not.
                stream.Flush(true);
            }
            // overwrite: true replaces an existing target; after this the temporary file no longer
            // exists.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally { TryDelete(temporaryPath); }
    }

    /// <summary>
    /// Cleanup failures are swallowed so they cannot replace the exception that reached the finally
    /// block.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
}
