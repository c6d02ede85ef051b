namespace IxroVio.Models;

// =============================================================
// Product - mirrors the `products` row.
// =============================================================
public sealed record Product(
    int Id,
    string SyncId,
    string Name,
    int ItemNo,
    string Sku,
    string Barcode,
    string IconEmoji,
    // Optional shelf / rack location (free text, not validated).
    string Rack,
    // Optional Maximum Retail Price.
    double? Mrp,
    // Optional pack size, e.g. "1 kg", "500 ml".
    string PackSize,
    string Hsn,
    int? CategoryId,
    int UnitId,
    double SalePrice,
    double PurchasePrice,
    double TaxRatePct,
    bool TrackStock,
    double? LowStockAlert,
    // Expiry tracking. Both optional; null means the item doesn't expire
    // (say a hairpin) or nobody recorded a date.
    DateTime? ExpiryDate,
    DateTime? MfgDate,
    bool IsArchived)
{
    // Days left until the item expires. Negative once it has gone off; null
    // when no expiry date was set.
    public int? DaysToExpiry => ExpiryDate is { } d
        ? (int)Math.Floor((d.Date - DateTime.Now.Date).TotalDays)
        : null;

    /// <summary>
    /// Both flags read DaysToExpiry, which uses today's local date, so they can change from one day
    /// to the next without any data change. Zero days, expiring today, still counts as soon, not
    /// expired.
    /// </summary>
    public bool HasExpired    => DaysToExpiry is { } n && n < 0;
    public bool ExpiresSoon   => DaysToExpiry is { } n && n >= 0 && n <= 30;
}

// =============================================================
// ProductWithStock - the shelf read-model: an item plus its current stock
// and unit.
// =============================================================
public sealed record ProductWithStock(Product Product, Unit Unit, double Stock)
{
    // Out of stock is on-hand <= 0 and tracked. Low is at/below the alert level.
    public bool IsOut => Product.TrackStock && Stock <= 0;

    /// <summary>
    /// Stock &gt; 0 keeps IsLow and IsOut from both being true, so an empty shelf shows only as
    /// out. The alert level is inclusive, e.g. alert 5 and stock 5 is low. No alert set means never
    /// low.
    /// </summary>
    public bool IsLow => Product.TrackStock
        && Product.LowStockAlert is { } alert
        && Stock > 0
        && Stock <= alert;
}
