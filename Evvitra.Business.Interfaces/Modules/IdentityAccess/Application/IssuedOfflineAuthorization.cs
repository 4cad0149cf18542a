/*
 * Immutable records bundle an offline authorization envelope with copies of the subscriber, branch
 * and user details it was issued for. The plan and role enums come from the data enums namespace.
 */
using Evvitra.Data.Enums;

namespace Evvitra.Modules.IdentityAccess.Application;

public sealed record OfflineAuthorizedSubscriber(
    int SubscriberId,
    string Code,
    string Name,
    string TaxId,
    string Email,
    string Phone,
    SubscriberPlan Plan,
    DateTime SubscribedAtUtc,
    DateTime? ExpiresAtUtc,
    DateTime CreatedAtUtc);

public sealed record OfflineAuthorizedBranch(
    int BranchId,
    string Code,
    string Name,
    string Address,
    string Phone,
    DateTime CreatedAtUtc);

/// <summary>
/// BranchId is a plain number, and nothing here ties it to the branch record issued alongside it.
/// </summary>
public sealed record OfflineAuthorizedUser(
    int UserId,
    string Username,
    string Email,
    string FirstName,
    string LastName,
    int BranchId,
    UserRole Role,
    DateTime CreatedAtUtc);

/// <summary>
/// Being a record, two results with equal members compare as equal.
/// </summary>
public sealed record IssuedOfflineAuthorization(
    OfflineAuthorizationEnvelope Authorization,
    OfflineAuthorizedSubscriber Subscriber,
    OfflineAuthorizedBranch Branch,
    OfflineAuthorizedUser User);
