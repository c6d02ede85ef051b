namespace IxroVio.Data;

public sealed record GstRateSplit(double RatePct, double Taxable, double Cgst, double Sgst, double Igst)
{
    /// <summary>
    /// All three legs are added, for example Cgst 9 + Sgst 9 + Igst 0 gives 18.
    /// </summary>
    public double Tax => Cgst + Sgst + Igst;
}

public sealed record GstInvoice(int Id, string InvoiceNo, DateTime Date, string PartyName,
    string PartyGstin, double InvoiceValue, double RoundOff, bool InterState,
    string PlaceOfSupply, IReadOnlyList<GstLine> Lines, IReadOnlyList<GstRateSplit> Rates,
    GstDocKind Kind = GstDocKind.Sale)
{
    /// <summary>
    /// A GSTIN that is empty or only whitespace makes the invoice B2C, so a blank field captured
    /// from a form never counts as registered.
    /// </summary>
    public bool IsB2B => !string.IsNullOrWhiteSpace(PartyGstin);
    /// <summary>
    /// Totals come from the per-rate splits rather than from Lines, so they agree with
    /// BalancingRoundOff.
    /// </summary>
    public double Taxable => Rates.Sum(r => r.Taxable);
    public double Tax => Rates.Sum(r => r.Tax);

    /// <summary>
    /// Ledger of the non-GST leg. With no party captured, sales and purchases
    /// each fall back to their own cash ledger.
    /// </summary>
    public string LedgerName => !string.IsNullOrWhiteSpace(PartyName)
        ? PartyName.Trim()
        : (Kind == GstDocKind.Sale ? "Cash Sales" : "Cash Purchases");

    /// <summary>
    /// Difference between the invoice value and the summed taxable and tax
    /// amounts, so the journal still balances.
    /// </summary>
    public double BalancingRoundOff =>
        GstMath.Round(InvoiceValue - Rates.Sum(r => r.Taxable + r.Tax));
}

public sealed record GstHsnRow(string Hsn, string Description, string Uqc, double Qty,
    double RatePct, double Taxable, double Cgst, double Sgst, double Igst, bool B2B)
{
    /// <summary>
    /// Total includes the taxable value as well as all tax legs.
    /// </summary>
    public double Total => Taxable + Cgst + Sgst + Igst;
}
