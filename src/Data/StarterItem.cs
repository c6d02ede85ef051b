using System.Text.Json.Serialization;

namespace IxroVio.Data;

/// <summary>
/// JSON names are camelCase and fixed by these attributes, so renaming a property does not change
/// the file format.
/// </summary>
public sealed record StarterCategory(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("emoji")] string Emoji);

/// <summary>
/// One stock item of a pack. Names carry "Name|मराठी" verbatim; splitting the string here would
/// fork the convention instead of reusing it.
/// </summary>
public sealed record StarterItem(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("emoji")] string Emoji,
    [property: JsonPropertyName("unitCode")] string UnitCode,
    [property: JsonPropertyName("salePrice")] double SalePrice,
    [property: JsonPropertyName("purchasePrice")] double PurchasePrice,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("stock")] double Stock,
    [property: JsonPropertyName("packSize")] string PackSize,
    [property: JsonPropertyName("hsn")] string Hsn,
    [property: JsonPropertyName("barcode")] string Barcode);
