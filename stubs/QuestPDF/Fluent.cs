// Stand-in for the QuestPDF library (not served here): the builders PdfBillService calls from QuestPDF.Fluent,
// drawn with PdfSharpCore.
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

/// <summary>A document: its pages, written out as one PDF.</summary>
public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> _pages = [];

    static Document() => GlobalFontSettings.FontResolver = new FallbackFonts();

    public static Document Create(Action<IDocumentContainer> build)
    {
        var document = new Document();
        build(document);
        return document;
    }

    public void Page(Action<PageDescriptor> build)
    {
        var page = new PageDescriptor();
        build(page);
        _pages.Add(page);
    }

    /// <summary>Lays out every page and saves the PDF to <paramref name="path"/>.</summary>
    public void GeneratePdf(string path)
    {
        using var pdf = new PdfDocument();
        foreach (var page in _pages) page.Draw(pdf);
        pdf.Save(path);
    }
}

/// <summary>One page: its size, margin, default text and content.</summary>
public sealed class PageDescriptor
{
    private PageSize _size = new(210, 297, Unit.Millimetre);
    private float _margin;
    private TextStyle _style = new();
    private readonly Slot _content = new();

    public void Size(PageSize size) => _size = size;
    public void Margin(float value, Unit unit) => _margin = value.Points(unit);
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => _style = style(_style);
    public IContainer Content() => _content;

    /// <summary>
    /// Draws the content top to bottom inside the margin. A content that is a column goes on to a
    /// further sheet where its next item no longer fits; anything else is one block.
    /// </summary>
    internal void Draw(PdfDocument pdf)
    {
        var canvas = new Canvas(_style);
        var width = _size.Width - 2 * _margin;
        var (items, spacing) = _content.Child is ColumnDescriptor column
            ? (column.Items, column.Gap) : ([_content], 0);
        var y = Sheet(pdf, canvas);
        foreach (var item in items)
        {
            var height = item.Height(canvas, width);
            if (y + height > _size.Height - _margin && y > _margin) y = Sheet(pdf, canvas);
            item.Draw(canvas, _margin, y, width, height);
            y += height + spacing;
        }
        canvas.Graphics.Dispose();
    }

    /// <summary>Starts a new sheet of this page's size and gives the top of its content.</summary>
    private double Sheet(PdfDocument pdf, Canvas canvas)
    {
        var sheet = pdf.AddPage();
        sheet.Width = XUnit.FromPoint(_size.Width);
        sheet.Height = XUnit.FromPoint(_size.Height);
        canvas.Graphics?.Dispose();
        canvas.Graphics = XGraphics.FromPdfPage(sheet);
        return _margin;
    }
}

/// <summary>Items stacked top to bottom, <see cref="Spacing"/> points apart.</summary>
public sealed class ColumnDescriptor : IElement
{
    internal List<Slot> Items { get; } = [];
    internal float Gap { get; private set; }

    public void Spacing(float value) => Gap = value;

    public IContainer Item()
    {
        var item = new Slot();
        Items.Add(item);
        return item;
    }

    double IElement.Width(Canvas canvas) => Items.Select(i => i.Width(canvas)).DefaultIfEmpty().Max();

    double IElement.Height(Canvas canvas, double width) =>
        Items.Sum(i => i.Height(canvas, width)) + Gap * Math.Max(0, Items.Count - 1);

    void IElement.Draw(Canvas canvas, double x, double y, double width, double height)
    {
        foreach (var item in Items)
        {
            var itemHeight = item.Height(canvas, width);
            item.Draw(canvas, x, y, width, itemHeight);
            y += itemHeight + Gap;
        }
    }
}

/// <summary>
/// Items side by side: constant items take their size, auto items their content's width, and
/// relative items share what is left.
/// </summary>
public sealed class RowDescriptor : IElement
{
    private enum Kind { Constant, Auto, Relative }

    private readonly List<(Kind Kind, float Size, Slot Slot)> _items = [];

    public IContainer ConstantItem(float size) => Add(Kind.Constant, size);
    public IContainer AutoItem() => Add(Kind.Auto, 0);
    public IContainer RelativeItem() => Add(Kind.Relative, 0);

    private Slot Add(Kind kind, float size)
    {
        var slot = new Slot();
        _items.Add((kind, size, slot));
        return slot;
    }

    /// <summary>Each item's width; the relative items share the width left over equally.</summary>
    private double[] Widths(Canvas canvas, double width)
    {
        var widths = _items.Select(i => i.Kind == Kind.Auto ? i.Slot.Width(canvas) : i.Size).ToArray();
        var relative = _items.Count(i => i.Kind == Kind.Relative);
        var share = Math.Max(0, width - widths.Sum()) / Math.Max(1, relative);
        for (var k = 0; k < widths.Length; k++)
            if (_items[k].Kind == Kind.Relative) widths[k] = share;
        return widths;
    }

    double IElement.Width(Canvas canvas) =>
        _items.Sum(i => i.Kind == Kind.Constant ? i.Size : i.Slot.Width(canvas));

    double IElement.Height(Canvas canvas, double width)
    {
        var widths = Widths(canvas, width);
        return _items.Select((i, k) => i.Slot.Height(canvas, widths[k])).DefaultIfEmpty().Max();
    }

    void IElement.Draw(Canvas canvas, double x, double y, double width, double height)
    {
        var widths = Widths(canvas, width);
        for (var k = 0; k < _items.Count; k++)
        {
            _items[k].Slot.Draw(canvas, x, y, widths[k], height);
            x += widths[k];
        }
    }
}

/// <summary>A run of text, wrapped at spaces to the width it is given.</summary>
public sealed class TextDescriptor : IElement
{
    private readonly string _text;
    private float? _size;
    private bool _bold;

    internal TextDescriptor(string text) => _text = text;

    public TextDescriptor FontSize(float size)
    {
        _size = size;
        return this;
    }

    public TextDescriptor Bold()
    {
        _bold = true;
        return this;
    }

    /// <summary>PdfSharpCore has only regular and bold faces, so semi-bold is drawn bold.</summary>
    public TextDescriptor SemiBold() => Bold();

    private XFont Font(Canvas canvas) =>
        new(canvas.Style.Family, _size ?? canvas.Style.Size, _bold ? XFontStyle.Bold : XFontStyle.Regular);

    private IEnumerable<string> Lines(Canvas canvas, XFont font, double width)
    {
        foreach (var paragraph in _text.Split('\n'))
        {
            // Null until the first word, so leading spaces (an indent) are kept.
            string? line = null;
            foreach (var word in paragraph.Split(' '))
            {
                var longer = line is null ? word : line + " " + word;
                if (line?.Trim().Length > 0 && canvas.Graphics.MeasureString(longer, font).Width > width)
                {
                    yield return line;
                    longer = word;
                }
                line = longer;
            }
            yield return line ?? "";
        }
    }

    double IElement.Width(Canvas canvas)
    {
        var font = Font(canvas);
        return _text.Split('\n').Max(p => canvas.Graphics.MeasureString(p, font).Width);
    }

    double IElement.Height(Canvas canvas, double width)
    {
        var font = Font(canvas);
        return Lines(canvas, font, width).Count() * font.GetHeight();
    }

    void IElement.Draw(Canvas canvas, double x, double y, double width, double height)
    {
        var font = Font(canvas);
        foreach (var line in Lines(canvas, font, width))
        {
            canvas.Graphics.DrawString(line, font, XBrushes.Black, x, y, XStringFormats.TopLeft);
            y += font.GetHeight();
        }
    }
}
