/*
 * Declares product catalog operations: create, update, delete and activation; lookups by id, code
 * or barcode; paged search; lists of active and low-stock products; and a code-uniqueness check.
 * Single lookups return a nullable DTO, so a miss shows up as null. Search takes a
 * ProductSearchDto and returns a PagedResult, while the other list reads return whole lists.
 */
using Evvitra.Data.Models.DTOs;
using Evvitra.Data.Models.Responses;

namespace Evvitra.Business.Interfaces.Services;

public interface IProductService
{
    Task<ProductDto> CreateProductAsync(CreateProductDto createProductDto, CancellationToken cancellationToken = default);
    Task<ProductDto> UpdateProductAsync(int id, UpdateProductDto updateProductDto, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a bool, unlike create and update, which return the product DTO.
    /// </summary>
    Task<bool> DeleteProductAsync(int id, CancellationToken cancellationToken = default);
    Task<ProductDto?> GetProductByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<ProductDto?> GetProductByCodeAsync(string code, CancellationToken cancellationToken = default);
    Task<ProductDto?> GetProductByBarcodeAsync(string barcode, CancellationToken cancellationToken = default);
    Task<PagedResult<ProductDto>> SearchProductsAsync(ProductSearchDto searchDto, CancellationToken cancellationToken = default);
    Task<List<ProductDto>> GetAllActiveProductsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// branchId is optional and null by default.
    /// </summary>
    Task<List<ProductDto>> GetLowStockProductsAsync(int? branchId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The optional excludeProductId, null by default, names one product id to leave out of the
    /// check. An edit can use it so its own product is not counted.
    /// </summary>
    Task<bool> ProductCodeExistsAsync(string code, int? excludeProductId = null, CancellationToken cancellationToken = default);
    Task<ProductDto> SetProductActiveStatusAsync(int id, bool isActive, CancellationToken cancellationToken = default);
}
