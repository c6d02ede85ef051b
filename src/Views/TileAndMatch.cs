using IxroVio.Models;

namespace IxroVio.Views;

/// <summary>
/// A tile on the counter's grid of products.
/// </summary>
public sealed record Tile(string Number, string Icon, string Name, string Price, string Stock, int Id);

/// One row in the drop-down of products that match what the cashier has typed.
public sealed record Match(string Number, string Icon, string Name, string Sub, string Right, ProductWithStock Row);
