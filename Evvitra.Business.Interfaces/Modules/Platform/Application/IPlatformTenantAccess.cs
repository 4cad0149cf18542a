namespace Evvitra.Modules.Platform.Application;

/// <summary>
/// Acceso de la administración de plataforma a los datos de un tenant, siempre con alcance explícito.
/// </summary>
public interface IPlatformTenantAccess
{
    /// <summary>
    /// The only member that takes no subscriber id, so this signature does not scope the username
    /// check to one tenant.
    /// </summary>
    Task<bool> UsernameExistsAsync(string username, CancellationToken cancellationToken = default);
    Task CreateInitialAdministratorAsync(InitialTenantAdministrator administrator, CancellationToken cancellationToken = default);
    Task EnsurePrimaryBranchAsync(int subscriberId, CancellationToken cancellationToken = default);
    Task<PlatformTenantOverview> GetOverviewAsync(int subscriberId, CancellationToken cancellationToken = default);
}
