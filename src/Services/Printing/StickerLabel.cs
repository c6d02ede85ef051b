namespace IxroVio.Services.Printing;

/// <summary>What goes on one small barcode label.</summary>
/// <remarks>
/// The label prints the selling <see cref="Price"/>.
/// </remarks>
public sealed record StickerLabel(
    string Name,
    string Barcode,
    double Price,
    string ShopName);
