/*
 * Tests bill output from PdfBillService. Sell saves a cash bill, BillDocument.Load reads it back,
 * and the bill is written both as a PDF and as a WhatsApp message. The PDF's text is pulled out by
 * running the pdftotext program, so that program must be on the PATH. Save returns null on success
 * and a message when it cannot write.
 */
using System.Diagnostics;
using System.Globalization;
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services.Printing;

namespace IxroVio.Tests;

public class PdfBillTests
{
    /// <summary>A bill saved through the sale screen's repository: (name, qty, rate, tax %) per line.</summary>
    private static int Sell(TestDb shop, double paid, params (string Name, double Qty, double Rate, double Tax)[] lines)
    {
        var products = new ProductRepository(shop.Db);
        var unit = products.ListUnits().First();
        foreach (var line in lines) products.Create(line.Name, unit.Id, line.Rate);
        var draft = lines.Select(l => new DraftLine
        {
            Product = products.ListAll().Single(p => p.Product.Name == l.Name).Product,
            Unit = unit, Qty = l.Qty, Rate = l.Rate, TaxRatePct = l.Tax,
        }).ToList();
        return new SaleRepository(shop.Db).Create(draft, PaymentMode.Cash, paidAmount: paid);
    }

    /// <summary>The PDF's text as pdftotext reads it, pages ended by form feeds.</summary>
    private static string PdfText(string path)
    {
        // The "-" argument makes pdftotext write to standard output. Reading all of it before
        // WaitForExit keeps a full pipe from blocking the process.
        using var run = Process.Start(new ProcessStartInfo("pdftotext", ["-enc", "UTF-8", path, "-"])
            { RedirectStandardOutput = true })!;
        var text = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        Assert.Equal(0, run.ExitCode);
        return text;
    }

    /// <summary>
    /// Matches the bill's money format with invariant grouping, so 1234.5 becomes "Rs 1,234.50".
    /// </summary>
    private static string Money(double value) => "Rs " + value.ToString("N2", CultureInfo.InvariantCulture);

    [Fact]
    public void A_saved_bill_is_written_as_a_pdf_and_as_a_whatsapp_message()
    {
        using var shop = new TestDb();
        new ShopRepository(shop.Db).Save(new Shop(0, "Gupta Stores", "", "98765 43210", "", "MG Road, Pune", null));
        shop.Db.SetSetting("upi_id_v1", "gupta@upi");
        // The 18% line is expected to print as "CGST 9%", half the rate. Paying 100 against the
        // larger total leaves a due amount, which marks the bill "ON CREDIT" even though it was
        // saved as cash.
        var bill = BillDocument.Load(shop.Db, Sell(shop, 100, ("Basmati Rice", 2, 120, 0), ("Toor Dal", 1.5, 140, 18)))!;
        var path = Path.Combine(shop.Folder, PdfBillService.SuggestedName(bill));

        Assert.Null(PdfBillService.Save(bill, path));
        var text = PdfText(path);
        Assert.Contains("GUPTA STORES", text);
        Assert.Contains(bill.InvoiceNo, text);
        Assert.All(bill.Lines, l => Assert.Contains(l.Name, text));
        Assert.All(bill.Lines, l => Assert.Contains(Money(l.Total), text));
        Assert.Contains(Money(bill.Total), text);
        Assert.Contains("CGST 9%", text);
        Assert.Contains("ON CREDIT", text);
        // The stored UPI id from upi_id_v1 is what makes the bill carry a prompt to pay by UPI.
        Assert.Contains("Scan to pay by UPI", text);

        var message = PdfBillService.Message(bill);
        Assert.Contains("Bill " + bill.InvoiceNo, message);
        Assert.Contains("*Total " + Money(bill.Total) + "*", message);
        Assert.Contains("On credit: " + Money(bill.Due), message);
    }

    [Fact]
    public void A_period_goes_one_bill_a_page_and_what_cannot_be_written_is_reported()
    {
        using var shop = new TestDb();
        var bills = new[] { Sell(shop, 50, ("Sugar", 1, 50, 0)), Sell(shop, 30, ("Salt", 2, 15, 0)) }
            .Select(id => BillDocument.Load(shop.Db, id)!).ToList();
        var path = Path.Combine(shop.Folder, "week.pdf");

        Assert.Null(PdfBillService.Save(bills, path));
        // pdftotext ends each page with a form feed, so two bills on two pages split into three
        // pieces, the last one empty.
        var pages = PdfText(path).Split('\f');
        Assert.Equal(3, pages.Length);
        Assert.Contains(bills[0].InvoiceNo, pages[0]);
        Assert.Contains("Salt", pages[1]);

        // An empty list gets a fixed message, and a path in a folder that does not exist gets some
        // non-null message.
        Assert.Equal("There are no bills to put in a PDF.", PdfBillService.Save([], path));
        Assert.NotNull(PdfBillService.Save(bills, Path.Combine(shop.Folder, "missing", "week.pdf")));
    }
}
