using Evvitra.Data.Enums;

namespace Evvitra.Data.Contracts;

public interface IProductData
{
    string Code { get; }
    string? Barcode { get; }
    string Name { get; }
    string? Description { get; }
    int CategoryId { get; }
    decimal UnitPrice { get; }
    decimal Cost { get; }
    decimal TaxRate { get; }
    int MinStock { get; }
    int MaxStock { get; }
    bool IsActive { get; }
    bool RequiresSerial { get; }
    bool IsInventoriable { get; }
    string? ImageUrl { get; }
}

public interface ICategoryData
{
    string Name { get; }
    string? Description { get; }
    int? ParentCategoryId { get; }
    bool IsActive { get; }
}

public interface IBranchData
{
    string Code { get; }
    string Name { get; }
    string Address { get; }
    string Phone { get; }
    bool IsActive { get; }
}

public interface ICustomerData
{
    string Code { get; }
    string? TaxId { get; }
    string Name { get; }
    string? Email { get; }
    string? Phone { get; }
    string? Address { get; }
    decimal CreditLimit { get; }
    decimal CurrentBalance { get; }
    bool IsActive { get; }
}

public interface IUserData
{
    string Username { get; }
    string Email { get; }
    string PasswordHash { get; }
    string FirstName { get; }
    string LastName { get; }
    int? BranchId { get; }
    UserRole Role { get; }
    bool IsActive { get; }
}

public interface ISaleData
{
    string SaleNumber { get; }
    int BranchId { get; }
    int UserId { get; }
    int? CustomerId { get; }
    int? CashSessionId { get; }
    DateTime SaleDate { get; }
    decimal SubTotal { get; }
    decimal TaxAmount { get; }
    decimal DiscountAmount { get; }
    decimal Total { get; }
    PaymentMethod PaymentMethod { get; }
    SaleStatus Status { get; }
    string? Notes { get; }
    bool IsSynced { get; }
    DateTime? SyncedAt { get; }
}
