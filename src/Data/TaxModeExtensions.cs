using IxroVio.Models;

namespace IxroVio.Data;

/// <summary>
/// Stored names and display strings for the "prices include tax" switch.
/// </summary>
public static class TaxModeExtensions
{
    // Unknown or empty reads as exclusive.
    public static TaxMode FromName(string? name) => string.Equals(name, "inclusive", StringComparison.OrdinalIgnoreCase)
        ? TaxMode.Inclusive
        : TaxMode.Exclusive;

    /// <summary>
    /// Gives the same lowercase names that FromName reads back, so a round trip keeps the value.
    /// </summary>
    public static string ToName(this TaxMode mode) => mode == TaxMode.Inclusive ? "inclusive" : "exclusive";

    public static string Label(this TaxMode mode) => mode == TaxMode.Inclusive
        ? "Price already includes tax"
        : "Tax on top of the price";

    /// <summary>
    /// Both examples use 18% tax: 100 plus 18 makes 118.
    /// </summary>
    public static string Blurb(this TaxMode mode) => mode == TaxMode.Inclusive
        ? "The packet says ₹118 and the customer pays ₹118. Usual for MRP goods — medicines, packaged food."
        : "You quote ₹100 and the bill says ₹118. Usual for wholesale and for anything sold at your own rate.";

    /// The note printed on the bill about how tax relates to the prices.
    public static string BillNote(this TaxMode mode) =>
        mode == TaxMode.Inclusive ? "Tax included in the prices above" : "Tax added";
}
