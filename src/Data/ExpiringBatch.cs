namespace IxroVio.Data;

/// <summary>A batch near or past its expiry, for the Reports card.</summary>
public sealed record ExpiringBatch(string ProductName, string BatchNo, DateTime ExpiryDate, double Qty, int DaysLeft)
{
    /// <summary>Already expired.</summary>
    public bool Gone => DaysLeft < 0;
}
