/*
 * Declares customer administration using admin-view DTOs: list, fetch by id, create, update, and
 * activate or deactivate. Lookup by id is non-nullable. No delete is declared, so deactivation
 * goes through SetActiveAsync.
 */
using Evvitra.Data.Models.DTOs;

namespace Evvitra.Business.Interfaces.Services;

public interface ICustomerManagementService
{
    Task<List<CustomerAdminDto>> GetAllAsync(CancellationToken ct = default);
    Task<CustomerAdminDto> GetByIdAsync(int id, CancellationToken ct = default);
    Task<CustomerAdminDto> CreateAsync(CreateCustomerDto dto, CancellationToken ct = default);
    Task<CustomerAdminDto> UpdateAsync(int id, UpdateCustomerDto dto, CancellationToken ct = default);
    Task SetActiveAsync(int id, bool active, CancellationToken ct = default);
}
