/*
 * Provides device enrollment and credential lifetimes from configuration. Each defaults to, and is
 * capped at, the same value: 30 minutes and 90 days.
 */
using Microsoft.Extensions.Configuration;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Infrastructure.Security;

public sealed class DeviceIdentityLifetime(IConfiguration configuration) : IDeviceIdentityLifetime
{
    public TimeSpan EnrollmentLifetime => TimeSpan.FromMinutes(ReadPositiveCapped("DeviceIdentity:EnrollmentMinutes", 30, 30));
    public TimeSpan CredentialLifetime => TimeSpan.FromDays(ReadPositiveCapped("DeviceIdentity:CredentialDays", 90, 90));

    /// <summary>
    /// A missing or non-numeric value uses the default, and a value below 1 throws. For example,
    /// CredentialDays 365 yields 90.
    /// </summary>
    private int ReadPositiveCapped(string key, int defaultValue, int maximum)
    {
        var configured = int.TryParse(configuration[key], out var value) ? value : defaultValue;
        if (configured < 1) throw new InvalidOperationException($"{key} debe ser mayor que cero.");
        return Math.Min(configured, maximum);
    }
}
