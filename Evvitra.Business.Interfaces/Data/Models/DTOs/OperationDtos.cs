using Evvitra.Data.Enums;

namespace Evvitra.Data.Models.DTOs;

public class CashSessionDto
{
    public int Id { get; set; }
    public string SessionNumber { get; set; } = string.Empty;
    public int BranchId { get; set; }
    public string BranchName { get; set; } = string.Empty;
    public int UserId { get; set; }
    public string UserFullName { get; set; } = string.Empty;
    public DateTime OpenedAt { get; set; }
    public DateTime? ClosedAt { get; set; }
    public decimal InitialCash { get; set; }
    public decimal ExpectedCash { get; set; }
    public decimal? ActualCash { get; set; }
    public decimal? Difference { get; set; }
    public CashSessionStatus Status { get; set; }
    public string? Notes { get; set; }
}

public class OpenCashSessionDto
{
    public decimal InitialCash { get; set; }
    public string? Notes { get; set; }
}

public class CloseCashSessionDto
{
    public decimal ActualCash { get; set; }
    public string? Notes { get; set; }
}

public class SaleDto
{
    public int Id { get; set; }
    public string SaleNumber { get; set; } = string.Empty;
    public int BranchId { get; set; }
    public int UserId { get; set; }
    public int? CustomerId { get; set; }
    public int? CashSessionId { get; set; }
    public DateTime SaleDate { get; set; }
    public decimal SubTotal { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal Total { get; set; }
    public decimal PaidAmount { get; set; }
    public PaymentMethod PaymentMethod { get; set; }
    public SaleStatus Status { get; set; }
    public string? Notes { get; set; }
    public List<SaleDetailDto> Details { get; set; } = new();
}

public class SaleDetailDto
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TaxRate { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal Total { get; set; }
    public bool BypassInventory { get; set; }
}

public class CreateSaleDto
{
    public int? CustomerId { get; set; }
    public string? Notes { get; set; }
}

public class AddSaleDetailDto
{
    public int ProductId { get; set; }
    public int Quantity { get; set; } = 1;
    public decimal DiscountPercent { get; set; }
    public bool BypassInventory { get; set; }
}

public class AddSalePaymentDto
{
    public PaymentMethod PaymentMethod { get; set; }
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
}

public class InventoryDto
{
    public int? InventoryId { get; set; }
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public int BranchId { get; set; }
    public string BranchName { get; set; } = string.Empty;
    public int CurrentStock { get; set; }
    public int ReservedStock { get; set; }
    public int AvailableStock { get; set; }
    public int MinStock { get; set; }
    public int MaxStock { get; set; }
    public DateTime? LastRestockDate { get; set; }
    public bool HasInventory => InventoryId.HasValue;
}

public class InventoryMovementDto
{
    public int Id { get; set; }
    public int InventoryId { get; set; }
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public InventoryMovementType MovementType { get; set; }
    public string MovementTypeName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public string? Reason { get; set; }
    public string? ReferenceId { get; set; }
    public int StockBefore { get; set; }
    public int StockAfter { get; set; }
    public int UserId { get; set; }
    public string UserFullName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}

public class InventoryMovementFilterDto
{
    public int? InventoryId { get; set; }
    public int? ProductId { get; set; }
    public InventoryMovementType? Type { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}

public class RegisterMovementDto
{
    public int InventoryId { get; set; }
    public int? ProductId { get; set; }
    public InventoryMovementType MovementType { get; set; }
    public int Quantity { get; set; }
    public string? Reason { get; set; }
    public string? ReferenceId { get; set; }
}
