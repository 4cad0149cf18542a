/*
 * Administers tenant users by listing, reading, creating, editing and toggling accounts through
 * the unit of work. Each public method first requires the users.manage permission. Create and
 * update validate the role against UserRole and check that the optional branch exists before
 * changing anything. Creation also checks username uniqueness through IPlatformTenantAccess rather
 * than the user repository. Passwords go through IPasswordHasher and only the hash is kept on the
 * entity. Each write ends with a single SaveChangesAsync.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Abstracts;
using Evvitra.Data.Entities;
using Evvitra.Data.Models.DTOs;
using Evvitra.Modules.IdentityAccess.Application;
using Evvitra.Modules.Platform.Application;

namespace Evvitra.Business.Services.Implementation;

public class UserManagementService : IUserManagementService
{
    private readonly IUnitOfWork _uow;
    private readonly ITenantPermissionEvaluator _permissions;
    private readonly IPasswordHasher _hasher;
    private readonly IPlatformTenantAccess _tenantAccess;

    public UserManagementService(
        IUnitOfWork uow, ITenantPermissionEvaluator permissions, IPasswordHasher hasher, IPlatformTenantAccess tenantAccess)
    {
        _uow = uow;
        _permissions = permissions;
        _hasher = hasher;
        _tenantAccess = tenantAccess;
    }

    public async Task<List<UserAdminDto>> GetAllAsync(CancellationToken ct = default)
    {
        _permissions.EnsureGranted("users.manage");
        var list = await _uow.Users.GetAllAsync(ct);
        return list.Select(ToDto).ToList();
    }

    public async Task<UserAdminDto> GetByIdAsync(int id, CancellationToken ct = default)
    {
        _permissions.EnsureGranted("users.manage");
        return ToDto(await _uow.Users.GetByIdAsync(id, ct)
                     ?? throw new KeyNotFoundException($"Usuario {id} no encontrado."));
    }

    public async Task<UserAdminDto> CreateAsync(CreateUserDto dto, CancellationToken ct = default)
    {
        _permissions.EnsureGranted("users.manage");
        // The username is trimmed before the emptiness and uniqueness checks and is stored
        // trimmed, so a whitespace-only name counts as empty. A password of only whitespace is
        // rejected too.
        var username = dto.Username.Trim();
        if (username.Length == 0 || string.IsNullOrWhiteSpace(dto.Password))
            throw new ValidationException("El usuario y la contraseña son obligatorios.");
        // Checks run in a fixed order: required fields, then role, then username uniqueness, then
        // branch. The first failure stops the creation before anything is added.
        EnsureRole(dto.Role);
        if (await _tenantAccess.UsernameExistsAsync(username, ct))
            throw new InvalidOperationException($"El usuario '{dto.Username}' ya existe.");
        await EnsureBranchAsync(dto.BranchId, ct);

        // New users always start active. BranchId may be null.
        var u = new User
        {
            Username = username, PasswordHash = _hasher.Hash(dto.Password), Email = dto.Email.Trim(),
            FirstName = dto.FirstName.Trim(), LastName = dto.LastName.Trim(), BranchId = dto.BranchId,
            Role = dto.Role, IsActive = true
        };
        await _uow.Users.AddAsync(u, ct);
        await _uow.SaveChangesAsync(ct);
        return ToDto(u);
    }

    public async Task<UserAdminDto> UpdateAsync(int id, UpdateUserDto dto, CancellationToken ct = default)
    {
        _permissions.EnsureGranted("users.manage");
        // The role is validated before the user is loaded. Username cannot be changed here.
        EnsureRole(dto.Role);
        var u = await _uow.Users.GetByIdAsync(id, ct)
                ?? throw new KeyNotFoundException($"Usuario {id} no encontrado.");
        await EnsureBranchAsync(dto.BranchId, ct);
        u.Email = dto.Email.Trim(); u.FirstName = dto.FirstName.Trim(); u.LastName = dto.LastName.Trim();
        u.BranchId = dto.BranchId; u.Role = dto.Role; u.IsActive = dto.IsActive;
        // A blank or whitespace password leaves the existing hash untouched, so an update can omit
        // it.
        if (!string.IsNullOrWhiteSpace(dto.Password)) u.PasswordHash = _hasher.Hash(dto.Password);
        await _uow.SaveChangesAsync(ct);
        return ToDto(u);
    }

    public async Task SetActiveAsync(int id, bool active, CancellationToken ct = default)
    {
        _permissions.EnsureGranted("users.manage");
        var u = await _uow.Users.GetByIdAsync(id, ct) ?? throw new KeyNotFoundException($"Usuario {id} no encontrado.");
        u.IsActive = active;
        await _uow.SaveChangesAsync(ct);
    }

    private async Task EnsureBranchAsync(int? branchId, CancellationToken ct)
    {
        // A null branch id is accepted as "no branch"; only a given id is checked, with an
        // existence query.
        if (branchId.HasValue && !await _uow.Branches.GetQueryable().AnyAsync(b => b.Id == branchId.Value, ct))
            throw new KeyNotFoundException($"Sucursal {branchId.Value} no encontrada.");
    }

    private static void EnsureRole(Evvitra.Data.Enums.UserRole role)
    {
        // Rejects integers cast into UserRole that match no named member.
        if (!Enum.IsDefined(role))
            throw new ValidationException("El rol indicado no es válido.");
    }

    /// <summary>
    /// The DTO carries no password hash.
    /// </summary>
    private static UserAdminDto ToDto(User u) => new()
    {
        Id = u.Id, Username = u.Username, Email = u.Email, FirstName = u.FirstName, LastName = u.LastName,
        BranchId = u.BranchId, Role = u.Role, IsActive = u.IsActive
    };
}
