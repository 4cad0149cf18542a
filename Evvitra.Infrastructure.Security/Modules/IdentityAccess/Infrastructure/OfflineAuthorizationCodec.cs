/*
 * Converts offline authorization payloads to and from a compact UTF-8 JSON form. Encode writes
 * every field in a fixed order with fixed formats. Decode parses the bytes, demands exactly the
 * expected properties and types, and rebuilds the payload. It then encodes the payload again and
 * requires a byte-for-byte match, so it accepts only the exact output of Encode. Both directions
 * enforce the same size limit, and every decoding failure surfaces as one
 * InvalidOperationException.
 */
using System.Buffers;
using System.Globalization;
using System.Text.Json;
using Evvitra.Data.Enums;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Modules.IdentityAccess.Infrastructure;

public sealed class OfflineAuthorizationCodec : IOfflineAuthorizationCodec
{
    /// <summary>
    /// 16 * 1024 = 16384 bytes. Checked after encoding and before decoding, and reused by the
    /// signature verifier to bound Base64Url decoding of the payload.
    /// </summary>
    internal const int MaximumPayloadBytes = 16 * 1024;
    /// <summary>
    /// Decode requires exactly these top-level names, with none missing, extra or repeated; their
    /// order is enforced by the re-encoding check, not by this list.
    /// </summary>
    private static readonly string[] PayloadProperties =
    [
        "authorization_id",
        "format_version",
        "permission_catalog_version",
        "issued_at_utc",
        "not_before_utc",
        "expires_at_utc",
        "device_id",
        "subscriber_id",
        "branch_id",
        "user_id",
        "username",
        "role",
        "permissions",
        "password_proof"
    ];
    private static readonly string[] ProofProperties = ["kdf", "iterations", "encryption", "salt", "nonce", "ciphertext", "tag"];

    public byte[] Encode(OfflineAuthorizationPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        var buffer = new ArrayBufferWriter<byte>();
        // The writer is disposed before the size check below, which flushes its output so
        // WrittenCount covers the whole document.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("authorization_id", payload.AuthorizationId.ToString("D"));
            writer.WriteNumber("format_version", payload.FormatVersion);
            writer.WriteNumber("permission_catalog_version", payload.PermissionCatalogVersion);
            // The "O" format ends in Z only for UTC values, and Decode rejects every other kind,
            // so payload dates must be UTC for the encoded result to decode.
            writer.WriteString("issued_at_utc", payload.IssuedAtUtc.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteString("not_before_utc", payload.NotBeforeUtc.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteString("expires_at_utc", payload.ExpiresAtUtc.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteString("device_id", payload.DeviceId.ToString("D"));
            writer.WriteNumber("subscriber_id", payload.SubscriberId);
            writer.WriteNumber("branch_id", payload.BranchId);
            writer.WriteNumber("user_id", payload.UserId);
            writer.WriteString("username", payload.Username);
            writer.WriteString("role", payload.Role.ToString());
            writer.WriteStartArray("permissions");
            foreach (var permission in payload.Permissions) writer.WriteStringValue(permission);
            writer.WriteEndArray();
            writer.WriteStartObject("password_proof");
            writer.WriteString("kdf", payload.PasswordProof.Kdf);
            writer.WriteNumber("iterations", payload.PasswordProof.Iterations);
            writer.WriteString("encryption", payload.PasswordProof.Encryption);
            writer.WriteString("salt", payload.PasswordProof.Salt);
            writer.WriteString("nonce", payload.PasswordProof.Nonce);
            writer.WriteString("ciphertext", payload.PasswordProof.Ciphertext);
            writer.WriteString("tag", payload.PasswordProof.Tag);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        if (buffer.WrittenCount > MaximumPayloadBytes) throw new InvalidOperationException("La autorización offline excede el tamaño permitido.");
        return buffer.WrittenSpan.ToArray();
    }

    public OfflineAuthorizationPayload Decode(ReadOnlySpan<byte> encoded)
    {
        // Empty input, or input over 16384 bytes, fails before any parsing.
        if (encoded.IsEmpty || encoded.Length > MaximumPayloadBytes) throw InvalidPayload();
        try
        {
            using var document = JsonDocument.Parse(encoded.ToArray());
            var root = document.RootElement;
            // Property sets are checked first, so missing or unknown fields fail before any value
            // is read.
            EnsureExactProperties(root, PayloadProperties);
            var proof = root.GetProperty("password_proof");
            EnsureExactProperties(proof, ProofProperties);
            var permissions = root.GetProperty("permissions");
            if (permissions.ValueKind != JsonValueKind.Array) throw InvalidPayload();
            // The role string must match an enum name exactly, since the parse is case sensitive,
            // and any non-string permission entry fails the whole decode.
            var payload = new OfflineAuthorizationPayload(
                RequiredGuid(root, "authorization_id"),
                RequiredInt(root, "format_version"),
                RequiredInt(root, "permission_catalog_version"),
                RequiredUtcDate(root, "issued_at_utc"),
                RequiredUtcDate(root, "not_before_utc"),
                RequiredUtcDate(root, "expires_at_utc"),
                RequiredGuid(root, "device_id"),
                RequiredInt(root, "subscriber_id"),
                RequiredInt(root, "branch_id"),
                RequiredInt(root, "user_id"),
                RequiredString(root, "username"),
                Enum.TryParse<UserRole>(RequiredString(root, "role"), false, out var role) ? role : throw InvalidPayload(),
                permissions.EnumerateArray().Select(item => item.ValueKind == JsonValueKind.String ? item.GetString()! : throw InvalidPayload()).ToArray(),
                new OfflinePasswordProof(
                    RequiredString(proof, "kdf"),
                    RequiredInt(proof, "iterations"),
                    RequiredString(proof, "encryption"),
                    RequiredString(proof, "salt"),
                    RequiredString(proof, "nonce"),
                    RequiredString(proof, "ciphertext"),
                    RequiredString(proof, "tag")));
            // Rejects any input that differs from Encode's output, even when it holds the same
            // values. For example, a space after the opening brace parses fine, but re-encoding
            // omits it, so the bytes differ. Other escaping, property order or date forms fail the
            // same way.
            if (!encoded.SequenceEqual(Encode(payload))) throw InvalidPayload();
            return payload;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            // Parse errors, GetProperty failures and the InvalidPayload exceptions thrown above
            // are all wrapped in a fresh InvalidOperationException, with the cause kept as the
            // inner exception.
            throw InvalidPayload(exception);
        }
    }

    /// <summary>
    /// Equal counts, no repeated name and every name in the expected list together mean the names
    /// are exactly the expected set. Repeats need their own check because parsing keeps duplicate
    /// names: a proof with seven properties, two of them "salt", fails the distinct test.
    /// </summary>
    private static void EnsureExactProperties(JsonElement element, IReadOnlyCollection<string> expected)
    {
        if (element.ValueKind != JsonValueKind.Object) throw InvalidPayload();
        var names = element.EnumerateObject().Select(property => property.Name).ToArray();
        if (names.Length != expected.Count || names.Distinct(StringComparer.Ordinal).Count() != names.Length || names.Any(name => !expected.Contains(name, StringComparer.Ordinal))) throw InvalidPayload();
    }

    /// <summary>
    /// A missing property makes GetProperty throw KeyNotFoundException, which Decode wraps; a
    /// non-string or empty value is rejected here.
    /// </summary>
    private static string RequiredString(JsonElement element, string name)
    {
        var value = element.GetProperty(name);
        var result = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        return string.IsNullOrEmpty(result) ? throw InvalidPayload() : result;
    }

    private static int RequiredInt(JsonElement element, string name)
    {
        var value = element.GetProperty(name);
        // Only JSON numbers that fit an Int32 pass, so 1.5 or 3000000000 is rejected.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var result) ? result : throw InvalidPayload();
    }

    /// <summary>
    /// Only the hyphenated 36-character "D" form is accepted, matching what Encode writes.
    /// </summary>
    private static Guid RequiredGuid(JsonElement element, string name) =>
        Guid.TryParseExact(RequiredString(element, name), "D", out var value) ? value : throw InvalidPayload();

    private static DateTime RequiredUtcDate(JsonElement element, string name)
    {
        // RoundtripKind takes the kind from the string, so a value ending in Z yields Utc and
        // passes, while a "+00:00" offset yields another kind and is rejected.
        if (!DateTime.TryParseExact(RequiredString(element, name), "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) || value.Kind != DateTimeKind.Utc)
            throw InvalidPayload();
        return value;
    }

    /// <summary>
    /// Every failure uses the same message, so callers cannot tell which check failed.
    /// </summary>
    private static InvalidOperationException InvalidPayload(Exception? inner = null) => new("La autorización offline no es válida.", inner);
}
