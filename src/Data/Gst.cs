using System.Collections.Generic;
using System.Linq;

namespace IxroVio.Data;

/// <summary>India's GST arithmetic: the slab catalogue, parsing a store's chosen rates, and deciding
/// inter-state treatment.</summary>
public static class Gst
{
    /// <summary>India's GST slabs — 0, 5, 12, 18 and 28 percent.</summary>
    public static readonly double[] Slabs = [0, 5, 12, 18, 28];

    /// <summary>The GST rates parsed from a comma-separated list, distinct and ascending within 0–100. An empty
    /// or all-invalid string falls back to every rate (<see cref="Slabs"/>) — a store that taxes must be able to
    /// tax.</summary>
    public static List<double> ParseRateOptions(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return [.. Slabs];

        // Entries that fail to parse become null and are dropped by the range test, since a null
        // never matches the pattern.
        List<double> parsed = [.. raw.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .Select(static s => double.TryParse(s, out double v) ? v : (double?)null)
            .Where(static v => v is >= 0 and <= 100)
            .Select(static v => v!.Value)
            .Distinct()
            .OrderBy(static v => v)];
        // A list where every entry was out of range or unreadable falls back to all slabs, the
        // same as an empty string.
        return parsed.Count > 0 ? parsed : [.. Slabs];
    }

    /// <summary>Decides inter-state treatment for a transaction — IGST versus CGST+SGST — by comparing the first
    /// two GSTIN digits (the state code) of the shop and the party. Either GSTIN absent or malformed yields
    /// `false` (intra-state): a cash walk-in buyer's blank GSTIN never manufactures an IGST line.</summary>
    public static bool IsInterState(string shopGstin, string partyGstin)
    {
        string? shop = StateCode(shopGstin);
        string? party = StateCode(partyGstin);
        // Both codes must be present and differ; equal codes or any missing code count as
        // intra-state.
        return shop is not null && party is not null && shop != party;
    }

    private static string? StateCode(string gstin)
    {
        string g = (gstin ?? string.Empty).Trim();
        // Fewer than two characters cannot hold a state code, so a blank GSTIN yields null rather
        // than a short substring.
        if (g.Length < 2) return null;
        string code = g[..2];
        // Only a two-digit numeric prefix counts as a state code; "AB..." yields null.
        return int.TryParse(code, out _) ? code : null;
    }
}
