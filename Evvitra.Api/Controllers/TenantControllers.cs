/*
 * Tenant administration REST endpoints for branches, users, customers, categories and products,
 * all behind the TenantAccess policy. Each action passes its route, query and body values to one
 * service method and wraps the result with Envelope, so a successful call always answers Success =
 * true, even when Data is null. Services report errors as exceptions, which ApiExceptionFilter
 * maps to status codes; for example, a ValidationException becomes 400 with its messages in
 * Errors. Route constraints such as {id:int} and {active:bool} keep a non-matching segment from
 * ever reaching an action.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Models.DTOs;
using Evvitra.Data.Models.Responses;

namespace Evvitra.Api.Controllers;

[Route("api/branches"), Authorize(Policy = "TenantAccess")]
public sealed class BranchesController(IBranchService branches) : ApiControllerBase
{
    [HttpGet]
    public async Task<ApiResponse<List<BranchDto>>> GetAll(CancellationToken ct) => Envelope(await branches.GetAllAsync(ct));

    [HttpGet("{id:int}")]
    public async Task<ApiResponse<BranchDto>> Get(int id, CancellationToken ct) => Envelope(await branches.GetByIdAsync(id, ct));

    [HttpPost]
    public async Task<ApiResponse<BranchDto>> Create(CreateBranchDto dto, CancellationToken ct) => Envelope(await branches.CreateAsync(dto, ct));

    [HttpPut("{id:int}")]
    public async Task<ApiResponse<BranchDto>> Update(int id, UpdateBranchDto dto, CancellationToken ct) => Envelope(await branches.UpdateAsync(id, dto, ct));

    /// <summary>
    /// Activation is toggled through the route, for example PUT api/branches/3/active/false. The
    /// action answers true once the service returns, not the updated branch.
    /// </summary>
    [HttpPut("{id:int}/active/{active:bool}")]
    public async Task<ApiResponse<bool>> SetActive(int id, bool active, CancellationToken ct)
    {
        await branches.SetActiveAsync(id, active, ct);
        return Done();
    }
}

[Route("api/users"), Authorize(Policy = "TenantAccess")]
public sealed class UsersController(IUserManagementService users) : ApiControllerBase
{
    [HttpGet]
    public async Task<ApiResponse<List<UserAdminDto>>> GetAll(CancellationToken ct) => Envelope(await users.GetAllAsync(ct));

    [HttpGet("{id:int}")]
    public async Task<ApiResponse<UserAdminDto>> Get(int id, CancellationToken ct) => Envelope(await users.GetByIdAsync(id, ct));

    [HttpPost]
    public async Task<ApiResponse<UserAdminDto>> Create(CreateUserDto dto, CancellationToken ct) => Envelope(await users.CreateAsync(dto, ct));

    [HttpPut("{id:int}")]
    public async Task<ApiResponse<UserAdminDto>> Update(int id, UpdateUserDto dto, CancellationToken ct) => Envelope(await users.UpdateAsync(id, dto, ct));

    /// <summary>
    /// As with branches, the response is only Done(), so a client has to GET the user again to see
    /// its new state; customers below work the same way.
    /// </summary>
    [HttpPut("{id:int}/active/{active:bool}")]
    public async Task<ApiResponse<bool>> SetActive(int id, bool active, CancellationToken ct)
    {
        await users.SetActiveAsync(id, active, ct);
        return Done();
    }
}

[Route("api/customers"), Authorize(Policy = "TenantAccess")]
public sealed class CustomersController(ICustomerManagementService customers) : ApiControllerBase
{
    [HttpGet]
    public async Task<ApiResponse<List<CustomerAdminDto>>> GetAll(CancellationToken ct) => Envelope(await customers.GetAllAsync(ct));

    [HttpGet("{id:int}")]
    public async Task<ApiResponse<CustomerAdminDto>> Get(int id, CancellationToken ct) => Envelope(await customers.GetByIdAsync(id, ct));

    [HttpPost]
    public async Task<ApiResponse<CustomerAdminDto>> Create(CreateCustomerDto dto, CancellationToken ct) => Envelope(await customers.CreateAsync(dto, ct));

    [HttpPut("{id:int}")]
    public async Task<ApiResponse<CustomerAdminDto>> Update(int id, UpdateCustomerDto dto, CancellationToken ct) => Envelope(await customers.UpdateAsync(id, dto, ct));

    [HttpPut("{id:int}/active/{active:bool}")]
    public async Task<ApiResponse<bool>> SetActive(int id, bool active, CancellationToken ct)
    {
        await customers.SetActiveAsync(id, active, ct);
        return Done();
    }
}

[Route("api/categories"), Authorize(Policy = "TenantAccess")]
public sealed class CategoriesController(ICategoryService categories) : ApiControllerBase
{
    /// <summary>
    /// includeInactive comes from the query string and is false when omitted, for example GET
    /// api/categories?includeInactive=true.
    /// </summary>
    [HttpGet]
    public async Task<ApiResponse<List<CategoryDto>>> GetAll(bool includeInactive, CancellationToken ct) =>
        Envelope(await categories.GetAllCategoriesAsync(includeInactive, ct));

    [HttpGet("roots")]
    public async Task<ApiResponse<List<CategoryDto>>> GetRoots(bool includeInactive, CancellationToken ct) =>
        Envelope(await categories.GetRootCategoriesAsync(includeInactive, ct));

    [HttpGet("tree")]
    public async Task<ApiResponse<List<CategoryDto>>> GetTree(bool includeInactive, CancellationToken ct) =>
        Envelope(await categories.GetCategoryTreeAsync(includeInactive, ct));

    /// <summary>
    /// Data is nullable: whatever the service returns is wrapped with Success = true, so a null
    /// result is not turned into a 404 here. The code and barcode lookups on products behave the
    /// same way.
    /// </summary>
    [HttpGet("{id:int}")]
    public async Task<ApiResponse<CategoryDto?>> Get(int id, CancellationToken ct) => Envelope(await categories.GetCategoryByIdAsync(id, ct));

    [HttpGet("{id:int}/subcategories")]
    public async Task<ApiResponse<List<CategoryDto>>> GetSubCategories(int id, bool includeInactive, CancellationToken ct) =>
        Envelope(await categories.GetSubCategoriesAsync(id, includeInactive, ct));

    /// <summary>
    /// A read-only check passed straight to the service, for example GET
    /// api/categories/4/circular/9. The boolean in Data is the service's answer for category id
    /// under parentId.
    /// </summary>
    [HttpGet("{id:int}/circular/{parentId:int}")]
    public async Task<ApiResponse<bool>> HasCircularReference(int id, int parentId, CancellationToken ct) =>
        Envelope(await categories.HasCircularReferenceAsync(id, parentId, ct));

    /// <summary>
    /// Create and Update take the same CategoryDto that reads return. For Update, the id from the
    /// route is passed alongside the body.
    /// </summary>
    [HttpPost]
    public async Task<ApiResponse<CategoryDto>> Create(CategoryDto dto, CancellationToken ct) => Envelope(await categories.CreateCategoryAsync(dto, ct));

    [HttpPut("{id:int}")]
    public async Task<ApiResponse<CategoryDto>> Update(int id, CategoryDto dto, CancellationToken ct) =>
        Envelope(await categories.UpdateCategoryAsync(id, dto, ct));

    /// <summary>
    /// Unlike branches, users and customers, this returns the updated category rather than Done().
    /// </summary>
    [HttpPut("{id:int}/active/{active:bool}")]
    public async Task<ApiResponse<CategoryDto>> SetActive(int id, bool active, CancellationToken ct) =>
        Envelope(await categories.SetCategoryActiveStatusAsync(id, active, ct));

    /// <summary>
    /// Data carries the service's boolean result, not a fixed true as Done() would give.
    /// </summary>
    [HttpDelete("{id:int}")]
    public async Task<ApiResponse<bool>> Delete(int id, CancellationToken ct) => Envelope(await categories.DeleteCategoryAsync(id, ct));
}

[Route("api/products"), Authorize(Policy = "TenantAccess")]
public sealed class ProductsController(IProductService products) : ApiControllerBase
{
    /// <summary>
    /// [FromQuery] binds the ProductSearchDto properties from the query string, so a search is a
    /// plain GET that returns one page of results.
    /// </summary>
    [HttpGet]
    public async Task<ApiResponse<PagedResult<ProductDto>>> Search([FromQuery] ProductSearchDto search, CancellationToken ct) =>
        Envelope(await products.SearchProductsAsync(search, ct));

    [HttpGet("active")]
    public async Task<ApiResponse<List<ProductDto>>> GetActive(CancellationToken ct) => Envelope(await products.GetAllActiveProductsAsync(ct));

    /// <summary>
    /// branchId is optional; when it is omitted, null is passed on to the service.
    /// </summary>
    [HttpGet("low-stock")]
    public async Task<ApiResponse<List<ProductDto>>> GetLowStock(int? branchId, CancellationToken ct) =>
        Envelope(await products.GetLowStockProductsAsync(branchId, ct));

    /// <summary>
    /// Both values come from the query string, for example GET
    /// api/products/code-exists?code=A1&amp;excludeProductId=7.
    /// </summary>
    [HttpGet("code-exists")]
    public async Task<ApiResponse<bool>> CodeExists(string code, int? excludeProductId, CancellationToken ct) =>
        Envelope(await products.ProductCodeExistsAsync(code, excludeProductId, ct));

    [HttpGet("{id:int}")]
    public async Task<ApiResponse<ProductDto?>> Get(int id, CancellationToken ct) => Envelope(await products.GetProductByIdAsync(id, ct));

    [HttpGet("code/{code}")]
    public async Task<ApiResponse<ProductDto?>> GetByCode(string code, CancellationToken ct) => Envelope(await products.GetProductByCodeAsync(code, ct));

    [HttpGet("barcode/{barcode}")]
    public async Task<ApiResponse<ProductDto?>> GetByBarcode(string barcode, CancellationToken ct) =>
        Envelope(await products.GetProductByBarcodeAsync(barcode, ct));

    [HttpPost]
    public async Task<ApiResponse<ProductDto>> Create(CreateProductDto dto, CancellationToken ct) => Envelope(await products.CreateProductAsync(dto, ct));

    [HttpPut("{id:int}")]
    public async Task<ApiResponse<ProductDto>> Update(int id, UpdateProductDto dto, CancellationToken ct) =>
        Envelope(await products.UpdateProductAsync(id, dto, ct));

    [HttpPut("{id:int}/active/{active:bool}")]
    public async Task<ApiResponse<ProductDto>> SetActive(int id, bool active, CancellationToken ct) =>
        Envelope(await products.SetProductActiveStatusAsync(id, active, ct));

    /// <summary>
    /// Returns the service's boolean, like the category delete.
    /// </summary>
    [HttpDelete("{id:int}")]
    public async Task<ApiResponse<bool>> Delete(int id, CancellationToken ct) => Envelope(await products.DeleteProductAsync(id, ct));
}
