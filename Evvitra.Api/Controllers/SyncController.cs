/*
 * Gives an authenticated POS device the catalog and accepts its offline sales in batches. Each
 * uploaded sale is saved on its own, so one rejected sale does not undo the sales before it. A
 * sale number already on the server is acknowledged without being stored again, so uploading the
 * same batch twice stores nothing twice. The branch of every stored sale comes from the device
 * credential, not from the upload.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Evvitra.Business.Services.Converters;
using Evvitra.Business.Services.Implementation;
using Evvitra.Data.Context;
using Evvitra.Data.Entities;
using Evvitra.Data.Models.DTOs;
using Evvitra.Data.Models.Responses;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Api.Controllers;

/// <summary>Sincronización del POS: el tenant y la sucursal salen de la credencial Device.</summary>
[Route("api/sync"), Authorize(Policy = "DeviceAccess")]
public sealed class SyncController(EvvitraDbContextBase db, IDeviceContext device) : ApiControllerBase
{
    /// <summary>
    /// Both lists are ordered by Id, and products are loaded with their Category navigation.
    /// </summary>
    [HttpGet("catalog")]
    public async Task<ApiResponse<CatalogDto>> Catalog(CancellationToken ct) => Envelope(new CatalogDto
    {
        Categories = CategoryDtoConverter.ToDtoList(await db.Categories.OrderBy(c => c.Id).ToListAsync(ct)),
        Products = ProductDtoConverter.ToDtoList(await db.Products.Include(p => p.Category).OrderBy(p => p.Id).ToListAsync(ct)),
    });

    [HttpPost("sales")]
    public async Task<ApiResponse<List<SyncItemResultDto>>> Sales(List<SyncSaleUploadDto> sales, CancellationToken ct)
    {
        var results = new List<SyncItemResultDto>();
        foreach (var upload in sales)
        {
            try
            {
                // Duplicates inside one batch behave the same way: the first copy is saved, and
                // the second finds it and is reported as a success.
                if (!await db.Sales.AnyAsync(s => s.SaleNumber == upload.SaleNumber, ct))
                {
                    await StoreAsync(upload, ct);
                }

                results.Add(new SyncItemResultDto { SaleNumber = upload.SaleNumber, Success = true });
            }
            catch (Exception exception) when (exception is InvalidOperationException or DbUpdateException)
            {
                // Clearing the tracker drops the failed sale's entities, which the next
                // SaveChangesAsync in this loop would otherwise try to save again. Exceptions of
                // any other type abort the whole request.
                db.ChangeTracker.Clear();
                results.Add(new SyncItemResultDto { SaleNumber = upload.SaleNumber, ErrorMessage = exception.Message });
            }
        }

        return Envelope(results);
    }

    private async Task StoreAsync(SyncSaleUploadDto upload, CancellationToken ct)
    {
        var productIds = upload.Details.Select(d => d.ProductId).Distinct().ToList();
        // Every distinct product id must exist. For details with products 5, 5 and 7, the distinct
        // ids are [5, 7], so the count must be 2. A sale with no details passes this check because
        // 0 equals 0.
        if (!await db.Users.AnyAsync(u => u.Id == upload.UserId, ct)
            || await db.Products.CountAsync(p => productIds.Contains(p.Id), ct) != productIds.Count)
        {
            throw new InvalidOperationException($"La venta {upload.SaleNumber} no corresponde al catálogo o usuarios del tenant.");
        }

        // An unknown customer id does not reject the sale; the sale is stored without a customer.
        var customerExists = upload.CustomerId is { } customerId && await db.Customers.AnyAsync(c => c.Id == customerId, ct);
        var sale = new Sale
        {
            SaleNumber = upload.SaleNumber,
            BranchId = device.Current.BranchId,
            UserId = upload.UserId,
            CustomerId = customerExists ? upload.CustomerId : null,
            SaleDate = upload.SaleDate,
            SubTotal = upload.SubTotal,
            TaxAmount = upload.TaxAmount,
            DiscountAmount = upload.DiscountAmount,
            Total = upload.Total,
            PaymentMethod = upload.PaymentMethod,
            Status = upload.Status,
            Notes = upload.Notes,
            IsSynced = true,
            SyncedAt = DateTime.UtcNow,
            Details = upload.Details.Select(d => new SaleDetail
            {
                ProductId = d.ProductId, Quantity = d.Quantity, UnitPrice = d.UnitPrice, TaxRate = d.TaxRate,
                DiscountPercent = d.DiscountPercent, SerialNumber = d.SerialNumber, BypassInventory = d.BypassInventory,
            }).ToList(),
            Payments = upload.Payments.Select(p => new SalePayment
            {
                PaymentMethod = p.PaymentMethod, Amount = p.Amount, Reference = p.Reference, ReceivedAt = p.ReceivedAt,
            }).ToList(),
        };
        // Each line's total is set by SaleService.ApplyLineTotal before saving, while the header
        // amounts (subtotal, tax, discount, total) are kept as uploaded.
        foreach (var detail in sale.Details)
        {
            SaleService.ApplyLineTotal(detail);
        }

        db.Sales.Add(sale);
        await db.SaveChangesAsync(ct);
    }
}
