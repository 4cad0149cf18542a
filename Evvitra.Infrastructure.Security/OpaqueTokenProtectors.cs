/*
 * Refresh tokens, device enrollment codes and device credentials all use OpaqueToken. Generate
 * returns the token for the client plus the id and secret hash for storage. TryGet extracts the id
 * so the caller can load the stored row, and Verify then recomputes the hash from the presented
 * token and compares it with the stored one. The three kinds share one format and differ only in
 * where callers keep them.
 */
using System.Security.Cryptography;
using System.Text;
using Evvitra.Modules.IdentityAccess.Application;
using Evvitra.Modules.IdentityAccess.Infrastructure;

namespace Evvitra.Infrastructure.Security;

public sealed class RefreshTokenProtector : IRefreshTokenProtector
{
    public IssuedRefreshToken Generate()
    {
        var (token, id, secretHash) = OpaqueToken.Generate();
        return new IssuedRefreshToken(token, id, secretHash);
    }

    public bool TryGetCredentialId(string token, out Guid credentialId) => OpaqueToken.TryGetId(token, out credentialId);

    public bool Verify(string token, Guid credentialId, string secretHash) => OpaqueToken.Verify(token, credentialId, secretHash);
}

public sealed class DeviceSecretProtector : IDeviceSecretProtector
{
    /// <summary>
    /// Enrollment codes and credentials come from the same generator, so one cannot be told from
    /// the other by its shape.
    /// </summary>
    public IssuedDeviceSecret GenerateEnrollmentCode() => Generate();

    public IssuedDeviceSecret GenerateCredential() => Generate();

    public bool TryGetEnrollmentId(string enrollmentCode, out Guid enrollmentId) => OpaqueToken.TryGetId(enrollmentCode, out enrollmentId);

    public bool TryGetCredentialId(string credential, out Guid credentialId) => OpaqueToken.TryGetId(credential, out credentialId);

    public bool VerifyEnrollmentCode(string enrollmentCode, Guid enrollmentId, string secretHash) =>
        OpaqueToken.Verify(enrollmentCode, enrollmentId, secretHash);

    public bool VerifyCredential(string credential, Guid credentialId, string secretHash) =>
        OpaqueToken.Verify(credential, credentialId, secretHash);

    private static IssuedDeviceSecret Generate()
    {
        var (token, id, secretHash) = OpaqueToken.Generate();
        return new IssuedDeviceSecret(token, id, secretHash);
    }
}

/// <summary>
/// Token opaco "selector.secreto" en Base64Url: el selector son los 16 bytes del Guid y el secreto
/// 32 bytes aleatorios; el almacén conserva solo el SHA-256 del secreto en hexadecimal minúsculo.
/// </summary>
internal static class OpaqueToken
{
    private const int SecretSize = 32;

    public static (string Token, Guid Id, string SecretHash) Generate()
    {
        var id = Guid.NewGuid();
        var secret = RandomNumberGenerator.GetBytes(SecretSize);
        // The secret is zeroed once it has been encoded and hashed, even if either step throws.
        try
        {
            // The selector is written as big-endian bytes so that TryParse, which decodes with
            // bigEndian: true, gets back the same Guid.
            return (Base64Url.Encode(id.ToByteArray(bigEndian: true)) + "." + Base64Url.Encode(secret), id, Hash(secret));
        }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    public static bool TryGetId(string? token, out Guid id) => TryParse(token, out id, out _);

    public static bool Verify(string? token, Guid id, string? secretHash)
    {
        // The token must parse, its selector must equal the stored id, and a null hash or empty id
        // fails before any hashing.
        if (secretHash is null || id == Guid.Empty || !TryParse(token, out var tokenId, out var secret) || tokenId != id) return false;
        try
        {
            // The hex strings are compared as ASCII bytes in time that does not depend on where
            // they differ, and the match needs the stored hash in the same lowercase hex.
            return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Hash(secret)), Encoding.ASCII.GetBytes(secretHash));
        }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    private static bool TryParse(string? token, out Guid id, out byte[] secret)
    {
        id = Guid.Empty;
        secret = [];
        // Exactly one dot is required, so "a.b.c" or a token without a dot returns false.
        var parts = token?.Split('.');
        if (parts is not { Length: 2 }) return false;
        try
        {
            // Any FormatException from decoding either part returns false with the id reset to
            // Empty.
            id = new Guid(Base64Url.Decode(parts[0], 16), bigEndian: true);
            secret = Base64Url.Decode(parts[1], SecretSize);
            // A selector that decodes to the empty Guid is rejected.
            return id != Guid.Empty;
        }
        catch (FormatException) { id = Guid.Empty; return false; }
    }

    /// <summary>
    /// SHA-256 gives 32 bytes, which become 64 lowercase hex characters.
    /// </summary>
    private static string Hash(ReadOnlySpan<byte> secret) => Convert.ToHexStringLower(SHA256.HashData(secret));
}
