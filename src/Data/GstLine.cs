namespace IxroVio.Data;

/// <summary>One line of a GST report, already priced out.</summary>
public sealed record GstLine(string Description, string Hsn, string Uqc, double Qty,
    double RatePct, double Taxable, double Tax, double Total);
