/*
 * Declares catalog sync, pending-sale upload and a combined sync. Catalog sync returns a named
 * tuple of category and product counts, upload returns one count, and SyncAllAsync returns a
 * summary DTO.
 */
using Evvitra.Data.Models.DTOs;

namespace Evvitra.Business.Interfaces.Services;

public interface ISyncService
{
    Task<(int CategoriesSynced, int ProductsSynced)> SyncCatalogAsync(CancellationToken cancellationToken = default);
    Task<int> UploadPendingSalesAsync(CancellationToken cancellationToken = default);
    Task<SyncSummaryDto> SyncAllAsync(CancellationToken cancellationToken = default);
}
