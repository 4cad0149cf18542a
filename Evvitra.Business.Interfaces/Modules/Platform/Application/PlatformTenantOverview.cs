namespace Evvitra.Modules.Platform.Application;

/// <summary>
/// Represents platform administration values for a single tenant.
/// </summary>
public sealed record PlatformTenantOverview(
    int BranchCount,
    int UserCount);
