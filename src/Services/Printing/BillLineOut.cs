namespace IxroVio.Services.Printing;

/// <summary>One line of the bill, ready to lay out.</summary>
/// <param name="ItemNo">The number this line carries on the bill, if any.</param>
/// <param name="Name">The name printed for the line.</param>
/// <param name="Qty">Quantity sold as entered.</param>
/// <param name="UnitCode">The unit code the quantity is counted in.</param>
/// <param name="Rate">Per-unit rate.</param>
/// <param name="Total">Line total.</param>
public sealed record BillLineOut(
    int? ItemNo,
    string Name,
    double Qty,
    string? UnitCode,
    double Rate,
    double Total);
