namespace IxroVio.Models;

// Live stock figure for one godown, or for the unplaced bucket (GodownId null).
// Qty is the raw signed stock movement.
public sealed record GodownStock(int? GodownId, string GodownName, double Qty)
{
    // True for the store-level bucket of stock not yet assigned to any godown.
    public bool IsUnplaced => GodownId is null;
}
