namespace IxroVio.Data;

/// <summary>
/// What the shop owns and owes right now — point-in-time.
/// </summary>
public sealed record BalanceSheet(
    double StockAtCost,
    bool CountsStock,
    double OwedToShop,
    double OwedByShop,
    double PeriodNet)
{
    /// <summary>
    /// Stock counts toward what the shop owns only when CountsStock is set; PeriodNet never enters
    /// Owns, Owes or Net.
    /// </summary>
    public double Owns => (CountsStock ? StockAtCost : 0) + OwedToShop;
    public double Owes => OwedByShop;
    public double Net => Owns - Owes;
    /// <summary>
    /// Exact zero comparison; small leftover amounts from doubles make the sheet non-empty.
    /// </summary>
    public bool IsEmpty => Owns == 0 && Owes == 0;
}
