namespace IxroVio.Data;

/// <summary>
/// The GST state codes: the two digits a GSTIN starts with name the state it is registered in.
/// </summary>
public static class GstStates
{
    private static readonly Dictionary<string, string> Names = new()
    {
        ["01"] = "Jammu and Kashmir", ["02"] = "Himachal Pradesh", ["03"] = "Punjab", ["04"] = "Chandigarh",
        ["05"] = "Uttarakhand", ["06"] = "Haryana", ["07"] = "Delhi", ["08"] = "Rajasthan",
        ["09"] = "Uttar Pradesh", ["10"] = "Bihar", ["11"] = "Sikkim", ["12"] = "Arunachal Pradesh",
        ["13"] = "Nagaland", ["14"] = "Manipur", ["15"] = "Mizoram", ["16"] = "Tripura",
        ["17"] = "Meghalaya", ["18"] = "Assam", ["19"] = "West Bengal", ["20"] = "Jharkhand",
        ["21"] = "Odisha", ["22"] = "Chhattisgarh", ["23"] = "Madhya Pradesh", ["24"] = "Gujarat",
        ["25"] = "Daman and Diu", ["26"] = "Dadra and Nagar Haveli and Daman and Diu", ["27"] = "Maharashtra",
        ["28"] = "Andhra Pradesh (old)", ["29"] = "Karnataka", ["30"] = "Goa", ["31"] = "Lakshadweep",
        ["32"] = "Kerala", ["33"] = "Tamil Nadu", ["34"] = "Puducherry", ["35"] = "Andaman and Nicobar Islands",
        ["36"] = "Telangana", ["37"] = "Andhra Pradesh", ["38"] = "Ladakh", ["97"] = "Other Territory",
        ["99"] = "Centre Jurisdiction",
    };

    /// <summary>The state code a GSTIN (or a bare code) starts with, or null when it names no state.</summary>
    public static string? Code(string gstinOrState)
    {
        var text = (gstinOrState ?? string.Empty).Trim();
        return text.Length >= 2 && Names.ContainsKey(text[..2]) ? text[..2] : null;
    }

    /// <summary>"27-Maharashtra" for a Maharashtra GSTIN; blank when no state can be told.</summary>
    public static string PlaceOfSupply(string gstinOrState) =>
        Code(gstinOrState) is { } code ? $"{code}-{Names[code]}" : string.Empty;
}
