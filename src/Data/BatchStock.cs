namespace IxroVio.Data;

/// <summary>
/// One batch's stock on hand. A null <see cref="BatchId" /> is stock moved before batches were
/// switched on.
/// </summary>
public sealed record BatchStock(int? BatchId, string BatchNo, DateTime? ExpiryDate, double Qty)
{
    public bool IsUnbatched => BatchId is null;

    /// <summary>The row title: "Earlier stock" for unbatched stock, else the batch number or "No batch no.".</summary>
    public string Label => IsUnbatched ? "Earlier stock" : BatchNo.Length > 0 ? BatchNo : "No batch no.";

    /// <summary>Past its expiry on <paramref name="day" />; an expiry day itself still counts as good.</summary>
    public bool ExpiredOn(DateTime day) => ExpiryDate is { } expiry && expiry.Date < day.Date;
}
