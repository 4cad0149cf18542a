/*
 * Exposes one read-only snapshot of who is acting, and from where, for audit records.
 */
namespace Evvitra.Modules.Audit.Application;

public interface ISecurityAuditContext
{
    SecurityAuditContextSnapshot Current { get; }
}
