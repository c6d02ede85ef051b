using Microsoft.Data.Sqlite;
using IxroVio.Models;

namespace IxroVio.Data;

/// <summary>
/// A line of an original document and how much of it has come back already.
/// TaxAmount belongs to the whole line at Qty; TaxOn prorates it, so part of a
/// line returned seven times takes back a seventh of its tax every time rather
/// than the whole thing on the first pass and nothing after.
/// </summary>
public sealed record ReturnableLine(
    int? ProductId, string Name, double Qty, double Rate, double Returned,
    double TaxAmount, int? BatchId, int? GodownId)
{
    /// <summary>
    /// Clamped at zero so a line that has come back more than once over reads as nothing left
    /// rather than a negative amount.
    /// </summary>
    public double Available => Math.Max(0, Qty - Returned);

    /// <summary>The tax refunded for taking back `count` of this line.</summary>
    public double TaxOn(double count) => Qty > 0 ? TaxAmount * (count / Qty) : 0;
}

/// <summary>An original document with whatever is still outstanding on it.</summary>
public sealed record ReturnableDoc(
    int Id, string No, DateTime At, string Party, int? PartyId,
    double Total, double Paid, IReadOnlyList<ReturnableLine> Lines)
{
    /// <summary>
    /// Clamped at zero so an overpaid document shows nothing open instead of a credit.
    /// </summary>
    public double Open => Math.Max(0, Total - Paid);
    public double Returnable => Lines.Sum(l => l.Available);
    public string Heading => No + "  ·  " + Party;
    public string Detail => $"{At:dd MMM yyyy}  ·  ₹{Total:N2}  ·  {Returnable:0.###} still to come back";
}
