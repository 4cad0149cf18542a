/*
 * Declares the sale lifecycle. A sale is created, then details and payments are added or details
 * removed by sale id. The sale ends either confirmed or cancelled with an optional reason. Every
 * mutating call returns the full SaleDto, so callers see the sale after each step. Only the read
 * by id is nullable.
 */
using Evvitra.Data.Models.DTOs;

namespace Evvitra.Business.Interfaces.Services;

public interface ISaleService
{
    Task<SaleDto> CreateSaleAsync(CreateSaleDto dto, CancellationToken cancellationToken = default);
    Task<SaleDto> AddDetailAsync(int saleId, AddSaleDetailDto dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes both the sale id and the detail id, so a detail is addressed within its own sale.
    /// </summary>
    Task<SaleDto> RemoveDetailAsync(int saleId, int detailId, CancellationToken cancellationToken = default);
    Task<SaleDto> AddPaymentAsync(int saleId, AddSalePaymentDto dto, CancellationToken cancellationToken = default);
    Task<SaleDto> ConfirmSaleAsync(int saleId, CancellationToken cancellationToken = default);
    Task<SaleDto> CancelSaleAsync(int saleId, string? reason = null, CancellationToken cancellationToken = default);
    Task<SaleDto?> GetSaleByIdAsync(int saleId, CancellationToken cancellationToken = default);
}
