/*
 * Registers every data repository and the unit of work against their interfaces in the dependency
 * injection container. Each call returns the same collection, so calls can be chained at startup.
 */
using Microsoft.Extensions.DependencyInjection;
using Evvitra.Data.Abstracts;
using Evvitra.Data.Abstracts.Repositories;

namespace Evvitra.Data.Repositories;

public static class DependencyInjectionExtensions
{
    public static IServiceCollection AddDataRepositories(this IServiceCollection services)
    {
        // Scoped lifetime gives one repository instance per scope, so repositories resolved in the
        // same request share that scope's instances.
        return services
            .AddScoped<IProductRepository, ProductRepository>()
            .AddScoped<ICategoryRepository, CategoryRepository>()
            .AddScoped<IBranchRepository, BranchRepository>()
            .AddScoped<IInventoryRepository, InventoryRepository>()
            .AddScoped<ISaleRepository, SaleRepository>()
            .AddScoped<IUserRepository, UserRepository>()
            .AddScoped<ICustomerRepository, CustomerRepository>()
            .AddScoped<ICashSessionRepository, CashSessionRepository>();
    }

    public static IServiceCollection AddUnitOfWork(this IServiceCollection services)
    {
        return services.AddScoped<IUnitOfWork, UnitOfWork>();
    }
}
