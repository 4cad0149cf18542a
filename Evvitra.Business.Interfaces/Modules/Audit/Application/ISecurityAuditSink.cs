/*
 * Declares an asynchronous append of one security audit event, with cancellation optional.
 */
namespace Evvitra.Modules.Audit.Application;

public interface ISecurityAuditSink
{
    Task AppendAsync(
        SecurityAuditEvent auditEvent,
        CancellationToken cancellationToken = default
    );
}
