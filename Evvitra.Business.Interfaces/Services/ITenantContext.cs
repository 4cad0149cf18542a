namespace Evvitra.Business.Interfaces.Services;

/// <summary>
/// Exposes ambient subscriber information for the current context.
/// </summary>
public interface ITenantContext
{
    int? CurrentSubscriberId { get; }

    /// <summary>
    /// Default member: true only when CurrentSubscriberId is non-null.
    /// </summary>
    bool HasTenant => CurrentSubscriberId.HasValue;
}
