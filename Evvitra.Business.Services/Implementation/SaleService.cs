/*
 * Drives a point-of-sale sale through its lifecycle. A Pending sale is opened against the branch's
 * open cash session, then gains lines and payments while its totals are recomputed. It ends either
 * confirmed (stock deducted, status Completed) or cancelled. Every public instance method starts
 * with EnsureAllowed, and every sale lookup goes through GetSaleAsync, which reports sales of
 * other branches as not found. Changes are made on the loaded Sale graph and persisted with
 * CommitAsync; only confirmation wraps its writes in an explicit transaction. Stock is checked
 * when a line is added and again at confirmation, but is only deducted at confirmation.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Abstracts;
using Evvitra.Data.Abstracts.Repositories;
using Evvitra.Data.Entities;
using Evvitra.Data.Enums;
using Evvitra.Data.Models.DTOs;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Business.Services.Implementation;

public class SaleService : ISaleService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ISaleRepository _saleRepository;
    private readonly IProductRepository _productRepository;
    private readonly IInventoryRepository _inventoryRepository;
    private readonly ICashSessionRepository _cashSessionRepository;
    private readonly ISessionContext _sessionContext;
    private readonly ITenantPermissionEvaluator _permissions;

    public SaleService(
        IUnitOfWork unitOfWork,
        ISaleRepository saleRepository,
        IProductRepository productRepository,
        IInventoryRepository inventoryRepository,
        ICashSessionRepository cashSessionRepository,
        ISessionContext sessionContext,
        ITenantPermissionEvaluator permissions)
    {
        _unitOfWork = unitOfWork;
        _saleRepository = saleRepository;
        _productRepository = productRepository;
        _inventoryRepository = inventoryRepository;
        _cashSessionRepository = cashSessionRepository;
        _sessionContext = sessionContext;
        _permissions = permissions;
    }

    public async Task<SaleDto> CreateSaleAsync(CreateSaleDto dto, CancellationToken cancellationToken = default)
    {
        EnsureAllowed();
        // The branch comes from the signed-in user, so a user without a BranchId cannot start a
        // sale.
        var branchId = GetCurrentBranchId();

        // The sale is tied to the session open at creation time. ConfirmSaleAsync later requires
        // that same session to still be Open.
        var session = await _cashSessionRepository.GetActiveByBranchAsync(branchId, cancellationToken)
            ?? throw new InvalidOperationException("No hay una sesión de caja abierta en esta sucursal. Abre la caja antes de vender.");

        // A customer is optional; when an id is given, it must exist.
        if (dto.CustomerId.HasValue && await _unitOfWork.Customers.GetByIdAsync(dto.CustomerId.Value, cancellationToken) is null)
            throw new KeyNotFoundException($"Cliente {dto.CustomerId.Value} no encontrado.");

        // SubTotal, tax, discount and Total are not set here; Recalculate fills them as lines are
        // added. PaymentMethod starts as Cash until AddPaymentAsync recomputes it from the
        // payments.
        var sale = new Sale
        {
            // Único entre instalaciones: el servidor deduplica las ventas subidas por este número.
            SaleNumber = $"V-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid().ToString("N")[..12].ToUpperInvariant()}",
            BranchId = branchId,
            UserId = _sessionContext.CurrentUser!.Id,
            CustomerId = dto.CustomerId,
            CashSessionId = session.Id,
            SaleDate = DateTime.UtcNow,
            PaymentMethod = PaymentMethod.Cash,
            Status = SaleStatus.Pending,
            Notes = dto.Notes
        };

        await _saleRepository.AddAsync(sale, cancellationToken);
        await _unitOfWork.CommitAsync(cancellationToken);

        return ToDto(sale);
    }

    public async Task<SaleDto> AddDetailAsync(int saleId, AddSaleDetailDto dto, CancellationToken cancellationToken = default)
    {
        EnsureAllowed();
        // Input is validated before any sale or product lookup, so bad input fails without reading
        // the sale.
        if (dto.Quantity <= 0)
            throw new ValidationException("La cantidad debe ser mayor a cero.");
        // DiscountPercent is a percentage from 0 to 100 inclusive, so 100 makes the line free of
        // charge before tax.
        if (dto.DiscountPercent is < 0 or > 100)
            throw new ValidationException("El descuento debe estar entre 0 y 100%.");

        var sale = await GetPendingSaleAsync(saleId, cancellationToken);

        var product = await _productRepository.GetByIdAsync(dto.ProductId, cancellationToken)
            ?? throw new KeyNotFoundException($"No se encontró el producto con ID {dto.ProductId}.");
        if (!product.IsActive)
            throw new InvalidOperationException($"El producto '{product.Name}' está inactivo y no se puede vender.");

        // The request is checked against AvailableStock at the sale's branch. It counts the new
        // quantity plus the units already on this sale for the same product, excluding lines that
        // bypass inventory. For example, 3 already on the sale plus 2 new, with 4 available, gives
        // 5 > 4 and is rejected. A product with no inventory row at the branch counts as 0
        // available.
        if (product.IsInventoriable && !dto.BypassInventory)
        {
            var requested = dto.Quantity + sale.Details
                .Where(d => d.ProductId == product.Id && !d.BypassInventory)
                .Sum(d => d.Quantity);
            var inventory = await FindInventoryAsync(product.Id, sale.BranchId, cancellationToken);
            var available = inventory?.AvailableStock ?? 0;
            if (requested > available)
                throw new InvalidOperationException(
                    $"Stock insuficiente para '{product.Name}'. Disponible: {available}, solicitado: {requested}.");
        }

        // Every call appends a new line, even for a product already on the sale. UnitPrice and
        // TaxRate are taken from the product at this moment. Product is set so ToDto and
        // ConfirmSaleAsync can read it.
        sale.Details.Add(new SaleDetail
        {
            ProductId = product.Id,
            Product = product,
            Quantity = dto.Quantity,
            UnitPrice = product.UnitPrice,
            TaxRate = product.TaxRate,
            DiscountPercent = dto.DiscountPercent,
            BypassInventory = dto.BypassInventory
        });
        // Recalculate rewrites every line total and the sale totals, keeping them consistent after
        // each add or remove.
        Recalculate(sale);

        await _unitOfWork.CommitAsync(cancellationToken);
        return ToDto(sale);
    }

    public async Task<SaleDto> RemoveDetailAsync(int saleId, int detailId, CancellationToken cancellationToken = default)
    {
        EnsureAllowed();
        var sale = await GetPendingSaleAsync(saleId, cancellationToken);

        // Only lines of this sale are searched, so a line id from another sale is reported as not
        // found.
        var detail = sale.Details.FirstOrDefault(d => d.Id == detailId)
            ?? throw new KeyNotFoundException($"No se encontró la línea {detailId} en la venta {sale.SaleNumber}.");

        sale.Details.Remove(detail);
        Recalculate(sale);

        await _unitOfWork.CommitAsync(cancellationToken);
        return ToDto(sale);
    }

    public async Task<SaleDto> AddPaymentAsync(int saleId, AddSalePaymentDto dto, CancellationToken cancellationToken = default)
    {
        EnsureAllowed();
        // The amount must be positive, and it is stored rounded to cents. Payments are not capped
        // at the sale total.
        if (dto.Amount <= 0)
            throw new ValidationException("El monto del pago debe ser mayor a cero.");
        // Rejects integers cast into PaymentMethod that match no named member.
        if (!Enum.IsDefined(dto.PaymentMethod))
            throw new ValidationException("El método de pago no es válido.");

        var sale = await GetPendingSaleAsync(saleId, cancellationToken);

        sale.Payments.Add(new SalePayment
        {
            PaymentMethod = dto.PaymentMethod,
            Amount = Round(dto.Amount),
            Reference = dto.Reference,
            ReceivedAt = DateTime.UtcNow
        });
        // The sale's PaymentMethod becomes the method with the largest summed amount. For example,
        // 30 cash plus 50 card gives Card. On a tie, the method that first appeared among the
        // payments wins, because GroupBy keeps first-appearance order and OrderByDescending is
        // stable.
        sale.PaymentMethod = sale.Payments
            .GroupBy(p => p.PaymentMethod)
            .OrderByDescending(g => g.Sum(p => p.Amount))
            .First().Key;

        await _unitOfWork.CommitAsync(cancellationToken);
        return ToDto(sale);
    }

    public async Task<SaleDto> ConfirmSaleAsync(int saleId, CancellationToken cancellationToken = default)
    {
        EnsureAllowed();
        var sale = await GetPendingSaleAsync(saleId, cancellationToken);

        // Confirmation needs at least one line and payments totalling at least Total; overpayment
        // is accepted.
        if (sale.Details.Count == 0)
            throw new InvalidOperationException("No se puede confirmar una venta sin artículos.");

        var paid = sale.Payments.Sum(p => p.Amount);
        if (paid < sale.Total)
            throw new InvalidOperationException(
                $"El total pagado ({paid:N2}) no cubre el total de la venta ({sale.Total:N2}).");

        // The session is re-read because it may have been closed since the sale started. A sale
        // with no CashSessionId is rejected by the same check.
        var session = sale.CashSessionId.HasValue
            ? await _cashSessionRepository.GetByIdAsync(sale.CashSessionId.Value, cancellationToken)
            : null;
        if (session is null || session.Status != CashSessionStatus.Open)
            throw new InvalidOperationException("La sesión de caja de esta venta ya no está abierta.");

        // Se verifica todo el stock antes de tocar el inventario: una venta rechazada no deja cambios pendientes.
        var lines = sale.Details.Where(d => !d.BypassInventory && d.Product.IsInventoriable).ToList();
        // Inventory rows found during the check are kept by product id, so the write loop updates
        // exactly those loaded rows.
        var inventories = new Dictionary<int, Inventory>();
        // Quantities are summed per product before comparing, so lines of 2 and 3 units need 5
        // available.
        foreach (var group in lines.GroupBy(d => d.ProductId))
        {
            var inventory = await FindInventoryAsync(group.Key, sale.BranchId, cancellationToken);
            var requested = group.Sum(d => d.Quantity);
            if (inventory is null || inventory.AvailableStock < requested)
                throw new InvalidOperationException(
                    $"Stock insuficiente para '{group.First().Product.Name}'. Disponible: {inventory?.AvailableStock ?? 0}, solicitado: {requested}.");
            inventories[group.Key] = inventory;
        }

        // Only the writes run inside the explicit transaction; the reads above happen before it
        // begins.
        await _unitOfWork.BeginTransactionAsync(cancellationToken);
        try
        {
            // Each line, not each product group, records its own movement with before and after
            // stock. For example, lines of 2 and 3 on a row holding 10 give movements 10→8 and
            // 8→5.
            foreach (var detail in lines)
            {
                var inventory = inventories[detail.ProductId];
                var stockBefore = inventory.CurrentStock;
                inventory.CurrentStock = stockBefore - detail.Quantity;
                inventory.Movements.Add(new InventoryMovement
                {
                    MovementType = InventoryMovementType.Sale,
                    Quantity = -detail.Quantity,
                    Reason = $"Venta {sale.SaleNumber}",
                    ReferenceId = sale.SaleNumber,
                    UserId = _sessionContext.CurrentUser!.Id,
                    StockBefore = stockBefore,
                    StockAfter = inventory.CurrentStock
                });
            }

            // The status change goes into the same commit as the stock changes.
            sale.Status = SaleStatus.Completed;

            // Both the save and the transaction commit are inside the try, so a failure in either
            // triggers the rollback and rethrows to the caller.
            await _unitOfWork.CommitAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }

        return ToDto(sale);
    }

    public async Task<SaleDto> CancelSaleAsync(int saleId, string? reason = null, CancellationToken cancellationToken = default)
    {
        EnsureAllowed();
        var sale = await GetPendingSaleAsync(saleId, cancellationToken);

        // Only Pending sales reach this point, so no stock has been deducted and none is put back.
        // A blank or whitespace reason is stored as null.
        sale.Status = SaleStatus.Cancelled;
        sale.CancellationReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();

        await _unitOfWork.CommitAsync(cancellationToken);
        return ToDto(sale);
    }

    public async Task<SaleDto?> GetSaleByIdAsync(int saleId, CancellationToken cancellationToken = default)
    {
        EnsureAllowed();
        // A missing sale, or one belonging to another branch, throws KeyNotFoundException rather
        // than returning null.
        return ToDto(await GetSaleAsync(saleId, cancellationToken));
    }

    /// <summary>
    /// Checks the sales.create permission first, then requires an authenticated session; either
    /// failure throws.
    /// </summary>
    private void EnsureAllowed()
    {
        _permissions.EnsureGranted("sales.create");
        if (!_sessionContext.IsAuthenticated)
            throw new UnauthorizedAccessException("Se requiere un usuario autenticado para vender.");
    }

    /// <summary>
    /// The null-forgiving access relies on EnsureAllowed having already confirmed an authenticated
    /// user.
    /// </summary>
    private int GetCurrentBranchId() =>
        _sessionContext.CurrentUser!.BranchId
        ?? throw new InvalidOperationException("El usuario no tiene una sucursal asignada. Contacta al administrador.");

    private async Task<Sale> GetSaleAsync(int saleId, CancellationToken cancellationToken)
    {
        var sale = await _saleRepository.GetByIdWithDetailsAsync(saleId, cancellationToken);
        // A sale from another branch gets the same not-found error as a nonexistent id.
        if (sale is null || sale.BranchId != GetCurrentBranchId())
            throw new KeyNotFoundException($"No se encontró la venta con ID {saleId}.");
        return sale;
    }

    private async Task<Sale> GetPendingSaleAsync(int saleId, CancellationToken cancellationToken)
    {
        var sale = await GetSaleAsync(saleId, cancellationToken);
        if (sale.Status != SaleStatus.Pending)
            throw new InvalidOperationException($"La venta {sale.SaleNumber} ya no está pendiente.");
        return sale;
    }

    /// <summary>
    /// Returns the first inventory row matching both product and branch, or null when there is
    /// none.
    /// </summary>
    private Task<Inventory?> FindInventoryAsync(int productId, int branchId, CancellationToken cancellationToken) =>
        _inventoryRepository.GetQueryable()
            .FirstOrDefaultAsync(i => i.ProductId == productId && i.BranchId == branchId, cancellationToken);

    /// <summary>
    /// Sums the per-line amounts produced by ApplyLineTotal. An empty sale ends with all totals at
    /// zero.
    /// </summary>
    private static void Recalculate(Sale sale)
    {
        decimal subTotal = 0, discount = 0, tax = 0;
        foreach (var detail in sale.Details)
        {
            var (gross, lineDiscount, lineTax) = ApplyLineTotal(detail);
            subTotal += gross;
            discount += lineDiscount;
            tax += lineTax;
        }

        sale.SubTotal = subTotal;
        sale.DiscountAmount = discount;
        sale.TaxAmount = tax;
        // Each line's Total uses the same formula, so the sale Total equals the sum of the line
        // totals.
        sale.Total = subTotal - discount + tax;
    }

    /// <summary>
    /// Bruto = cantidad × precio; descuento sobre el bruto; impuesto sobre el bruto menos el descuento.
    /// Asigna el total de la línea y devuelve sus importes.
    /// </summary>
    public static (decimal Gross, decimal Discount, decimal Tax) ApplyLineTotal(SaleDetail detail)
    {
        // Each step is rounded to cents. For example, 3 × 9.99 = 29.97; a 10% discount of 2.997
        // rounds to 3.00; 16% tax on 26.97 is 4.3152, which rounds to 4.32; the line total is
        // 31.29.
        var gross = Round(detail.Quantity * detail.UnitPrice);
        var discount = Round(gross * detail.DiscountPercent / 100m);
        var tax = Round((gross - discount) * detail.TaxRate / 100m);
        detail.Total = gross - discount + tax;
        return (gross, discount, tax);
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35, where banker's rounding would give
    /// 2.34.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// PaidAmount is summed from the payments rather than stored. ProductCode and ProductName are
    /// empty when a line's Product is not loaded.
    /// </summary>
    private static SaleDto ToDto(Sale sale) => new()
    {
        Id = sale.Id,
        SaleNumber = sale.SaleNumber,
        BranchId = sale.BranchId,
        UserId = sale.UserId,
        CustomerId = sale.CustomerId,
        CashSessionId = sale.CashSessionId,
        SaleDate = sale.SaleDate,
        SubTotal = sale.SubTotal,
        TaxAmount = sale.TaxAmount,
        DiscountAmount = sale.DiscountAmount,
        Total = sale.Total,
        PaidAmount = sale.Payments.Sum(p => p.Amount),
        PaymentMethod = sale.PaymentMethod,
        Status = sale.Status,
        Notes = sale.Notes,
        Details = sale.Details.Select(d => new SaleDetailDto
        {
            Id = d.Id,
            ProductId = d.ProductId,
            ProductCode = d.Product?.Code ?? string.Empty,
            ProductName = d.Product?.Name ?? string.Empty,
            Quantity = d.Quantity,
            UnitPrice = d.UnitPrice,
            TaxRate = d.TaxRate,
            DiscountPercent = d.DiscountPercent,
            Total = d.Total,
            BypassInventory = d.BypassInventory
        }).ToList()
    };
}
