using System.IO;
using System.Linq;
using IxroVio.Models;

namespace IxroVio.Services;

/// <summary>
/// What is in a stock-in file, checked against the shelf before anything is written.
///
/// A stock-in brings goods IN. Reading the file first shows, on screen, what would
/// move and what would not, so the person can say yes once.
///
/// A file is a drawer's worth of tins: each line names a product, a quantity, and
/// usually a purchase rate and an expiry date.
/// </summary>
public sealed class StockInImportService
{
    /// <summary>The headings a stock-in file may use. A line that names a NEW item
    /// makes one, so a barcode, a sale price and a tax rate are looked for too.</summary>
    private static readonly (string Field, string[] Names)[] Headers =
    {
        ("barcode", new[] { "barcode", "bar code", "ean", "upc" }),
        ("itemno", new[] { "item no", "item number", "item code", "code" }),
        ("name", new[] { "item name", "product name", "particulars", "description", "item", "product", "name" }),
        ("qty", new[] { "quantity", "qty", "how many", "pcs", "count" }),
        ("rate", new[] { "purchase rate", "purchase price", "cost price", "buying price", "cost", "rate", "price" }),
        ("expiry", new[] { "expiry date", "expiry", "expires", "best before", "exp" }),
        ("saleprice", new[] { "sale price", "selling price", "mrp" }),
        ("gst", new[] { "gst", "gst%", "gst rate", "tax rate", "tax %" }),
    };

    /// <summary>
    /// Never throws: an unreadable file, a file with no rows or a file missing the key headings all
    /// come back as a result with no rows and a Failure message to show.
    /// </summary>
    public static StockInImportResult Read(string path, IReadOnlyList<ProductWithStock> shelf)
    {
        try
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // Any extension other than .csv or .txt is read as a spreadsheet, so an unknown file
            // type ends in the catch below.
            var cells = ext is ".csv" or ".txt" ? ProductImportService.ReadCsv(path) : ProductImportService.ReadExcel(path);
            if (cells.Count == 0)
                return new StockInImportResult(Array.Empty<StockInImportRow>(), "That file has no rows in it.");

            // The first row is always taken as headings and never as data, so data lines start at
            // index 1.
            var columns = ProductImportService.MapColumns(cells[0], Headers);
            var barcodeColumn = At(columns, "barcode");
            var itemNoColumn = At(columns, "itemno");
            var nameColumn = At(columns, "name");

            // One identifying column is enough here; a line still needs a value in one of them to
            // be usable.
            if (barcodeColumn < 0 && itemNoColumn < 0 && nameColumn < 0)
                return new StockInImportResult(Array.Empty<StockInImportRow>(),
                    "No column in that file says which item a line is. The first row should be the headings — something like: Barcode, Item name, Quantity, Cost.");

            var qtyColumn = At(columns, "qty");
            if (qtyColumn < 0)
                return new StockInImportResult(Array.Empty<StockInImportRow>(),
                    "No column in that file looks like a quantity, so there is nothing to take into stock. Add a heading called Quantity.");

            var rateColumn = At(columns, "rate");
            var expiryColumn = At(columns, "expiry");
            var salePriceColumn = At(columns, "saleprice");
            var gstColumn = At(columns, "gst");

            var rows = new List<StockInImportRow>();
            for (var i = 1; i < cells.Count; i++)
            {
                var cellRow = cells[i];
                // A fully blank line is dropped without a row, so the row numbers shown skip it.
                if (cellRow.All(c => c.Trim().Length == 0)) continue;

                var barcode = Cell(cellRow, barcodeColumn);
                var itemNo = Cell(cellRow, itemNoColumn);
                var name = Cell(cellRow, nameColumn);
                // The label shown for a line: its name, else its barcode, else its item number.
                var label = new[] { name, barcode, itemNo }.FirstOrDefault(v => v.Length > 0) ?? string.Empty;
                // A missing or unreadable quantity becomes 0, which the note below flags rather
                // than dropping the line.
                var qty = ProductImportService.Num(Cell(cellRow, qtyColumn)) ?? 0;
                var rate = rateColumn >= 0 ? ProductImportService.Num(Cell(cellRow, rateColumn)) : null;
                var expiry = expiryColumn >= 0 ? Date(Cell(cellRow, expiryColumn)) : null;

                var match = Find(shelf, barcode, itemNo, name);
                /// <summary>A barcode that no product holds yet is a NEW item, given one.
                /// Giving the new item that barcode is what keeps this same stock-in
                /// safe to repeat: the next import of the same file finds it — and its
                /// stock with it.</summary>
                var newBarcode = match == null && barcode.Length > 0 ? barcode : null;
                // Only the first problem found is noted; a line is usable exactly when this stays
                // null.
                string? note =
                    label.Length == 0 ? "Nothing on this line says which item it is"
                    : match == null && newBarcode == null ? "No item here matches that, and there is no barcode to make a new one from"
                    : qty <= 0 ? "No quantity we could read"
                    : null;

                // The reported row number counts from 1 and includes the heading, so the third
                // entry in cells is row 3.
                rows.Add(new StockInImportRow(
                    i + 1, label, match, qty, rate, expiry, note, newBarcode,
                    newBarcode != null ? (name.Length > 0 ? name : newBarcode) : null,
                    salePriceColumn >= 0 ? ProductImportService.Num(Cell(cellRow, salePriceColumn)) : null,
                    gstColumn >= 0 ? ProductImportService.Num(Cell(cellRow, gstColumn)) : null));
            }

            return new StockInImportResult(rows, null);
        }
        catch (Exception ex)
        {
            return new StockInImportResult(Array.Empty<StockInImportRow>(), $"That file could not be read: {ex.Message}");
        }
    }

    /// <summary>Barcode settles it first; the item number comes next; the name comes
    /// after, and for a name it takes a way to be sure — an exact name, or a phrase in
    /// EXACTLY one item's name. Several items sharing a phrase is a "no", never a guess.</summary>
    private static ProductWithStock? Find(IReadOnlyList<ProductWithStock> shelf, string barcode, string itemNo, string name)
    {
        // A barcode that matches nothing falls through to the item number and then the name, so
        // one line can still match an existing item while carrying an unknown barcode.
        if (barcode.Length > 0)
        {
            var byBarcode = shelf.FirstOrDefault(p => (p.Product.Barcode ?? "") == barcode);
            if (byBarcode != null) return byBarcode;
        }
        // A non-numeric item number such as "A12" is skipped rather than compared as text.
        if (itemNo.Length > 0 && int.TryParse(itemNo, out var no))
        {
            var byNo = shelf.FirstOrDefault(p => p.Product.ItemNo == no);
            if (byNo != null) return byNo;
        }
        if (name.Length == 0) return null;
        /// <summary>EXACT name first, ahead of the uniqueness rule:
        /// "EXTRAZO 6 PIECE" must never be taken for "EXTRAZO 60 PIECE".</summary>
        var exact = shelf.FirstOrDefault(p => string.Equals(p.Product.Name, name, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;
        // The contained-phrase match is only reached when no name is an exact match.
        return Only(shelf.Where(p => p.Product.Name.Contains(name, StringComparison.OrdinalIgnoreCase)));
    }

    private static ProductWithStock? Only(IEnumerable<ProductWithStock> matches)
    {
        // Two matches are enough to know the phrase is ambiguous, so the rest of the shelf is
        // never scanned.
        var found = matches.Take(2).ToList();
        return found.Count == 1 ? found[0] : null;
    }

    /// <summary>
    /// -1 marks a heading that is absent; Cell then gets the shared At helper's value for that
    /// index, which is trimmed before use.
    /// </summary>
    private static int At(IReadOnlyDictionary<string, int> map, string field) =>
        map.TryGetValue(field, out var column) ? column : -1;
    private static string Cell(string[] cells, int index) => ProductImportService.At(cells, index).Trim();

    /// <summary>Expiry dates are written every way a person writes them; a row
    /// whose date cannot be read gets no expiry date.</summary>
    private static DateTime? Date(string text)
    {
        if (text.Length == 0) return null;
        string[] formats =
        {
            "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy", "dd.MM.yyyy",
            "yyyy-MM-dd", "dd/MM/yy", "d/M/yy", "MMM yyyy", "MM/yyyy", "MM-yyyy",
        };
        // Formats are tried in order, so "03/04/2025" is read day first as 3 April. "MMM yyyy"
        // gives the first of that month.
        foreach (var f in formats)
            if (DateTime.TryParseExact(text, f, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                return d;
        // The last attempt uses the machine's current culture, so what it accepts can differ from
        // one computer to another.
        return DateTime.TryParse(text, out var any) ? any : null;
    }
}
