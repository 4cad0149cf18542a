namespace Evvitra.Data.Enums;

public enum UserRole
{
    Admin = 1,
    Manager = 2,
    Cashier = 3,
    Warehouse = 4
}

public enum SubscriberPlan
{
    Basic = 1,
    Professional = 2,
    Enterprise = 3
}

public enum InventoryMovementType
{
    Purchase = 1,
    Sale = 2,
    Adjustment = 3,
    Transfer = 4,
    Return = 5,
    Damage = 6
}

public enum PaymentMethod
{
    Cash = 1,
    Card = 2,
    Transfer = 3
}

public enum SaleStatus
{
    Pending = 1,
    Completed = 2,
    Cancelled = 3
}

public enum CashSessionStatus
{
    Open = 1,
    Closed = 2
}
