using IxroVio.Models;

namespace IxroVio.Services;

/// <summary>
/// One line of a stock-received spreadsheet, read and checked.
/// </summary>
/// <param name="Line">Row in the file, for the report.</param>
/// <param name="Given">The line exactly as the shop wrote it, for the report.</param>
/// <param name="Product">The product, or null if there is no usable match.</param>
/// <param name="Qty">How many came in.</param>
/// <param name="Rate">Purchase price per unit, or null to reuse the product's own.</param>
/// <param name="Expiry">Best-before date, or null.</param>
/// <param name="Problem">Why this line cannot be used yet, or null if it is fine.</param>
public sealed record StockInImportRow(
    int Line,
    string Given,
    ProductWithStock? Product,
    double Qty,
    double? Rate,
    DateTime? Expiry,
    string? Problem,
    string? NewBarcode = null,
    string? NewName    = null,
    double? SalePrice  = null,
    double? GstPct     = null)
{
    /// <summary>
    /// A matched product can still have a Problem, so IsMatch alone does not make a line usable.
    /// </summary>
    public bool IsMatch => Product is not null;

    /// <summary>
    /// A line that matches no product but brings a barcode of its own, so it
    /// can be added as a new product.
    /// </summary>
    public bool IsNewProduct => Product is null && NewBarcode is not null;

    /// <summary>
    /// A line needs no Problem and either a match or a barcode for a new product. A new product's
    /// name and prices are not checked here.
    /// </summary>
    public bool Usable => Problem is null && (IsMatch || IsNewProduct);
}
