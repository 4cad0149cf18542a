/*
 * Tenant-owned sales records: cash register sessions with their cash movements, sales with their
 * line details and payments, and a log of sync runs. Totals and tax amounts are stored as given
 * rather than computed from child rows. The migration cascades deletes from a sale to its details
 * and payments, and from a cash session to its movements.
 */
using Evvitra.Data.Entities.Base;
using Evvitra.Data.Enums;

namespace Evvitra.Data.Entities;

public class CashSession : TenantEntity
{
    public string SessionNumber { get; set; } = string.Empty;
    public int BranchId { get; set; }
    public Branch Branch { get; set; } = null!;
    public int UserId { get; set; }
    public User User { get; set; } = null!;
    public DateTime OpenedAt { get; set; }
    public DateTime? ClosedAt { get; set; }
    public decimal InitialCash { get; set; }
    public decimal ExpectedCash { get; set; }
    /// <summary>
    /// ActualCash is nullable like ClosedAt, while ExpectedCash is always stored.
    /// </summary>
    public decimal? ActualCash { get; set; }
    public CashSessionStatus Status { get; set; }
    public string? Notes { get; set; }
    public ICollection<CashMovement> Movements { get; set; } = new List<CashMovement>();
    public ICollection<Sale> Sales { get; set; } = new List<Sale>();
}

public class CashMovement : TenantEntity
{
    public int CashSessionId { get; set; }
    public CashSession CashSession { get; set; } = null!;
    public decimal Amount { get; set; }
    public string? Reason { get; set; }
}

public class Sale : TenantEntity
{
    public string SaleNumber { get; set; } = string.Empty;
    public int BranchId { get; set; }
    public Branch Branch { get; set; } = null!;
    public int UserId { get; set; }
    public User User { get; set; } = null!;
    /// <summary>
    /// CustomerId and CashSessionId are optional. Their foreign keys in the migration do not
    /// cascade, so deleting a referenced customer or cash session is not carried over to its sales.
    /// </summary>
    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public int? CashSessionId { get; set; }
    public CashSession? CashSession { get; set; }
    public DateTime SaleDate { get; set; }
    public decimal SubTotal { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal Total { get; set; }
    public PaymentMethod PaymentMethod { get; set; }
    public SaleStatus Status { get; set; }
    public string? Notes { get; set; }
    public string? CancellationReason { get; set; }
    /// <summary>
    /// IsSynced, SyncedAt and SyncVersion are plain stored fields; nothing in this type sets them.
    /// </summary>
    public bool IsSynced { get; set; }
    public DateTime? SyncedAt { get; set; }
    public int SyncVersion { get; set; }
    public ICollection<SaleDetail> Details { get; set; } = new List<SaleDetail>();
    public ICollection<SalePayment> Payments { get; set; } = new List<SalePayment>();
}

public class SaleDetail : TenantEntity
{
    public int SaleId { get; set; }
    public Sale Sale { get; set; } = null!;
    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TaxRate { get; set; }
    public decimal DiscountPercent { get; set; }
    /// <summary>
    /// Total is stored per line; nothing here derives it from Quantity, UnitPrice, TaxRate or
    /// DiscountPercent.
    /// </summary>
    public decimal Total { get; set; }
    public string? SerialNumber { get; set; }
    public bool BypassInventory { get; set; }
}

public class SalePayment : TenantEntity
{
    public int SaleId { get; set; }
    public Sale Sale { get; set; } = null!;
    public PaymentMethod PaymentMethod { get; set; }
    /// <summary>
    /// A sale can hold several payments, each with its own method, while Sale.PaymentMethod is a
    /// single value on the header.
    /// </summary>
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
    public DateTime ReceivedAt { get; set; }
}

public class SyncLog : TenantEntity
{
    public string EntityType { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    public int RecordCount { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
