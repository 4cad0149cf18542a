/*
 * Supplies the current UTC time through one property, so time comes from an interface that can be
 * replaced.
 */
namespace Evvitra.Business.Interfaces.Services;

public interface IUtcClock
{
    DateTime UtcNow { get; }
}
