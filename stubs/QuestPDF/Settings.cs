// Stand-in for the QuestPDF library (not served here): its settings, as PdfBillService sets them.
using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>Library-wide settings.</summary>
public static class Settings
{
    /// <summary>The licence the program declares; the stand-in only keeps it.</summary>
    public static LicenseType? License { get; set; }
}
