namespace IxroVio.Models;

/// <summary>
/// What the billing screen does when an item is added, and whether the cashier may change
/// what a line costs afterwards.
///
/// It is stored as one string; anything not recognised reads as a fixed price.
/// </summary>
public static class PricingModes
{
    /// <summary>
    /// Any value other than Fixed or Changeable, including an undefined cast, shows the typed-price
    /// label.
    /// </summary>
    public static string Label(this PricingMode mode) => mode switch
    {
        PricingMode.Fixed => "Fixed price",
        PricingMode.Changeable => "Price can be changed",
        _ => "Type the price every time",
    };

    /// <summary>
    /// Printed under the choice so the shopkeeper can see what they are picking.
    /// </summary>
    public static string Summary(this PricingMode mode) => mode switch
    {
        PricingMode.Fixed => "The item's own price goes on the bill and cannot be edited there. Safest for a shop that sells at a printed rate.",
        PricingMode.Changeable => "The bill starts at the item's price, and any line can be corrected before it is saved.",
        _ => "Adding an item asks for the price straight away. For a shop that settles every price with the customer.",
    };

    /// <summary>
    /// Locked prices are read only; a freely priced line can be amended where it sits.
    /// </summary>
    public static bool AllowsEditing(this PricingMode mode) => mode != PricingMode.Fixed;

    /// <summary>
    /// Only a shop that types every price is asked for it when an item is added.
    /// </summary>
    public static bool AsksOnAdd(this PricingMode mode) => mode == PricingMode.Typed;

    /// <summary>
    /// Only "change" and "manual" give other modes. "auto", blank, null and anything unknown read
    /// as Fixed. Matching ignores case and surrounding spaces, so " Manual " reads as Typed.
    /// </summary>
    public static PricingMode Read(string? saved) => (saved ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "change" => PricingMode.Changeable,
        "manual" => PricingMode.Typed,
        _ => PricingMode.Fixed,
    };

    /// <summary>
    /// The word saved in settings; Read turns it back into a mode.
    /// </summary>
    public static string Store(this PricingMode mode) => mode switch
    {
        PricingMode.Changeable => "change",
        PricingMode.Typed => "manual",
        _ => "auto",
    };
}
