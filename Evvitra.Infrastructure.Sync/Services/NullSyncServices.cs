/*
 * Provides no-op sync and device provisioning services. Sync reports zero counts, and the full
 * sync returns a single error message. Provisioning never asks for enrollment and throws on
 * register or rotate.
 */
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Models.DTOs;

namespace Evvitra.Infrastructure.Sync;

/// <summary>Sincronización no configurada (si falta ApiBaseUrl).</summary>
internal sealed class NullSyncService : ISyncService
{
    public Task<(int CategoriesSynced, int ProductsSynced)> SyncCatalogAsync(CancellationToken cancellationToken = default)
        => Task.FromResult((0, 0));

    public Task<int> UploadPendingSalesAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(0);

    /// <summary>
    /// Only Errors is set; all other summary fields keep their defaults.
    /// </summary>
    public Task<SyncSummaryDto> SyncAllAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new SyncSummaryDto
        {
            Errors = new List<string> { "Sincronización no configurada (ApiBaseUrl vacío)." }
        });
}

/// <summary>Aprovisionamiento de dispositivo no configurado.</summary>
internal sealed class NullDeviceProvisioningService : IDeviceProvisioningService
{
    /// <summary>
    /// Both this property and CheckRequiresEnrollmentAsync report false, so callers are never sent
    /// to enrollment.
    /// </summary>
    public bool RequiresEnrollment => false;

    public Task<bool> CheckRequiresEnrollmentAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(false);

    /// <summary>
    /// The throw expression in a non-async method throws at call time instead of returning a
    /// faulted task.
    /// </summary>
    public Task RegisterAsync(string enrollmentCode, CancellationToken cancellationToken = default)
        => throw new InvalidOperationException("El aprovisionamiento online no está configurado.");

    public Task RotateAsync(CancellationToken cancellationToken = default)
        => throw new InvalidOperationException("El aprovisionamiento online no está configurado.");
}
