/*
 * Writes security audit evidence and runs work in a database transaction so the operation and its
 * evidence commit or fail together. The sink merges the ambient audit context with an event's
 * explicit subject, validates and sanitizes the fields, and saves one record. The transaction
 * helper joins an open transaction, or else opens, commits and disposes its own.
 */
using Evvitra.Data.Context;
using Evvitra.Data.Entities;
using Evvitra.Modules.Audit.Application;

namespace Evvitra.Modules.Audit.Infrastructure;

/// <summary>
/// Agrega un registro de evidencia de seguridad por evento, con el actor del contexto
/// (o el sujeto explícito del evento) validado y todos los textos saneados.
/// </summary>
public sealed class SecurityAuditSink(EvvitraDbContextBase db, ISecurityAuditContext context) : ISecurityAuditSink
{
    public async Task AppendAsync(SecurityAuditEvent auditEvent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(auditEvent);
        var current = context.Current;
        if (auditEvent.Subject is { } subject)
        {
            // An explicit subject replaces only the actor and tenant fields; CorrelationId,
            // IpAddress and UserAgent still come from the ambient context.
            current = current with
            {
                ActorKind = subject.ActorKind,
                ActorId = subject.ActorId,
                SubscriberId = subject.SubscriberId,
                BranchId = subject.BranchId,
                DeviceId = subject.DeviceId,
            };
        }

        // Validation runs on the merged context, so a subject's values are checked the same way as
        // ambient ones.
        var actor = SecurityAuditSanitizer.ValidateContext(current);
        db.SecurityAuditEvents.Add(new SecurityAuditRecord
        {
            OccurredAtUtc = DateTime.UtcNow,
            EventType = SecurityAuditSanitizer.RequiredText(auditEvent.EventType, 100),
            Outcome = auditEvent.Outcome.ToString(),
            ActorKind = actor.ActorKind.ToString(),
            ActorId = SecurityAuditSanitizer.Text(actor.ActorId, 100),
            SubscriberId = actor.SubscriberId,
            BranchId = actor.BranchId,
            DeviceId = actor.DeviceId,
            TargetType = SecurityAuditSanitizer.Text(auditEvent.TargetType, 100),
            TargetId = SecurityAuditSanitizer.Text(auditEvent.TargetId, 100),
            Reason = SecurityAuditSanitizer.Text(auditEvent.Reason, 256),
            Metadata = auditEvent.Metadata is null ? null : SecurityAuditSanitizer.Metadata(auditEvent.Metadata),
            CorrelationId = SecurityAuditSanitizer.RequiredText(actor.CorrelationId!, 100),
            IpAddress = SecurityAuditSanitizer.IpAddress(actor.IpAddress),
            UserAgent = SecurityAuditSanitizer.Text(actor.UserAgent, 256),
        });
        // SaveChangesAsync writes every pending change tracked by the shared context. Inside
        // SecurityAuditTransaction, the record therefore lands in the same transaction as the
        // operation's changes.
        await db.SaveChangesAsync(cancellationToken);
    }
}

/// <summary>
/// Ejecuta una operación y su evidencia en una sola transacción de base de datos,
/// uniéndose a la transacción ya abierta si existe.
/// </summary>
public sealed class SecurityAuditTransaction(EvvitraDbContextBase db) : ISecurityAuditTransaction
{
    public Task ExecuteAsync(Func<Task> operation, CancellationToken cancellationToken = default) =>
        ExecuteAsync(async () =>
        {
            await operation();
            return true;
        }, cancellationToken);

    public async Task<T> ExecuteAsync<T>(Func<Task<T>> operation, CancellationToken cancellationToken = default)
    {
        // When a transaction is already open, the operation joins it and the outer owner decides
        // whether to commit.
        if (db.Database.CurrentTransaction is not null)
        {
            return await operation();
        }

        // If the operation throws, CommitAsync is never reached, and disposing the transaction
        // rolls back its changes, including audit records.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        var result = await operation();
        await transaction.CommitAsync(cancellationToken);
        return result;
    }
}
