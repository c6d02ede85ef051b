namespace IxroVio.Data;

/// <summary>
/// The optional fields on a product record, each with a key, a label and a
/// short explanation.
///
/// Name, sell price and stock are not listed: they are always on.
/// </summary>
public sealed record ProductField(string Key, string Label, string Blurb)
{
    public static readonly ProductField Category = new("category", "Category", "Which shelf it is filed under.");
    public static readonly ProductField LowStock = new("lowStock", "Warn me below", "The item turns amber in the stock list once it drops to this.");
    public static readonly ProductField Mrp = new("mrp", "MRP", "The printed price, when it is different from yours.");
    public static readonly ProductField PackSize = new("packSize", "Pack size", "e.g. 30 ml, 500 g, box of 12.");
    public static readonly ProductField Rack = new("rack", "Rack", "Where it sits, so somebody can be sent to fetch it.");
    /// <summary>
    /// The key strings are what gets stored in the setting, so renaming one makes saved choices for
    /// that field drop out on the next read.
    /// </summary>
    public static readonly ProductField Hsn = new("hsn", "HSN code", "Needed on a GST bill once your turnover crosses the limit for it.");
    public static readonly ProductField Sku = new("sku", "SKU", "Your own code for it, if you keep one.");
    public static readonly ProductField Icon = new("icon", "Tile icon", "The emoji on the quick-pick tile.");
    public static readonly ProductField Expiry = new("expiry", "Expiry and manufacture dates", "For anything with a date on the packet.");

    /// <summary>In the order they appear on a product, so the toggles read the same way.</summary>
    public static readonly IReadOnlyList<ProductField> All =
    [
        Category, LowStock, Mrp, PackSize, Rack, Hsn, Sku, Icon, Expiry,
    ];

    /// <summary>
    /// Compares keys with ordinal, case-sensitive equality, so "MRP" does not match "mrp".
    /// </summary>
    public static ProductField? FromKey(string key) => All.FirstOrDefault(f => f.Key == key);
}

/// <summary>
/// Which optional fields a dealer has switched off, stored as named keys,
/// comma separated, under one setting. Unknown keys are dropped when read.
/// </summary>
public sealed class HiddenProductFields
{
    private readonly HashSet<string> _hidden;

    private HiddenProductFields(HashSet<string> hidden) => _hidden = hidden;

    /// <summary>
    /// A new instance each time, so changes made with WithField never leak into a shared empty
    /// value.
    /// </summary>
    public static HiddenProductFields None => new(new HashSet<string>());

    public static HiddenProductFields Parse(string? raw)
    {
        var hidden = new HashSet<string>();
        // Null or empty input gives nothing hidden; blanks from doubled commas are skipped, and a
        // duplicate key is stored once.
        foreach (string key in (raw ?? string.Empty)
                     .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                     .Where(k => ProductField.FromKey(k) is not null))
            hidden.Add(key);
        return new HiddenProductFields(hidden);
    }

    /// <summary>Sorted, so what is written does not change order between saves.</summary>
    public string Stored => string.Join(",", _hidden.OrderBy(k => k, StringComparer.Ordinal));

    public bool Shows(ProductField field) => !_hidden.Contains(field.Key);

    public bool Hides(ProductField field) => _hidden.Contains(field.Key);

    public int HiddenCount => _hidden.Count;

    /// <summary>
    /// Returns a copy and leaves this instance unchanged; showing a field that is already shown, or
    /// hiding one already hidden, changes nothing.
    /// </summary>
    public HiddenProductFields WithField(ProductField field, bool shown)
    {
        var next = new HashSet<string>(_hidden);
        if (shown) next.Remove(field.Key);
        else next.Add(field.Key);
        return new HiddenProductFields(next);
    }

    /// <summary>
    /// The setting name carries a version suffix; a different suffix reads as a separate setting
    /// and starts with nothing hidden.
    /// </summary>
    public static HiddenProductFields Read(AppDatabase db) => Parse(db.GetSetting("hidden_product_fields_v1"));

    public void Save(AppDatabase db) => db.SetSetting("hidden_product_fields_v1", Stored);
}
