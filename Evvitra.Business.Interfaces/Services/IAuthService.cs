/*
 * Declares user sign-in, which returns the logged user or null, and a synchronous sign-out that
 * takes no arguments.
 */
using Evvitra.Data.Models.DTOs;

namespace Evvitra.Business.Interfaces.Services;

public interface IAuthService
{
    Task<LoggedUserDto?> LoginAsync(string username, string password, CancellationToken cancellationToken = default);
    void Logout();
}
