// Stand-in for the QuestPDF library (not served here): the page size PdfBillService names from QuestPDF.Helpers.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

/// <summary>A page's width and height, kept in points.</summary>
public sealed class PageSize
{
    internal float Width { get; }
    internal float Height { get; }

    public PageSize(float width, float height, Unit unit) : this(width.Points(unit), height.Points(unit)) { }
    private PageSize(float width, float height) { Width = width; Height = height; }

    /// <summary>The same size stood upright: the shorter side across.</summary>
    public PageSize Portrait() => new(Math.Min(Width, Height), Math.Max(Width, Height));
}

internal static class Units
{
    /// <summary>A length in points (1/72 inch); millimetres are the one unit the bill uses.</summary>
    internal static float Points(this float value, Unit unit) => value * 72 / 25.4f;
}
