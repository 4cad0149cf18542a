/*
 * Keeps each user's offline authorization envelope, plus one last trusted UTC timestamp, in a
 * single JSON document that is read and written through DpapiFile with fixed entropy bytes. Every
 * public operation except Dispose takes a one-slot semaphore, loads the whole document, changes it
 * in memory and writes all of it back. Usernames are trimmed, capped at 100 characters and
 * compared ordinally as dictionary keys. Documents are validated both after loading and before
 * saving. Read failures from I/O, cryptography, JSON or validation surface as one
 * InvalidOperationException that keeps the original error as its inner exception.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.Versioning;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Infrastructure.Sync;

/// <summary>Autoridad local DPAPI de concesiones offline de un mismo computador.</summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiOfflineAuthorizationStore : ILocalOfflineAuthorizationStore, IDisposable
{
    /// <summary>
    /// Any loaded document whose Version differs from this value is rejected as unavailable; it is
    /// not migrated.
    /// </summary>
    private const int StoreVersion = 1;
    /// <summary>
    /// The same bytes are passed to both DpapiFile.ReadAsync and DpapiFile.WriteAsync.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Evvavo.OfflineAuthorizations.v1");
    /// <summary>
    /// The single permit serializes the read-modify-write cycles of this instance only. A second
    /// instance pointing at the same path is not coordinated by it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _path;

    public DpapiOfflineAuthorizationStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("La ruta de autorizaciones offline es obligatoria.", nameof(path));
        // The path is resolved once, so a later change of working directory does not move the
        // file.
        _path = Path.GetFullPath(path);
    }

    public async Task<OfflineAuthorizationEnvelope?> ReadAsync(string username, CancellationToken cancellationToken = default)
    {
        // Normalizing before waiting lets a bad username fail without taking the gate.
        var normalized = NormalizeUsername(username);
        await _gate.WaitAsync(cancellationToken);
        // A missing file loads as an empty document, so an unknown user and an absent file both
        // return null.
        try { var document = await ReadDocumentAsync(cancellationToken); return document.Authorizations.TryGetValue(normalized, out var authorization) ? authorization : null; }
        finally { _gate.Release(); }
    }

    public async Task UpsertAsync(string username, OfflineAuthorizationEnvelope authorization, CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeUsername(username);
        ValidateAuthorization(authorization);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken);
            // The cap only blocks new names; an existing user's envelope can still be replaced at
            // the limit. Example: with the maximum already stored, upserting a stored name
            // overwrites it, while a new name throws.
            if (!document.Authorizations.ContainsKey(normalized) && document.Authorizations.Count >= OfflineAuthorizationContract.MaximumUsersPerDevice)
                throw new InvalidOperationException("La instalación alcanzó el límite de usuarios offline.");
            document.Authorizations[normalized] = authorization;
            await WriteDocumentAsync(document, cancellationToken);
        }
        finally { _gate.Release(); }
    }

    public async Task DeleteAsync(string username, CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeUsername(username);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken);
            // The file is rewritten only when something was removed, so deleting an unknown user
            // never creates the file.
            if (document.Authorizations.Remove(normalized))
                await WriteDocumentAsync(document, cancellationToken);
        }
        finally { _gate.Release(); }
    }

    public async Task DeleteAllAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Deleting the file also discards LastTrustedUtc, not just the authorizations.
            if (File.Exists(_path)) File.Delete(_path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw Unavailable(ex); }
        finally { _gate.Release(); }
    }

    public async Task<DateTime?> ReadLastTrustedUtcAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try { return (await ReadDocumentAsync(cancellationToken)).LastTrustedUtc; }
        finally { _gate.Release(); }
    }

    public async Task AdvanceLastTrustedUtcAsync(DateTime observedUtc, CancellationToken cancellationToken = default)
    {
        // Local and Unspecified kinds are both rejected.
        if (observedUtc.Kind != DateTimeKind.Utc) throw new ArgumentException("El tiempo confiable debe expresarse en UTC.", nameof(observedUtc));
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken);
            // The timestamp only moves forward. Example: with 10:00 stored, 09:00 is ignored and
            // 11:00 is written. A with-copy is saved.
            if (document.LastTrustedUtc is null || observedUtc > document.LastTrustedUtc.Value)
                await WriteDocumentAsync(document with { LastTrustedUtc = observedUtc }, cancellationToken);
        }
        finally { _gate.Release(); }
    }

    public void Dispose() => _gate.Dispose();

    private async Task<StoreDocument> ReadDocumentAsync(CancellationToken cancellationToken)
    {
        // The fresh document is not written here, so reading never creates the file.
        if (!File.Exists(_path)) return NewDocument();
        // The wrapping catch covers decryption, parsing and validation. ArgumentException from
        // ValidateAuthorization or NormalizeUsername also becomes Unavailable.
        try
        {
            byte[]? plainBytes = null;
            // The decrypted buffer is zeroed in finally, whether parsing succeeds or throws.
            try
            {
                plainBytes = await DpapiFile.ReadAsync(_path, Entropy, cancellationToken);
                var document = JsonSerializer.Deserialize<StoreDocument>(plainBytes);
                // A JSON null literal deserializes to null and is treated as unavailable.
                if (document is null) throw Unavailable();
                ValidateDocument(document);
                return document;
            }
            finally { if (plainBytes is not null) CryptographicOperations.ZeroMemory(plainBytes); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or ArgumentException)
        { throw Unavailable(ex); }
    }

    private async Task WriteDocumentAsync(StoreDocument document, CancellationToken cancellationToken)
    {
        // Validating before serializing keeps an invalid document off disk. This check runs
        // outside the try, so its exceptions are not wrapped.
        ValidateDocument(document);
        try { await DpapiFile.WriteAsync(_path, JsonSerializer.SerializeToUtf8Bytes(document), Entropy, cancellationToken); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { throw Unavailable(ex); }
    }

    /// <summary>
    /// The ordinal comparer makes "Ana" and "ana" separate users.
    /// </summary>
    private static StoreDocument NewDocument() => new(StoreVersion, new Dictionary<string, OfflineAuthorizationEnvelope>(StringComparer.Ordinal), null);

    private static void ValidateDocument(StoreDocument document)
    {
        // Wrong version, a missing dictionary, more users than the cap, or a non-UTC timestamp all
        // make the stored data unusable.
        if (document.Version != StoreVersion || document.Authorizations is null || document.Authorizations.Count > OfflineAuthorizationContract.MaximumUsersPerDevice || document.LastTrustedUtc is { Kind: not DateTimeKind.Utc }) throw Unavailable();
        foreach (var authorization in document.Authorizations)
        {
            // Keys must already be in normalized form. A stored key such as " ana" fails because
            // trimming changes it.
            if (!string.Equals(authorization.Key, NormalizeUsername(authorization.Key), StringComparison.Ordinal))
                throw Unavailable();
            ValidateAuthorization(authorization.Value);
        }
    }

    private static void ValidateAuthorization(OfflineAuthorizationEnvelope authorization)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        // Only presence and the exact algorithm label are checked; the signature is not verified
        // here.
        if (string.IsNullOrWhiteSpace(authorization.KeyId) || !string.Equals(authorization.Algorithm, "ECDSA-P256-SHA256", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(authorization.Payload) || string.IsNullOrWhiteSpace(authorization.Signature))
            throw new ArgumentException("La concesión offline local no es válida.", nameof(authorization));
    }

    private static string NormalizeUsername(string username)
    {
        if (string.IsNullOrWhiteSpace(username)) throw new ArgumentException("El usuario offline es obligatorio.", nameof(username));
        // Trimming happens before the length check. Example: "  ana  " becomes "ana", and a
        // 100-character name padded with spaces passes.
        var value = username.Trim();
        if (value.Length > 100) throw new ArgumentException("El usuario offline excede el tamaño permitido.", nameof(username));
        return value;
    }

    private static InvalidOperationException Unavailable(Exception? inner = null) => new("Las autorizaciones offline protegidas no están disponibles.", inner);

    private sealed record StoreDocument(int Version, Dictionary<string, OfflineAuthorizationEnvelope> Authorizations, DateTime? LastTrustedUtc);
}
