using Evvitra.Data.Enums;

namespace Evvitra.Modules.Platform.Application;

/// <summary>
/// Represents the administrator created with a newly provisioned subscriber.
/// </summary>
public sealed record InitialTenantAdministrator(
    int SubscriberId,
    string Username,
    string Email,
    string PasswordHash,
    string FirstName,
    string LastName,
    UserRole Role);
