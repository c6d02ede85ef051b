namespace IxroVio.Models;

/// <summary>
/// Every enum in this file gives explicit numbers. New members should take fresh numbers rather
/// than reuse old ones.
/// </summary>
public enum SetupMode
{
    AccountOnly = 0,
    AccountWithInventory = 1,
}

public enum PartyKind
{
    Customer = 0,
    Supplier = 1,
    Both = 2,
}

public enum CategoryKind
{
    Product = 0,
    Expense = 1,
}

public enum DocStatus
{
    Draft = 0,
    Confirmed = 1,
    Cancelled = 2,
}

public enum PaymentMode
{
    Cash = 0,
    Bank = 1,
    Upi = 2,
    Card = 3,
    Cheque = 4,
    Credit = 5,
}

public enum PricingMode
{
    Fixed = 0,
    Changeable = 1,
    Typed = 2,
}

public enum StockMoveKind
{
    Opening = 0,
    Purchase = 1,
    Sale = 2,
    SaleReturn = 3,
    PurchaseReturn = 4,
    Adjustment = 5,
    Transfer = 6,
}

public enum MoneyDirection
{
    MoneyOut = 0,
    MoneyIn = 1,
}

/// <summary>
/// Shared string names for the setup modes. SetupMode above is the desktop's local
/// persisted mode and keeps its own values.
/// </summary>
public static class EnumNames
{
    public const string AccountOnly = "accountOnly";
    public const string AccountWithInventory = "accountWithInventory";
}

public enum DeviceRole
{
    Host = 0,
    Client = 1,
}

public enum StoreKind
{
    Kachha = 0,
    Pakka = 1,
}
