namespace IxroVio.Data;

/// <summary>One line's GST breakdown: taxable value, the GST formed on it, and what the customer hands over.</summary>
public readonly record struct LineTax(double Taxable, double Tax, double Total)
{
    /// <summary>Computes one line's <see cref="LineTax"/> from its amount and GST rate under the given tax mode.
    ///
    /// <para><b>Exclusive</b>: GST is charged on top, so <c>amount × rate%</c> is the GST and the total is
    /// <c>amount + GST</c>.</para>
    ///
    /// <para><b>Inclusive</b>: <paramref name="amount"/> already carries the GST, so the taxable value is
    /// <c>amount × 100 ÷ (100 + rate)</c> and the GST is what remains — the total stays the amount the customer
    /// hands over. A 100.00 rupee line at 5% therefore splits as 95.24 taxable + 4.76 GST, not as 100 + 5.</para>
    ///
    /// <para>A non-positive <paramref name="ratePct"/> means no GST: the amount is both the taxable value and
    /// the total.</para></summary>
    public static LineTax Of(double amount, double ratePct, TaxMode mode)
    {
        // A zero or negative rate returns before either branch, so no division by 100 + rate ever
        // sees a rate that could make it zero.
        if (ratePct <= 0) return new LineTax(amount, 0, amount);

        // Any mode other than Exclusive takes the inclusive split, so a new TaxMode value would be
        // treated as tax-inclusive.
        if (mode != TaxMode.Exclusive)
        {
            double taxable = amount * 100 / (100 + ratePct);
            // GST is taken as the remainder so taxable plus tax always equals the amount exactly,
            // with no separate rounding drift.
            return new LineTax(taxable, amount - taxable, amount);
        }

        double tax = amount * ratePct / 100;
        return new LineTax(amount, tax, amount + tax);
    }
}
