/*
 * Manages the product catalog for a tenant: creating, updating, deleting, activating and querying
 * products, and checking code uniqueness and low stock. Every public method first calls the
 * permission evaluator with a permission string: catalog.manage for changes, catalog.read for
 * catalog queries, and inventory.read for low-stock lookups. Create and update run in a fixed
 * order: FluentValidation on the incoming DTO, business checks against the repositories, changes
 * to the tracked entity, one unit-of-work commit, then a reload with details so
 * ProductDtoConverter can build the returned DTO. Search, low-stock and code checks build EF Core
 * queries on the repository's IQueryable, and these run only when counted, listed or tested with
 * AnyAsync.
 */
using FluentValidation;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Business.Services.Converters;
using Evvitra.Business.Services.Validators;
using Evvitra.Data.Abstracts;
using Evvitra.Data.Abstracts.Repositories;
using Evvitra.Data.Context;
using Evvitra.Data.Entities;
using Evvitra.Data.Models.DTOs;
using Evvitra.Data.Models.Responses;
using Evvitra.Modules.IdentityAccess.Application;
using Microsoft.EntityFrameworkCore;

namespace Evvitra.Business.Services.Implementation;

/// <summary>
/// Implementación del servicio de productos.
/// Contiene toda la lógica de negocio para gestión de productos.
/// </summary>
public class ProductService : IProductService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IProductRepository _productRepository;
    private readonly ICategoryRepository _categoryRepository;
    private readonly IInventoryRepository _inventoryRepository;
    /// <summary>
    /// Consulted at the start of every public method, so a missing permission stops the call before
    /// any read or write happens.
    /// </summary>
    private readonly ITenantPermissionEvaluator _permissions;
    /// <summary>
    /// The three validators are created in the constructor rather than injected, and each service
    /// instance keeps its own set.
    /// </summary>
    private readonly CreateProductValidator _createValidator;
    private readonly UpdateProductValidator _updateValidator;
    private readonly ProductSearchValidator _searchValidator;

    public ProductService(
        IUnitOfWork unitOfWork,
        IProductRepository productRepository,
        ICategoryRepository categoryRepository,
        IInventoryRepository inventoryRepository,
        ITenantPermissionEvaluator permissions)
    {
        _unitOfWork = unitOfWork;
        _productRepository = productRepository;
        _categoryRepository = categoryRepository;
        _inventoryRepository = inventoryRepository;
        _permissions = permissions;
        _createValidator = new CreateProductValidator();
        _updateValidator = new UpdateProductValidator();
        _searchValidator = new ProductSearchValidator();
    }

    /// <summary>
    /// Applies checks from cheapest to most specific: validation, then code uniqueness, then that
    /// the category exists and is active, and only then writes. Any failure throws:
    /// ValidationException, InvalidOperationException for a duplicate code or an inactive category,
    /// or KeyNotFoundException for a missing category. The code check goes through
    /// ProductCodeExistsAsync, which also demands catalog.read, so callers need both catalog.manage
    /// and catalog.read.
    /// </summary>
    public async Task<ProductDto> CreateProductAsync(CreateProductDto createProductDto, CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("catalog.manage");
        // Validar usando FluentValidation
        var validationResult = await _createValidator.ValidateAsync(createProductDto, cancellationToken);
        if (!validationResult.IsValid)
        {
            throw new ValidationException(validationResult.Errors);
        }

        // Verificar si ya existe un producto con el mismo código
        var codeExists = await ProductCodeExistsAsync(createProductDto.Code, null, cancellationToken);
        if (codeExists)
        {
            throw new InvalidOperationException($"Ya existe un producto con el código '{createProductDto.Code}'.");
        }

        // Validar que la categoría existe y está activa
        var category = await _categoryRepository.GetByIdAsync(createProductDto.CategoryId, cancellationToken);
        if (category == null)
        {
            throw new KeyNotFoundException($"No se encontró la categoría con ID {createProductDto.CategoryId}.");
        }

        if (!category.IsActive)
        {
            throw new InvalidOperationException("No se puede asignar un producto a una categoría inactiva.");
        }

        // Crear el producto desde DTO de Data
        var product = await _productRepository.CreateFromDataAsync(createProductDto, cancellationToken);
        // The commit runs before the reload because the reload looks up product.Id. The returned
        // DTO is built from the reloaded entity with its related data, not from the object the
        // repository created.
        await _unitOfWork.CommitAsync(cancellationToken);

        // Cargar el producto con sus relaciones para el DTO de retorno
        product = await _productRepository.GetByIdWithDetailsAsync(product.Id, cancellationToken);

        return ProductDtoConverter.ToDto(product!);
    }

    /// <summary>
    /// Works as a partial update: a field left null in the DTO keeps its stored value. Validation
    /// and the existence check run before any field is changed, so a rejected request leaves the
    /// entity untouched.
    /// </summary>
    public async Task<ProductDto> UpdateProductAsync(int id, UpdateProductDto updateProductDto, CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("catalog.manage");
        // Validar usando FluentValidation
        var validationResult = await _updateValidator.ValidateAsync(updateProductDto, cancellationToken);
        if (!validationResult.IsValid)
        {
            throw new ValidationException(validationResult.Errors);
        }

        var product = await _productRepository.GetByIdAsync(id, cancellationToken);
        if (product == null)
        {
            throw new KeyNotFoundException($"No se encontró el producto con ID {id}.");
        }

        // Verificar si se está actualizando el código y si ya existe otro producto con ese código
        if (!string.IsNullOrWhiteSpace(updateProductDto.Code) && updateProductDto.Code != product.Code)
        {
            // Passing the product's own id excludes it from the search. The check runs only when
            // the code actually changes. For example, sending "A1" to a product already coded "A1"
            // skips the query.
            var codeExists = await ProductCodeExistsAsync(updateProductDto.Code, id, cancellationToken);
            if (codeExists)
            {
                throw new InvalidOperationException($"Ya existe un producto con el código '{updateProductDto.Code}'.");
            }
        }

        // Validar categoría si se está actualizando
        if (updateProductDto.CategoryId.HasValue && updateProductDto.CategoryId.Value != product.CategoryId)
        {
            // The category is checked only when it changes. A product that stays in its current
            // category passes even if that category is now inactive.
            var category = await _categoryRepository.GetByIdAsync(updateProductDto.CategoryId.Value, cancellationToken);
            if (category == null)
            {
                throw new KeyNotFoundException($"No se encontró la categoría con ID {updateProductDto.CategoryId.Value}.");
            }

            if (!category.IsActive)
            {
                throw new InvalidOperationException("No se puede asignar un producto a una categoría inactiva.");
            }
        }

        // Actualizar propiedades
        if (!string.IsNullOrWhiteSpace(updateProductDto.Code))
        {
            // Code and Name use IsNullOrWhiteSpace, so a blank value is ignored rather than
            // stored.
            product.Code = updateProductDto.Code;
        }

        // Barcode, Description and ImageUrl are tested only for null, so an empty string is
        // written and clears the stored value.
        if (updateProductDto.Barcode != null)
        {
            product.Barcode = updateProductDto.Barcode;
        }

        if (!string.IsNullOrWhiteSpace(updateProductDto.Name))
        {
            product.Name = updateProductDto.Name;
        }

        if (updateProductDto.Description != null)
        {
            product.Description = updateProductDto.Description;
        }

        if (updateProductDto.CategoryId.HasValue)
        {
            product.CategoryId = updateProductDto.CategoryId.Value;
        }

        if (updateProductDto.UnitPrice.HasValue)
        {
            product.UnitPrice = updateProductDto.UnitPrice.Value;
        }

        if (updateProductDto.Cost.HasValue)
        {
            product.Cost = updateProductDto.Cost.Value;
        }

        if (updateProductDto.TaxRate.HasValue)
        {
            product.TaxRate = updateProductDto.TaxRate.Value;
        }

        if (updateProductDto.MinStock.HasValue)
        {
            product.MinStock = updateProductDto.MinStock.Value;
        }

        if (updateProductDto.MaxStock.HasValue)
        {
            product.MaxStock = updateProductDto.MaxStock.Value;
        }

        if (updateProductDto.IsActive.HasValue)
        {
            product.IsActive = updateProductDto.IsActive.Value;
        }

        if (updateProductDto.RequiresSerial.HasValue)
        {
            product.RequiresSerial = updateProductDto.RequiresSerial.Value;
        }

        if (updateProductDto.IsInventoriable.HasValue)
        {
            product.IsInventoriable = updateProductDto.IsInventoriable.Value;
        }

        if (updateProductDto.ImageUrl != null)
        {
            product.ImageUrl = updateProductDto.ImageUrl;
        }

        // Stamped in UTC on every successful update, even when the DTO changed no fields.
        product.UpdatedAt = DateTime.UtcNow;

        // Update marks the entity as modified, and CommitAsync saves it in a single commit. The
        // method then reloads by id to fill in related data for the DTO.
        _productRepository.Update(product);
        await _unitOfWork.CommitAsync(cancellationToken);

        // Cargar el producto con sus relaciones para el DTO de retorno
        product = await _productRepository.GetByIdWithDetailsAsync(id, cancellationToken);

        return ProductDtoConverter.ToDto(product!);
    }

    /// <summary>
    /// Deletes the row physically, and only when neither inventory movements nor sales reference
    /// the product. Each blocking case throws instead of returning false, so true is the only value
    /// a caller sees.
    /// </summary>
    public async Task<bool> DeleteProductAsync(int id, CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("catalog.manage");
        var product = await _productRepository.GetByIdAsync(id, cancellationToken);
        if (product == null)
        {
            throw new KeyNotFoundException($"No se encontró el producto con ID {id}.");
        }

        // Verificar dependencias antes de eliminar
        var hasInventoryMovements = await _productRepository.HasInventoryMovementsAsync(id, cancellationToken);
        if (hasInventoryMovements)
        {
            throw new InvalidOperationException("No se puede eliminar el producto porque tiene movimientos de inventario asociados.");
        }

        var hasSales = await _productRepository.HasSalesAsync(id, cancellationToken);
        if (hasSales)
        {
            throw new InvalidOperationException("No se puede eliminar el producto porque tiene ventas asociadas.");
        }

        // Si no hay dependencias, se puede eliminar físicamente
        _productRepository.Delete(product);
        await _unitOfWork.CommitAsync(cancellationToken);

        return true;
    }

    /// <summary>
    /// Unlike the lookups by code and barcode, a missing id throws KeyNotFoundException instead of
    /// returning null.
    /// </summary>
    public async Task<ProductDto?> GetProductByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("catalog.read");
        var product = await _productRepository.GetByIdWithDetailsAsync(id, cancellationToken);
        if (product == null)
        {
            throw new KeyNotFoundException($"No se encontró el producto con ID {id}.");
        }

        return ProductDtoConverter.ToDto(product);
    }

    /// <summary>
    /// Returns null when no product has the code. The same pattern holds for the barcode lookup
    /// below.
    /// </summary>
    public async Task<ProductDto?> GetProductByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("catalog.read");
        var product = await _productRepository.GetByCodeAsync(code, cancellationToken);
        return product != null ? ProductDtoConverter.ToDto(product) : null;
    }

    public async Task<ProductDto?> GetProductByBarcodeAsync(string barcode, CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("catalog.read");
        var product = await _productRepository.GetByBarcodeAsync(barcode, cancellationToken);
        return product != null ? ProductDtoConverter.ToDto(product) : null;
    }

    /// <summary>
    /// Filters are chained on one IQueryable, so they combine with AND. The total is counted after
    /// filtering but before ordering and paging. OrderBy is compared in lowercase against code,
    /// unitprice, createdat and updatedat, and any other value sorts by Name. OrderAscending picks
    /// the direction.
    /// </summary>
    public async Task<PagedResult<ProductDto>> SearchProductsAsync(ProductSearchDto searchDto, CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("catalog.read");
        // Validar usando FluentValidation
        var validationResult = await _searchValidator.ValidateAsync(searchDto, cancellationToken);
        if (!validationResult.IsValid)
        {
            throw new ValidationException(validationResult.Errors);
        }

        // Construir consulta base con Queryable
        var query = _productRepository.GetQueryable()
            .Include(p => p.Category)
            .Include(p => p.Inventories)
            .AsQueryable();

        // Aplicar filtros
        if (!string.IsNullOrWhiteSpace(searchDto.SearchTerm))
        {
            // The term and each searched column are both lowercased, which makes the match
            // case-insensitive. Barcode is tested only when it is not null.
            var searchTerm = searchDto.SearchTerm.ToLower();
            query = query.Where(p =>
                p.Name.ToLower().Contains(searchTerm) ||
                p.Code.ToLower().Contains(searchTerm) ||
                (p.Barcode != null && p.Barcode.ToLower().Contains(searchTerm)));
        }

        if (searchDto.CategoryId.HasValue)
        {
            query = query.Where(p => p.CategoryId == searchDto.CategoryId.Value);
        }

        if (searchDto.IsActive.HasValue)
        {
            query = query.Where(p => p.IsActive == searchDto.IsActive.Value);
        }

        if (searchDto.MinPrice.HasValue)
        {
            query = query.Where(p => p.UnitPrice >= searchDto.MinPrice.Value);
        }

        if (searchDto.MaxPrice.HasValue)
        {
            query = query.Where(p => p.UnitPrice <= searchDto.MaxPrice.Value);
        }

        // Compares MinStock with stock summed over all of the product's inventory rows, across
        // every branch.
        if (searchDto.LowStock == true)
        {
            query = query.Where(p => p.Inventories.Sum(i => i.CurrentStock) < p.MinStock);
        }

        // Obtener total antes de paginar
        var totalCount = await query.CountAsync(cancellationToken);

        // Aplicar ordenamiento
        query = searchDto.OrderBy.ToLower() switch
        {
            "code" => searchDto.OrderAscending ? query.OrderBy(p => p.Code) : query.OrderByDescending(p => p.Code),
            "unitprice" => searchDto.OrderAscending ? query.OrderBy(p => p.UnitPrice) : query.OrderByDescending(p => p.UnitPrice),
            "createdat" => searchDto.OrderAscending ? query.OrderBy(p => p.CreatedAt) : query.OrderByDescending(p => p.CreatedAt),
            "updatedat" => searchDto.OrderAscending ? query.OrderBy(p => p.UpdatedAt) : query.OrderByDescending(p => p.UpdatedAt),
            _ => searchDto.OrderAscending ? query.OrderBy(p => p.Name) : query.OrderByDescending(p => p.Name)
        };

        // Aplicar paginación
        var items = await query
            .Skip((searchDto.PageNumber - 1) * searchDto.PageSize)
            .Take(searchDto.PageSize)
            .ToListAsync(cancellationToken);

        // Page numbers start at 1. For example, PageNumber 3 with PageSize 20 skips 40 rows and
        // returns up to 20. TotalCount still counts every filtered match, so callers can work out
        // the page count.
        return new PagedResult<ProductDto>
        {
            Items = ProductDtoConverter.ToDtoList(items),
            PageNumber = searchDto.PageNumber,
            PageSize = searchDto.PageSize,
            TotalCount = totalCount
        };
    }

    /// <summary>
    /// Reads only through the repository's active-products query and converts the whole list at
    /// once, without paging.
    /// </summary>
    public async Task<List<ProductDto>> GetAllActiveProductsAsync(CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("catalog.read");
        var products = await _productRepository.GetAllActiveAsync(cancellationToken);
        return ProductDtoConverter.ToDtoList(products);
    }

    /// <summary>
    /// Only active products are considered. Stock is compared with MinStock either per branch or in
    /// total. For example, with MinStock 5, branch 2 holding 3 units and branch 5 holding 10: with
    /// branchId 2 the product is listed, because 3 &lt; 5; with no branchId it is not, because 13
    /// is not below 5.
    /// </summary>
    public async Task<List<ProductDto>> GetLowStockProductsAsync(int? branchId = null, CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("inventory.read");
        var query = _productRepository.GetQueryable()
            .Include(p => p.Category)
            .Include(p => p.Inventories)
            .Where(p => p.IsActive);

        // With a branch id, inventory rows from other branches are left out of the sum before it
        // is compared with MinStock.
        if (branchId.HasValue)
        {
            // Filtrar por stock en la sucursal específica
            query = query.Where(p => 
                p.Inventories.Where(i => i.BranchId == branchId.Value).Sum(i => i.CurrentStock) < p.MinStock);
        }
        else
        {
            // Filtrar por stock total
            query = query.Where(p => 
                p.Inventories.Sum(i => i.CurrentStock) < p.MinStock);
        }

        var products = await query.ToListAsync(cancellationToken);
        return ProductDtoConverter.ToDtoList(products);
    }

    /// <summary>
    /// Looks for an exact code match. With excludeProductId set, that product is skipped, which
    /// lets an update keep its own code without a conflict. Only whether a match exists is queried;
    /// no entity is loaded.
    /// </summary>
    public async Task<bool> ProductCodeExistsAsync(string code, int? excludeProductId = null, CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("catalog.read");
        var query = _productRepository.GetQueryable()
            .Where(p => p.Code == code);

        if (excludeProductId.HasValue)
        {
            query = query.Where(p => p.Id != excludeProductId.Value);
        }

        return await query.AnyAsync(cancellationToken);
    }

    /// <summary>
    /// Changes only IsActive, commits, and returns the product reloaded with details. It throws
    /// KeyNotFoundException when the id does not exist. UpdatedAt is not set here.
    /// </summary>
    public async Task<ProductDto> SetProductActiveStatusAsync(int id, bool isActive, CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("catalog.manage");
        var product = await _productRepository.GetByIdAsync(id, cancellationToken);
        if (product == null)
        {
            throw new KeyNotFoundException($"No se encontró el producto con ID {id}.");
        }

        product.IsActive = isActive;
        _productRepository.Update(product);
        await _unitOfWork.CommitAsync(cancellationToken);

        product = await _productRepository.GetByIdWithDetailsAsync(id, cancellationToken);
        return ProductDtoConverter.ToDto(product!);
    }
}
