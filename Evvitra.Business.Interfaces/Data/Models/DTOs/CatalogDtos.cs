using Evvitra.Data.Contracts;

namespace Evvitra.Data.Models.DTOs;

public class CategoryDto : ICategoryData
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int? ParentCategoryId { get; set; }
    public string? ParentCategoryName { get; set; }
    public bool IsActive { get; set; } = true;
    public int ProductCount { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class ProductDto
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int CategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public decimal UnitPrice { get; set; }
    public decimal Cost { get; set; }
    public decimal TaxRate { get; set; }
    public int MinStock { get; set; }
    public int MaxStock { get; set; }
    public int CurrentStock { get; set; }
    public bool IsActive { get; set; }
    public bool RequiresSerial { get; set; }
    public bool IsInventoriable { get; set; }
    public string? ImageUrl { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class CreateProductDto : IProductData
{
    public string Code { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int CategoryId { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Cost { get; set; }
    public decimal TaxRate { get; set; }
    public int MinStock { get; set; }
    public int MaxStock { get; set; }
    public bool IsActive { get; set; } = true;
    public bool RequiresSerial { get; set; }
    public bool IsInventoriable { get; set; } = true;
    public string? ImageUrl { get; set; }
}

public class UpdateProductDto
{
    public string? Code { get; set; }
    public string? Barcode { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int? CategoryId { get; set; }
    public decimal? UnitPrice { get; set; }
    public decimal? Cost { get; set; }
    public decimal? TaxRate { get; set; }
    public int? MinStock { get; set; }
    public int? MaxStock { get; set; }
    public bool? IsActive { get; set; }
    public bool? RequiresSerial { get; set; }
    public bool? IsInventoriable { get; set; }
    public string? ImageUrl { get; set; }
}

public class ProductSearchDto
{
    public string? SearchTerm { get; set; }
    public int? CategoryId { get; set; }
    public bool? IsActive { get; set; }
    public decimal? MinPrice { get; set; }
    public decimal? MaxPrice { get; set; }
    public bool? LowStock { get; set; }
    public string OrderBy { get; set; } = "name";
    public bool OrderAscending { get; set; } = true;
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}
