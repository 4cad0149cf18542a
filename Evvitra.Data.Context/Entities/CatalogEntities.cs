/*
 * Tenant-owned catalog entities: branches, users, customers, a self-referencing category tree,
 * products, per-branch inventory and its movement history. Each type inherits SubscriberId from
 * TenantEntity. Navigation properties pair with int foreign keys that the migration helper
 * creates, and those keys are nullable where the relation is optional.
 */
using Evvitra.Data.Entities.Base;
using Evvitra.Data.Enums;

namespace Evvitra.Data.Entities;

public class Branch : TenantEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}

public class User : TenantEntity
{
    public string Username { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    /// <summary>
    /// A null BranchId leaves the user without a branch; the migration's foreign key to Branches
    /// does not cascade.
    /// </summary>
    public int? BranchId { get; set; }
    public Branch? Branch { get; set; }
    public UserRole Role { get; set; }
    public bool IsActive { get; set; }
}

public class Customer : TenantEntity
{
    public string Code { get; set; } = string.Empty;
    public string? TaxId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Address { get; set; }
    /// <summary>
    /// CreditLimit and CurrentBalance map to decimal(18,2) columns in the migration, so they keep
    /// two decimal places.
    /// </summary>
    public decimal CreditLimit { get; set; }
    public decimal CurrentBalance { get; set; }
    public bool IsActive { get; set; }
}

public class Category : TenantEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// A null ParentCategoryId marks a root category. SubCategories and Products are the inverse
    /// sides set up in CategoryConfiguration and ProductConfiguration.
    /// </summary>
    public int? ParentCategoryId { get; set; }
    public Category? ParentCategory { get; set; }
    public bool IsActive { get; set; }
    public ICollection<Category> SubCategories { get; set; } = new List<Category>();
    public ICollection<Product> Products { get; set; } = new List<Product>();
}

public class Product : TenantEntity
{
    public string Code { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int CategoryId { get; set; }
    public Category Category { get; set; } = null!;
    public decimal UnitPrice { get; set; }
    public decimal Cost { get; set; }
    public decimal TaxRate { get; set; }
    public int MinStock { get; set; }
    public int MaxStock { get; set; }
    public bool IsActive { get; set; }
    public bool RequiresSerial { get; set; }
    /// <summary>
    /// Defaults to true, so a product created without setting this flag counts as inventoriable.
    /// </summary>
    public bool IsInventoriable { get; set; } = true;
    public string? ImageUrl { get; set; }
    public ICollection<Inventory> Inventories { get; set; } = new List<Inventory>();
}

public class Inventory : TenantEntity
{
    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;
    public int BranchId { get; set; }
    public Branch Branch { get; set; } = null!;
    public int CurrentStock { get; set; }
    public int ReservedStock { get; set; }
    /// <summary>
    /// Computed in memory and not among the Inventories columns. The result is not clamped:
    /// CurrentStock 5 with ReservedStock 8 gives -3.
    /// </summary>
    public int AvailableStock => CurrentStock - ReservedStock;
    public DateTime? LastRestockDate { get; set; }
    public ICollection<InventoryMovement> Movements { get; set; } = new List<InventoryMovement>();
}

public class InventoryMovement : TenantEntity
{
    public int InventoryId { get; set; }
    public Inventory Inventory { get; set; } = null!;
    public InventoryMovementType MovementType { get; set; }
    public int Quantity { get; set; }
    public string? Reason { get; set; }
    public string? ReferenceId { get; set; }
    public int UserId { get; set; }
    public User User { get; set; } = null!;
    /// <summary>
    /// Both snapshots are stored as given, independent of Quantity and of the inventory's later
    /// CurrentStock.
    /// </summary>
    public int StockBefore { get; set; }
    public int StockAfter { get; set; }
}
