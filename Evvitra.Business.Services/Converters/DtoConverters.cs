/*
 * Maps catalog and cash-register entities to and from the DTOs the services exchange. Categories
 * map both ways: ToNewEntity builds a fresh entity and ApplyToEntity overwrites an existing one
 * with the same trimmed fields. Products and cash sessions are only mapped out to DTOs. Names,
 * counts and stock in the DTOs are read from navigation properties, so the caller must load
 * Category, ParentCategory, Branch, User, Products and Inventories for them to be filled. A
 * missing reference navigation yields an empty string or null rather than an error.
 */
using Evvitra.Data.Entities;
using Evvitra.Data.Enums;
using Evvitra.Data.Models.DTOs;

namespace Evvitra.Business.Services.Converters;

public static class CategoryDtoConverter
{
    /// <summary>
    /// Name is trimmed without a null check, so it must be non-null; CategoryValidator's NotEmpty
    /// rule covers this. Description is trimmed only when present and otherwise stays null.
    /// </summary>
    public static Category ToNewEntity(CategoryDto dto) => new()
    {
        Name = dto.Name.Trim(),
        Description = dto.Description?.Trim(),
        ParentCategoryId = dto.ParentCategoryId,
        IsActive = dto.IsActive
    };

    /// <summary>
    /// Overwrites every editable field, including clearing Description and ParentCategoryId when
    /// the DTO has them null. Id and CreatedAt are left untouched.
    /// </summary>
    public static void ApplyToEntity(CategoryDto dto, Category category)
    {
        category.Name = dto.Name.Trim();
        category.Description = dto.Description?.Trim();
        category.ParentCategoryId = dto.ParentCategoryId;
        category.IsActive = dto.IsActive;
    }

    /// <summary>
    /// ParentCategoryName is null for a root category or when ParentCategory is not loaded.
    /// ProductCount counts only what the Products collection holds as loaded.
    /// </summary>
    public static CategoryDto ToDto(Category category) => new()
    {
        Id = category.Id,
        Name = category.Name,
        Description = category.Description,
        ParentCategoryId = category.ParentCategoryId,
        ParentCategoryName = category.ParentCategory?.Name,
        IsActive = category.IsActive,
        ProductCount = category.Products.Count,
        CreatedAt = category.CreatedAt
    };

    public static List<CategoryDto> ToDtoList(IEnumerable<Category> categories) => categories.Select(ToDto).ToList();
}

public static class ProductDtoConverter
{
    /// <summary>
    /// CurrentStock sums CurrentStock over every inventory row in the loaded Inventories
    /// collection. For example, rows of 5 and 3 give 8, and no rows give 0.
    /// </summary>
    public static ProductDto ToDto(Product product) => new()
    {
        Id = product.Id,
        Code = product.Code,
        Barcode = product.Barcode,
        Name = product.Name,
        Description = product.Description,
        CategoryId = product.CategoryId,
        CategoryName = product.Category?.Name ?? string.Empty,
        UnitPrice = product.UnitPrice,
        Cost = product.Cost,
        TaxRate = product.TaxRate,
        MinStock = product.MinStock,
        MaxStock = product.MaxStock,
        CurrentStock = product.Inventories.Sum(i => i.CurrentStock),
        IsActive = product.IsActive,
        RequiresSerial = product.RequiresSerial,
        IsInventoriable = product.IsInventoriable,
        ImageUrl = product.ImageUrl,
        CreatedAt = product.CreatedAt
    };

    public static List<ProductDto> ToDtoList(IEnumerable<Product> products) => products.Select(ToDto).ToList();
}

public static class CashSessionDtoConverter
{
    /// <summary>
    /// Difference is computed only once the session is Closed and ActualCash has been counted;
    /// otherwise it is null. For example, a count of 950 against 1000 expected gives -50.
    /// UserFullName is trimmed, so an empty last name leaves no trailing space.
    /// </summary>
    public static CashSessionDto ToDto(CashSession session) => new()
    {
        Id = session.Id,
        SessionNumber = session.SessionNumber,
        BranchId = session.BranchId,
        BranchName = session.Branch?.Name ?? string.Empty,
        UserId = session.UserId,
        UserFullName = session.User is null ? string.Empty : $"{session.User.FirstName} {session.User.LastName}".Trim(),
        OpenedAt = session.OpenedAt,
        ClosedAt = session.ClosedAt,
        InitialCash = session.InitialCash,
        ExpectedCash = session.ExpectedCash,
        ActualCash = session.ActualCash,
        Difference = session.Status == CashSessionStatus.Closed && session.ActualCash.HasValue
            ? session.ActualCash.Value - session.ExpectedCash
            : null,
        Status = session.Status,
        Notes = session.Notes
    };
}
