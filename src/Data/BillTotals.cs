using IxroVio.Models;

namespace IxroVio.Data;

/// <summary>
/// One rate's share of the bill. A bill carries a block per GST slab.
/// </summary>
public sealed record TaxSlab(double RatePct, double Taxable, double Tax)
{
    /// <summary>
    /// Tax split evenly into its two halves, e.g. 18.00 tax gives 9.00 per half.
    /// </summary>
    public double Half => Tax / 2;
}

/// <summary>
/// The bill's totals, worked out in one place.
///
/// <para>The bill discount is prorated on the <b>net</b> pool (tax is
/// charged on the discounted value), and every line's tax is reckoned on
/// its prorated net, so the per-rate blocks sum up from the same figures
/// as the bill's taxable value and tax.</para>
/// </summary>
public sealed record BillTotals(
    double Subtotal,       // Σ line gross
    double LineDiscount,   // Σ per-item discount
    double BillDiscount,   // flat bill-level discount
    double Taxable,        // consolidated taxable value across all rates
    double Tax,            // total GST
    IReadOnlyList<TaxSlab> Slabs,
    double RoundOff,
    double Total)
{
    public static BillTotals Of(IEnumerable<DraftLine> lines, double billDiscount = 0, bool roundToRupee = true)
    {
        var rows = lines as IList<DraftLine> ?? lines.ToList();
        double subtotal = 0, lineDisc = 0, netPool = 0;
        foreach (var l in rows)
        {
            subtotal += l.Gross;
            lineDisc += l.DiscountAmount;
            netPool += l.Net;
        }
        // The bill discount is capped at the net pool, so it can never push a line below zero;
        // with no net value the ratio is 0.
        var ratio = netPool <= 0 ? 0 : Math.Clamp(billDiscount, 0, netPool) / netPool;

        double taxable = 0, tax = 0, total = 0;
        var byRate = new Dictionary<double, TaxSlab>();
        foreach (var l in rows)
        {
            // Each line loses the same fraction, e.g. 50 off a 500 net pool gives ratio 0.1 and a
            // 200 line becomes 180 before tax.
            var lt = LineTax.Of(l.Net * (1 - ratio), l.TaxRatePct, l.TaxMode);
            taxable += lt.Taxable;
            tax += lt.Tax;
            total += lt.Total;
            // Zero-rated lines still count in taxable and total but get no slab block.
            if (l.TaxRatePct <= 0) continue;
            byRate.TryGetValue(l.TaxRatePct, out var prev);
            byRate[l.TaxRatePct] = new TaxSlab(
                l.TaxRatePct, (prev?.Taxable ?? 0) + lt.Taxable, (prev?.Tax ?? 0) + lt.Tax);
        }

        var slabs = byRate.Values.OrderBy(s => s.RatePct).ToList();
        var exact = total;
        // Rounded to whole rupees with .5 going up, e.g. 1234.50 becomes 1235 with RoundOff +0.50.
        // Without roundToRupee the total is kept to the paisa.
        var rounded = roundToRupee ? Math.Round(exact, MidpointRounding.AwayFromZero) : Math.Round(exact, 2);
        return new BillTotals(subtotal, lineDisc, billDiscount, taxable, tax, slabs, rounded - exact, rounded);
    }
}
