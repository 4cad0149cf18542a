using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Models.DTOs;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Infrastructure.Security;

/// <summary>Usuario de la sesión de escritorio, en memoria mientras la aplicación vive.</summary>
public sealed class InMemorySessionContext : ISessionContext
{
    /// <summary>
    /// volatile so Login or Logout on one thread is seen by readers on others without a lock. Read
    /// CurrentUser once per decision.
    /// </summary>
    private volatile LoggedUserDto? _currentUser;

    public LoggedUserDto? CurrentUser => _currentUser;

    public bool IsAuthenticated => _currentUser is not null;

    public void Login(LoggedUserDto user) => _currentUser = user ?? throw new ArgumentNullException(nameof(user));

    public void Logout() => _currentUser = null;
}

public sealed class SystemUtcClock : IUtcClock
{
    /// <summary>
    /// The offline login rejects any value whose Kind is not Utc.
    /// </summary>
    public DateTime UtcNow => DateTime.UtcNow;
}

/// <summary>Tenant del escritorio: el suscriptor del usuario con sesión.</summary>
public sealed class SessionTenantContext(ISessionContext session) : ITenantContext
{
    /// <summary>
    /// A SubscriberId of zero or less counts as no tenant.
    /// </summary>
    public int? CurrentSubscriberId => session.CurrentUser is { SubscriberId: > 0 } user ? user.SubscriberId : null;
}

/// <summary>Permisos del escritorio: los del rol predefinido del usuario con sesión.</summary>
public sealed class SessionTenantPermissionEvaluator(ISessionContext session) : ITenantPermissionEvaluator
{
    /// <summary>
    /// Without a session nothing is granted.
    /// </summary>
    public bool IsGranted(string permission) =>
        session.CurrentUser is { } user && PredefinedRolePermissions.For(user.Role).Contains(permission);
}
