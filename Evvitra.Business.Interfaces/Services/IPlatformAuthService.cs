/*
 * Declares platform-user sign-in, which returns the logged platform user or null. A separate call
 * records a login for a given platform user id.
 */
using Evvitra.Data.Models.DTOs;

namespace Evvitra.Business.Interfaces.Services;

public interface IPlatformAuthService
{
    Task<LoggedPlatformUserDto?> LoginAsync(
        string username,
        string password,
        CancellationToken cancellationToken = default
    );
    Task RecordLoginAsync(int platformUserId, CancellationToken cancellationToken = default);
}
