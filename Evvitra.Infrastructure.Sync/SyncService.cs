/*
 * Synchronizes the local database with the REST API in two directions: it downloads categories and
 * products and upserts them for the current subscriber, then uploads completed, unsynced sales and
 * marks the accepted ones. SyncAllAsync runs both steps in that order and folds their results and
 * errors into one summary. Each database operation opens its own DI scope and resolves a fresh
 * EvvitraDbContextBase, which is disposed when the method ends. The failed-sales count passes from
 * UploadPendingSalesAsync to SyncAllAsync through the _lastSalesFailed field, so the summary
 * depends on reading it right after the upload call returns.
 */
namespace Evvitra.Infrastructure.Sync;

using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Context;
using Evvitra.Data.Entities;
using Evvitra.Data.Enums;
using Evvitra.Data.Models.DTOs;
using Evvitra.Data.Models.Responses;

/// <summary>
/// Implementación concreta del servicio de sincronización offline-first.
/// Comunica el cliente desktop con la API REST, manejando el descargo
/// del catálogo (categorías y productos) y la subida de ventas pendientes.
///
/// Usa IServiceScopeFactory para crear un scope de DbContext por operación,
/// evitando concurrencia en el DbContext singleton compartido con el POS.
/// </summary>
public class SyncService : ISyncService
{
    private readonly HttpClient                          _http;
    private readonly IServiceScopeFactory                _scopeFactory;
    private readonly ISessionContext                     _session;
    private readonly ILogger<SyncService>                _logger;
    /// <summary>
    /// Failed-sale count from the most recent upload call. It is reset to 0 at the start of each
    /// upload and overwritten once the server reply is processed. It is shared instance state, so
    /// overlapping syncs on one instance would see each other's values.
    /// </summary>
    private int                                          _lastSalesFailed;

    public SyncService(
        HttpClient               http,
        IServiceScopeFactory     scopeFactory,
        ISessionContext          session,
        ILogger<SyncService>     logger)
    {
        _http         = http;
        _scopeFactory = scopeFactory;
        _session      = session;
        _logger       = logger;
    }

    // ========================================
    // ORQUESTACIÓN
    // ========================================

    /// <inheritdoc />
    public async Task<SyncSummaryDto> SyncAllAsync(CancellationToken cancellationToken = default)
    {
        // Each step has its own try/catch, so a catalog failure is logged and recorded in errors
        // but the sales upload still runs. Counters for a step that threw stay at 0.
        var errors    = new List<string>();
        int categories = 0;
        int products   = 0;
        int uploaded   = 0;
        int failed     = 0;

        // 1. Catálogo
        try
        {
            (categories, products) = await SyncCatalogAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error en sync de catálogo");
            errors.Add($"Catálogo: {ex.Message}");
        }

        // 2. Ventas pendientes
        try
        {
            uploaded = await UploadPendingSalesAsync(cancellationToken);
            // This is read immediately after the upload returns, while it still holds that call's
            // value. If the upload threw, failed stays 0 even when the field was partly updated.
            failed   = _lastSalesFailed;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error en upload de ventas");
            errors.Add($"Ventas: {ex.Message}");
        }

        return new SyncSummaryDto
        {
            CategoriesSynced = categories,
            ProductsSynced   = products,
            SalesUploaded    = uploaded,
            SalesFailed      = failed,
            Errors           = errors,
            SyncedAt         = DateTime.UtcNow
        };
    }

    // ========================================
    // DESCARGO DE CATÁLOGO
    // ========================================

    /// <inheritdoc />
    public async Task<(int CategoriesSynced, int ProductsSynced)> SyncCatalogAsync(CancellationToken cancellationToken = default)
    {
        // The subscriber is resolved before any HTTP call, so a missing session fails fast. The Id
        // is then stamped on every new category and product.
        var subscriberId = RequireSubscriberId();

        // GetFromJsonAsync throws on a non-success status code. A successful response with a null
        // body or null Data is rejected just below.
        var response = await _http.GetFromJsonAsync<ApiResponse<CatalogDto>>("api/sync/catalog", cancellationToken);

        if (response?.Data is null)
        {
            throw new InvalidOperationException("La API no devolvió datos de catálogo.");
        }

        var catalog = response.Data;

        // The scope, and the context it resolves, is disposed when the method returns.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<EvvitraDbContextBase>();

        // Categories are upserted and saved in their own SaveChangesAsync before products. Any
        // category a product's CategoryId names from this same catalog is therefore already
        // stored.
        var catCount = await UpsertCategoriesAsync(db, catalog.Categories, subscriberId, cancellationToken);
        var prodCount = await UpsertProductsAsync(db, catalog.Products, subscriberId, cancellationToken);

        _logger.LogInformation(
            "Catálogo sincronizado: {Cat} categorías, {Prod} productos.",
            catCount, prodCount);

        return (catCount, prodCount);
    }

    // ========================================
    // UPSERT HELPERS
    // ========================================

    private static async Task<int> UpsertCategoriesAsync(
        EvvitraDbContextBase db,
        List<CategoryDto> incoming,
        int               subscriberId,
        CancellationToken ct)
    {
        // An empty list returns 0 without querying or saving.
        if (incoming.Count == 0)
        {
            return 0;
        }

        // IgnoreQueryFilters makes rows hidden by global query filters count as existing. Without
        // it, such a row would be Added again with an Id that is already stored. The lookup is
        // restricted to this subscriber's Ids.
        var existingIds = await db.Categories
            .IgnoreQueryFilters()
            .Where(c => c.SubscriberId == subscriberId)
            .Select(c => c.Id)
            .ToListAsync(ct);

        var existingSet = existingIds.ToHashSet();

        foreach (var dto in incoming)
        {
            if (existingSet.Contains(dto.Id))
            {
                // Existing rows are loaded one at a time and updated in place. The tracked changes
                // are written by the single SaveChangesAsync after the loop.
                var entity = await db.Categories.FindAsync([dto.Id], ct);

                // If the row cannot be loaded, the DTO is skipped. It is still included in the
                // returned count.
                if (entity is not null)
                {
                    entity.Name             = dto.Name;
                    entity.Description      = dto.Description;
                    entity.ParentCategoryId = dto.ParentCategoryId;
                    entity.IsActive         = dto.IsActive;
                }
            }
            else
            {
                db.Categories.Add(new Category
                {
                    Id               = dto.Id,
                    SubscriberId     = subscriberId,
                    Name             = dto.Name,
                    Description      = dto.Description,
                    ParentCategoryId = dto.ParentCategoryId,
                    IsActive         = dto.IsActive,
                    CreatedAt        = dto.CreatedAt
                });
            }
        }

        await db.SaveChangesAsync(ct);
        // Returns the number of DTOs received, not the number of rows inserted or changed.
        return incoming.Count;
    }

    private static async Task<int> UpsertProductsAsync(
        EvvitraDbContextBase db,
        List<ProductDto>  incoming,
        int               subscriberId,
        CancellationToken ct)
    {
        // Follows the same existing-set, update-or-add pattern as UpsertCategoriesAsync, applied
        // to products.
        if (incoming.Count == 0)
        {
            return 0;
        }

        // Query filters are bypassed here too, so hidden products of this subscriber are updated
        // rather than inserted twice.
        var existingIds = await db.Products
            .IgnoreQueryFilters()
            .Where(p => p.SubscriberId == subscriberId)
            .Select(p => p.Id)
            .ToListAsync(ct);

        var existingSet = existingIds.ToHashSet();

        foreach (var dto in incoming)
        {
            if (existingSet.Contains(dto.Id))
            {
                // Only the catalog fields listed below are overwritten. SubscriberId, CreatedAt
                // and any fields not listed keep their local values.
                var entity = await db.Products.FindAsync([dto.Id], ct);

                if (entity is not null)
                {
                    entity.Code          = dto.Code;
                    entity.Barcode       = dto.Barcode;
                    entity.Name          = dto.Name;
                    entity.Description   = dto.Description;
                    entity.CategoryId    = dto.CategoryId;
                    entity.UnitPrice     = dto.UnitPrice;
                    entity.Cost          = dto.Cost;
                    entity.TaxRate       = dto.TaxRate;
                    entity.MinStock      = dto.MinStock;
                    entity.MaxStock      = dto.MaxStock;
                    entity.IsActive      = dto.IsActive;
                    entity.RequiresSerial = dto.RequiresSerial;
                    entity.ImageUrl      = dto.ImageUrl;
                }
            }
            else
            {
                db.Products.Add(new Product
                {
                    Id             = dto.Id,
                    SubscriberId   = subscriberId,
                    Code           = dto.Code,
                    Barcode        = dto.Barcode,
                    Name           = dto.Name,
                    Description    = dto.Description,
                    CategoryId     = dto.CategoryId,
                    UnitPrice      = dto.UnitPrice,
                    Cost           = dto.Cost,
                    TaxRate        = dto.TaxRate,
                    MinStock       = dto.MinStock,
                    MaxStock       = dto.MaxStock,
                    IsActive       = dto.IsActive,
                    RequiresSerial = dto.RequiresSerial,
                    ImageUrl       = dto.ImageUrl,
                    CreatedAt      = dto.CreatedAt
                });
            }
        }

        await db.SaveChangesAsync(ct);
        // Like the category helper, this counts every incoming DTO, including any that were
        // skipped.
        return incoming.Count;
    }

    // ========================================
    // UPLOAD DE VENTAS PENDIENTES
    // ========================================

    /// <inheritdoc />
    public async Task<int> UploadPendingSalesAsync(CancellationToken cancellationToken = default)
    {
        // The reset happens first, so an early return with no pending sales reports 0 failures.
        _lastSalesFailed = 0;
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<EvvitraDbContextBase>();

        // Details and Payments are eagerly loaded because MapToUploadDto copies both collections.
        // Only Completed sales not yet marked synced are sent.
        var pending = await db.Sales
            .Include(s => s.Details)
            .Include(s => s.Payments)
            .Where(s => !s.IsSynced && s.Status == SaleStatus.Completed)
            .ToListAsync(cancellationToken);

        if (pending.Count == 0)
        {
            _logger.LogInformation("No hay ventas pendientes de sincronización.");
            return 0;
        }

        // The whole batch goes in one POST.
        var uploadDto = pending.Select(MapToUploadDto).ToList();

        var httpResponse = await _http.PostAsJsonAsync("api/sync/sales", uploadDto, cancellationToken);
        // A non-success status throws here, before any sale is marked, so all of them stay pending
        // for the next run.
        httpResponse.EnsureSuccessStatusCode();

        var apiResult = await httpResponse.Content
            .ReadFromJsonAsync<ApiResponse<List<SyncItemResultDto>>>(cancellationToken);

        if (apiResult?.Data is null)
        {
            throw new InvalidOperationException("Respuesta vacía del servidor al subir ventas.");
        }

        // Server results are matched to local sales by SaleNumber. For example, with 5 pending
        // sales and a reply of 3 successes and 1 failure, 3 sales are marked, 1 is logged as
        // failed, and the fifth, absent from the reply, is left untouched and not counted.
        var successNumbers = apiResult.Data
            .Where(r => r.Success)
            .Select(r => r.SaleNumber)
            .ToHashSet();

        // Marca como sincronizadas solo las exitosas
        foreach (var sale in pending.Where(s => successNumbers.Contains(s.SaleNumber)))
        {
            sale.IsSynced    = true;
            sale.SyncedAt    = DateTime.UtcNow;
            // SyncVersion is incremented each time a sale is marked synced.
            sale.SyncVersion = sale.SyncVersion + 1;
        }

        // Marks are persisted before failures are counted. If the save throws, the sales remain
        // unsynced and _lastSalesFailed stays 0.
        await db.SaveChangesAsync(cancellationToken);

        var failures = apiResult.Data.Where(r => !r.Success).ToList();
        // Counts every failure entry in the reply, including repeated sale numbers.
        _lastSalesFailed = failures.Count;

        foreach (var fail in failures)
        {
            _logger.LogWarning(
                "Venta {SN} no sincronizada: {Err}",
                fail.SaleNumber, fail.ErrorMessage);
        }

        _logger.LogInformation(
            "Ventas subidas: {Ok} exitosas, {Fail} fallidas.",
            successNumbers.Count, failures.Count);

        // Returns the number of distinct successful sale numbers in the reply. This can differ
        // from the number of local rows actually marked.
        return successNumbers.Count;
    }

    private int RequireSubscriberId()
    {
        // If CurrentUser is null, the null-conditional yields null and the throw runs.
        return _session.CurrentUser?.SubscriberId
               ?? throw new InvalidOperationException(
                   "No hay usuario autenticado. Inicia sesión antes de sincronizar.");
    }

    /// <summary>
    /// The local sale's key is not sent. The server's per-item results come back keyed by
    /// SaleNumber, which is what UploadPendingSalesAsync matches on.
    /// </summary>
    private static SyncSaleUploadDto MapToUploadDto(Sale sale)
    {
        return new SyncSaleUploadDto
        {
            SaleNumber      = sale.SaleNumber,
            UserId          = sale.UserId,
            CustomerId      = sale.CustomerId,
            SaleDate        = sale.SaleDate,
            SubTotal        = sale.SubTotal,
            TaxAmount       = sale.TaxAmount,
            DiscountAmount  = sale.DiscountAmount,
            Total           = sale.Total,
            PaymentMethod   = sale.PaymentMethod,
            Status          = sale.Status,
            Notes           = sale.Notes,
            Details = sale.Details.Select(d => new SyncSaleDetailUploadDto
            {
                ProductId       = d.ProductId,
                Quantity        = d.Quantity,
                UnitPrice       = d.UnitPrice,
                TaxRate         = d.TaxRate,
                DiscountPercent = d.DiscountPercent,
                SerialNumber    = d.SerialNumber,
                BypassInventory = d.BypassInventory
            }).ToList(),
            Payments = sale.Payments.Select(p => new SyncSalePaymentUploadDto
            {
                PaymentMethod = p.PaymentMethod,
                Amount        = p.Amount,
                Reference     = p.Reference,
                ReceivedAt    = p.ReceivedAt
            }).ToList()
        };
    }
}
