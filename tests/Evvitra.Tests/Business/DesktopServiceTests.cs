/*
 * Runs the desktop jobs (cash sessions, sales, products, categories, inventory) and their rules,
 * each test on its own host and temporary SQLite file. Each test signs in a user with a given role
 * and builds its data with ProductAsync, which shares one "General" category per database. It then
 * checks results, errors and stored rows through fresh scopes. AsAdminAsync raises the session to
 * Admin for setup steps that the signed-in role may not perform, then restores the session.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Context;
using Evvitra.Data.Enums;
using Evvitra.Data.Models.DTOs;

namespace Evvitra.Tests.Business;

/// <summary>Trabajos del escritorio (D3–D7) y sus reglas, sobre SQLite con la composición del escritorio.</summary>
public sealed class DesktopServiceTests
{
    [Fact]
    public async Task D3_cash_session_closes_expecting_the_cash_payments_of_sales_not_cancelled()
    {
        await using var host = await BusinessHost.DesktopAsync();
        // A cashier cannot create categories (see the role test), so the product is created under
        // AsAdminAsync.
        await host.SignInAsync("D3", UserRole.Cashier);
        var product = await AsAdminAsync(host, () => ProductAsync(host, "P1", stock: 5));
        var cash = host.Get<ICashSessionService>();
        // While one session is open, a second open attempt is refused.
        Assert.Equal(CashSessionStatus.Open, (await cash.OpenSessionAsync(new OpenCashSessionDto { InitialCash = 100m })).Status);
        await Assert.ThrowsAsync<InvalidOperationException>(() => cash.OpenSessionAsync(new OpenCashSessionDto()));

        var sales = host.Get<ISaleService>();
        var sale = await sales.CreateSaleAsync(new CreateSaleDto());
        await sales.AddDetailAsync(sale.Id, new AddSaleDetailDto { ProductId = product.Id }); // 10 + 16 % = 11.60
        // The card payment of 1.60 and the cash payment of 10 add up exactly to the 11.60 total,
        // so the sale can be confirmed.
        await sales.AddPaymentAsync(sale.Id, new AddSalePaymentDto { PaymentMethod = PaymentMethod.Card, Amount = 1.60m });
        await sales.AddPaymentAsync(sale.Id, new AddSalePaymentDto { PaymentMethod = PaymentMethod.Cash, Amount = 10m });
        await sales.ConfirmSaleAsync(sale.Id);
        // This sale has no lines, only a 50 cash payment, and is cancelled, so that payment must
        // not count toward the cash expected at close.
        var dropped = await sales.CreateSaleAsync(new CreateSaleDto());
        await sales.AddPaymentAsync(dropped.Id, new AddSalePaymentDto { PaymentMethod = PaymentMethod.Cash, Amount = 50m });
        await sales.CancelSaleAsync(dropped.Id, "Cancelada por cajero");

        var closed = await host.Get<ICashSessionService>().CloseSessionAsync(new CloseCashSessionDto { ActualCash = 109m });
        // The expected 110 is the 100 of initial cash plus the 10 cash of the confirmed sale; the
        // card payment and the cancelled sale's 50 are left out. The difference is the actual 109
        // minus 110, which gives −1.
        Assert.Equal((CashSessionStatus.Closed, 110m, -1m), (closed.Status, closed.ExpectedCash, closed.Difference));
        Assert.Null(await host.Get<ICashSessionService>().GetActiveSessionAsync());
    }

    [Fact]
    public async Task D4_sale_goes_from_new_to_confirmed_and_takes_stock_out_unless_bypassed()
    {
        await using var host = await BusinessHost.DesktopAsync();
        var user = await host.SignInAsync("D4", UserRole.Admin);
        // The three products cover a normal stocked product, a non-inventoriable service, and a
        // product with no stock that can only be sold with the bypass.
        var stocked = await ProductAsync(host, "P1", stock: 5, price: 100m);
        var service = await ProductAsync(host, "SRV", stock: 0, price: 20m, inventoriable: false);
        var loose = await ProductAsync(host, "P2", stock: 0, price: 30m);
        await host.Get<ICashSessionService>().OpenSessionAsync(new OpenCashSessionDto());

        var sales = host.Get<ISaleService>();
        var sale = await sales.CreateSaleAsync(new CreateSaleDto());
        Assert.Equal(SaleStatus.Pending, sale.Status);
        Assert.NotNull(sale.CashSessionId);
        // Two units at 100 make 200, less 10 % (20) gives 180, and at 16 % tax that is 208.80, the
        // line total asserted below.
        await sales.AddDetailAsync(sale.Id, new AddSaleDetailDto { ProductId = stocked.Id, Quantity = 2, DiscountPercent = 10 });
        await sales.AddDetailAsync(sale.Id, new AddSaleDetailDto { ProductId = service.Id });
        // Three units at 30 are 90, or 104.40 with tax. The line is accepted with zero stock only
        // because BypassInventory is set.
        sale = await sales.AddDetailAsync(sale.Id, new AddSaleDetailDto { ProductId = loose.Id, Quantity = 3, BypassInventory = true });
        // The total is 208.80 + 23.20 for the service (20 × 1.16) + 104.40 = 336.40.
        Assert.Equal(336.40m, sale.Total);
        // Removing the service line takes 23.20 off, and the subtotal, discount and tax are worked
        // out again from the two remaining lines.
        sale = await sales.RemoveDetailAsync(sale.Id, sale.Details.Single(d => d.ProductId == service.Id).Id);
        // (200 − 20) × 1.16 + 90 × 1.16
        Assert.Equal((290m, 20m, 43.20m, 313.20m), (sale.SubTotal, sale.DiscountAmount, sale.TaxAmount, sale.Total));
        Assert.Equal(208.80m, sale.Details.Single(d => d.ProductId == stocked.Id).Total);
        await sales.AddPaymentAsync(sale.Id, new AddSalePaymentDto { PaymentMethod = PaymentMethod.Cash, Amount = 313.20m });

        var confirmed = await host.Get<ISaleService>().ConfirmSaleAsync(sale.Id);
        Assert.Equal((SaleStatus.Completed, 313.20m), (confirmed.Status, confirmed.PaidAmount));
        var inventory = host.Get<IInventoryService>();
        // Only the stocked product goes down, from 5 to 3. The bypassed product and the service
        // leave no Sale movement, which is why Single below finds exactly one.
        Assert.Equal(3, (await inventory.GetStockByBranchAsync()).Single(s => s.ProductId == stocked.Id).CurrentStock);
        var movement = Assert.Single(await inventory.GetMovementsAsync(new InventoryMovementFilterDto { Type = InventoryMovementType.Sale }));
        // The movement records the sale number as its reference and the signed-in user as its
        // author.
        Assert.Equal((stocked.Id, -2, 5, 3, confirmed.SaleNumber, user.Id),
            (movement.ProductId, movement.Quantity, movement.StockBefore, movement.StockAfter, movement.ReferenceId, movement.UserId));

        var other = await sales.CreateSaleAsync(new CreateSaleDto());
        // Each sale gets its own number as soon as it is created.
        Assert.NotEqual(confirmed.SaleNumber, other.SaleNumber);
        await sales.CancelSaleAsync(other.Id, "Cliente desistió");
        // The row is read directly from the context to check that the cancellation reason was
        // stored.
        var stored = await host.Get<EvvitraDbContextBase>().Sales.SingleAsync(s => s.Id == other.Id);
        Assert.Equal((SaleStatus.Cancelled, "Cliente desistió"), (stored.Status, stored.CancellationReason));
        // A cancelled sale cannot be confirmed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Get<ISaleService>().ConfirmSaleAsync(other.Id));
        // No sale exists with this id in the fresh database, so the lookup fails with
        // KeyNotFoundException.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => sales.RemoveDetailAsync(sale.Id + 100, 1));
    }

    [Fact]
    public async Task D5_products_are_created_searched_by_page_and_filter_deactivated_and_reactivated()
    {
        await using var host = await BusinessHost.DesktopAsync();
        // A manager may create products.
        await host.SignInAsync("D5", UserRole.Manager);
        var first = await ProductAsync(host, "A-1", stock: 0);
        await ProductAsync(host, "A-2", stock: 0);
        await ProductAsync(host, "B-1", stock: 0);
        // A second product with an existing code is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ProductAsync(host, "A-1", stock: 0));
        // Only a code, a category and a tax rate above the allowed range are given.
        var invalid = await Assert.ThrowsAsync<ValidationException>(() => host.Get<IProductService>().CreateProductAsync(
            new CreateProductDto { Code = "X", CategoryId = first.CategoryId, TaxRate = 120m }));
        Assert.Equal(4, invalid.Errors.Count()); // nombre, precio, costo, impuesto

        var products = host.Get<IProductService>();
        // The lowercase term matches A-1 and A-2 but not B-1. With one item per page, page 2 holds
        // A-2, and TotalCount counts every match rather than only the page.
        var page = await products.SearchProductsAsync(new ProductSearchDto { SearchTerm = "a-", PageNumber = 2, PageSize = 1 });
        Assert.Equal((2, "A-2"), (page.TotalCount, Assert.Single(page.Items).Code));
        Assert.False((await products.SetProductActiveStatusAsync(first.Id, false)).IsActive);
        // Filtering on IsActive = false returns only the product deactivated just above.
        var inactive = await host.Get<IProductService>().SearchProductsAsync(new ProductSearchDto { IsActive = false });
        Assert.Equal(first.Id, Assert.Single(inactive.Items).Id);
        Assert.True((await host.Get<IProductService>().SetProductActiveStatusAsync(first.Id, true)).IsActive);
    }

    [Fact]
    public async Task D6_categories_nest_under_a_parent_and_refuse_a_circular_parent()
    {
        await using var host = await BusinessHost.DesktopAsync();
        await host.SignInAsync("D6", UserRole.Admin);
        var categories = host.Get<ICategoryService>();
        var root = await categories.CreateCategoryAsync(new CategoryDto { Name = "Bebidas" });
        var child = await categories.CreateCategoryAsync(new CategoryDto { Name = "Refrescos", ParentCategoryId = root.Id });
        Assert.Equal("Bebidas", child.ParentCategoryName);
        Assert.Equal(child.Id, Assert.Single(await host.Get<ICategoryService>().GetSubCategoriesAsync(root.Id)).Id);
        // Only categories without a parent are returned as roots, so the child is not listed here.
        Assert.Equal(root.Id, Assert.Single(await host.Get<ICategoryService>().GetRootCategoriesAsync()).Id);

        // Making the root a child of its own child would close a loop, and the service refuses it
        // with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Get<ICategoryService>()
            .UpdateCategoryAsync(root.Id, new CategoryDto { Name = "Bebidas", ParentCategoryId = child.Id }));
        // A category naming itself as its parent is caught earlier, as a validation error.
        await Assert.ThrowsAsync<ValidationException>(() => host.Get<ICategoryService>()
            .UpdateCategoryAsync(root.Id, new CategoryDto { Name = "Bebidas", ParentCategoryId = root.Id }));

        Assert.False((await host.Get<ICategoryService>().SetCategoryActiveStatusAsync(child.Id, false)).IsActive);
        // Inactive categories are left out unless includeInactive is set, so only the root remains
        // here.
        Assert.Single(await host.Get<ICategoryService>().GetAllCategoriesAsync());
        Assert.Equal(2, (await host.Get<ICategoryService>().GetAllCategoriesAsync(includeInactive: true)).Count);
    }

    [Fact]
    public async Task D7_entry_and_adjustment_show_in_the_history_by_type()
    {
        await using var host = await BusinessHost.DesktopAsync();
        await host.SignInAsync("D7", UserRole.Warehouse);
        // A warehouse user cannot create categories or products, so the product is created as
        // Admin.
        var product = await AsAdminAsync(host, () => ProductAsync(host, "P1", stock: 0));
        var inventory = host.Get<IInventoryService>();
        // A purchase given by ProductId creates the inventory row, and its id is used by the later
        // movements.
        var entry = await inventory.RegisterMovementAsync(new RegisterMovementDto
            { ProductId = product.Id, MovementType = InventoryMovementType.Purchase, Quantity = 10, Reason = "Proveedor" });
        await inventory.RegisterMovementAsync(new RegisterMovementDto
            { InventoryId = entry.InventoryId!.Value, MovementType = InventoryMovementType.Adjustment, Quantity = -3, Reason = "Conteo" });
        await Assert.ThrowsAsync<ValidationException>(() => inventory.RegisterMovementAsync(new RegisterMovementDto
            { InventoryId = entry.InventoryId.Value, MovementType = InventoryMovementType.Adjustment, Quantity = 0 }));
        // Taking 8 units out of a stock of 7 would make it negative, so the movement is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => inventory.RegisterMovementAsync(new RegisterMovementDto
            { InventoryId = entry.InventoryId.Value, MovementType = InventoryMovementType.Damage, Quantity = -8 }));

        var history = await host.Get<IInventoryService>().GetMovementsAsync(new InventoryMovementFilterDto { ProductId = product.Id });
        // The history lists the newest movement first, and the two refused movements left no
        // trace.
        Assert.Equal(new[] { (InventoryMovementType.Adjustment, -3, 7), (InventoryMovementType.Purchase, 10, 10) },
            history.Select(m => (m.MovementType, m.Quantity, m.StockAfter)).ToArray());
        var adjustments = await host.Get<IInventoryService>().GetMovementsAsync(
            new InventoryMovementFilterDto { Type = InventoryMovementType.Adjustment });
        Assert.Equal("Conteo", Assert.Single(adjustments).Reason);
        Assert.Equal(7, (await host.Get<IInventoryService>().GetStockByBranchAsync()).Single().CurrentStock);
    }

    [Fact]
    public async Task Role_permissions_refuse_what_the_role_lacks()
    {
        await using var host = await BusinessHost.DesktopAsync();
        var user = await host.SignInAsync("R", UserRole.Cashier);
        // The cashier role lacks category creation.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.Get<ICategoryService>().CreateCategoryAsync(new CategoryDto { Name = "X" }));
        // The same user logs in again with the warehouse role, which may neither sell nor open a
        // cash session.
        host.Login(user, UserRole.Warehouse);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.Get<ISaleService>().CreateSaleAsync(new CreateSaleDto()));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.Get<ICashSessionService>().OpenSessionAsync(new OpenCashSessionDto()));
    }

    [Fact]
    public async Task Deletes_are_refused_while_products_subcategories_or_movements_depend_on_them()
    {
        await using var host = await BusinessHost.DesktopAsync();
        await host.SignInAsync("X", UserRole.Admin);
        var product = await ProductAsync(host, "P1", stock: 2);
        var categories = host.Get<ICategoryService>();
        // The child goes under the product's "General" category, so that category now has both a
        // product and a subcategory that depend on it.
        var child = await categories.CreateCategoryAsync(new CategoryDto { Name = "Hija", ParentCategoryId = product.CategoryId });
        await Assert.ThrowsAsync<InvalidOperationException>(() => categories.DeleteCategoryAsync(product.CategoryId));
        // The product with stock 2 has a purchase movement, so it cannot be deleted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Get<IProductService>().DeleteProductAsync(product.Id));
        var unused = await ProductAsync(host, "P2", stock: 0);
        // With stock 0, ProductAsync records no movement, so nothing depends on this product and
        // it can be deleted.
        Assert.True(await host.Get<IProductService>().DeleteProductAsync(unused.Id));
        Assert.True(await host.Get<ICategoryService>().DeleteCategoryAsync(child.Id));
    }

    [Fact]
    public async Task Sales_need_an_open_cash_session_active_products_enough_stock_and_full_payment()
    {
        await using var host = await BusinessHost.DesktopAsync();
        await host.SignInAsync("S", UserRole.Admin);
        var product = await ProductAsync(host, "P1", stock: 2);
        var retired = await ProductAsync(host, "P2", stock: 5);
        await host.Get<IProductService>().SetProductActiveStatusAsync(retired.Id, false);
        var sales = host.Get<ISaleService>();
        // No sale can start until a cash session is open.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sales.CreateSaleAsync(new CreateSaleDto()));

        await host.Get<ICashSessionService>().OpenSessionAsync(new OpenCashSessionDto());
        var sale = await sales.CreateSaleAsync(new CreateSaleDto());
        // A sale with no lines cannot be confirmed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sales.ConfirmSaleAsync(sale.Id));
        await sales.AddDetailAsync(sale.Id, new AddSaleDetailDto { ProductId = product.Id, Quantity = 2 });
        // Both units in stock are already on the sale, so one more unit of the same product is
        // more than the stock of 2.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            sales.AddDetailAsync(sale.Id, new AddSaleDetailDto { ProductId = product.Id }));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            sales.AddDetailAsync(sale.Id, new AddSaleDetailDto { ProductId = retired.Id }));
        // A zero payment fails validation before any business rule is checked.
        await Assert.ThrowsAsync<ValidationException>(() =>
            sales.AddPaymentAsync(sale.Id, new AddSalePaymentDto { PaymentMethod = PaymentMethod.Cash, Amount = 0m }));
        // The due total is 2 × 10 × 1.16 = 23.20, so this payment is short by 0.01.
        await sales.AddPaymentAsync(sale.Id, new AddSalePaymentDto { PaymentMethod = PaymentMethod.Cash, Amount = 23.19m });
        var shortPaid = await Assert.ThrowsAsync<InvalidOperationException>(() => host.Get<ISaleService>().ConfirmSaleAsync(sale.Id));
        // The comma is replaced so the check passes whatever the culture's decimal separator.
        Assert.Contains("23.20", shortPaid.Message.Replace(',', '.'));

        // Otra venta se lleva el stock: la confirmación vuelve a comprobarlo y no deja cambios a medias.
        var rival = await sales.CreateSaleAsync(new CreateSaleDto());
        await sales.AddDetailAsync(rival.Id, new AddSaleDetailDto { ProductId = product.Id });
        await sales.AddPaymentAsync(rival.Id, new AddSalePaymentDto { PaymentMethod = PaymentMethod.Card, Amount = 11.60m });
        // The rival sale takes 1 of the 2 units, so only 1 is left for this sale's 2.
        await sales.ConfirmSaleAsync(rival.Id);
        // This payment brings the total paid to exactly 23.20, so the stock check is the only
        // reason left for the refusal.
        await sales.AddPaymentAsync(sale.Id, new AddSalePaymentDto { PaymentMethod = PaymentMethod.Cash, Amount = 0.01m });
        await Assert.ThrowsAsync<InvalidOperationException>(() => sales.ConfirmSaleAsync(sale.Id));
        // The failed confirmation leaves the sale Pending and the stock at 1; no part of it was
        // written.
        Assert.Equal(SaleStatus.Pending, (await host.Get<ISaleService>().GetSaleByIdAsync(sale.Id))!.Status);
        Assert.Equal(1, (await host.Get<IInventoryService>().GetStockByBranchAsync(searchTerm: "P1")).Single().CurrentStock);
    }

    /// <summary>
    /// The session is resolved from the root provider, where SignInAsync logged in. A copy of the
    /// current user with the Admin role is logged in for the duration of the action.
    /// </summary>
    private static async Task<T> AsAdminAsync<T>(BusinessHost host, Func<Task<T>> action)
    {
        var session = host.Services.GetRequiredService<ISessionContext>();
        // A user must already be signed in, since CurrentUser is dereferenced.
        var current = session.CurrentUser!;
        session.Login(new LoggedUserDto { Id = current.Id, Username = current.Username, Role = UserRole.Admin, BranchId = current.BranchId, SubscriberId = current.SubscriberId });
        // The finally block restores the original user even when the action throws, so that later
        // assertions see the intended role.
        try { return await action(); }
        finally { session.Login(current); }
    }

    /// <summary>Producto (con la categoría "General") y, si se pide, su entrada de inventario en la sucursal.</summary>
    private static async Task<ProductDto> ProductAsync(BusinessHost host, string code, int stock, decimal price = 10m, bool inventoriable = true)
    {
        // The first call in a database creates "General", and later calls reuse it, so every
        // product made by this helper shares one category.
        var categoryId = (await host.Get<ICategoryService>().GetAllCategoriesAsync(true)).FirstOrDefault(c => c.Name == "General")?.Id
            ?? (await host.Get<ICategoryService>().CreateCategoryAsync(new CategoryDto { Name = "General" })).Id;
        // The cost is half the price and the tax is 16 %, so the default price of 10 sells for
        // 11.60.
        var product = await host.Get<IProductService>().CreateProductAsync(new CreateProductDto
        {
            Code = code, Name = "Producto " + code, CategoryId = categoryId, UnitPrice = price, Cost = price / 2,
            TaxRate = 16m, MinStock = 1, MaxStock = 50, IsInventoriable = inventoriable,
        });
        // With stock 0 no purchase movement is recorded, which the delete test relies on.
        if (stock > 0)
            await host.Get<IInventoryService>().RegisterMovementAsync(new RegisterMovementDto
                { ProductId = product.Id, MovementType = InventoryMovementType.Purchase, Quantity = stock });
        return product;
    }
}
