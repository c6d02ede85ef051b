using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.Text;
using IxroVio.Data;

namespace IxroVio.Services.Printing;

/// <summary>
/// Prints bills on a thermal printer.
/// Rather than painting a bitmap, this writes TEXT plus the printer's
/// own ESC/POS commands (bold, double height, QR, cut), so a job is a
/// few hundred bytes and is handed to the printer as raw data.
/// </summary>
public static class ThermalPrinter
{
    /// <summary>Characters one line will hold. 80 mm paper holds 48 at
    /// the default face; 58 mm holds 32.</summary>
    public static int Columns(int paperWidthMm) => paperWidthMm >= 80 ? 48 : 32;

    /// <summary>Names of printers Windows offers.</summary>
    public static IReadOnlyList<string> InstalledPrinters()
    {
        var names = new List<string>();
        foreach (string name in PrinterSettings.InstalledPrinters)
            if (name != null) names.Add(name);
        return names;
    }

    /// <summary>Print a bill. Returns null on success, or a plain
    /// English reason the cashier can act on.</summary>
    public static string? Print(string printerName, BillDocument bill, int paperWidthMm)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            return "No printer chosen. Pick one in Settings.";
        try
        {
            // Columns decides every layout width below, so a wrong paper width only misaligns the
            // text; it never fails the job. 80 mm or more gives 48 columns, anything smaller gives
            // 32.
            var bytes = Render(bill, Columns(paperWidthMm));
            // A false return from Send means Windows refused the job. Any exception's message is
            // passed back as the reason instead, so Print never throws to the cashier.
            return RawPrinter.Send(printerName, bytes, "Valvidor bill " + bill.InvoiceNo)
                ? null : "Windows would not accept the job. Is the printer switched on?";
        }
        catch (System.Exception ex) { return ex.Message; }
    }

    /// <summary>Tiny slip so the printer setup can be tested without
    /// ringing through a real order.</summary>
    public static string? TestPrint(string printerName, int paperWidthMm)
    {
        var cols = Columns(paperWidthMm);
        var b = new StringBuilder();
        b.Append(Centre("VALVIDOR", cols)).Append('\n');
        b.Append(Centre("test print", cols)).Append('\n');
        b.Append(new string('-', cols)).Append('\n');
        b.Append(Row("Paper", $"{paperWidthMm} mm", cols)).Append('\n');
        b.Append(Row("Characters", cols.ToString(), cols)).Append('\n');
        b.Append(Row("Printed", System.DateTime.Now.ToString("dd/MM/yy h:mm tt"), cols)).Append('\n');
        b.Append(new string('-', cols)).Append('\n');
        b.Append(Ruler(cols)).Append('\n');
        try
        {
            // Wrap prefixes ESC @ and appends the feed and cut. The test slip is therefore framed
            // like a real bill, with no QR.
            var wrapped = Wrap(b.ToString());
            return RawPrinter.Send(printerName, wrapped, "Valvidor test")
                ? null : "Windows would not accept the job. Is the printer switched on?";
        }
        catch (System.Exception ex) { return ex.Message; }
    }

    /// <summary>The exact bill as it will print, for an on-screen
    /// preview. No printer needed.</summary>
    public static string Preview(BillDocument bill, int columns)
        => Body(bill, columns).Replace(Esc.DoubleHeightOn, string.Empty)
                              .Replace(Esc.DoubleHeightOff, string.Empty);

    /// <summary>The bill, followed by the UPI pay QR when the bill has
    /// one.</summary>
    private static byte[] Render(BillDocument bill, int columns)
        => Wrap(Body(bill, columns), QrBlock(bill, columns));

    /// <summary>The code is drawn BY THE PRINTER from its own QR
    /// commands, so the job stays small.</summary>
    private static byte[] QrBlock(BillDocument bill, int columns)
    {
        var upi = bill.UpiLinkOrNull;
        if (upi is null) return System.Array.Empty<byte>();

        // What is still owed when part of the bill went on credit.
        double pay = bill.Due > 0 ? bill.Due : bill.Total;

        var bytes = new List<byte>();
        bytes.AddRange(Encoding.ASCII.GetBytes(
            Centre("Scan to pay by UPI", columns) + "\n"
            + Centre(Money(pay) + " to " + bill.UpiId, columns) + "\n"));
        // Centring is switched on only around the QR and switched back to left afterwards. Text
        // that follows the block is not left centred.
        bytes.AddRange(Esc.AlignCentre);
        bytes.AddRange(Esc.QrModel);
        // Six dots per module. A larger value makes a wider code on 58 mm paper.
        bytes.AddRange(Esc.QrModuleSize(6));
        bytes.AddRange(Esc.QrErrorCorrection);
        // The model, size and error correction commands are sent before the data is stored and
        // printed.
        bytes.AddRange(Esc.QrStore(upi));
        bytes.AddRange(Esc.QrPrint);
        bytes.AddRange(Esc.AlignLeft);
        return bytes.ToArray();
    }

    private static string Body(BillDocument bill, int columns)
    {
        var b = new StringBuilder();
        b.Append(Centre(bill.ShopName.ToUpperInvariant(), columns)).Append('\n');
        if (bill.ShopAddress.Length > 0) b.Append(CentreWrapped(bill.ShopAddress, columns));
        if (bill.ShopPhone.Length > 0) b.Append(Centre(bill.ShopPhone, columns)).Append('\n');
        if (!string.IsNullOrWhiteSpace(bill.Gstin))
            b.Append(Centre("GSTIN " + bill.Gstin, columns)).Append('\n');
        b.Append(new string('-', columns)).Append('\n');

        b.Append(Row(bill.InvoiceNo, bill.Date.ToString("dd/MM/yy h:mm tt"), columns)).Append('\n');
        if (!string.IsNullOrWhiteSpace(bill.CustomerName))
            b.Append(Cut(bill.CustomerName, columns)).Append('\n');
        b.Append(new string('-', columns)).Append('\n');

        foreach (var line in bill.Lines)
        {
            b.Append(Cut(line.Name, columns)).Append('\n');
            var qty = Number(line.Qty);
            if (line.UnitCode.Length > 0) qty += " " + line.UnitCode;
            b.Append(Row($"  {qty} x {Money(line.Rate)}", Money(line.Total), columns)).Append('\n');
        }
        b.Append(new string('-', columns)).Append('\n');

        // 0.004 is below half a paisa. Floating-point residue would otherwise print a "Rs 0.00"
        // line.
        if (bill.Discount > 0.004)
        {
            b.Append(Row("Subtotal", Money(bill.Subtotal), columns)).Append('\n');
            b.Append(Row("Discount", "-" + Money(bill.Discount), columns)).Append('\n');
        }
        // GST lines appear only when something on the bill carries tax,
        // so an ordinary order stays a short slip.
        if (bill.Tax > 0.004)
        {
            b.Append(Row("Taxable value", Money(bill.Taxable), columns)).Append('\n');
            foreach (var slab in bill.TaxSlabs)
            {
                if (bill.InterState)
                    b.Append(Row("IGST " + Pct(slab.RatePct) + "%", Money(slab.Tax), columns)).Append('\n');
                else
                {
                    // Within the state the slab rate is split evenly: an 18% slab prints CGST 9%
                    // and SGST 9%, each with slab.Half.
                    b.Append(Row("CGST " + Pct(slab.RatePct / 2) + "%", Money(slab.Half), columns)).Append('\n');
                    b.Append(Row("SGST " + Pct(slab.RatePct / 2) + "%", Money(slab.Half), columns)).Append('\n');
                }
            }
            // A bill can carry tax with no breakdown at all.
            if (bill.TaxSlabs.Count == 0)
                b.Append(Row("Tax", Money(bill.Tax), columns)).Append('\n');
        }
        if (System.Math.Abs(bill.RoundOff) > 0.004)
            b.Append(Row("Round off", Money(bill.RoundOff), columns)).Append('\n');

        var total = Row("TOTAL", Money(bill.Total), columns);
        // The double-height codes sit inside the text string, so Preview must strip exactly these
        // two strings to show the bill.
        b.Append(Esc.DoubleHeightOn).Append(total).Append(Esc.DoubleHeightOff).Append('\n');

        if (bill.PaymentMode.Length > 0)
            b.Append(Row("Paid (" + bill.PaymentMode + ")", Money(bill.Paid), columns)).Append('\n');
        if (bill.Due > 0.004)
            b.Append(Row("ON CREDIT", Money(bill.Due), columns)).Append('\n');

        b.Append(new string('-', columns)).Append('\n');
        b.Append(Centre(bill.Footer.Length > 0 ? bill.Footer : "Thank you, visit again", columns)).Append('\n');
        return b.ToString();
    }

    private static byte[] Wrap(string body, byte[]? extra = null)
    {
        var bytes = new List<byte>();
        // ESC @ resets any bold, height or alignment left over from an earlier job before the text
        // starts.
        bytes.AddRange(Esc.Init);
        // Encoding.ASCII turns any non-ASCII character, such as the rupee sign or Indian script,
        // into '?'. That is why Money writes "Rs".
        bytes.AddRange(Encoding.ASCII.GetBytes(body));
        // The QR follows the bill text, before the feed and cut.
        if (extra != null && extra.Length > 0) bytes.AddRange(extra);
        // Four line feeds push the last printed line past the cutter before GS V cuts the paper.
        bytes.AddRange(Esc.Feed);
        bytes.AddRange(Esc.Cut);
        return bytes.ToArray();
    }

    /// <summary>Money and quantities use the invariant culture so the
    /// slip reads the same on every machine.</summary>
    private static string Pct(double v) => System.Math.Abs(v - System.Math.Round(v)) < 1e-9 ? v.ToString("0", CultureInfo.InvariantCulture) : v.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// N2 in the invariant culture always gives a comma for thousands and a point for decimals:
    /// 1234.5 prints as "Rs 1,234.50".
    /// </summary>
    private static string Money(double value) => "Rs " + value.ToString("N2", CultureInfo.InvariantCulture);
    /// <summary>
    /// Whole quantities drop the decimals: 3 prints "3", while 2.5 prints "2.5" and 0.125 prints
    /// "0.125".
    /// </summary>
    private static string Number(double value) => value == System.Math.Floor(value)
        ? value.ToString("0", CultureInfo.InvariantCulture)
        : value.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Text is truncated, never wrapped, so one item name always takes exactly one line.
    /// </summary>
    private static string Cut(string text, int columns) => text.Length <= columns ? text : text[..columns];

    private static string Centre(string text, int columns)
    {
        text = Cut(text, columns);
        // Only the left side is padded. With 32 columns, "VALVIDOR" (8) gets 12 spaces.
        var pad = (columns - text.Length) / 2;
        return new string(' ', System.Math.Max(0, pad)) + text;
    }

    private static string CentreWrapped(string text, int columns)
    {
        var b = new StringBuilder();
        foreach (var line in Wrapped(text, columns)) b.Append(Centre(line, columns)).Append('\n');
        return b.ToString();
    }

    private static IEnumerable<string> Wrapped(string text, int columns)
    {
        var line = new StringBuilder();
        foreach (var word in text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
        {
            // A word is pushed to the next line only when the line already holds text. A single
            // over-long word is cut to the width instead.
            if (line.Length > 0 && line.Length + 1 + word.Length > columns)
            {
                yield return line.ToString();
                line.Clear();
            }
            if (line.Length > 0) line.Append(' ');
            line.Append(Cut(word, columns));
        }
        if (line.Length > 0) yield return line.ToString();
    }

    private static string Row(string left, string right, int columns)
    {
        // The right-hand value keeps priority. With 32 columns and "Rs 120.00" (9), the left text
        // is cut to 22, so at least one space always separates the two.
        right = Cut(right, columns);
        left = Cut(left, System.Math.Max(0, columns - right.Length - 1));
        var gap = System.Math.Max(1, columns - left.Length - right.Length);
        return left + new string(' ', gap) + right;
    }

    private static string Ruler(int columns)
    {
        var b = new StringBuilder();
        // One digit per column, with i % 10 so column 10 shows 0. The slip shows where the printer
        // actually wraps.
        for (var i = 1; i <= columns; i++) b.Append(i % 10);
        return b.ToString();
    }

    /// <summary>Command codes from the ESC/POS reference.</summary>
    private static class Esc
    {
        public const string DoubleHeightOn = "\x1b!" + "\x10";
        public const string DoubleHeightOff = "\x1b!" + "\0";

        /// <summary>GS ( k size: dots per QR module. Kept large so a
        /// phone camera can read it off paper.</summary>
        public static byte[] QrModuleSize(byte dots) =>
            new byte[] { 29, 40, 107, 3, 0, 49, 67, dots };

        /// <summary>GS ( k store data. The length is split into a low
        /// and a high byte because a link can outgrow 255 bytes.</summary>
        public static byte[] QrStore(string data)
        {
            var payload = Encoding.ASCII.GetBytes(data);
            // The length counts the three bytes 49 80 48 plus the payload. A 300-byte link gives
            // 303, sent as low byte 47 and high byte 1.
            var size = payload.Length + 3;
            // A payload longer than 65532 bytes would not fit the two length bytes.
            var bytes = new List<byte> { 29, 40, 107, (byte)(size % 256), (byte)(size / 256), 49, 80, 48 };
            bytes.AddRange(payload);
            return bytes.ToArray();
        }

        public static readonly byte[] Init = { 27, 64 };          // ESC @
        public static readonly byte[] Feed = { 10, 10, 10, 10 };  // clear the cutter
        public static readonly byte[] Cut = { 29, 86, 66, 0 };    // GS V B 0
        public static readonly byte[] AlignCentre = { 27, 97, 1 }; // ESC a 1
        public static readonly byte[] AlignLeft = { 27, 97, 0 };  // ESC a 0

        // GS ( k — the QR block.
        public static readonly byte[] QrModel = { 29, 40, 107, 4, 0, 49, 65, 50, 0 };
        public static readonly byte[] QrErrorCorrection = { 29, 40, 107, 3, 0, 49, 69, 49 }; // level M
        public static readonly byte[] QrPrint = { 29, 40, 107, 3, 0, 49, 81, 48 };
    }
}
