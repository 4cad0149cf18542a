/*
 * Declares reads of branch stock, optionally limited to low stock or filtered by a search term. It
 * also declares movement registration, which returns an InventoryDto, and a movement history read
 * driven by a filter DTO.
 */
using Evvitra.Data.Models.DTOs;

namespace Evvitra.Business.Interfaces.Services;

public interface IInventoryService
{
    Task<List<InventoryDto>> GetStockByBranchAsync(bool onlyLowStock = false, string? searchTerm = null, CancellationToken cancellationToken = default);
    Task<InventoryDto> RegisterMovementAsync(RegisterMovementDto dto, CancellationToken cancellationToken = default);
    Task<List<InventoryMovementDto>> GetMovementsAsync(InventoryMovementFilterDto filter, CancellationToken cancellationToken = default);
}
