using System.Windows;
using System.Windows.Controls;
using IxroVio.Data;
using IxroVio.Models;
using Brushes = System.Windows.Media.Brushes;

namespace IxroVio.Views;

/// <summary>One line in the sheet of products being added at once.</summary>
public sealed class BulkRow
{
    public string Name { get; set; } = string.Empty;
    public string Price { get; set; } = string.Empty;
    public string Stock { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;

    /// <summary>
    /// True when all four cells are empty or only whitespace; such lines are to be skipped rather
    /// than read as a product.
    /// </summary>
    public bool Blank => (Name + Price + Stock + Barcode).Trim().Length == 0;

    /// <summary>Set when this line stands for a product that already exists.</summary>
    public int? ExistingProductId { get; set; }
}
