/*
 * Manages per-branch stock for the signed-in user. It lists stock, records stock movements and
 * pages through movement history. Each public method checks a permission, then that the session is
 * authenticated, and limits its work to the branch taken from the current user. Recording a
 * movement may first create and commit an empty inventory row. It then writes the movement and the
 * new stock in one unit-of-work transaction, and reloads the row with its navigations to build the
 * result. The listing, movement and history methods share the mapping helpers at the end.
 */
using FluentValidation;
using FluentValidation.Results;
using Microsoft.EntityFrameworkCore;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Business.Services.Validators;
using Evvitra.Data.Abstracts;
using Evvitra.Data.Abstracts.Repositories;
using Evvitra.Data.Context;
using Evvitra.Data.Entities;
using Evvitra.Data.Enums;
using Evvitra.Data.Models.DTOs;
using InventoryEntity = Evvitra.Data.Entities.Inventory;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Business.Services.Implementation;

public class InventoryService : IInventoryService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IInventoryRepository _inventoryRepository;
    private readonly ISessionContext _sessionContext;
    private readonly EvvitraDbContextBase _context;
    private readonly ITenantPermissionEvaluator _permissions;

    /// <summary>
    /// Runs before any database lookup in RegisterMovementAsync; a failed result is raised as a
    /// FluentValidation ValidationException carrying all the errors.
    /// </summary>
    private readonly RegisterMovementValidator _validator = new();

    public InventoryService(
        IUnitOfWork unitOfWork,
        IInventoryRepository inventoryRepository,
        ISessionContext sessionContext,
        EvvitraDbContextBase context,
        ITenantPermissionEvaluator permissions)
    {
        _unitOfWork = unitOfWork;
        _inventoryRepository = inventoryRepository;
        _sessionContext = sessionContext;
        _context = context;
        _permissions = permissions;
    }

    /// <summary>
    /// Reads every inventoriable row for the branch and applies the search and low-stock filters in
    /// memory, so neither filter reduces the database read. Products without an inventory record
    /// still come back, with zero stock and a null InventoryId.
    /// </summary>
    public async Task<List<InventoryDto>> GetStockByBranchAsync(
        bool onlyLowStock = false,
        string? searchTerm = null,
        CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("inventory.read");
        EnsureAuthenticated();

        var branchId = GetCurrentBranchId();
        var rows = (await _inventoryRepository.GetAllInventoriableByBranchAsync(
            branchId, cancellationToken)).ToList();

        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            var term = searchTerm.Trim();

            // Matches the trimmed term anywhere in name, code or barcode, ignoring case; a null
            // barcode counts as no match. Example: " ab " becomes "ab" and matches code "XAB-1".
            rows = rows.Where(r =>
                    r.Product.Name.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    r.Product.Code.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    (r.Product.Barcode?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false))
                .ToList();
        }

        if (onlyLowStock)
        {
            // A product with no inventory row counts as 0 available, so with MinStock 0 it is
            // listed (0 <= 0); stock equal to the minimum also counts as low.
            rows = rows
                .Where(r => (r.Inventory?.AvailableStock ?? 0) <= r.Product.MinStock)
                .ToList();
        }

        return rows.Select(r => ToDto(r.Product, r.Inventory)).ToList();
    }

    public async Task<InventoryDto> RegisterMovementAsync(RegisterMovementDto dto, CancellationToken cancellationToken = default)
    {
        // The required permission depends on the movement type and is checked before
        // authentication and validation run.
        _permissions.EnsureGranted(MovementPermission(dto.MovementType));
        EnsureAuthenticated();

        var validationResult = await _validator.ValidateAsync(dto, cancellationToken);
        if (!validationResult.IsValid)
        {
            throw new ValidationException(validationResult.Errors);
        }

        InventoryEntity inventory;

        // A positive InventoryId selects an existing row; zero or less means the product has no
        // inventory yet and a row is created from ProductId.
        if (dto.InventoryId > 0)
        {
            inventory = await _inventoryRepository.GetByIdWithNavigationAsync(dto.InventoryId, cancellationToken)
                ?? throw new KeyNotFoundException($"No se encontró el inventario con ID {dto.InventoryId}.");

            // A row belonging to another branch raises the same not-found message as a missing id,
            // so the two cases look alike to the caller.
            if (inventory.BranchId != GetCurrentBranchId())
            {
                throw new KeyNotFoundException($"No se encontró el inventario con ID {dto.InventoryId}.");
            }
        }
        else
        {
            if (dto.ProductId is null or 0)
            {
                throw new InvalidOperationException(
                    "Se requiere ProductId para registrar la primera entrada de un producto sin inventario.");
            }

            var branchId = GetCurrentBranchId();
            var subscriberId = _sessionContext.CurrentUser.SubscriberId;

            inventory = new InventoryEntity
            {
                ProductId = dto.ProductId.Value,
                BranchId = branchId,
                SubscriberId = subscriberId,
                CurrentStock = 0,
                ReservedStock = 0,
                CreatedAt = DateTime.UtcNow
            };

            // The empty row is committed on its own, before the stock check and outside the later
            // transaction, so it stays saved even if the movement is then rejected or fails.
            await _context.Set<InventoryEntity>().AddAsync(inventory, cancellationToken);

            await _unitOfWork.CommitAsync(cancellationToken);

            // Reloading brings in navigations such as Product, which the insufficient-stock
            // message and the returned DTO both read.
            inventory = await _inventoryRepository.GetByIdWithNavigationAsync(inventory.Id, cancellationToken)
                ?? throw new InvalidOperationException("Error al crear el registro de inventario.");
        }

        // Quantity is signed: positive adds stock and negative removes it. Example: current 5 with
        // -8 gives -3, which is rejected; -5 gives 0, which is allowed. The check uses
        // CurrentStock, not available stock, so reserved units can still be removed.
        var resultingStock = inventory.CurrentStock + dto.Quantity;
        if (resultingStock < 0)
        {
            throw new InvalidOperationException(
                $"Stock insuficiente para '{inventory.Product.Name}'. " +
                $"Actual: {inventory.CurrentStock}, movimiento: {dto.Quantity}, resultado: {resultingStock}.");
        }

        // The movement insert and the stock update are saved together, so StockBefore and
        // StockAfter in the history match the row. Any failure rolls back the transaction and
        // rethrows the original exception.
        await _unitOfWork.BeginTransactionAsync(cancellationToken);

        try
        {
            var movement = new InventoryMovement
            {
                InventoryId = inventory.Id,
                MovementType = dto.MovementType,
                Quantity = dto.Quantity,
                Reason = dto.Reason,
                ReferenceId = dto.ReferenceId,
                UserId = _sessionContext.CurrentUser.Id,
                StockBefore = inventory.CurrentStock,
                StockAfter = resultingStock,
                CreatedAt = DateTime.UtcNow
            };

            await _context.Set<InventoryMovement>().AddAsync(movement, cancellationToken);

            inventory.CurrentStock = resultingStock;

            // Only purchases and returns stamp LastRestockDate, whatever the sign of the quantity.
            if (dto.MovementType is InventoryMovementType.Purchase or InventoryMovementType.Return)
            {
                inventory.LastRestockDate = DateTime.UtcNow;
            }

            inventory.UpdatedAt = DateTime.UtcNow;

            await _unitOfWork.CommitAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }

        // Reloads after the transaction so the returned DTO reflects the saved row with its
        // product, category and branch navigations.
        inventory = await _inventoryRepository.GetByIdWithNavigationAsync(inventory.Id, cancellationToken)
            ?? throw new InvalidOperationException("No fue posible recargar el inventario después de registrar el movimiento.");

        return ToDto(inventory.Product, inventory);
    }

    /// <summary>
    /// Builds one query limited to the current branch, and each filter value present adds a
    /// condition. From and To are both inclusive. Results are ordered newest first and paged:
    /// PageNumber 3 with PageSize 20 skips 40 rows and takes 20.
    /// </summary>
    public async Task<List<InventoryMovementDto>> GetMovementsAsync(
        InventoryMovementFilterDto filter,
        CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("inventory.read");
        EnsureAuthenticated();
        var branchId = GetCurrentBranchId();
        var query = _context.Set<InventoryMovement>()
            .Include(m => m.Inventory).ThenInclude(i => i.Product)
            .Include(m => m.User)
            .Where(m => m.Inventory.BranchId == branchId);

        if (filter.InventoryId.HasValue)
        {
            query = query.Where(m => m.InventoryId == filter.InventoryId.Value);
        }

        if (filter.ProductId.HasValue)
        {
            query = query.Where(m => m.Inventory.ProductId == filter.ProductId.Value);
        }

        if (filter.Type.HasValue)
        {
            query = query.Where(m => m.MovementType == filter.Type.Value);
        }

        if (filter.From.HasValue)
        {
            query = query.Where(m => m.CreatedAt >= filter.From.Value);
        }

        if (filter.To.HasValue)
        {
            query = query.Where(m => m.CreatedAt <= filter.To.Value);
        }

        var movements = await query
            .OrderByDescending(m => m.CreatedAt)
            .Skip((filter.PageNumber - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToListAsync(cancellationToken);

        return movements.Select(ToMovementDto).ToList();
    }

    private void EnsureAuthenticated()
    {
        if (!_sessionContext.IsAuthenticated)
        {
            throw new UnauthorizedAccessException("Se requiere un usuario autenticado para operar el inventario.");
        }
    }

    /// <summary>
    /// A user without a branch cannot use any inventory operation, because every public method
    /// resolves the branch through this.
    /// </summary>
    private int GetCurrentBranchId() =>
        _sessionContext.CurrentUser.BranchId
        ?? throw new InvalidOperationException("El usuario no tiene sucursal asignada.");

    /// <summary>
    /// Every type other than Purchase and Transfer, including Sale, Return and Damage, requires the
    /// adjustment permission.
    /// </summary>
    private static string MovementPermission(InventoryMovementType type) => type switch
    {
        InventoryMovementType.Purchase => "purchasing.receive",
        InventoryMovementType.Transfer => "inventory.transfer",
        _ => "inventory.adjust",
    };

    /// <summary>
    /// A null inventory means the product has no stock record yet. Stock fields then fall back to
    /// 0, names to empty strings, and InventoryId and LastRestockDate to null.
    /// </summary>
    private static InventoryDto ToDto(Product p, InventoryEntity? i) => new()
    {
        InventoryId = i?.Id,
        ProductId = p.Id,
        ProductCode = p.Code,
        ProductName = p.Name,
        CategoryName = p.Category?.Name ?? string.Empty,
        BranchId = i?.BranchId ?? 0,
        BranchName = i?.Branch?.Name ?? string.Empty,
        CurrentStock = i?.CurrentStock ?? 0,
        ReservedStock = i?.ReservedStock ?? 0,
        AvailableStock = i?.AvailableStock ?? 0,
        MinStock = p.MinStock,
        MaxStock = p.MaxStock,
        LastRestockDate = i?.LastRestockDate
    };

    /// <summary>
    /// Reads Inventory and its Product, which GetMovementsAsync includes. A null User gives an
    /// empty name, and Trim drops the stray space when one name part is empty.
    /// </summary>
    private static InventoryMovementDto ToMovementDto(InventoryMovement m) => new()
    {
        Id = m.Id,
        InventoryId = m.InventoryId,
        ProductId = m.Inventory.ProductId,
        ProductCode = m.Inventory.Product.Code,
        ProductName = m.Inventory.Product.Name,
        MovementType = m.MovementType,
        MovementTypeName = MovementTypeName(m.MovementType),
        Quantity = m.Quantity,
        Reason = m.Reason,
        ReferenceId = m.ReferenceId,
        StockBefore = m.StockBefore,
        StockAfter = m.StockAfter,
        UserId = m.UserId,
        UserFullName = m.User is null ? string.Empty : $"{m.User.FirstName} {m.User.LastName}".Trim(),
        CreatedAt = m.CreatedAt
    };

    /// <summary>
    /// Returns Spanish display names, and values not listed fall back to the enum member's name.
    /// </summary>
    private static string MovementTypeName(InventoryMovementType type) => type switch
    {
        InventoryMovementType.Purchase => "Compra",
        InventoryMovementType.Sale => "Venta",
        InventoryMovementType.Adjustment => "Ajuste",
        InventoryMovementType.Transfer => "Transferencia",
        InventoryMovementType.Return => "Devolución",
        InventoryMovementType.Damage => "Daño / Merma",
        _ => type.ToString(),
    };
}
