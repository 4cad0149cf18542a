/*
 * Administers branches by listing, reading, creating, editing and toggling them through the unit
 * of work, and returns flat DTOs. Each public method first demands the branches.manage permission,
 * so a caller without it fails before any data access. Writes modify the loaded entity and then
 * call SaveChangesAsync once.
 */
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Abstracts;
using Evvitra.Data.Entities;
using Evvitra.Data.Models.DTOs;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Business.Services.Implementation;

public class BranchService : IBranchService
{
    private readonly IUnitOfWork _uow;
    private readonly ITenantPermissionEvaluator _permissions;

    public BranchService(IUnitOfWork uow, ITenantPermissionEvaluator permissions)
    {
        _uow = uow;
        _permissions = permissions;
    }

    public async Task<List<BranchDto>> GetAllAsync(CancellationToken ct = default)
    {
        _permissions.EnsureGranted("branches.manage");
        var list = await _uow.Branches.GetAllAsync(ct);
        return list.Select(ToDto).ToList();
    }

    public async Task<BranchDto> GetByIdAsync(int id, CancellationToken ct = default)
    {
        _permissions.EnsureGranted("branches.manage");
        // A missing id throws KeyNotFoundException instead of yielding null.
        return ToDto(await _uow.Branches.GetByIdAsync(id, ct)
                     ?? throw new KeyNotFoundException($"Sucursal {id} no encontrada."));
    }

    public async Task<BranchDto> CreateAsync(CreateBranchDto dto, CancellationToken ct = default)
    {
        _permissions.EnsureGranted("branches.manage");
        // The code is stored trimmed and upper-cased, and the duplicate lookup uses the same
        // normalized form, so " ab1 " and "AB1" collide. The error message echoes the raw input,
        // not the normalized code.
        var code = dto.Code.Trim().ToUpper();
        if (await _uow.Branches.GetByCodeAsync(code, ct) is not null)
            throw new InvalidOperationException($"Ya existe una sucursal con el código '{dto.Code}'.");

        // New branches always start active.
        var b = new Branch
        {
            Code = code, Name = dto.Name.Trim(), Address = dto.Address.Trim(), Phone = dto.Phone.Trim(), IsActive = true
        };
        await _uow.Branches.AddAsync(b, ct);
        await _uow.SaveChangesAsync(ct);
        return ToDto(b);
    }

    public async Task<BranchDto> UpdateAsync(int id, UpdateBranchDto dto, CancellationToken ct = default)
    {
        _permissions.EnsureGranted("branches.manage");
        var b = await _uow.Branches.GetByIdAsync(id, ct)
                ?? throw new KeyNotFoundException($"Sucursal {id} no encontrada.");
        // Code is not editable here. IsActive comes from the DTO, so an update can also deactivate
        // a branch.
        b.Name = dto.Name.Trim(); b.Address = dto.Address.Trim(); b.Phone = dto.Phone.Trim(); b.IsActive = dto.IsActive;
        await _uow.SaveChangesAsync(ct);
        return ToDto(b);
    }

    /// <summary>
    /// Changes only IsActive and leaves name, address and phone as they are.
    /// </summary>
    public async Task SetActiveAsync(int id, bool active, CancellationToken ct = default)
    {
        _permissions.EnsureGranted("branches.manage");
        var b = await _uow.Branches.GetByIdAsync(id, ct) ?? throw new KeyNotFoundException($"Sucursal {id} no encontrada.");
        b.IsActive = active;
        await _uow.SaveChangesAsync(ct);
    }

    private static BranchDto ToDto(Branch b) => new()
    {
        Id = b.Id, Code = b.Code, Name = b.Name, Address = b.Address, Phone = b.Phone, IsActive = b.IsActive
    };
}
