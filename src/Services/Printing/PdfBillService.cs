/*
 * Lays out one or more bills as 80 mm-wide PDF pages with QuestPDF, and formats the same bill as a
 * WhatsApp text. Save creates one document and adds a page per bill through AddPage. AddPage
 * stacks the header, item lines, totals, tax split, payment state and an optional UPI QR. Rule,
 * Pair, Money, Number and Pct keep the layout and number formats the same across the PDF and the
 * message. Both Save overloads return null on success or an error message, so callers never have
 * to catch.
 */
using System.Globalization;
using IxroVio.Data;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace IxroVio.Services.Printing;

/// <summary>Writes a finished bill as a thermal-width PDF, and the same bill as a WhatsApp message.</summary>
public static class PdfBillService
{
    /// <summary>
    /// The licence must be set before any document is generated. A static constructor does this
    /// once, before the first member runs.
    /// </summary>
    static PdfBillService()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }
    /// <summary>The invoice number is the filename's whole meaning, so there is nothing to invent.</summary>
    public static string SuggestedName(BillDocument bill)
    {
        // Slashes would read as folders in a path, so "A/12" becomes "bill-A-12.pdf".
        return $"bill-{bill.InvoiceNo.Replace('/', '-')}.pdf";
    }

    /// <summary>
    /// Writes the bill to <paramref name="path"/>, or reports why it could not,
    /// so the page can tell the operator instead of crashing.
    /// </summary>
    public static string? Save(BillDocument bill, string path)
    {
        return Save([bill], path);
    }

    /// <summary>Every bill in the range, one after the other, so a week prints as one job instead of a folder of little ones.</summary>
    public static string? Save(System.Collections.Generic.IReadOnlyList<BillDocument> bills, string path)
    {
        // An empty list returns early, so no empty PDF file is written.
        if (bills.Count == 0)
        {
            return "There are no bills to put in a PDF.";
        }

        try
        {
            // Pages follow the order of the list. Errors from layout or from writing the file come
            // back as the message below.
            Document.Create(doc =>
            {
                foreach (var bill in bills) AddPage(doc, bill);
            }).GeneratePdf(path);
            return null;
        }
        catch (Exception error)
        {
            return error.Message;
        }
    }

    private static void AddPage(IDocumentContainer doc, BillDocument bill)
    {
        doc.Page(page =>
        {
            // Page height is fixed at 297 mm, so a very long bill may not fit on one page.
            page.Size(new PageSize(80, 297, Unit.Millimetre).Portrait());
            page.Margin(6, Unit.Millimetre);
            page.DefaultTextStyle(t => t.FontSize(8).FontFamily("Calibri"));

            page.Content().Column(column =>
            {
                column.Spacing(3);

                column.Item().AlignCenter().Text(bill.ShopName.ToUpperInvariant()).FontSize(11).Bold();
                if (bill.ShopAddress.Length > 0) column.Item().AlignCenter().Text(bill.ShopAddress).FontSize(7);
                if (bill.ShopPhone.Length > 0) column.Item().AlignCenter().Text(bill.ShopPhone).FontSize(7);
                if (!string.IsNullOrWhiteSpace(bill.Gstin)) column.Item().AlignCenter().Text("GSTIN " + bill.Gstin).FontSize(7);

                Rule(column);

                column.Item().Row(row =>
                {
                    row.RelativeItem().Text(bill.InvoiceNo).Bold();
                    // The date format has no culture argument, so the AM/PM text follows the
                    // current culture.
                    row.AutoItem().Text(bill.Date.ToString("dd/MM/yy h:mm tt")).FontSize(7);
                });

                if (!string.IsNullOrWhiteSpace(bill.CustomerName))
                {
                    column.Item().Text(bill.CustomerName).FontSize(7.5f);
                }

                Rule(column);

                foreach (var line in bill.Lines)
                {
                    column.Item().Text(line.Name).FontSize(8);
                    column.Item().Row(row =>
                    {
                        var unit = line.UnitCode.Length > 0 ? " " + line.UnitCode : "";
                        row.RelativeItem().Text($"  {Number(line.Qty)}{unit} x {Money(line.Rate)}").FontSize(7.5f);
                        row.AutoItem().Text(Money(line.Total)).FontSize(7.5f);
                    });
                }

                Rule(column);

                // Amounts of 0.004 or less would print as 0.00, so they count as none and the
                // subtotal and discount lines are left out.
                if (bill.Discount > 0.004)
                {
                    Pair(column, "Subtotal", Money(bill.Subtotal));
                    Pair(column, "Discount", "-" + Money(bill.Discount));
                }
                if (bill.Tax > 0.004)
                {
                    Pair(column, "Taxable value", Money(bill.Taxable));
                    foreach (var slab in bill.TaxSlabs)
                    {
                        // Inter-state bills show one IGST line at the full slab rate. Otherwise
                        // the rate is halved: an 18% slab prints CGST 9% and SGST 9%, each with
                        // slab.Half.
                        if (bill.InterState)
                        {
                            Pair(column, "IGST " + Pct(slab.RatePct) + "%", Money(slab.Tax));
                        }
                        else
                        {
                            Pair(column, "CGST " + Pct(slab.RatePct / 2) + "%", Money(slab.Half));
                            Pair(column, "SGST " + Pct(slab.RatePct / 2) + "%", Money(slab.Half));
                        }
                    }

                    // When tax exists but there are no slabs, a single combined Tax line still
                    // shows it.
                    if (bill.TaxSlabs.Count == 0)
                    {
                        Pair(column, "Tax", Money(bill.Tax));
                    }
                }
                column.Item().PaddingTop(2).Row(row =>
                {
                    row.RelativeItem().Text("TOTAL").FontSize(11).Bold();
                    row.AutoItem().Text(Money(bill.Total)).FontSize(11).Bold();
                });

                // The paid line appears only when a payment mode is recorded.
                if (bill.PaymentMode.Length > 0)
                {
                    Pair(column, $"Paid ({bill.PaymentMode})", Money(bill.Paid));
                }
                if (bill.Due > 0.004)
                {
                    Pair(column, "ON CREDIT", Money(bill.Due));
                }

                Rule(column);

                // The UPI QR shows the remaining due when there is any,
                // otherwise the total.
                if (bill.UpiLinkOrNull is { } upi)
                {
                    // A bill with 40 due out of 100 shows 40 beside the QR; a bill paid in full
                    // shows 100.
                    var owing = bill.Due > 0 ? bill.Due : bill.Total;

                    column.Item().PaddingVertical(6).Row(row =>
                    {
                        row.ConstantItem(58).Image(QrPng(upi));
                        row.RelativeItem().PaddingLeft(8).AlignMiddle().Column(text =>
                        {
                            text.Item().Text("Scan to pay by UPI").FontSize(8).SemiBold();
                            text.Item().Text(Money(owing)).FontSize(10).Bold();
                            text.Item().Text(bill.UpiId).FontSize(7);
                        });
                    });

                    Rule(column);
                }

                // An empty footer falls back to the default thank-you line.
                column.Item().AlignCenter().Text(
                    bill.Footer.Length > 0 ? bill.Footer : "Thank you, visit again").FontSize(7);
            });
        });
    }

    /// <summary>
    /// The bill as the message that goes with it on WhatsApp.
    /// </summary>
    public static string Message(BillDocument bill)
    {
        // The asterisks make WhatsApp show the shop name and total in bold. The date uses the
        // current culture's month name.
        var lines = new System.Collections.Generic.List<string>
        {
            "*" + bill.ShopName + "*",
            $"Bill {bill.InvoiceNo} · {bill.Date:dd MMM yyyy}",
            "",
        };

        lines.AddRange(bill.Lines.Select(l =>
            $"{l.Name} — {Number(l.Qty)} x {Money(l.Rate)} = {Money(l.Total)}"));

        lines.Add("");
        lines.Add("*Total " + Money(bill.Total) + "*");

        if (bill.Due > 0.004)
        {
            lines.Add("On credit: " + Money(bill.Due));
        }

        if (bill.ShopPhone.Length > 0)
        {
            // The leading newline plus the join leaves a blank line before the phone number.
            lines.Add("\n" + bill.ShopPhone);
        }

        return string.Join("\n", lines);
    }

    private static void Rule(ColumnDescriptor column) =>
        column.Item().PaddingVertical(2).LineHorizontal(0.5f);

    private static void Pair(ColumnDescriptor column, string left, string right)
    {
        column.Item().Row(row =>
        {
            row.RelativeItem().Text(left).FontSize(7.5f);
            row.AutoItem().Text(right).FontSize(7.5f);
        });
    }

    /// <summary>
    /// The UPI link as a square QR, for the PDF bill card.
    /// </summary>
    private static byte[] QrPng(string data)
    {
        using var generator = new QRCodeGenerator();
        using var code = generator.CreateQrCode(data, QRCodeGenerator.ECCLevel.M);

        // Error correction level M with 8 pixels per module; PngByteQRCode returns PNG bytes that
        // QuestPDF's Image takes directly.
        return new PngByteQRCode(code).GetGraphic(8);
    }

    /// <summary>
    /// Whole rates drop their decimals, so 14 prints as "14" and 2.5 as "2.5". This helper uses the
    /// current culture, unlike Money and Number.
    /// </summary>
    private static string Pct(double v) =>
        Math.Abs(v - Math.Round(v)) < 0.000000001 ? v.ToString("0") : v.ToString("0.##");

    private static string Money(double value) =>
        "Rs " + value.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Whole quantities print bare and fractions keep up to three places: 2 gives "2", 1.25 gives
    /// "1.25", 0.3333 gives "0.333".
    /// </summary>
    private static string Number(double value) =>
        value == Math.Floor(value)
            ? value.ToString("0", CultureInfo.InvariantCulture)
            : value.ToString("0.###", CultureInfo.InvariantCulture);
}
