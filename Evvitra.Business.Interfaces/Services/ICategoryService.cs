/*
 * Declares category maintenance and queries over a parent-child hierarchy. Root, subcategory and
 * full-tree reads sit beside a flat list. Each of these list reads takes an includeInactive flag
 * that stays false unless the caller passes true. HasCircularReferenceAsync lets a caller test a
 * proposed parent before assigning it.
 */
using Evvitra.Data.Models.DTOs;

namespace Evvitra.Business.Interfaces.Services;

public interface ICategoryService
{
    Task<CategoryDto> CreateCategoryAsync(CategoryDto categoryDto, CancellationToken cancellationToken = default);
    Task<CategoryDto> UpdateCategoryAsync(int id, CategoryDto categoryDto, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a bool, unlike create and update, which return the category DTO.
    /// </summary>
    Task<bool> DeleteCategoryAsync(int id, CancellationToken cancellationToken = default);
    Task<CategoryDto?> GetCategoryByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<List<CategoryDto>> GetAllCategoriesAsync(bool includeInactive = false, CancellationToken cancellationToken = default);
    Task<List<CategoryDto>> GetRootCategoriesAsync(bool includeInactive = false, CancellationToken cancellationToken = default);
    Task<List<CategoryDto>> GetSubCategoriesAsync(int parentCategoryId, bool includeInactive = false, CancellationToken cancellationToken = default);
    Task<List<CategoryDto>> GetCategoryTreeAsync(bool includeInactive = false, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the updated DTO. The SetActiveAsync calls for branches, customers and users return
    /// nothing.
    /// </summary>
    Task<CategoryDto> SetCategoryActiveStatusAsync(int id, bool isActive, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the category id and a candidate parent id and answers with a bool.
    /// </summary>
    Task<bool> HasCircularReferenceAsync(int categoryId, int parentCategoryId, CancellationToken cancellationToken = default);
}
