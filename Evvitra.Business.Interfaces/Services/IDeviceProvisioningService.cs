/*
 * Declares device enrollment. It offers a synchronous RequiresEnrollment flag beside an
 * asynchronous check, registration with an enrollment code, and credential rotation that takes no
 * arguments.
 */
using Evvitra.Data.Models.DTOs;

namespace Evvitra.Business.Interfaces.Services;

public interface IDeviceProvisioningService
{
    bool RequiresEnrollment { get; }
    Task<bool> CheckRequiresEnrollmentAsync(CancellationToken cancellationToken = default);
    Task RegisterAsync(string enrollmentCode, CancellationToken cancellationToken = default);
    Task RotateAsync(CancellationToken cancellationToken = default);
}
