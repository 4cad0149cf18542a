/*
 * Registers the business service implementations against their interfaces in the dependency
 * injection container through one IServiceCollection extension method, and returns the same
 * collection so that registration calls can be chained.
 */
using Evvitra.Business.Services.Implementation;
using Microsoft.Extensions.DependencyInjection;

namespace Evvitra.Business.Services;

public static class DependencyInjectionExtensions
{
    public static IServiceCollection AddBusinessServices(
        this IServiceCollection services)
    {
        // With a scoped lifetime, each scope, such as a web request, gets its own instance of each
        // of these services.
        services.AddScoped<Interfaces.Services.IProductService, ProductService>();
        services.AddScoped<Interfaces.Services.ICategoryService, CategoryService>();
        services.AddScoped<Interfaces.Services.ICashSessionService, CashSessionService>();
        services.AddScoped<Interfaces.Services.ISaleService, SaleService>();
        services.AddScoped<Interfaces.Services.IInventoryService, InventoryService>();
        services.AddScoped<Interfaces.Services.IBranchService, BranchService>();
        services.AddScoped<Interfaces.Services.ICustomerManagementService, CustomerManagementService>();

        return services;
    }
}
