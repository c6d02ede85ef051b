namespace IxroVio.Data;

/// <summary>Whether goods come back from a customer or go back to a supplier.</summary>
public enum ReturnDirection
{
    /// <summary>
    /// Explicit numbers keep each member's value fixed if members are reordered or added.
    /// </summary>
    FromCustomer = 0,
    ToSupplier = 1,
}
