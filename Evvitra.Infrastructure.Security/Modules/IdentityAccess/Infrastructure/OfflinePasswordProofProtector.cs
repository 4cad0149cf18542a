/*
 * Creates and checks a password proof for offline sign-in. Protect derives a 32-byte key from the
 * password with PBKDF2-HMAC-SHA256 and a random salt, then encrypts a random 32-byte secret with
 * AES-256-GCM. It keeps only the salt, nonce, ciphertext and tag, and drops the secret itself.
 * Verify derives the key again and succeeds only if GCM decryption passes its tag check, so a
 * wrong password or an altered field gives false.
 */
using System.Security.Cryptography;
using System.Text;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Modules.IdentityAccess.Infrastructure;

public sealed class OfflinePasswordProofProtector : IOfflinePasswordProofProtector
{
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int SecretSize = 32;
    private const int KeySize = 32;
    private const int TagSize = 16;
    private static readonly byte[] Domain = Encoding.UTF8.GetBytes("Evvavo.OfflinePasswordProof.v1");

    public OfflinePasswordProof Protect(string password, Guid authorizationId, int iterations = OfflineAuthorizationContract.MinimumPbkdf2Iterations)
    {
        ValidateInput(password, authorizationId, iterations);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var secret = RandomNumberGenerator.GetBytes(SecretSize);
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        var key = Rfc2898DeriveBytes.Pbkdf2(passwordBytes, salt, iterations, HashAlgorithmName.SHA256, KeySize);
        var ciphertext = new byte[SecretSize];
        var tag = new byte[TagSize];
        // The authorization id is bound in as associated data, so a proof copied under a different
        // id fails verification.
        var associatedData = AssociatedData(authorizationId);
        try
        {
            using var gcm = new AesGcm(key, TagSize);
            gcm.Encrypt(nonce, secret, ciphertext, tag, associatedData);
            return new(
                "PBKDF2-HMAC-SHA256",
                iterations,
                "AES-256-GCM",
                Base64Url.Encode(salt),
                Base64Url.Encode(nonce),
                Base64Url.Encode(ciphertext),
                Base64Url.Encode(tag));
        }
        finally
        {
            // Password bytes, key, secret and associated data are zeroed whether encryption
            // succeeds or throws.
            CryptographicOperations.ZeroMemory(passwordBytes);
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(secret);
            CryptographicOperations.ZeroMemory(associatedData);
        }
    }

    public bool Verify(string password, Guid authorizationId, OfflinePasswordProof proof)
    {
        // A null proof throws, while invalid input inside the try gives false.
        ArgumentNullException.ThrowIfNull(proof);
        try
        {
            ValidateInput(password, authorizationId, proof.Iterations);
            if (!string.Equals(proof.Kdf, "PBKDF2-HMAC-SHA256", StringComparison.Ordinal) ||
                !string.Equals(proof.Encryption, "AES-256-GCM", StringComparison.Ordinal)) return false;
            // Each field must decode to its exact size: 16, 12, 32 and 16 bytes.
            var salt = Base64Url.Decode(proof.Salt, SaltSize);
            var nonce = Base64Url.Decode(proof.Nonce, NonceSize);
            var ciphertext = Base64Url.Decode(proof.Ciphertext, SecretSize);
            var tag = Base64Url.Decode(proof.Tag, TagSize);
            var passwordBytes = Encoding.UTF8.GetBytes(password);
            var key = Rfc2898DeriveBytes.Pbkdf2(passwordBytes, salt, proof.Iterations, HashAlgorithmName.SHA256, KeySize);
            var plaintext = new byte[SecretSize];
            var associatedData = AssociatedData(authorizationId);
            try
            {
                using var gcm = new AesGcm(key, TagSize);
                // A tag mismatch throws a CryptographicException, which the catch below turns into
                // false; reaching the next line means the password and id match the proof.
                gcm.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
                return true;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(passwordBytes);
                CryptographicOperations.ZeroMemory(key);
                CryptographicOperations.ZeroMemory(plaintext);
                CryptographicOperations.ZeroMemory(associatedData);
            }
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or ArgumentException) { return false; }
    }

    private static void ValidateInput(string password, Guid authorizationId, int iterations)
    {
        // Password length counts UTF-16 characters and must be 1 to 256; iterations must lie
        // within the contract's PBKDF2 bounds.
        if (string.IsNullOrEmpty(password) || password.Length > 256) throw new ArgumentException("La contraseña offline no es válida.", nameof(password));
        if (authorizationId == Guid.Empty) throw new ArgumentException("La concesión offline es obligatoria.", nameof(authorizationId));
        if (iterations is < OfflineAuthorizationContract.MinimumPbkdf2Iterations or > OfflineAuthorizationContract.MaximumPbkdf2Iterations)
            throw new ArgumentOutOfRangeException(nameof(iterations));
    }

    /// <summary>
    /// Lays out the domain string, a zero byte and the 16 id bytes in big-endian order, which
    /// follows the hex digits of the "D" form; the 30-byte domain gives 47 bytes in all.
    /// </summary>
    private static byte[] AssociatedData(Guid authorizationId)
    {
        var data = new byte[Domain.Length + 1 + 16];
        Domain.CopyTo(data, 0);
        authorizationId.TryWriteBytes(data.AsSpan(Domain.Length + 1), bigEndian: true, out _);
        return data;
    }
}
