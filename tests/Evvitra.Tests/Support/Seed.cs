using Evvitra.Data.Context;
using Evvitra.Data.Entities;
using Evvitra.Data.Enums;

namespace Evvitra.Tests.Support;

public static class Seed
{
    /// <summary>Suscriptor aprobado con una sucursal y un usuario del rol dado; deja el tenant activo.</summary>
    public static async Task<User> TenantAsync(
        EvvitraDbContextBase db, TestTenant tenant, string code, UserRole role = UserRole.Admin, string? passwordHash = null)
    {
        var subscriber = new Subscriber
        {
            Code = code, Name = "Tienda " + code, TaxId = "RFC" + code, Email = code + "@example.com",
            Phone = "555", Plan = SubscriberPlan.Basic, IsApproved = true, IsActive = true, SubscribedAt = DateTime.UtcNow,
        };
        db.Subscribers.Add(subscriber);
        await db.SaveChangesAsync();
        tenant.CurrentSubscriberId = subscriber.Id;
        var user = new User
        {
            Username = "user-" + code, Email = code + "@example.com", PasswordHash = passwordHash ?? "x",
            FirstName = "Ana", LastName = code, Role = role, IsActive = true,
            Branch = new Branch { Code = "MAIN", Name = "Matriz " + code, Address = "Centro", Phone = "555", IsActive = true },
        };
        db.Users.Add(user);
        await db.SaveChangesAsync();
        return user;
    }

    public static async Task<Product> ProductAsync(
        EvvitraDbContextBase db, string code, decimal price = 10m, bool inventoriable = true)
    {
        var category = db.Categories.Local.FirstOrDefault() ?? new Category { Name = "General", IsActive = true };
        var product = new Product
        {
            Code = code, Name = "Producto " + code, Category = category, UnitPrice = price, Cost = price / 2,
            TaxRate = 16m, MinStock = 2, MaxStock = 100, IsActive = true, IsInventoriable = inventoriable,
        };
        db.Products.Add(product);
        await db.SaveChangesAsync();
        return product;
    }
}
