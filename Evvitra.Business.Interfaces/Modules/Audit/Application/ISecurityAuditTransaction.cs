/*
 * Runs a caller-supplied asynchronous operation within one execution scope. The generic overload
 * passes the operation's result back to the caller.
 */
namespace Evvitra.Modules.Audit.Application;

public interface ISecurityAuditTransaction
{
    Task ExecuteAsync(Func<Task> operation, CancellationToken cancellationToken = default);

    Task<T> ExecuteAsync<T>(
        Func<Task<T>> operation,
        CancellationToken cancellationToken = default
    );
}
