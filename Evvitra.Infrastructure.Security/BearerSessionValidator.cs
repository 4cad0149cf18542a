/*
 * Checks a bearer token's claims before asking the online session store about it. It parses the
 * session, user, subscriber, optional branch and role claims, and requires the token's permission
 * claims to match exactly the predefined set for that role. Only then does it ask
 * IOnlineSessionService whether the session is still live. Any parse failure or permission
 * mismatch returns false without calling the store.
 */
using System.Security.Claims;
using Evvitra.Data.Enums;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Infrastructure.Security;

public sealed class BearerSessionValidator(IOnlineSessionService sessions)
{
    public Task<bool> IsValidAsync(ClaimsPrincipal principal, CancellationToken cancellationToken = default)
    {
        var sessionValue = principal.FindFirst("sid")?.Value;
        var userValue = principal.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? principal.FindFirst("sub")?.Value;
        var subscriberValue = principal.FindFirst("subscriber_id")?.Value;
        var branchValue = principal.FindFirst("branch_id")?.Value;
        var roleValue = principal.FindFirst(ClaimTypes.Role)?.Value;
        // The sid claim must be a Guid in N format, and the user id comes from NameIdentifier or,
        // failing that, sub. Enum.TryParse also accepts numeric strings such as "99", so IsDefined
        // rejects values that name no role.
        if (!Guid.TryParseExact(sessionValue, "N", out var sessionId)
            || !int.TryParse(userValue, out var userId)
            || !int.TryParse(subscriberValue, out var subscriberId)
            || !Enum.TryParse<UserRole>(roleValue, false, out var role)
            || !Enum.IsDefined(role))
            return Task.FromResult(false);

        int? branchId = null;
        // branch_id is optional: if it is absent the branch is null, but if it is present and
        // non-numeric the check fails.
        if (branchValue is not null)
        {
            if (!int.TryParse(branchValue, out var parsedBranchId))
                return Task.FromResult(false);
            branchId = parsedBranchId;
        }

        var tokenPermissions = principal.FindAll("permission").Select(claim => claim.Value).ToArray();
        var predefinedPermissions = PredefinedRolePermissions.For(role);
        // The length check catches duplicate claims that the set comparison would accept. For
        // example, tokens [a, a, b] against {a, b} fail on length although their sets are equal.
        if (tokenPermissions.Length != predefinedPermissions.Count
            || !tokenPermissions.ToHashSet(StringComparer.Ordinal).SetEquals(predefinedPermissions))
            return Task.FromResult(false);

        return sessions.IsValidAsync(
            new AccessSessionIdentity(sessionId, userId, subscriberId, branchId, role),
            cancellationToken);
    }
}
