using System.Collections.Generic;
using System.Linq;

namespace IxroVio.Data;

/// <summary>The GST report: the tax a store collected from its customers, by rate, on one side, and the tax
/// its suppliers charged, by rate, on the other, with the documents behind them.</summary>
public sealed record TaxReport(IReadOnlyList<TaxSlab> Collected, IReadOnlyList<TaxSlab> Paid,
    IReadOnlyList<TaxEntry> Entries)
{
    /// <summary>The GST each side's slabs add up to, and the difference owed: collected minus paid.</summary>
    public double CollectedTax => Collected.Sum(s => s.Tax);
    /// <summary>
    /// Each side sums only its slabs, and slabs exclude zero-rate lines, so these totals can differ
    /// from the entries' tax.
    /// </summary>
    public double PaidTax => Paid.Sum(s => s.Tax);
    /// <summary>
    /// Negative when suppliers charged more GST than customers paid in the window.
    /// </summary>
    public double Payable => CollectedTax - PaidTax;

    /// <summary>True when the window held no taxable invoice or bill — the view says so instead of printing a
    /// column of zeros that look like a finding.</summary>
    public bool IsEmpty => Collected.Count == 0 && Paid.Count == 0;

    /// <summary>The firms the window's invoices and bills named, grouped by id to the name the entries carry —
    /// one row per firm however many documents it issued, the first-seen name kept when there are two.</summary>
    public IReadOnlyDictionary<int, string> Parties => Entries
        .Where(e => e.PartyId is not null && !string.IsNullOrWhiteSpace(e.Party))
        .GroupBy(e => e.PartyId!.Value)
        .ToDictionary(g => g.Key, g => g.First().Party!);
}
