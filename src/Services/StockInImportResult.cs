using System.Linq;

namespace IxroVio.Services;

/// <summary>
/// The lines read from a stock-in file, or the reason the file could not be read.
/// </summary>
public sealed record StockInImportResult(IReadOnlyList<StockInImportRow> Rows, string? Failure)
{
    /// <summary>
    /// Good and Bad always add up to Rows.Count; a failed file has zero of each.
    /// </summary>
    public int Good => Rows.Count(r => r.Usable);
    public int Bad => Rows.Count(r => !r.Usable);
}
