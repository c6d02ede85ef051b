/*
 * Converts between DateTime values and Unix seconds in UTC, the single stored time base.
 */
namespace IxroVio.Data;

/// <summary>One time base: Unix seconds in UTC.</summary>
public static class Clock
{
    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Local or unspecified values are shifted to UTC before conversion.
    /// </summary>
    public static long From(DateTime value) =>
        new DateTimeOffset(value.ToUniversalTime()).ToUnixTimeSeconds();

    public static DateTime ToLocal(long unixSeconds) =>
        DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime;
}
