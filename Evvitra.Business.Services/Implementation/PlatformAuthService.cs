/*
 * Authenticates platform users by username and password hash, and can report each login outcome to
 * an optional security audit sink. LoginAsync wraps the core check so that an
 * UnauthorizedAccessException is recorded as a denied event and then rethrown unchanged. A
 * successful check appends a succeeded event before the user DTO is returned. RecordLoginAsync
 * stamps the last login time separately and is not called by the login path.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Context;
using Evvitra.Data.Entities;
using Evvitra.Data.Models.DTOs;
using Evvitra.Modules.Audit.Application;

namespace Evvitra.Business.Services.Implementation;

public class PlatformAuthService : IPlatformAuthService
{
    private readonly EvvitraDbContextBase _db;
    private readonly IPasswordHasher _hasher;
    /// <summary>
    /// Both are optional: with no sink nothing is audited, and with no logger audit failures during
    /// denial go unlogged.
    /// </summary>
    private readonly ISecurityAuditSink? _audit;
    private readonly ILogger<PlatformAuthService>? _logger;

    public PlatformAuthService(
        EvvitraDbContextBase db,
        IPasswordHasher hasher,
        ISecurityAuditSink? audit = null,
        ILogger<PlatformAuthService>? logger = null)
    {
        _db = db;
        _hasher = hasher;
        _audit = audit;
        _logger = logger;
    }

    /// <summary>
    /// Only UnauthorizedAccessException is recorded as a denial; any other exception passes through
    /// with no audit event.
    /// </summary>
    public async Task<LoggedPlatformUserDto> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        try
        {
            return await LoginCoreAsync(username, password, cancellationToken);
        }
        catch (UnauthorizedAccessException)
        {
            await RecordDeniedAsync(username, cancellationToken);
            throw;
        }
    }

    private async Task<LoggedPlatformUserDto> LoginCoreAsync(
        string username,
        string password,
        CancellationToken cancellationToken)
    {
        // An unknown or inactive username throws the same message as a wrong password, so the
        // caller cannot tell which check failed.
        var user = await _db.PlatformUsers
            .FirstOrDefaultAsync(u => u.Username == username && u.IsActive, cancellationToken)
            ?? throw new UnauthorizedAccessException("Credenciales inválidas.");

        if (!_hasher.Verify(password, user.PasswordHash))
        {
            throw new UnauthorizedAccessException("Credenciales inválidas.");
        }

        // The success event is appended before returning, so if the sink throws, the login fails
        // with that exception even though the credentials matched.
        if (_audit is not null)
        {
            await _audit.AppendAsync(new SecurityAuditEvent(
                EventType: "session.login",
                Outcome: SecurityAuditOutcome.Succeeded,
                TargetType: "platform_user",
                TargetId: user.Id.ToString(),
                Reason: null,
                Metadata: new Dictionary<string, string> { ["username"] = user.Username },
                Subject: new SecurityAuditSubject(
                    SecurityAuditActorKind.Platform,
                    user.Id.ToString())), cancellationToken);
        }

        return ToDto(user);
    }

    private async Task RecordDeniedAsync(string username, CancellationToken cancellationToken)
    {
        if (_audit is null)
        {
            return;
        }

        // An audit failure must never replace the original
        // UnauthorizedAccessException.
        try
        {
            // The denied event has no target id or subject because the user may not exist; the
            // attempted username is stored only when it is not blank.
            await _audit.AppendAsync(new SecurityAuditEvent(
                EventType: "session.login",
                Outcome: SecurityAuditOutcome.Denied,
                TargetType: "platform_user",
                TargetId: null,
                Reason: "invalid_credentials",
                Metadata: string.IsNullOrWhiteSpace(username)
                    ? null
                    : new Dictionary<string, string> { ["username"] = username },
                Subject: null),
                cancellationToken);
        }
        catch (Exception exception)
        {
            _logger?.LogError(exception, "No fue posible conservar la denegación de plataforma.");
        }
    }

    /// <summary>
    /// An unknown id is ignored silently. Saving flushes the whole context, so any other pending
    /// changes tracked on it are written too.
    /// </summary>
    public async Task RecordLoginAsync(int platformUserId, CancellationToken cancellationToken = default)
    {
        var user = await _db.PlatformUsers.FindAsync([platformUserId], cancellationToken);
        if (user is null)
        {
            return;
        }

        user.LastLoginAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Copies identity and role fields only; the password hash never leaves the service.
    /// </summary>
    private static LoggedPlatformUserDto ToDto(PlatformUser u) => new()
    {
        Id = u.Id,
        Username = u.Username,
        FullName = u.FullName,
        Email = u.Email,
        Role = u.Role
    };
}
