namespace IxroVio.Models;

/// <summary>
/// Turns enum values into the camel-case words used in storage and over the wire
/// (sale, return) and back again.
/// </summary>
public static class EnumText
{
    /// <summary>
    /// Only the first letter is lowered, so PricingMode.Changeable becomes "changeable". An enum
    /// member's name is never empty, so name[0] is always present.
    /// </summary>
    public static string Name<T>(T value) where T : struct, Enum
    {
        var name = value.ToString();
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    public static T Parse<T>(string? text, T fallback) where T : struct, Enum
    {
        // Blank or whitespace text gives the fallback without scanning the values.
        if (string.IsNullOrWhiteSpace(text))
        {
            return fallback;
        }

        foreach (var value in Enum.GetValues<T>())
        {
            // Matching ignores case, so "SALE" and "Sale" both read as the value whose name is
            // "sale".
            if (string.Equals(Name(value), text, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        return fallback;
    }
}
