/*
 * Creates, updates, deletes, lists and activates or deactivates product categories arranged as a
 * parent–child tree. Write operations require "catalog.manage" and reads require "catalog.read",
 * and each method checks its permission before touching the repository. Create and update validate
 * the DTO, then require any given parent to exist and be active; update also walks the parent's
 * ancestor chain to reject cycles. After committing, create, update and status changes reload the
 * category with its details, so the returned DTO includes relations. The list queries start from
 * the repository's queryable, optionally drop inactive rows and sort by name.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Business.Services.Converters;
using Evvitra.Business.Services.Validators;
using Evvitra.Data.Abstracts;
using Evvitra.Data.Abstracts.Repositories;
using Evvitra.Data.Entities;
using Evvitra.Data.Models.DTOs;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Business.Services.Implementation;

/// <summary>
/// Implementación de servicios de negocio para la entidad Category
/// </summary>
public class CategoryService : ICategoryService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICategoryRepository _categoryRepository;
    /// <summary>
    /// Supplies the subscriber id stamped on new categories.
    /// </summary>
    private readonly ITenantContext _tenantContext;
    private readonly ITenantPermissionEvaluator _permissions;
    private readonly CategoryValidator _validator;

    public CategoryService(
        IUnitOfWork unitOfWork,
        ICategoryRepository categoryRepository,
        ITenantContext tenantContext,
        ITenantPermissionEvaluator permissions)
    {
        _unitOfWork = unitOfWork;
        _categoryRepository = categoryRepository;
        _tenantContext = tenantContext;
        _permissions = permissions;
        // One validator instance is reused for both create and update.
        _validator = new CategoryValidator();
    }

    public async Task<CategoryDto> CreateCategoryAsync(CategoryDto categoryDto, CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("catalog.manage");

        // Validation runs before any repository access, so invalid input never triggers a lookup.
        var validationResult = await _validator.ValidateAsync(categoryDto, cancellationToken);
        if (!validationResult.IsValid)
            throw new ValidationException(validationResult.Errors);

        // Validar que la categoría padre existe si se proporciona
        if (categoryDto.ParentCategoryId.HasValue)
        {
            // The parent must exist and be active. A missing parent raises KeyNotFoundException,
            // and an inactive one raises InvalidOperationException.
            var parentCategory = await _categoryRepository.GetByIdAsync(
                categoryDto.ParentCategoryId.Value, 
                cancellationToken);
            
            if (parentCategory == null)
                throw new KeyNotFoundException($"No se encontró la categoría padre con ID {categoryDto.ParentCategoryId.Value}.");

            if (!parentCategory.IsActive)
                throw new InvalidOperationException("No se puede asignar una categoría padre inactiva.");
        }

        // The tenant check comes after validation and the parent lookup, so a missing tenant is
        // only reported once those have passed.
        if (!_tenantContext.CurrentSubscriberId.HasValue)
            throw new InvalidOperationException("No hay una sesión de tenant activa para crear la categoría.");

        var category = CategoryDtoConverter.ToNewEntity(categoryDto);
        // The subscriber always comes from the tenant context, not from the DTO.
        category.SubscriberId = _tenantContext.CurrentSubscriberId.Value;

        await _categoryRepository.AddAsync(category, cancellationToken);
        await _unitOfWork.CommitAsync(cancellationToken);

        // Recargar la categoría para incluir las relaciones
        category = await _categoryRepository
            .GetByIdWithDetailsAsync(category.Id, cancellationToken);

        // The null-forgiving operator assumes the reload finds the row that was just committed.
        return CategoryDtoConverter.ToDto(category!);
    }

    public async Task<CategoryDto> UpdateCategoryAsync(
        int id, 
        CategoryDto categoryDto, 
        CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("catalog.manage");

        // Asegurar que el ID del DTO coincida con el ID de la ruta
        categoryDto.Id = id;

        // The validator sees the route id, because the DTO's Id was overwritten just above.
        var validationResult = await _validator.ValidateAsync(categoryDto, cancellationToken);
        if (!validationResult.IsValid)
            throw new ValidationException(validationResult.Errors);

        var category = await _categoryRepository
            .GetByIdAsync(id, cancellationToken);
        
        if (category == null)
            throw new KeyNotFoundException($"No se encontró la categoría con ID {id}.");

        // Validar jerarquía si se cambió la categoría padre
        if (categoryDto.ParentCategoryId.HasValue)
        {
            // Verificar referencia circular
            var wouldCreateCircularRef = await HasCircularReferenceAsync(
                id, 
                categoryDto.ParentCategoryId.Value, 
                cancellationToken);
            
            // The cycle check runs before the existence check. A nonexistent parent ends the
            // ancestor walk and returns false, and the lookup below then throws
            // KeyNotFoundException.
            if (wouldCreateCircularRef)
                throw new InvalidOperationException("La asignación crearía una referencia circular en la jerarquía de categorías.");

            // Verificar que la nueva categoría padre existe y está activa
            var parentCategory = await _categoryRepository.GetByIdAsync(
                categoryDto.ParentCategoryId.Value, 
                cancellationToken);
            
            if (parentCategory == null)
                throw new KeyNotFoundException($"No se encontró la categoría padre con ID {categoryDto.ParentCategoryId.Value}.");

            if (!parentCategory.IsActive)
                throw new InvalidOperationException("No se puede asignar una categoría padre inactiva.");
        }

        // When ParentCategoryId is null, all hierarchy checks are skipped before the DTO is
        // applied.
        CategoryDtoConverter.ApplyToEntity(categoryDto, category);
        
        _categoryRepository.Update(category);
        await _unitOfWork.CommitAsync(cancellationToken);

        // Recargar la categoría para incluir las relaciones
        category = await _categoryRepository.GetByIdWithDetailsAsync(id, cancellationToken);

        return CategoryDtoConverter.ToDto(category!);
    }

    public async Task<bool> DeleteCategoryAsync(int id, CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("catalog.manage");

        // Loads with details so that Products and SubCategories are available for the two guards
        // below.
        var category = await _categoryRepository.GetByIdWithDetailsAsync(id, cancellationToken);
        
        if (category == null)
            throw new KeyNotFoundException($"No se encontró la categoría con ID {id}.");

        // Verificar si tiene productos asociados
        if (category.Products.Any())
            throw new InvalidOperationException($"No se puede eliminar la categoría porque tiene {category.Products.Count} producto(s) asociado(s).");

        // Verificar si tiene subcategorías
        if (category.SubCategories.Any())
            throw new InvalidOperationException($"No se puede eliminar la categoría porque tiene {category.SubCategories.Count} subcategoría(s) asociada(s).");

        // Deletion happens only when the category has no products and no subcategories, so
        // removing it cannot strand children.
        _categoryRepository.Delete(category);
        await _unitOfWork.CommitAsync(cancellationToken);

        // Always true on return, because every failure throws instead.
        return true;
    }

    public async Task<CategoryDto?> GetCategoryByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("catalog.read");

        var category = await _categoryRepository
            .GetByIdWithDetailsAsync(id, cancellationToken);
        
        // A missing id throws, so this method never actually returns null despite its nullable
        // type.
        if (category == null)
            throw new KeyNotFoundException($"No se encontró la categoría con ID {id}.");

        return CategoryDtoConverter.ToDto(category);
    }

    public async Task<List<CategoryDto>> GetAllCategoriesAsync(
        bool includeInactive = false, 
        CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("catalog.read");

        // ParentCategory and Products are included, but SubCategories are not.
        var query = _categoryRepository.GetQueryable()
            .Include(c => c.ParentCategory)
            .Include(c => c.Products)
            .AsQueryable();

        if (!includeInactive)
        {
            // Without includeInactive, only active categories are returned.
            query = query.Where(c => c.IsActive);
        }

        var categories = await query
            .OrderBy(c => c.Name)
            .ToListAsync(cancellationToken);

        return CategoryDtoConverter.ToDtoList(categories);
    }

    public async Task<List<CategoryDto>> GetRootCategoriesAsync(
        bool includeInactive = false, 
        CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("catalog.read");

        // Root categories are those with no parent, so no ParentCategory include is needed.
        var query = _categoryRepository.GetQueryable()
            .Include(c => c.Products)
            .Where(c => c.ParentCategoryId == null);

        if (!includeInactive)
        {
            query = query.Where(c => c.IsActive);
        }

        var categories = await query
            .OrderBy(c => c.Name)
            .ToListAsync(cancellationToken);

        return CategoryDtoConverter.ToDtoList(categories);
    }

    public async Task<List<CategoryDto>> GetSubCategoriesAsync(
        int parentCategoryId, 
        bool includeInactive = false, 
        CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("catalog.read");

        // Verificar que la categoría padre existe
        var parentCategory = await _categoryRepository.GetByIdAsync(parentCategoryId, cancellationToken);
        // Only the parent's existence is checked, so an inactive parent's children are still
        // listed.
        if (parentCategory == null)
            throw new KeyNotFoundException($"No se encontró la categoría padre con ID {parentCategoryId}.");

        var query = _categoryRepository.GetQueryable()
            .Include(c => c.Products)
            .Where(c => c.ParentCategoryId == parentCategoryId);

        if (!includeInactive)
        {
            query = query.Where(c => c.IsActive);
        }

        var categories = await query
            .OrderBy(c => c.Name)
            .ToListAsync(cancellationToken);

        return CategoryDtoConverter.ToDtoList(categories);
    }

    public async Task<List<CategoryDto>> GetCategoryTreeAsync(
        bool includeInactive = false, 
        CancellationToken cancellationToken = default)
    {
        // GetAllCategoriesAsync checks "catalog.read" again and returns the same flat,
        // name-ordered list.
        _permissions.EnsureGranted("catalog.read");

        // Obtener todas las categorías en un solo query
        return await GetAllCategoriesAsync(includeInactive, cancellationToken);
    }

    public async Task<CategoryDto> SetCategoryActiveStatusAsync(
        int id, 
        bool isActive, 
        CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("catalog.manage");

        var category = await _categoryRepository
            .GetByIdAsync(id, cancellationToken);
        
        if (category == null)
            throw new KeyNotFoundException($"No se encontró la categoría con ID {id}.");

        // Only this category's flag changes. Its subcategories and products keep their own state.
        category.IsActive = isActive;
        
        _categoryRepository.Update(category);
        await _unitOfWork.CommitAsync(cancellationToken);

        // Recargar la categoría para incluir las relaciones
        category = await _categoryRepository.GetByIdWithDetailsAsync(id, cancellationToken);

        return CategoryDtoConverter.ToDto(category!);
    }

    public async Task<bool> HasCircularReferenceAsync(
        int categoryId, 
        int parentCategoryId, 
        CancellationToken cancellationToken = default)
    {
        // Because "catalog.manage" is required here, this check also fails for callers holding
        // only read access.
        _permissions.EnsureGranted("catalog.manage");

        // Si la categoría se asigna a sí misma, es circular
        if (categoryId == parentCategoryId)
            return true;

        // Recorrer la cadena de ancestros del padre propuesto
        // Si alguno de esos ancestros es la categoría actual, hay referencia circular
        int? currentParentId = parentCategoryId;
        // The category itself is seeded as visited, so reaching it while walking up from the
        // proposed parent means a cycle.
        var visitedIds = new HashSet<int> { categoryId };

        // The walk ends when it reaches a root, whose ParentCategoryId is null.
        while (currentParentId.HasValue)
        {
            // Example: moving category 5 under 8, where 8's parent is 3 and 3's parent is 5,
            // visits 8, then 3, then finds 5 and returns true. A loop among the ancestors that
            // skips the category also returns true here instead of spinning forever.
            if (visitedIds.Contains(currentParentId.Value))
                return true;

            visitedIds.Add(currentParentId.Value);

            var parentCategory = await _categoryRepository
                .GetByIdAsync(currentParentId.Value, cancellationToken);

            // A broken link in the chain is treated as the top of the tree.
            if (parentCategory == null)
                break;

            currentParentId = parentCategory.ParentCategoryId;
        }

        return false;
    }
}
