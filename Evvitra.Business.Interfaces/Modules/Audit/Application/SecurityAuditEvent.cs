namespace Evvitra.Modules.Audit.Application;

public sealed record SecurityAuditEvent(
    string EventType,
    SecurityAuditOutcome Outcome,
    string? TargetType = null,
    string? TargetId = null,
    string? Reason = null,
    IReadOnlyDictionary<string, string>? Metadata = null,
    SecurityAuditSubject? Subject = null);
