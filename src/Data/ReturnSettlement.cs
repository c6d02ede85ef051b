namespace IxroVio.Data;

/// <summary>How a return is settled.</summary>
public enum ReturnSettlement
{
    /// <summary>
    /// Explicit numbers keep each member's value fixed if members are reordered or added.
    /// </summary>
    Cash = 0,
    Bank = 1,
    OffBalance = 2,
    None = 3,
}
