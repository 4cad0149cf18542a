/*
 * Declares user administration using admin-view DTOs: list, fetch by id, create, update and set
 * active. It has the same shape as branch and customer administration, with no delete.
 */
using Evvitra.Data.Models.DTOs;

namespace Evvitra.Business.Interfaces.Services;

public interface IUserManagementService
{
    Task<List<UserAdminDto>> GetAllAsync(CancellationToken ct = default);
    Task<UserAdminDto> GetByIdAsync(int id, CancellationToken ct = default);
    Task<UserAdminDto> CreateAsync(CreateUserDto dto, CancellationToken ct = default);
    Task<UserAdminDto> UpdateAsync(int id, UpdateUserDto dto, CancellationToken ct = default);
    Task SetActiveAsync(int id, bool active, CancellationToken ct = default);
}
