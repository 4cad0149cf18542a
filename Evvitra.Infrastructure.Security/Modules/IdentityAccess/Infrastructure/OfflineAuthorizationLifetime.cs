/*
 * Supplies the offline authorization lifetime in whole hours from configuration, falling back to
 * the contract default when the setting is missing or blank.
 */
using System.Globalization;
using Microsoft.Extensions.Configuration;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Modules.IdentityAccess.Infrastructure;

public sealed class OfflineAuthorizationLifetime(IConfiguration configuration) : IOfflineAuthorizationLifetime
{
    public TimeSpan Lifetime
    {
        get
        {
            // The setting is read on each access of the property rather than once at construction.
            var configured = configuration["OfflineAuthorization:LifetimeHours"];
            // NumberStyles.None rejects signs, spaces and separators, so "+24" or " 24" throws
            // while "24" gives 24 hours.
            var configuredHours = !string.IsNullOrWhiteSpace(configured)
                ? int.TryParse(configured, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                    ? value
                    : throw new InvalidOperationException("OfflineAuthorization:LifetimeHours debe ser un entero.")
                : (int)OfflineAuthorizationContract.DefaultLifetime.TotalHours;
            if (configuredHours < 1 || configuredHours > (int)OfflineAuthorizationContract.MaximumLifetime.TotalHours) throw new InvalidOperationException("OfflineAuthorization:LifetimeHours debe estar entre 1 y 168.");
            return TimeSpan.FromHours(configuredHours);
        }
    }
}
