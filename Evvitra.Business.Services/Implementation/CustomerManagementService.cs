/*
 * Administers customer records through the unit of work's customer repository, and every public
 * method requires "customers.manage". Create and update trim the text fields and reject any
 * non-zero credit limit, so the stored limit is always 0. Create also upper-cases the code and
 * refuses a duplicate. Each change is saved with SaveChangesAsync and returned through a static
 * mapper to the admin DTO.
 */
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Abstracts;
using Evvitra.Data.Abstracts.Repositories;
using Evvitra.Data.Entities;
using Evvitra.Data.Models.DTOs;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Business.Services.Implementation;

public class CustomerManagementService : ICustomerManagementService
{
    private readonly IUnitOfWork _uow;
    private readonly ITenantPermissionEvaluator _permissions;

    public CustomerManagementService(IUnitOfWork uow, ITenantPermissionEvaluator permissions)
    {
        _uow = uow;
        _permissions = permissions;
    }

    public async Task<List<CustomerAdminDto>> GetAllAsync(CancellationToken ct = default)
    {
        _permissions.EnsureGranted("customers.manage");
        var list = await _uow.Customers.GetAllAsync(ct);
        // Every customer the repository returns is mapped, with no filtering on IsActive.
        return list.Select(ToDto).ToList();
    }

    public async Task<CustomerAdminDto> GetByIdAsync(int id, CancellationToken ct = default)
    {
        _permissions.EnsureGranted("customers.manage");
        // A missing id throws KeyNotFoundException instead of returning null.
        return ToDto(await _uow.Customers.GetByIdAsync(id, ct)
                     ?? throw new KeyNotFoundException($"Cliente {id} no encontrado."));
    }

    public async Task<CustomerAdminDto> CreateAsync(CreateCustomerDto dto, CancellationToken ct = default)
    {
        _permissions.EnsureGranted("customers.manage");
        // Credit is rejected before any lookup, so a non-zero limit fails even for an otherwise
        // valid request.
        EnsureCreditIsDisabled(dto.CreditLimit);
        // Example: " ab-01 " becomes "AB-01". ToUpper uses the current culture.
        var code = dto.Code.Trim().ToUpper();
        // Duplicates are detected on the normalized code, while the message echoes the raw input.
        if (await _uow.Customers.GetByCodeAsync(code, ct) is not null)
            throw new InvalidOperationException($"Ya existe un cliente con el código '{dto.Code}'.");

        // Balance starts at 0 and new customers are always active, whatever the DTO holds.
        var c = new Customer
        {
            Code = code, Name = dto.Name.Trim(), TaxId = dto.TaxId?.Trim(),
            Email = dto.Email?.Trim(), Phone = dto.Phone?.Trim(), Address = dto.Address?.Trim(),
            CreditLimit = 0m, CurrentBalance = 0m, IsActive = true
        };
        await _uow.Customers.AddAsync(c, ct);
        await _uow.SaveChangesAsync(ct);
        // Mapped after saving, so the DTO carries the persisted Id.
        return ToDto(c);
    }

    public async Task<CustomerAdminDto> UpdateAsync(int id, UpdateCustomerDto dto, CancellationToken ct = default)
    {
        _permissions.EnsureGranted("customers.manage");
        EnsureCreditIsDisabled(dto.CreditLimit);
        var c = await _uow.Customers.GetByIdAsync(id, ct)
                ?? throw new KeyNotFoundException($"Cliente {id} no encontrado.");
        // The code is never changed by an update, only the descriptive fields are.
        c.Name = dto.Name.Trim(); c.TaxId = dto.TaxId?.Trim(); c.Email = dto.Email?.Trim();
        c.Phone = dto.Phone?.Trim(); c.Address = dto.Address?.Trim();
        // CreditLimit is reset to 0 even though EnsureCreditIsDisabled already required the
        // request to be 0.
        c.CreditLimit = 0m; c.IsActive = dto.IsActive;
        await _uow.SaveChangesAsync(ct);
        return ToDto(c);
    }

    public async Task SetActiveAsync(int id, bool active, CancellationToken ct = default)
    {
        _permissions.EnsureGranted("customers.manage");
        var c = await _uow.Customers.GetByIdAsync(id, ct) ?? throw new KeyNotFoundException($"Cliente {id} no encontrado.");
        c.IsActive = active;
        await _uow.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Copies the entity field by field, including CurrentBalance, which callers cannot set.
    /// </summary>
    private static CustomerAdminDto ToDto(Customer c) => new()
    {
        Id = c.Id, Code = c.Code, Name = c.Name, TaxId = c.TaxId, Email = c.Email,
        Phone = c.Phone, Address = c.Address, CreditLimit = c.CreditLimit,
        CurrentBalance = c.CurrentBalance, IsActive = c.IsActive
    };

    private static void EnsureCreditIsDisabled(decimal requestedLimit)
    {
        // Any non-zero value, negative or positive, throws InvalidOperationException.
        if (requestedLimit != 0m)
            throw new InvalidOperationException("El crédito de clientes está deshabilitado durante el piloto.");
    }
}
