using Evvitra.Data.Models.DTOs;

namespace Evvitra.Business.Interfaces.Services;

/// <summary>
/// Holds the authenticated user for the current application session.
/// </summary>
public interface ISessionContext
{
    LoggedUserDto? CurrentUser { get; }
    bool IsAuthenticated { get; }
    /// <summary>
    /// Takes a user already obtained elsewhere; no credentials pass through here.
    /// </summary>
    void Login(LoggedUserDto user);
    void Logout();
}
