/*
 * Declares branch administration: list all, fetch one by id, create, update and set the active
 * flag. Lookup by id returns a non-nullable DTO. No delete is declared, so SetActiveAsync is the
 * only way to retire a branch.
 */
using Evvitra.Data.Models.DTOs;

namespace Evvitra.Business.Interfaces.Services;

public interface IBranchService
{
    Task<List<BranchDto>> GetAllAsync(CancellationToken ct = default);
    Task<BranchDto> GetByIdAsync(int id, CancellationToken ct = default);
    Task<BranchDto> CreateAsync(CreateBranchDto dto, CancellationToken ct = default);
    Task<BranchDto> UpdateAsync(int id, UpdateBranchDto dto, CancellationToken ct = default);
    Task SetActiveAsync(int id, bool active, CancellationToken ct = default);
}
