using Evvitra.Data.Enums;

namespace Evvitra.Data.Models.DTOs;

public class SyncSummaryDto
{
    public int CategoriesSynced { get; set; }
    public int ProductsSynced { get; set; }
    public int SalesUploaded { get; set; }
    public int SalesFailed { get; set; }
    public List<string> Errors { get; set; } = new();
    public DateTime SyncedAt { get; set; }
    public bool IsSuccess => Errors.Count == 0;
}

public class CatalogDto
{
    public List<CategoryDto> Categories { get; set; } = new();
    public List<ProductDto> Products { get; set; } = new();
}

public class SyncSaleUploadDto
{
    public string SaleNumber { get; set; } = string.Empty;
    public int UserId { get; set; }
    public int? CustomerId { get; set; }
    public DateTime SaleDate { get; set; }
    public decimal SubTotal { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal Total { get; set; }
    public PaymentMethod PaymentMethod { get; set; }
    public SaleStatus Status { get; set; }
    public string? Notes { get; set; }
    public List<SyncSaleDetailUploadDto> Details { get; set; } = new();
    public List<SyncSalePaymentUploadDto> Payments { get; set; } = new();
}

public class SyncSaleDetailUploadDto
{
    public int ProductId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TaxRate { get; set; }
    public decimal DiscountPercent { get; set; }
    public string? SerialNumber { get; set; }
    public bool BypassInventory { get; set; }
}

public class SyncSalePaymentUploadDto
{
    public PaymentMethod PaymentMethod { get; set; }
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
    public DateTime ReceivedAt { get; set; }
}

public class SyncItemResultDto
{
    public string SaleNumber { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class OfflineAuthorizationRequestDto
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class OfflineAuthorizationDto
{
    public string KeyId { get; set; } = string.Empty;
    public string Algorithm { get; set; } = string.Empty;
    public string Payload { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
    public BootstrapSubscriberDto Subscriber { get; set; } = null!;
    public BootstrapBranchDto Branch { get; set; } = null!;
    public BootstrapUserDto User { get; set; } = null!;
}

public class BootstrapSubscriberDto
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string TaxId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public SubscriberPlan Plan { get; set; }
    public DateTime SubscribedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class BootstrapBranchDto
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}

public class BootstrapUserDto
{
    public int Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public int? BranchId { get; set; }
    public UserRole Role { get; set; }
    public DateTime CreatedAt { get; set; }
}
