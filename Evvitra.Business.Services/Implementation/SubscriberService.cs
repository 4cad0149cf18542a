/*
 * Manages subscriber records for platform administration. It covers listing, lookup, creation,
 * self-registration with an initial tenant administrator, updates, activation, approval, rejection
 * by deletion, and dashboard statistics. Subscriber rows are read and written through the EF Core
 * context, while branch and user counts and administrator or branch creation go through the
 * tenant-access service. Each public method writes an audit event when a sink is present. Most
 * writes run inside ExecuteAuditedAsync, but RegisterAsync and ApproveAsync open their own
 * database transaction instead.
 */
using Microsoft.EntityFrameworkCore;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Context;
using Evvitra.Data.Entities;
using Evvitra.Data.Enums;
using Evvitra.Data.Models.DTOs;
using Evvitra.Modules.Audit.Application;
using Evvitra.Modules.Platform.Application;

namespace Evvitra.Business.Services.Implementation;

public class SubscriberService : ISubscriberService
{
    private readonly EvvitraDbContextBase _db;
    private readonly IPasswordHasher _hasher;
    /// <summary>
    /// Optional. When null, no audit events are written anywhere in this class.
    /// </summary>
    private readonly ISecurityAuditSink? _audit;
    private readonly IPlatformTenantAccess _tenantAccess;
    /// <summary>
    /// Optional. When null, ExecuteAuditedAsync runs the operation directly, without a wrapping
    /// audit transaction.
    /// </summary>
    private readonly ISecurityAuditTransaction? _auditTransaction;

    public SubscriberService(EvvitraDbContextBase db, IPasswordHasher hasher,
        IPlatformTenantAccess tenantAccess, ISecurityAuditSink? audit = null,
        ISecurityAuditTransaction? auditTransaction = null)
    {
        _db = db;
        _hasher = hasher;
        _audit = audit;
        _tenantAccess = tenantAccess;
        _auditTransaction = auditTransaction;
    }

    public async Task<List<SubscriberDto>> GetAllAsync(CancellationToken ct = default)
    {
        var subscribers = await _db.Subscribers.OrderBy(s => s.Name).ToListAsync(ct);
        var result = new List<SubscriberDto>(subscribers.Count);
        // Each subscriber costs one sequential tenant-access call inside ToDtoAsync, so a list of
        // n rows makes n overview calls.
        foreach (var subscriber in subscribers) result.Add(await ToDtoAsync(subscriber, ct));
        // The audit event is written only after the data loads, so a failed read throws before
        // anything is logged.
        await AppendPlatformAsync("platform.access", "subscriber_collection", null, ct);
        return result;
    }

    public async Task<List<PendingSubscriberDto>> GetPendingAsync(CancellationToken ct = default)
    {
        // Projects inside the query and skips ToDtoAsync, so pending rows carry no branch or user
        // counts. Unapproved subscribers come back oldest first.
        var result = await _db.Subscribers
            .Where(s => !s.IsApproved)
            .OrderBy(s => s.SubscribedAt)
            .Select(s => new PendingSubscriberDto
            {
                Id = s.Id, Code = s.Code, Name = s.Name, TaxId = s.TaxId, Email = s.Email,
                Phone = s.Phone, SubscribedAt = s.SubscribedAt
            })
            .ToListAsync(ct);
        await AppendPlatformAsync("platform.access", "pending_subscriber_collection", null, ct);
        return result;
    }

    public async Task<SubscriberDto> GetByIdAsync(int id, CancellationToken ct = default)
    {
        // An unknown id throws KeyNotFoundException before any audit event is written.
        var subscriber = await _db.Subscribers.FirstOrDefaultAsync(s => s.Id == id, ct)
            ?? throw new KeyNotFoundException($"Suscriptor {id} no encontrado.");
        var result = await ToDtoAsync(subscriber, ct);
        await AppendPlatformAsync("platform.access", "subscriber", id, ct);
        return result;
    }

    public async Task<SubscriberDto> CreateAsync(CreateSubscriberDto dto, CancellationToken ct = default)
    {
        // A duplicate Code throws InvalidOperationException before anything is added.
        if (await _db.Subscribers.AnyAsync(s => s.Code == dto.Code, ct))
            throw new InvalidOperationException($"El código '{dto.Code}' ya está en uso.");

        // One timestamp is shared by SubscribedAt and CreatedAt. New subscribers start unapproved
        // but active.
        var now = DateTime.UtcNow;
        var subscriber = new Subscriber
        {
            Code = dto.Code,
            Name = dto.Name,
            TaxId = dto.TaxId,
            Email = dto.Email,
            Phone = dto.Phone,
            Plan = dto.Plan,
            IsApproved = false,
            IsActive = true,
            SubscribedAt = now,
            ExpiresAt = dto.ExpiresAt,
            CreatedAt = now
        };

        // The audit runs after SaveChangesAsync because the generated Id it records only exists
        // once the insert is saved.
        await ExecuteAuditedAsync(async () =>
        {
            _db.Subscribers.Add(subscriber);
            await _db.SaveChangesAsync(ct);
            await AppendPlatformAsync("platform.cross_tenant_operation", "subscriber", subscriber.Id, ct);
        }, ct);
        // The DTO is built after the audited operation completes, which adds one more
        // tenant-access overview call.
        return await ToDtoAsync(subscriber, ct);
    }

    public async Task<SubscriberDto> RegisterAsync(RegisterSubscriberDto dto, CancellationToken ct = default)
    {
        if (await _db.Subscribers.AnyAsync(s => s.Code == dto.Code, ct))
            throw new InvalidOperationException($"El código '{dto.Code}' ya está en uso.");
        // The admin username is checked through tenant access before the transaction opens. A
        // clash throws without writing anything.
        if (await _tenantAccess.UsernameExistsAsync(dto.AdminUsername, ct))
            throw new InvalidOperationException($"El usuario '{dto.AdminUsername}' ya existe.");

        // Disposing the transaction without reaching CommitAsync rolls back the subscriber insert
        // if any later step throws.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        var now = DateTime.UtcNow;
        var subscriber = new Subscriber
        {
            Code = dto.Code,
            Name = dto.Name,
            TaxId = dto.TaxId,
            Email = dto.Email,
            Phone = dto.Phone,
            Plan = dto.Plan,
            IsApproved = false,
            IsActive = true,
            SubscribedAt = now,
            ExpiresAt = dto.ExpiresAt,
            CreatedAt = now
        };
        _db.Subscribers.Add(subscriber);
        // The save is needed here so the generated subscriber Id exists before the administrator
        // record references it.
        await _db.SaveChangesAsync(ct);

        var administrator = new InitialTenantAdministrator(
            subscriber.Id, dto.AdminUsername, dto.Email,
            _hasher.Hash(dto.AdminPassword), dto.AdminFirstName, dto.AdminLastName,
            UserRole.Admin);

        await _tenantAccess.CreateInitialAdministratorAsync(administrator, ct);

        // Written directly rather than through AppendPlatformAsync. It records a user.create event
        // with the admin username and role as metadata, and has no support_access context.
        if (_audit is not null)
            await _audit.AppendAsync(new SecurityAuditEvent(
                "user.create", SecurityAuditOutcome.Succeeded, "subscriber", subscriber.Id.ToString(),
                Metadata: new Dictionary<string, string>
                {
                    ["username"] = dto.AdminUsername,
                    ["role"] = UserRole.Admin.ToString()
                }), ct);

        await tx.CommitAsync(ct);
        return await ToDtoAsync(subscriber, ct);
    }

    public async Task<SubscriberDto> UpdateAsync(int id, UpdateSubscriberDto dto, CancellationToken ct = default)
    {
        // FindAsync can return an already tracked entity without querying the database. A missing
        // id throws KeyNotFoundException.
        var subscriber = await _db.Subscribers.FindAsync(new object[] { id }, ct)
            ?? throw new KeyNotFoundException($"Suscriptor {id} no encontrado.");

        subscriber.Name = dto.Name;
        subscriber.TaxId = dto.TaxId;
        subscriber.Email = dto.Email;
        subscriber.Phone = dto.Phone;
        subscriber.Plan = dto.Plan;
        // This sets the approval flag straight from the DTO and does not call
        // EnsurePrimaryBranchAsync the way ApproveAsync does. Code is never changed here.
        subscriber.IsApproved = dto.IsApproved;
        subscriber.IsActive = dto.IsActive;
        subscriber.ExpiresAt = dto.ExpiresAt;
        subscriber.UpdatedAt = DateTime.UtcNow;

        await ExecuteAuditedAsync(async () =>
        {
            await _db.SaveChangesAsync(ct);
            await AppendPlatformAsync("platform.cross_tenant_operation", "subscriber", id, ct);
        }, ct);
        return await ToDtoAsync(subscriber, ct);
    }

    public async Task SetActiveAsync(int id, bool active, CancellationToken ct = default)
    {
        var subscriber = await _db.Subscribers.FindAsync(new object[] { id }, ct)
            ?? throw new KeyNotFoundException($"Suscriptor {id} no encontrado.");
        subscriber.IsActive = active;
        subscriber.UpdatedAt = DateTime.UtcNow;
        await ExecuteAuditedAsync(async () =>
        {
            await _db.SaveChangesAsync(ct);
            await AppendPlatformAsync("platform.cross_tenant_operation", "subscriber", id, ct);
        }, ct);
    }

    public async Task ApproveAsync(int id, CancellationToken ct = default)
    {
        var subscriber = await _db.Subscribers.FindAsync(new object[] { id }, ct)
            ?? throw new KeyNotFoundException($"Suscriptor {id} no encontrado.");
        // The transaction opens after the lookup, so an unknown id throws before any transaction
        // exists. The flag save, primary-branch call and audit then commit together.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        subscriber.IsApproved = true;
        subscriber.UpdatedAt = DateTime.UtcNow;
        // Approving an already approved subscriber saves the flag again and calls
        // EnsurePrimaryBranchAsync again.
        await _db.SaveChangesAsync(ct);
        await _tenantAccess.EnsurePrimaryBranchAsync(id, ct);
        await AppendPlatformAsync("platform.cross_tenant_operation", "subscriber", id, ct);
        await tx.CommitAsync(ct);
    }

    public async Task RejectAsync(int id, CancellationToken ct = default)
    {
        var subscriber = await _db.Subscribers.FindAsync(new object[] { id }, ct)
            ?? throw new KeyNotFoundException($"Suscriptor {id} no encontrado.");
        await ExecuteAuditedAsync(async () =>
        {
            // The row is deleted whatever its approval or activity state.
            _db.Subscribers.Remove(subscriber);
            await _db.SaveChangesAsync(ct);
            await AppendPlatformAsync("platform.cross_tenant_operation", "subscriber", id, ct);
        }, ct);
    }

    public async Task<PlatformStatsDto> GetStatsAsync(CancellationToken ct = default)
    {
        // The cutoff has only an upper bound. An active subscriber that expired 10 days ago still
        // satisfies ExpiresAt <= cutoff, so it is counted as expiring.
        var cutoff = DateTime.UtcNow.AddDays(30);

        // Every subscriber is loaded into memory with a narrow projection, and all of the
        // statistics below are computed client-side from this list.
        var all = await _db.Subscribers
            .Select(s => new
            {
                s.Name, s.Code, s.Plan, s.IsActive, s.ExpiresAt, s.SubscribedAt
            })
            .ToListAsync(ct);

        var expiring = all
            .Where(s => s.ExpiresAt.HasValue && s.ExpiresAt.Value <= cutoff && s.IsActive)
            .OrderBy(s => s.ExpiresAt)
            .Select(s => new ExpiringSubscriberDto
            {
                Name = s.Name,
                Code = s.Code,
                ExpiresAt = s.ExpiresAt!.Value
            })
            .ToList();

        // The five most recent subscribers are taken from all rows, including unapproved and
        // inactive ones. With fewer than five rows, all of them are returned.
        var recent = all
            .OrderByDescending(s => s.SubscribedAt)
            .Take(5)
            .Select(s => new RecentSubscriberDto
            {
                Name = s.Name,
                Code = s.Code,
                SubscribedAt = s.SubscribedAt
            })
            .ToList();

        var byPlan = all
            .GroupBy(s => s.Plan.ToString())
            .ToDictionary(g => g.Key, g => g.Count());

        var result = new PlatformStatsDto
        {
            TotalSubscribers  = all.Count,
            ActiveSubscribers = all.Count(s => s.IsActive),
            ExpiringIn30Days  = expiring.Count,
            ByPlan            = byPlan,
            Expiring          = expiring,
            Recent            = recent
        };
        await AppendPlatformAsync("platform.access", "platform_stats", null, ct);
        return result;
    }

    /// <summary>
    /// With no audit transaction, the null-conditional call yields null and the ?? operator falls
    /// back to running the operation directly.
    /// </summary>
    private Task ExecuteAuditedAsync(Func<Task> operation, CancellationToken ct)
        => _auditTransaction?.ExecuteAsync(operation, ct) ?? operation();

    /// <summary>
    /// Every event marks success and carries support_access context with a fixed support_reason. A
    /// null subscriberId, as in collection-level reads, leaves the target id null. A null sink
    /// returns a completed task.
    /// </summary>
    private Task AppendPlatformAsync(string action, string targetType, int? subscriberId, CancellationToken ct)
        => _audit?.AppendAsync(new SecurityAuditEvent(
            action, SecurityAuditOutcome.Succeeded, targetType, subscriberId?.ToString(),
            "support_access", new Dictionary<string, string> { ["support_reason"] = "platform-administration" }), ct)
            ?? Task.CompletedTask;

    private async Task<SubscriberDto> ToDtoAsync(Subscriber s, CancellationToken ct)
    {
        // One overview call per subscriber provides BranchCount and UserCount, and its failure
        // propagates to the caller.
        var overview = await _tenantAccess.GetOverviewAsync(s.Id, ct);
        return new SubscriberDto
        {
            Id = s.Id, Code = s.Code, Name = s.Name, TaxId = s.TaxId,
            Email = s.Email, Phone = s.Phone, Plan = s.Plan,
            IsApproved = s.IsApproved, IsActive = s.IsActive,
            SubscribedAt = s.SubscribedAt, ExpiresAt = s.ExpiresAt,
            BranchCount = overview.BranchCount,
            UserCount = overview.UserCount
        };
    }
}
