// Stand-in for the QuestPDF library (not served here): the types PdfBillService names from QuestPDF.Infrastructure.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

/// <summary>The licence a program declares.</summary>
public enum LicenseType { Community }

/// <summary>The unit a size or margin is given in.</summary>
public enum Unit { Millimetre }

/// <summary>A document being built: pages are added to it.</summary>
public interface IDocumentContainer
{
    /// <summary>Adds a page, laid out by <paramref name="build"/>.</summary>
    void Page(Action<PageDescriptor> build);
}

/// <summary>A slot for one element; the layout calls return the slot inside them.</summary>
public interface IContainer
{
    IContainer PaddingTop(float value);
    IContainer PaddingLeft(float value);
    IContainer PaddingVertical(float value);
    /// <summary>Centres the content across the width, at its own width.</summary>
    IContainer AlignCenter();
    /// <summary>Centres the content down the height it is given.</summary>
    IContainer AlignMiddle();
    /// <summary>Items stacked top to bottom.</summary>
    void Column(Action<ColumnDescriptor> build);
    /// <summary>Items side by side, sharing the width.</summary>
    void Row(Action<RowDescriptor> build);
    TextDescriptor Text(string text);
    /// <summary>An image (PNG or JPEG bytes) as wide as the slot.</summary>
    void Image(byte[] image);
    /// <summary>A line across the slot, <paramref name="thickness"/> points thick.</summary>
    void LineHorizontal(float thickness);
}

/// <summary>The font size and family text takes unless it says otherwise.</summary>
public sealed class TextStyle
{
    internal float Size { get; init; } = 12;
    internal string Family { get; init; } = "Arial";

    public TextStyle FontSize(float size) => new() { Size = size, Family = Family };
    public TextStyle FontFamily(string family) => new() { Size = Size, Family = family };
}
