/*
 * Builds one Excel workbook for a period out of report queries and writes it to a path. Export
 * creates the workbook, then calls one helper per worksheet in a fixed order: Summary, Bills,
 * three or four ReportLine lists through Rows, and Owed. Every list sheet starts with Head, so
 * each has a bold, frozen heading row and data from row 2 down. Amounts are rounded to two places
 * before they are written.
 */
using IxroVio.Data;
using IxroVio.Models;
using ClosedXML.Excel;

namespace IxroVio.Services;

/// <summary>
/// Builds one spreadsheet out of everything a period's reports show, on
/// one worksheet each — so the books can be handed to an accountant, a
/// bank, or treated as a second copy, without anyone having to
/// reconstruct them across screens.
/// </summary>
public sealed class ReportExportService
{
    private readonly AppDatabase _db;

    public ReportExportService(AppDatabase db) => _db = db;

    /// <summary>The file name a period is filed under.</summary>
    public static string SuggestedName(DateTime from, DateTime to)
        => $"valvidor-{from:yyyy-MM-dd}-to-{to.AddDays(-1):yyyy-MM-dd}.xlsx";

    /// <summary>
    /// Returns null once the file is saved and the exception's message on any failure, so the
    /// caller shows text instead of catching. The `to` date is treated as the day after the last
    /// day, as SuggestedName and the Summary heading both print `to` minus one day.
    /// </summary>
    public string? Export(string path, DateTime from, DateTime to)
    {
        try
        {
            var reports = new ReportRepository(_db);
            // The using disposes the workbook when the method leaves, whether SaveAs ran or an
            // earlier step threw.
            using var workbook = new XLWorkbook();
            // Sheets appear in the order they are added here. Every title must differ from the
            // others, because adding a repeated worksheet name throws, and that error would come
            // back as the returned message.
            Summary(workbook, reports.Summary(from, to), from, to);
            Bills(workbook, from, to);
            // At most 1000 items are asked for, so a very long list is cut at that count.
            Rows(workbook, "What sold", reports.TopProducts(from, to, 1000), "Item", "Qty", "Amount");
            Rows(workbook, "Expenses", reports.ExpensesByCategory(from, to, MoneyDirection.MoneyOut), "Category", "Entries", "Amount");
            Rows(workbook, "Money in", reports.ExpensesByCategory(from, to, MoneyDirection.MoneyIn), "Category", "Entries", "Amount");
            Rows(workbook, "Day by day", reports.DailySales(from, to), "Day", "Bills", "Sales");
            // Outstanding takes no dates, so this sheet shows what is owed now, not only what fell
            // due within the period.
            Owed(workbook, reports.Outstanding());
            workbook.SaveAs(path);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    private static void Summary(XLWorkbook workbook, PeriodSummary summary, DateTime from, DateTime to)
    {
        var sheet = workbook.AddWorksheet("Summary");
        sheet.Cell(1, 1).Value = "Period";
        // A month passed as its first day up to the next month's first day is labelled through the
        // month's last day.
        sheet.Cell(1, 2).Value = $"{from:dd MMM yyyy} to {to.AddDays(-1):dd MMM yyyy}";
        var lines = new (string Label, double Value)[]
        {
            ("Billed", summary.Sales),
            ("Collected", summary.Collected),
            ("On credit", summary.Outstanding),
            ("Expenses", summary.Expenses),
            ("Other income", summary.OtherIncome),
            ("Left after expenses", summary.Net),
            ("Bills", summary.Bills),
            ("Average bill", summary.AverageBill),
        };
        // Row 2 stays blank under the Period line. The bold range below covers rows 3 up to the
        // last label written, which is rows 3 to 10 for these eight lines.
        var row = 3;
        foreach (var (label, value) in lines)
        {
            sheet.Cell(row, 1).Value = label;
            sheet.Cell(row, 2).Value = Math.Round(value, 2);
            row++;
        }
        sheet.Range(3, 1, row - 1, 1).Style.Font.Bold = true;
        sheet.Columns().AdjustToContents();
    }

    private void Bills(XLWorkbook workbook, DateTime from, DateTime to)
    {
        var sheet = workbook.AddWorksheet("Bills");
        Head(sheet, "Bill", "Date", "Customer", "Total", "Paid", "On credit", "Standing");
        var sales = new SaleRepository(_db).Between(from, to);
        // A sale with no party, or with a party id missing from this lookup, gets an empty
        // Customer cell.
        var names = new PartyRepository(_db).All(true).ToDictionary(p => p.Id, p => p.Name);
        var row = 2;
        foreach (var sale in sales)
        {
            sheet.Cell(row, 1).Value = sale.InvoiceNo;
            sheet.Cell(row, 2).Value = sale.OccurredAt;
            sheet.Cell(row, 2).Style.DateFormat.Format = "dd/MM/yyyy hh:mm";
            sheet.Cell(row, 3).Value = sale.PartyId is { } id && names.TryGetValue(id, out var name) ? name : "";
            sheet.Cell(row, 4).Value = Math.Round(sale.Total, 2);
            sheet.Cell(row, 5).Value = Math.Round(sale.PaidAmount, 2);
            sheet.Cell(row, 6).Value = Math.Round(sale.Due, 2);
            sheet.Cell(row, 7).Value = sale.Status.ToString();
            row++;
        }
        sheet.Columns().AdjustToContents();
    }

    private static void Rows(XLWorkbook workbook, string title, IReadOnlyList<ReportLine> lines,
        string nameHeading, string qtyHeading, string amountHeading)
    {
        var sheet = workbook.AddWorksheet(title);
        Head(sheet, nameHeading, qtyHeading, amountHeading);
        var row = 2;
        foreach (var line in lines)
        {
            sheet.Cell(row, 1).Value = line.Name;
            // Quantities keep three decimals so fractional amounts survive, while money is cut to
            // two.
            sheet.Cell(row, 2).Value = Math.Round(line.Qty, 3);
            sheet.Cell(row, 3).Value = Math.Round(line.Amount, 2);
            row++;
        }
        sheet.Columns().AdjustToContents();
    }

    private static void Owed(XLWorkbook workbook, IReadOnlyList<ReportLine> lines)
    {
        var sheet = workbook.AddWorksheet("Who owes us");
        Head(sheet, "Customer", "Owes");
        var row = 2;
        foreach (var line in lines)
        {
            sheet.Cell(row, 1).Value = line.Name;
            sheet.Cell(row, 2).Value = Math.Round(line.Amount, 2);
            row++;
        }
        sheet.Columns().AdjustToContents();
    }

    private static void Head(IXLWorksheet sheet, params string[] headings)
    {
        for (var i = 0; i < headings.Length; i++) sheet.Cell(1, i + 1).Value = headings[i];
        sheet.Row(1).Style.Font.Bold = true;
        // Freezing row 1 keeps the headings in view while scrolling down a long sheet.
        sheet.SheetView.FreezeRows(1);
    }
}
