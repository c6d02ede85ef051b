/*
 * Holds the stored sale-line and expense records, plus a mutable line for the sale screen whose
 * money figures are recomputed from its current quantity, rate, discount, tax rate and tax mode
 * each time they are read.
 */
namespace IxroVio.Models;

public sealed record SaleItem( int Id, string SyncId, int SaleId, int? ProductId, string Description, double Qty, int? UnitId, double QtyBase, double Rate, double DiscountAmount, double TaxRatePct, double LineTotal, int SortOrder );

public sealed record Expense( int Id, string SyncId, DateTime OccurredAt, int? CategoryId, int? PartyId,
    double Amount, PaymentMode PaymentMode, string? Note, MoneyDirection Direction = MoneyDirection.MoneyOut );

/// <summary>A line being built in the sale screen.</summary>
public sealed class DraftLine
{
    public required Product Product { get; init; }
    public required Unit Unit { get; init; }
    public double Qty { get; set; } = 1;
    public string BatchLabel { get; set; } = string.Empty;

    public double Rate { get; set; }
    public double DiscountAmount { get; set; }
    public double TaxRatePct { get; set; }

    public double QtyBase => Qty;                         // quantity in base units
    public double Gross => Qty * Rate;
    /// <summary>
    /// The discount is a flat amount, not a percentage: Qty 2 at Rate 50 with DiscountAmount 10
    /// gives Gross 100 and Net 90.
    /// </summary>
    public double Net => Gross - DiscountAmount;
    public IxroVio.Data.TaxMode TaxMode { get; set; }

    /// <summary>
    /// Not cached, so Taxable, Tax and Total each call LineTax.Of afresh and follow later edits to
    /// any settable property.
    /// </summary>
    private IxroVio.Data.LineTax Split => IxroVio.Data.LineTax.Of( Net, TaxRatePct, TaxMode );
    public double Taxable => Split.Taxable;
    public double Tax => Split.Tax;
    public double Total => Split.Total;
    public int? BatchId { get; set; }
}
