/*
 * Turns a sticker label into raw printer bytes and hands them to the Windows print queue,
 * returning null on success or a sentence the operator can read. Print checks the printer name and
 * barcode first, picks EAN-13 or Code 128 through Symbology, then Render builds every copy into
 * one byte buffer with Barcode, Ascii and Cut. The Esc command sequences frame each copy. Nothing
 * reaches RawPrinter until the checks pass, so a bad barcode never produces a half-printed job.
 */
using System.Globalization;
using System.Text;

namespace IxroVio.Services.Printing;

/// <summary>Prints tag stickers as ESC/POS text on the thermal printer.</summary>
public static class LabelPrinter
{
    /// <summary>
    /// Sends <paramref name="copies"/> stickers to the printer, or reports why it
    /// could not, so the page can tell the operator instead of crashing.
    /// </summary>
    public static string? Print(string printerName, StickerLabel label, int copies, int paperWidthMm)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return "No printer chosen. Pick one in Settings.";
        }

        // Only the ends are trimmed, so a code of just spaces counts as empty and is refused on
        // the next check.
        var code = label.Barcode.Trim();

        if (code.Length == 0)
        {
            return "That item has no barcode yet. Give it one first.";
        }

        // Null here means at least one character falls outside printable ASCII, and no job is
        // built.
        var symbology = Symbology(code);

        if (symbology is null)
        {
            return "That barcode has characters a printer cannot draw. Use digits, or letters and digits without spaces.";
        }

        try
        {
            // With copies of zero or less the loop in Render never runs, so only the init, feed
            // and cut bytes are sent.
            var bytes = Render(label, code, symbology.Value, copies, paperWidthMm);
            // A false result from Send becomes a message; true becomes null, which callers read as
            // success.
            return RawPrinter.Send(printerName, bytes, "Valvidor labels")
                ? null
                : "Windows would not accept the job. Is the printer switched on?";
        }
        catch (Exception error)
        {
            // Any exception from rendering or sending is reported as its message instead of
            // escaping to the page.
            return error.Message;
        }
    }

    /// <summary>12 or 13 digits print as EAN-13; any other printable ASCII as Code 128.</summary>
    private static Sym? Symbology(string code)
    {
        if (code.Length == 13 && code.All(char.IsDigit))
        {
            return Sym.Ean13;
        }

        // Twelve digits also map to EAN-13, and the code is passed on unchanged, without a digit
        // added here.
        if (code.Length == 12 && code.All(char.IsDigit))
        {
            return Sym.Ean13;
        }

        // Allowed characters run from space to tilde, so "AB-12" becomes Code 128 while "café"
        // returns null.
        if (!code.All(c => c >= ' ' && c <= '~'))
        {
            return null;
        }

        return Sym.Code128;
    }

    private static byte[] Render(StickerLabel label, string code, Sym symbology, int copies, int paperWidthMm)
    {
        var columns = ThermalPrinter.Columns(paperWidthMm);
        var bytes = new List<byte>();

        bytes.AddRange(Esc.Init);

        for (var copy = 0; copy < copies; copy++)
        {
            bytes.AddRange(Esc.CentreOn);
            // Names longer than the paper's column count are cut off rather than wrapped.
            bytes.AddRange(Ascii(Cut(label.Name, columns) + "\n"));
            bytes.AddRange(Esc.BarcodeHeight(60));
            bytes.AddRange(Esc.BarcodeWidth(2));
            bytes.AddRange(Esc.HriBelow);
            bytes.AddRange(Barcode(code, symbology));
            bytes.AddRange(Esc.DoubleHeightOn);
            // Invariant culture fixes the separators, so 1234.5 prints as "Rs 1,234.50" on any
            // machine.
            bytes.AddRange(Ascii("Rs " + label.Price.ToString("N2", CultureInfo.InvariantCulture) + "\n"));
            bytes.AddRange(Esc.DoubleHeightOff);

            if (label.ShopName.Length > 0)
            {
                bytes.AddRange(Ascii(Cut(label.ShopName, columns) + "\n"));
            }

            bytes.AddRange(Esc.CentreOff);
            bytes.AddRange(Esc.Feed);

            // Cuts go only between copies. The last copy gets the extra feed and cut after the
            // loop, so three copies give exactly three cuts.
            if (copy < copies - 1)
            {
                bytes.AddRange(Esc.Cut);
            }
        }

        bytes.AddRange(Esc.Feed);
        bytes.AddRange(Esc.Cut);

        return bytes.ToArray();
    }

    private static byte[] Barcode(string code, Sym symbology)
    {
        var bytes = new List<byte>();

        if (symbology == Sym.Ean13)
        {
            bytes.AddRange(new byte[] { 29, 107, 67, (byte)code.Length });
            bytes.AddRange(Ascii(code));
        }
        else
        {
            // Code set B, so letters keep their case.
            var data = "{B" + code;
            // The length byte counts the two set-selector characters too, so "AB12" is sent as
            // "{BAB12" with a length of 6.
            bytes.AddRange(new byte[] { 29, 107, 73, (byte)data.Length });
            bytes.AddRange(Ascii(data));
        }

        // A line feed after the barcode moves the price onto its own line.
        bytes.Add(10);
        return bytes.ToArray();
    }

    /// <summary>
    /// Characters outside ASCII in a name or shop name are sent as '?', because Encoding.ASCII
    /// replaces what it cannot encode.
    /// </summary>
    private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

    private static string Cut(string text, int columns) =>
        text.Length > columns ? text.Substring(0, columns) : text;

    /// <summary>
    /// Fixed command byte sequences, named for what Render uses them for; the height and width
    /// helpers take their values as single bytes.
    /// </summary>
    private static class Esc
    {
        public static byte[] BarcodeHeight(byte dots) => new byte[] { 29, 104, dots };

        public static byte[] BarcodeWidth(byte module) => new byte[] { 29, 119, module };

        public static readonly byte[] Init = { 27, 64 };
        public static readonly byte[] Feed = { 10, 10 };
        public static readonly byte[] Cut = { 29, 86, 66, 0 };
        public static readonly byte[] CentreOn = { 27, 97, 1 };
        public static readonly byte[] CentreOff = { 27, 97, 0 };
        public static readonly byte[] DoubleHeightOn = { 27, 33, 16 };
        public static readonly byte[] DoubleHeightOff = { 27, 33, 0 };
        public static readonly byte[] HriBelow = { 29, 72, 2 };
    }

    private enum Sym
    {
        Ean13 = 0,
        Code128 = 1,
    }
}
