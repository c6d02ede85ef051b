using IxroVio.Models;

namespace IxroVio.Data;

/// <summary>
/// The single place that translates between what a cashier types and what
/// the database stores (<c>qty × unit.factor</c> = base units). Every
/// screen converts through here so quantities only ever exist in base units
/// downstream.
/// </summary>
public static class UnitConversion
{
    public static double ToBase(double qty, Unit unit) => qty * unit.Factor;

    /// <summary>
    /// A zero factor would divide by zero, so the quantity is returned unchanged instead.
    /// </summary>
    public static double FromBase(double qtyBase, Unit unit) =>
        unit.Factor == 0 ? qtyBase : qtyBase / unit.Factor;

    /// <summary>Trim float noise: 2.0000000001 → "2", 1.3 → "1.3". Three decimals covers grams fine.</summary>
    public static string Format(double qty)
    {
        // Values within 1e-9 of a whole number print without decimals so float noise does not
        // show.
        if (Math.Abs(qty - Math.Round(qty)) < 1e-9) return Math.Round(qty).ToString("0");
        // Current culture decides the decimal separator here.
        return qty.ToString("0.###");
    }

    public static string WithUnit(double qty, Unit unit) => Format(qty) + " " + unit.Code;
}
