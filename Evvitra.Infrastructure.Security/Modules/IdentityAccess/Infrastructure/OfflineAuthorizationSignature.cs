/*
 * Signs and verifies offline authorization envelopes with ECDSA over P-256 and SHA-256. The signer
 * encodes the payload with the codec, prefixes a fixed domain string and signs the result. It
 * returns the key id, the algorithm name, and the payload and signature in Base64Url. The verifier
 * finds the public key by id, checks the algorithm name, decodes both fields strictly, verifies
 * the same prefixed bytes, and only then decodes the payload. Both sides build their signing input
 * through SigningInput and Base64Url.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Modules.IdentityAccess.Infrastructure;

public sealed class EcdsaOfflineAuthorizationSigner : IOfflineAuthorizationSigner, IDisposable
{
    private readonly string _keyId;
    private readonly IOfflineAuthorizationCodec _codec;
    private readonly ECDsa _privateKey;
    /// <summary>
    /// Serializes use of the single ECDsa instance when one signer is shared between threads.
    /// </summary>
    private readonly object _sync = new();

    public EcdsaOfflineAuthorizationSigner(string keyId, string privateKeyPem, IOfflineAuthorizationCodec codec)
    {
        // A key id must be non-blank, at most 100 characters and free of surrounding whitespace;
        // the verifier applies the same rule to its key ids.
        if (string.IsNullOrWhiteSpace(keyId) || keyId.Length > 100 || keyId != keyId.Trim()) throw new ArgumentException("El identificador de llave no es válido.", nameof(keyId));
        ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyPem);
        _codec = codec ?? throw new ArgumentNullException(nameof(codec));
        _keyId = keyId;
        _privateKey = ECDsa.Create();
        try
        {
            _privateKey.ImportFromPem(privateKeyPem);
            EnsureP256(_privateKey);
            // Confirms the imported key carries the private scalar needed to sign; on any failure,
            // the catch below disposes the key and rethrows.
            if (_privateKey.ExportParameters(includePrivateParameters: true).D is null) throw new ArgumentException("La llave privada no contiene material de firma.", nameof(privateKeyPem));
        }
        catch { _privateKey.Dispose(); throw; }
    }

    public EcdsaOfflineAuthorizationSigner(string keyId, byte[] privateKeyPkcs8, IOfflineAuthorizationCodec codec)
    {
        if (string.IsNullOrWhiteSpace(keyId) || keyId.Length > 100 || keyId != keyId.Trim()) throw new ArgumentException("El identificador de llave no es válido.", nameof(keyId));
        ArgumentNullException.ThrowIfNull(privateKeyPkcs8);
        if (privateKeyPkcs8.Length == 0) throw new ArgumentException("La llave privada es obligatoria.", nameof(privateKeyPkcs8));
        _codec = codec ?? throw new ArgumentNullException(nameof(codec));
        _keyId = keyId;
        _privateKey = ECDsa.Create();
        try
        {
            _privateKey.ImportPkcs8PrivateKey(privateKeyPkcs8, out var bytesRead);
            // Requiring bytesRead to equal the array length rejects trailing bytes after the
            // PKCS#8 structure.
            if (bytesRead != privateKeyPkcs8.Length) throw new ArgumentException("La llave privada contiene datos adicionales.", nameof(privateKeyPkcs8));
            EnsureP256(_privateKey);
        }
        catch { _privateKey.Dispose(); throw; }
    }

    public OfflineAuthorizationEnvelope Sign(OfflineAuthorizationPayload payload)
    {
        var encoded = _codec.Encode(payload);
        var signingInput = SigningInput.Create(encoded);
        // signingInput holds a copy of the payload and is zeroed in the finally block whether
        // signing succeeds or throws.
        try
        {
            byte[] signature;
            // The fixed-field format gives exactly 64 bytes for P-256 (32 for r, 32 for s), which
            // is the length TryVerify demands.
            lock (_sync) signature = _privateKey.SignData(signingInput, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            return new(_keyId, "ECDSA-P256-SHA256", Base64Url.Encode(encoded), Base64Url.Encode(signature));
        }
        finally { CryptographicOperations.ZeroMemory(signingInput); }
    }

    public void Dispose() => _privateKey.Dispose();

    internal static void EnsureP256(ECDsa key)
    {
        if (key.KeySize != 256) throw new ArgumentException("La autorización offline requiere una llave ECDSA P-256.");
    }
}

public sealed class EcdsaOfflineAuthorizationVerifier : IOfflineAuthorizationVerifier, IDisposable
{
    private readonly IReadOnlyDictionary<string, ECDsa> _publicKeys;
    private readonly IOfflineAuthorizationCodec _codec;
    private readonly object _sync = new();

    public EcdsaOfflineAuthorizationVerifier(IReadOnlyDictionary<string, string> publicKeysPem, IOfflineAuthorizationCodec codec)
    {
        ArgumentNullException.ThrowIfNull(publicKeysPem);
        if (publicKeysPem.Count == 0) throw new ArgumentException("Se requiere al menos una llave pública.", nameof(publicKeysPem));
        _codec = codec ?? throw new ArgumentNullException(nameof(codec));
        // Ordinal comparer, so envelope key ids must match exactly, including case.
        var keys = new Dictionary<string, ECDsa>(StringComparer.Ordinal);
        try
        {
            foreach (var entry in publicKeysPem)
            {
                if (string.IsNullOrWhiteSpace(entry.Key) || entry.Key.Length > 100 || entry.Key != entry.Key.Trim()) throw new ArgumentException("El identificador de llave no es válido.", nameof(publicKeysPem));
                var key = ECDsa.Create();
                try
                {
                    key.ImportFromPem(entry.Value);
                    EcdsaOfflineAuthorizationSigner.EnsureP256(key);
                }
                catch { key.Dispose(); throw; }
                // A key that fails import or the size check is disposed by the inner catch before
                // this line, and the outer catch then disposes every key already added.
                keys.Add(entry.Key, key);
            }
            _publicKeys = keys;
        }
        catch { foreach (var key in keys.Values) key.Dispose(); throw; }
    }

    public bool TryVerify(OfflineAuthorizationEnvelope envelope, out OfflineAuthorizationPayload? payload)
    {
        payload = null;
        // A null envelope, a null or unknown key id, or any other algorithm name returns false
        // without throwing.
        if (envelope?.KeyId is not { } keyId || !_publicKeys.TryGetValue(keyId, out var key)
            || !string.Equals(envelope.Algorithm, "ECDSA-P256-SHA256", StringComparison.Ordinal)) return false;
        try
        {
            // The payload may decode to at most 16384 bytes, and the signature must decode to
            // exactly 64.
            var encoded = Base64Url.Decode(envelope.Payload, maximumLength: OfflineAuthorizationCodec.MaximumPayloadBytes);
            var signature = Base64Url.Decode(envelope.Signature, 64);
            var signingInput = SigningInput.Create(encoded);
            bool valid;
            lock (_sync) valid = key.VerifyData(signingInput, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            if (!valid) return false;
            // The payload is parsed only after the signature checks out; codec rejections arrive
            // as InvalidOperationException and become false below.
            payload = _codec.Decode(encoded);
            return true;
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException or InvalidOperationException or ArgumentException)
        {
            payload = null;
            return false;
        }
    }

    public void Dispose()
    {
        foreach (var key in _publicKeys.Values) key.Dispose();
    }
}

/// <summary>
/// Builds the signed bytes as the UTF-8 domain string, one zero byte, then the payload; the
/// separator stays zero because a new array is zero-filled. The domain is 30 bytes, so a 100-byte
/// payload yields 131 bytes.
/// </summary>
internal static class SigningInput
{
    private static readonly byte[] Domain = Encoding.UTF8.GetBytes("Evvavo.OfflineAuthorization.v1");

    public static byte[] Create(ReadOnlySpan<byte> payload)
    {
        var value = new byte[Domain.Length + 1 + payload.Length];
        Domain.CopyTo(value, 0);
        payload.CopyTo(value.AsSpan(Domain.Length + 1));
        return value;
    }
}

internal static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Accepts only the canonical unpadded URL-safe form. After re-padding and decoding, the bytes
    /// are encoded again and must equal the input. "AB" decodes to one zero byte, just like "AA",
    /// but re-encodes as "AA", so it is rejected.
    /// </summary>
    public static byte[] Decode(string value, int? expectedLength = null, int? maximumLength = null)
    {
        if (string.IsNullOrEmpty(value) || value.Contains('=') || value.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_')) throw new FormatException("Base64Url no válido.");
        // A length of 6 leaves remainder 2 and gets "==", giving 8 characters; remainder 1 can
        // never come from whole bytes and is rejected.
        var padded = (value.Length % 4) switch { 0 => string.Empty, 2 => "==", 3 => "=", _ => throw new FormatException("Base64Url no válido.") };
        var bytes = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + padded);
        if (!string.Equals(Encode(bytes), value, StringComparison.Ordinal)) throw new FormatException("Base64Url no canónico.");
        // Both length limits apply when given, and failing either one throws FormatException.
        return expectedLength.HasValue && bytes.Length != expectedLength.Value || maximumLength.HasValue && bytes.Length > maximumLength.Value ? throw new FormatException("Longitud Base64Url no válida.") : bytes;
    }
}
