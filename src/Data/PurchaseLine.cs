using IxroVio.Models;
using Microsoft.Data.Sqlite;

namespace IxroVio.Data;

/// <summary>
/// One row on the purchase Add-items table.
/// </summary>
public sealed class PurchaseLine
{
    public required Product Product { get; init; }
    public required Unit Unit { get; init; }
    public double Qty { get; set; } = 1;
    /// <summary>Purchase-entry rate (what the vendor charges).</summary>
    public double Rate { get; set; }
    public string BatchNo { get; set; } = string.Empty;
    public DateTime? ExpiryDate { get; set; }
    public double TaxRatePct { get; set; }
    public TaxMode TaxMode { get; set; }
    public double DiscountAmount { get; set; }

    /// <summary>Whether the line carries a batch number or an expiry, and so lands in a batch.</summary>
    public bool HasBatch => BatchNo.Trim().Length > 0 || ExpiryDate is not null;

    /// <summary>
    /// Quantity is taken as already being in base units; the chosen Unit's factor is not applied
    /// here.
    /// </summary>
    public double QtyBase => Qty;
    /// <summary>
    /// The gross is rounded to 2 places before the discount is subtracted, e.g. 3 × 10.335 = 31.005
    /// → 31.01, less 1.00 discount gives 30.01 as the taxable base.
    /// </summary>
    private LineTax Split => LineTax.Of(Math.Round(Qty * Rate, 2) - DiscountAmount, TaxRatePct, TaxMode);
    public double Tax => Split.Tax;
    public double Total => Split.Total;
}
