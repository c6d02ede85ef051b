using IxroVio.Models;

namespace IxroVio.Data;

/// <summary>A money entry inside the tax period, decorated with its ledger category for reporting.</summary>
public sealed record GstMoneyEntry(int Id, DateTime Date, double Amount, bool Incoming,
    string Category, PaymentMode PaidBy, string PartyName, string Note)
{
    /// <summary>Display / ledger name, falling back to a generic label when uncategorised.</summary>
    public string CategoryLedger => Category.Trim().Length != 0 ? Category.Trim() : (Incoming ? "Other Income" : "Other Expenses");
}

/// <summary>The assembled GST filing data for a period.</summary>
public sealed record GstFiling(string ShopName, string ShopGstin, string ShopStateCode, DateTime From, DateTime To,
    IReadOnlyList<GstInvoice> Invoices, IReadOnlyList<GstHsnRow> Hsn, IReadOnlyList<GstInvoice> Purchases,
    IReadOnlyList<GstMoneyEntry> Money)
{
    /// <summary>Invoice value above which an inter-state B2C invoice must be itemised.</summary>
    public const double B2CLargeThreshold = 1_00_000;

    /// <summary>
    /// A period counts as empty only when it has no sales, purchases or money entries. Hsn rows are
    /// not checked.
    /// </summary>
    public bool IsEmpty => Invoices.Count == 0 && Purchases.Count == 0 && Money.Count == 0;

    public IEnumerable<GstInvoice> B2B => Invoices.Where(i => i.IsB2B);
    public IEnumerable<GstInvoice> B2C => Invoices.Where(i => !i.IsB2B);
    public IEnumerable<GstInvoice> B2CLarge => B2C.Where(i => i.InterState && i.InvoiceValue > B2CLargeThreshold);
    /// <summary>
    /// Complement of B2CLarge, so every B2C invoice lands in exactly one group. An inter-state
    /// invoice of exactly 1,00,000 stays small because the test is strictly greater.
    /// </summary>
    public IEnumerable<GstInvoice> B2CSmall => B2C.Where(i => !i.InterState || !(i.InvoiceValue > B2CLargeThreshold));

    /// <summary>
    /// Totals are unrounded sums over all sales, B2B and B2C alike.
    /// </summary>
    public double TotalTaxable => Invoices.Sum(i => i.Taxable);
    public double TotalTax => Invoices.Sum(i => i.Tax);
    public double TotalValue => Invoices.Sum(i => i.InvoiceValue);

    public double PurchaseTaxable => Purchases.Sum(p => p.Taxable);
    public double PurchaseTax => Purchases.Sum(p => p.Tax);
    public double PurchaseValue => Purchases.Sum(p => p.InvoiceValue);
}

/// <summary>Shared rounding for filing figures (two decimal places).</summary>
public static class GstMath
{
    /// <summary>
    /// Scales to cents so whole-number rounding gives two decimals, with halves going away from
    /// zero: 12.345 becomes 1234.5, then 1235, then 12.35. Double error can still move a value that
    /// looks like a half.
    /// </summary>
    public static double Round(double v) => Math.Round(v * 100, MidpointRounding.AwayFromZero) / 100;
}
