/*
 * Sanitizes security audit data before it is stored. ValidateContext rejects actor contexts whose
 * ids do not fit the actor kind. Text normalizes free text and redacts strings that look like
 * credentials or hashes. IpAddress and Metadata run their input through Text before parsing or
 * serializing it.
 */
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evvitra.Modules.Audit.Application;

namespace Evvitra.Modules.Audit.Infrastructure;

internal static partial class SecurityAuditSanitizer
{
    private const string Redacted = "[redacted]";

    [GeneratedRegex(@"(?i)\b(?:bearer|device)\s+\S+")]
    private static partial Regex AuthorizationPattern();

    [GeneratedRegex(@"\$2[aby]\$\d{2}\$[./A-Za-z0-9]{53}")]
    private static partial Regex BcryptPattern();

    [GeneratedRegex(@"\b[A-Za-z0-9_-]{16,}\.[A-Za-z0-9_-]{16,}(?:\.[A-Za-z0-9_-]{16,})?\b")]
    private static partial Regex OpaqueCredentialPattern();

    [GeneratedRegex(@"(?i)\b[0-9a-f]{64,}\b")]
    private static partial Regex HashPattern();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespacePattern();

    public static SecurityAuditContextSnapshot ValidateContext(
        SecurityAuditContextSnapshot context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Nullable pattern checks only reject ids that are present and not positive, so a null
        // SubscriberId or BranchId passes here. A branch always needs a subscriber, and a device
        // id that is present must not be Guid.Empty.
        if (!Enum.IsDefined(context.ActorKind)
            || string.IsNullOrWhiteSpace(context.CorrelationId)
            || context.SubscriberId is <= 0
            || context.BranchId is <= 0
            || (context.BranchId.HasValue && !context.SubscriberId.HasValue)
            || (context.DeviceId is not null && context.DeviceId == Guid.Empty))
        {
            throw InvalidContext();
        }

        // The actor id is sanitized before the kind checks, so an id made only of whitespace or
        // control characters counts as missing.
        var actorId = Text(context.ActorId, 100);
        switch (context.ActorKind)
        {
            case SecurityAuditActorKind.Anonymous:
                // An anonymous actor must carry no actor, subscriber, branch or device id.
                if (actorId is not null || context.SubscriberId is not null
                    || context.BranchId is not null || context.DeviceId is not null)
                {
                    throw InvalidContext();
                }

                break;
            case SecurityAuditActorKind.Platform:
                if (actorId is null) throw InvalidContext();
                break;
            case SecurityAuditActorKind.Device:
                if (actorId is null || context.SubscriberId is null) throw InvalidContext();
                break;
            case SecurityAuditActorKind.LocalStoreUser:
                // A local store user needs all four ids, which is the strictest of the kinds.
                if (actorId is null || context.SubscriberId is null
                    || context.BranchId is null || context.DeviceId is null)
                {
                    throw InvalidContext();
                }

                break;
        }

        return context;
    }

    public static string RequiredText(string value, int maxLength) =>
        Text(value, maxLength) ?? throw InvalidContext();

    public static string? Text(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Control characters become spaces and whitespace runs are collapsed before redaction. A
        // token split by a newline, as in "Bearer\n abc", therefore becomes "Bearer abc" and still
        // matches.
        var noControls = new string(value.Select(
            character => char.IsControl(character) ? ' ' : character).ToArray());
        var text = WhitespacePattern().Replace(noControls, " ").Trim();
        // The auth scheme word is replaced together with its token. "Bearer abc123 ok" gives
        // "[redacted] ok".
        text = AuthorizationPattern().Replace(text, Redacted);
        text = BcryptPattern().Replace(text, Redacted);
        text = OpaqueCredentialPattern().Replace(text, Redacted);
        text = HashPattern().Replace(text, Redacted);
        // Truncation runs after redaction, so a marker near the limit can be cut short. The cut
        // can also leave a trailing space.
        if (text.Length > maxLength)
        {
            text = text[..maxLength];
        }

        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// The address is parsed from at most 64 sanitized characters and returned in the parser's
    /// canonical form. " ::1 " gives "::1", and text that cannot be parsed gives null.
    /// </summary>
    public static string? IpAddress(string? value) =>
        IPAddress.TryParse(Text(value, 64), out var address) ? address.ToString() : null;

    public static string? Metadata(IReadOnlyDictionary<string, string> metadata)
    {
        if (metadata.Count == 0) return null;
        // Each value is limited by the length its key allows. A value that sanitizes to null is
        // written as JSON null, because the ! only silences the compiler. An empty dictionary
        // gives null rather than "{}".
        var sanitized = metadata.ToDictionary(
            pair => pair.Key,
            pair => Text(pair.Value, MaximumMetadataLength(pair.Key))!,
            StringComparer.Ordinal);
        return JsonSerializer.Serialize(sanitized);
    }

    /// <summary>
    /// Only support_reason gets 256 characters. device_name and every other key get 100.
    /// </summary>
    private static int MaximumMetadataLength(string key) => key switch
    {
        "support_reason" => 256,
        "device_name" => 100,
        _ => 100
    };

    private static InvalidOperationException InvalidContext() =>
        new("El contexto de auditoría de seguridad no es válido.");
}
