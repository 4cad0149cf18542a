/*
 * Holds the rules and data shapes for an offline authorization grant: contract constants, a
 * password proof, the payload and an envelope of strings. The payload constructor checks every
 * argument through Validate before it assigns anything, so a payload object exists only after all
 * checks pass. A failed check throws an ArgumentException, or an ArgumentOutOfRangeException for
 * the role. Permission and proof checks compare strings by ordinal value, and proof fields must be
 * canonical unpadded base64url that decodes to a fixed length.
 */
using Evvitra.Data.Enums;

namespace Evvitra.Modules.IdentityAccess.Application;

/// <summary>
/// Validate reads the two versions, the PBKDF2 iteration bounds and MaximumLifetime from these
/// constants.
/// </summary>
public static class OfflineAuthorizationContract
{
    public const int FormatVersion = 1;
    public const int PermissionCatalogVersion = 1;
    public const int MinimumPbkdf2Iterations = 600_000;
    public const int MaximumPbkdf2Iterations = 2_000_000;
    public const int MaximumUsersPerDevice = 20;
    public static TimeSpan DefaultLifetime { get; } = TimeSpan.FromHours(72);
    /// <summary>
    /// The limit is measured from issue time to expiry. A grant issued at 10:00 that expires 8 days
    /// later is rejected.
    /// </summary>
    public static TimeSpan MaximumLifetime { get; } = TimeSpan.FromDays(7);
}

/// <summary>
/// Validate requires the exact names "PBKDF2-HMAC-SHA256" and "AES-256-GCM". Salt must decode to 16
/// bytes, Nonce to 12, Ciphertext to 32 and Tag to 16.
/// </summary>
public sealed record OfflinePasswordProof(
    string Kdf,
    int Iterations,
    string Encryption,
    string Salt,
    string Nonce,
    string Ciphertext,
    string Tag);

public sealed class OfflineAuthorizationPayload
{
    public OfflineAuthorizationPayload(
        Guid authorizationId,
        int formatVersion,
        int permissionCatalogVersion,
        DateTime issuedAtUtc,
        DateTime notBeforeUtc,
        DateTime expiresAtUtc,
        Guid deviceId,
        int subscriberId,
        int branchId,
        int userId,
        string username,
        UserRole role,
        IEnumerable<string> permissions,
        OfflinePasswordProof passwordProof)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(passwordProof);
        // The sequence is enumerated only once, so the elements that are validated are exactly the
        // elements that get stored.
        var permissionArray = permissions.ToArray();
        // Validation runs before any property is set, so a throw leaves no partly built payload.
        Validate(authorizationId, formatVersion, permissionCatalogVersion, issuedAtUtc,
            notBeforeUtc, expiresAtUtc, deviceId, subscriberId, branchId, userId, username,
            role, permissionArray, passwordProof);

        AuthorizationId = authorizationId;
        FormatVersion = formatVersion;
        PermissionCatalogVersion = permissionCatalogVersion;
        IssuedAtUtc = issuedAtUtc;
        NotBeforeUtc = notBeforeUtc;
        ExpiresAtUtc = expiresAtUtc;
        DeviceId = deviceId;
        SubscriberId = subscriberId;
        BranchId = branchId;
        UserId = userId;
        Username = username;
        Role = role;
        // The array exists only in this constructor, and the read-only wrapper keeps callers from
        // changing it through Permissions.
        Permissions = new System.Collections.ObjectModel.ReadOnlyCollection<string>(permissionArray);
        PasswordProof = passwordProof;
    }

    public Guid AuthorizationId { get; }
    public int FormatVersion { get; }
    public int PermissionCatalogVersion { get; }
    public DateTime IssuedAtUtc { get; }
    public DateTime NotBeforeUtc { get; }
    public DateTime ExpiresAtUtc { get; }
    public Guid DeviceId { get; }
    public int SubscriberId { get; }
    public int BranchId { get; }
    public int UserId { get; }
    public string Username { get; }
    public UserRole Role { get; }
    public IReadOnlyList<string> Permissions { get; }
    public OfflinePasswordProof PasswordProof { get; }

    private static void Validate(
        Guid authorizationId, int formatVersion, int permissionCatalogVersion,
        DateTime issuedAtUtc, DateTime notBeforeUtc, DateTime expiresAtUtc,
        Guid deviceId, int subscriberId, int branchId, int userId, string username,
        UserRole role, string[] permissions, OfflinePasswordProof proof)
    {
        if (authorizationId == Guid.Empty || deviceId == Guid.Empty)
            throw new ArgumentException("La concesión y el dispositivo son obligatorios.");
        if (formatVersion != OfflineAuthorizationContract.FormatVersion ||
            permissionCatalogVersion != OfflineAuthorizationContract.PermissionCatalogVersion)
            throw new ArgumentException("La versión de autorización offline no es compatible.");
        // All three times must be UTC. The order must be issued ≤ not-before < expires. Equal
        // not-before and expiry times are rejected.
        if (issuedAtUtc.Kind != DateTimeKind.Utc || notBeforeUtc.Kind != DateTimeKind.Utc ||
            expiresAtUtc.Kind != DateTimeKind.Utc || notBeforeUtc < issuedAtUtc ||
            expiresAtUtc <= notBeforeUtc || expiresAtUtc - issuedAtUtc >
            OfflineAuthorizationContract.MaximumLifetime)
            throw new ArgumentException("La vigencia de autorización offline no es válida.");
        if (subscriberId <= 0 || branchId <= 0 || userId <= 0)
            throw new ArgumentException("El alcance de autorización offline no es válido.");
        // Trimming must leave the name unchanged, so any leading or trailing whitespace fails, as
        // does a name longer than 100 characters.
        if (string.IsNullOrWhiteSpace(username) || username.Length > 100 ||
            !string.Equals(username, username.Trim(), StringComparison.Ordinal))
            throw new ArgumentException("El usuario de autorización offline no es válido.");
        // This rejects numeric values cast to UserRole that match no declared member.
        if (!Enum.IsDefined(role))
            throw new ArgumentOutOfRangeException(nameof(role));

        // The caller must pass exactly the role's predefined permissions, with no duplicates and
        // in ordinal sort order. An unsorted or extra entry fails even if the set matches.
        var expected = PredefinedRolePermissions.For(role).Order(StringComparer.Ordinal).ToArray();
        if (permissions.Length != permissions.Distinct(StringComparer.Ordinal).Count() ||
            !permissions.SequenceEqual(permissions.Order(StringComparer.Ordinal), StringComparer.Ordinal) ||
            !permissions.SequenceEqual(expected, StringComparer.Ordinal))
            throw new ArgumentException("Los permisos no corresponden al perfil offline.");

        if (!string.Equals(proof.Kdf, "PBKDF2-HMAC-SHA256", StringComparison.Ordinal) ||
            proof.Iterations is < OfflineAuthorizationContract.MinimumPbkdf2Iterations or
            > OfflineAuthorizationContract.MaximumPbkdf2Iterations ||
            !string.Equals(proof.Encryption, "AES-256-GCM", StringComparison.Ordinal) ||
            !IsCanonicalBase64Url(proof.Salt, 16) || !IsCanonicalBase64Url(proof.Nonce, 12) ||
            !IsCanonicalBase64Url(proof.Ciphertext, 32) || !IsCanonicalBase64Url(proof.Tag, 16))
            throw new ArgumentException("La prueba de contraseña offline no es válida.");
    }

    /// <summary>
    /// Accepts only unpadded base64url whose decoded length is expectedBytes and whose re-encoding
    /// reproduces the input exactly.
    /// </summary>
    private static bool IsCanonicalBase64Url(string value, int expectedBytes)
    {
        // Padding and any character outside ASCII letters, digits, '-' and '_' are rejected before
        // decoding.
        if (string.IsNullOrEmpty(value) || value.Contains('=') ||
            value.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_'))
            return false;
        try
        {
            // Unpadded lengths leave a remainder of 0, 2 or 3. For example, 16 bytes encode to 22
            // characters, and 22 % 4 = 2 adds "==". A remainder of 1 cannot occur in valid input.
            var suffix = (value.Length % 4) switch { 0 => string.Empty, 2 => "==", 3 => "=", _ => null };
            if (suffix is null) return false;
            byte[] bytes = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + suffix);
            // Re-encoding catches inputs whose last character carries nonzero unused bits. Such an
            // input decodes to the same bytes but is not the canonical text.
            string canonical = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return bytes.Length == expectedBytes && string.Equals(canonical, value, StringComparison.Ordinal);
        }
        catch (FormatException)
        {
            // Malformed input that passed the character checks still returns false instead of
            // throwing.
            return false;
        }
    }
}

/// <summary>
/// KeyId, Algorithm, Payload and Signature are kept as plain strings, and nothing here checks them.
/// </summary>
public sealed record OfflineAuthorizationEnvelope(
    string KeyId,
    string Algorithm,
    string Payload,
    string Signature);
