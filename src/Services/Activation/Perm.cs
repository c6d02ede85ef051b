/*
 * Holds the permission ids as string constants so that checks compare against one spelling. Each
 * id is lowercase text of the form area.action with a single dot.
 */
namespace IxroVio.Services.Activation;

/// <summary>
/// Permission ids the server uses.
/// </summary>
public static class Perm
{
    public const string BillCreate = "bill.create";
    public const string BillDiscount = "bill.discount";
    public const string BillEditPrice = "bill.editprice";
    public const string BillCancel = "bill.cancel";
    public const string BillViewAll = "bill.viewall";
    /// <summary>
    /// Multi-word parts are run together without a separator, as in salereturn.manage and
    /// bill.editprice, so an id cannot be built from the constant's name by splitting words;
    /// compare the exact string.
    /// </summary>
    public const string SaleReturnManage = "salereturn.manage";
    public const string ProductView = "product.view";
    public const string ProductManage = "product.manage";
    public const string ProductCost = "product.cost";
    public const string PurchaseManage = "purchase.manage";
    public const string PurchaseReturnManage = "purchasereturn.manage";
    public const string PartyView = "party.view";
    public const string PartyManage = "party.manage";
    public const string KhataManage = "khata.manage";
    public const string MoneyIn = "money.in";
    public const string MoneyOut = "money.out";
    public const string ReportsView = "reports.view";
    public const string GstFile = "gst.file";
    public const string SettingsManage = "settings.manage";
    public const string SyncManage = "sync.manage";
    public const string StaffManage = "staff.manage";
}
