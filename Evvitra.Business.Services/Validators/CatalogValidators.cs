/*
 * FluentValidation rule sets for category input, product creation and update, and product search,
 * each failure carrying a Spanish message for the user. The create rules require code, name,
 * category and positive sale and cost prices. The update rules apply length limits to Code, Name
 * and Barcode, and apply the range rules to nullable fields only when they have a value. That way
 * a partial update passes when fields are omitted. TaxRate is a percentage from 0 to 100, the same
 * scale SaleService divides by 100.
 */
using FluentValidation;
using Evvitra.Data.Models.DTOs;

namespace Evvitra.Business.Services.Validators;

public class CategoryValidator : AbstractValidator<CategoryDto>
{
    public CategoryValidator()
    {
        RuleFor(c => c.Name)
            .NotEmpty().WithMessage("El nombre de la categoría es obligatorio.")
            .MaximumLength(100).WithMessage("El nombre de la categoría no puede exceder 100 caracteres.");
        RuleFor(c => c.Description)
            .MaximumLength(500).WithMessage("La descripción no puede exceder 500 caracteres.");
        // Checks only that a category is not its own direct parent. A new category has Id 0 and
        // skips the check, since nothing can yet point to it.
        RuleFor(c => c.ParentCategoryId)
            .Must((c, parentId) => c.Id == 0 || parentId != c.Id)
            .WithMessage("Una categoría no puede ser su propia categoría padre.");
    }
}

public class CreateProductValidator : AbstractValidator<CreateProductDto>
{
    public CreateProductValidator()
    {
        RuleFor(p => p.Code)
            .NotEmpty().WithMessage("El código del producto es obligatorio.")
            .MaximumLength(50).WithMessage("El código no puede exceder 50 caracteres.");
        RuleFor(p => p.Barcode)
            .MaximumLength(50).WithMessage("El código de barras no puede exceder 50 caracteres.");
        RuleFor(p => p.Name)
            .NotEmpty().WithMessage("El nombre del producto es obligatorio.")
            .MaximumLength(200).WithMessage("El nombre no puede exceder 200 caracteres.");
        // Categories are identified by positive ids, so 0 means none was chosen.
        RuleFor(p => p.CategoryId)
            .GreaterThan(0).WithMessage("Selecciona la categoría del producto.");
        RuleFor(p => p.UnitPrice)
            .GreaterThan(0).WithMessage("El precio de venta es obligatorio y debe ser mayor a cero.");
        // Both prices must be above zero; no rule compares cost with sale price.
        RuleFor(p => p.Cost)
            .GreaterThan(0).WithMessage("El precio de costo es obligatorio y debe ser mayor a cero.");
        RuleFor(p => p.TaxRate)
            .InclusiveBetween(0, 100).WithMessage("La tasa de impuesto debe estar entre 0 y 100%.");
        RuleFor(p => p.MinStock)
            .GreaterThanOrEqualTo(0).WithMessage("El stock mínimo no puede ser negativo.");
        // A MaxStock of 0 or less skips the comparison; otherwise MaxStock must be at least
        // MinStock. For example, min 5 with max 3 fails, min 5 with max 0 passes, and equal values
        // pass.
        RuleFor(p => p.MaxStock)
            .GreaterThanOrEqualTo(p => p.MinStock).When(p => p.MaxStock > 0)
            .WithMessage("El stock máximo no puede ser menor al stock mínimo.");
    }
}

public class UpdateProductValidator : AbstractValidator<UpdateProductDto>
{
    public UpdateProductValidator()
    {
        RuleFor(p => p.Code)
            .MaximumLength(50).WithMessage("El código no puede exceder 50 caracteres.");
        RuleFor(p => p.Barcode)
            .MaximumLength(50).WithMessage("El código de barras no puede exceder 50 caracteres.");
        RuleFor(p => p.Name)
            .MaximumLength(200).WithMessage("El nombre no puede exceder 200 caracteres.");
        // CategoryId and the other nullable fields below are checked only when supplied.
        RuleFor(p => p.CategoryId)
            .GreaterThan(0).When(p => p.CategoryId.HasValue).WithMessage("Selecciona la categoría del producto.");
        RuleFor(p => p.UnitPrice)
            .GreaterThan(0).When(p => p.UnitPrice.HasValue).WithMessage("El precio de venta debe ser mayor a cero.");
        RuleFor(p => p.Cost)
            .GreaterThan(0).When(p => p.Cost.HasValue).WithMessage("El precio de costo debe ser mayor a cero.");
        RuleFor(p => p.TaxRate)
            .InclusiveBetween(0, 100).When(p => p.TaxRate.HasValue).WithMessage("La tasa de impuesto debe estar entre 0 y 100%.");
        RuleFor(p => p.MinStock)
            .GreaterThanOrEqualTo(0).When(p => p.MinStock.HasValue).WithMessage("El stock mínimo no puede ser negativo.");
        // When MinStock is omitted, the bound falls back to 0 rather than the stored minimum, so a
        // MaxStock-only update is compared against 0.
        RuleFor(p => p.MaxStock)
            .GreaterThanOrEqualTo(p => p.MinStock ?? 0).When(p => p.MaxStock > 0)
            .WithMessage("El stock máximo no puede ser menor al stock mínimo.");
    }
}

public class ProductSearchValidator : AbstractValidator<ProductSearchDto>
{
    public ProductSearchValidator()
    {
        RuleFor(s => s.PageNumber)
            .GreaterThanOrEqualTo(1).WithMessage("El número de página debe ser mayor o igual a 1.");
        // Page size is limited to 1 through 100 per request.
        RuleFor(s => s.PageSize)
            .InclusiveBetween(1, 100).WithMessage("El tamaño de página debe estar entre 1 y 100.");
        RuleFor(s => s.MinPrice)
            .GreaterThanOrEqualTo(0).When(s => s.MinPrice.HasValue).WithMessage("El precio mínimo no puede ser negativo.");
        // Compared only when both bounds are given; equal bounds pass.
        RuleFor(s => s.MaxPrice)
            .GreaterThanOrEqualTo(s => s.MinPrice).When(s => s.MinPrice.HasValue && s.MaxPrice.HasValue)
            .WithMessage("El precio máximo no puede ser menor al precio mínimo.");
    }
}
