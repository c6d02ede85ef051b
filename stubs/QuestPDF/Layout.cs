// Stand-in for the QuestPDF library (not served here): the layout elements behind its builders, drawn with
// PdfSharpCore.
using PdfSharpCore.Drawing;
using PdfSharpCore.Utils;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

/// <summary>The page being drawn and the text style its content starts from.</summary>
internal sealed class Canvas(TextStyle style)
{
    public TextStyle Style { get; } = style;
    public XGraphics Graphics { get; set; } = null!;
}

/// <summary>Something laid out in a box: measured, then drawn at the place and size it is given.</summary>
internal interface IElement
{
    /// <summary>The width it takes when nothing limits it.</summary>
    double Width(Canvas canvas);
    double Height(Canvas canvas, double width);
    void Draw(Canvas canvas, double x, double y, double width, double height);
}

/// <summary>A slot that holds one element, or nothing (no size).</summary>
internal sealed class Slot : IContainer, IElement
{
    public IElement? Child { get; private set; }

    private T Put<T>(T element) where T : IElement
    {
        Child = element;
        return element;
    }

    public IContainer PaddingTop(float value) => Put(new Frame(value, 0, 0, false, false)).Inner;
    public IContainer PaddingLeft(float value) => Put(new Frame(0, value, 0, false, false)).Inner;
    public IContainer PaddingVertical(float value) => Put(new Frame(value, 0, value, false, false)).Inner;
    public IContainer AlignCenter() => Put(new Frame(0, 0, 0, true, false)).Inner;
    public IContainer AlignMiddle() => Put(new Frame(0, 0, 0, false, true)).Inner;
    public void Column(Action<ColumnDescriptor> build) => build(Put(new ColumnDescriptor()));
    public void Row(Action<RowDescriptor> build) => build(Put(new RowDescriptor()));
    public TextDescriptor Text(string text) => Put(new TextDescriptor(text));
    public void Image(byte[] image) => Put(new Picture(image));
    public void LineHorizontal(float thickness) => Put(new Line(thickness));

    public double Width(Canvas canvas) => Child?.Width(canvas) ?? 0;
    public double Height(Canvas canvas, double width) => Child?.Height(canvas, width) ?? 0;
    public void Draw(Canvas canvas, double x, double y, double width, double height) =>
        Child?.Draw(canvas, x, y, width, height);
}

/// <summary>Padding (top, left, bottom) around a slot, and its centring across or down.</summary>
internal sealed class Frame(float top, float left, float bottom, bool centre, bool middle) : IElement
{
    public Slot Inner { get; } = new();

    private double InnerWidth(Canvas canvas, double width) =>
        centre ? Math.Min(Inner.Width(canvas), width - left) : width - left;

    public double Width(Canvas canvas) => left + Inner.Width(canvas);

    public double Height(Canvas canvas, double width) =>
        top + bottom + Inner.Height(canvas, InnerWidth(canvas, width));

    public void Draw(Canvas canvas, double x, double y, double width, double height)
    {
        var innerWidth = InnerWidth(canvas, width);
        var innerHeight = Inner.Height(canvas, innerWidth);
        x += left + (centre ? (width - left - innerWidth) / 2 : 0);
        y += top + (middle ? (height - top - bottom - innerHeight) / 2 : 0);
        Inner.Draw(canvas, x, y, innerWidth, innerHeight);
    }
}

/// <summary>An image scaled to the width of its slot, keeping its shape.</summary>
internal sealed class Picture(byte[] bytes) : IElement
{
    private readonly XImage _image = XImage.FromStream(() => new MemoryStream(bytes));

    public double Width(Canvas canvas) => _image.PointWidth;
    public double Height(Canvas canvas, double width) => width * _image.PixelHeight / _image.PixelWidth;
    public void Draw(Canvas canvas, double x, double y, double width, double height) =>
        canvas.Graphics.DrawImage(_image, x, y, width, Height(canvas, width));
}

/// <summary>A black line across its slot.</summary>
internal sealed class Line(float thickness) : IElement
{
    public double Width(Canvas canvas) => 0;
    public double Height(Canvas canvas, double width) => thickness;
    public void Draw(Canvas canvas, double x, double y, double width, double height) =>
        canvas.Graphics.DrawLine(new XPen(XColors.Black, thickness), x, y + thickness / 2, x + width, y + thickness / 2);
}

/// <summary>
/// Finds the font file for a family; a family the machine lacks (the bill asks for Calibri) falls back
/// to a sans family that it has.
/// </summary>
internal sealed class FallbackFonts : FontResolver
{
    private static readonly string[] Fallbacks = ["DejaVu Sans", "Liberation Sans", "Arial"];

    public FallbackFonts() => NullIfFontNotFound = true;

    public override PdfSharpCore.Fonts.FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
        base.ResolveTypeface(familyName, isBold, isItalic)
        ?? Fallbacks.Select(f => base.ResolveTypeface(f, isBold, isItalic)).First(f => f is not null);
}
