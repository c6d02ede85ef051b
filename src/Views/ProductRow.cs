using System.Windows;
using System.Windows.Controls;
using IxroVio.Models;

namespace IxroVio.Views;

/// <summary>One product laid out for the products list.</summary>
public sealed record ProductRow(
    string Icon, int ItemNo, string Name, string PackSize, string Rate, string Mrp,
    string Hsn, string Barcode, string Rack, string Expiry, string StockText, int Id);
