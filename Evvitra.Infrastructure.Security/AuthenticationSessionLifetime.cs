/*
 * Supplies the refresh-token lifetime from the configuration key Jwt:RefreshTokenDays. It defaults
 * to 14 days and is capped at 14.
 */
using Microsoft.Extensions.Configuration;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Infrastructure.Security;

public sealed class AuthenticationSessionLifetime(IConfiguration configuration) : IAuthenticationSessionLifetime
{
    public TimeSpan RefreshTokenLifetime
    {
        get
        {
            // A missing or non-numeric value falls back to 14, and zero or a negative value
            // throws. For example, 30 yields 14 days.
            var configured = int.TryParse(configuration["Jwt:RefreshTokenDays"], out var days) ? days : 14;
            if (configured < 1) throw new InvalidOperationException("Jwt:RefreshTokenDays debe ser mayor que cero.");
            return TimeSpan.FromDays(Math.Min(configured, 14));
        }
    }
}
