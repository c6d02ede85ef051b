using System.Globalization;
using System.IO;
using System.Text;
using IxroVio.Data;
using ClosedXML.Excel;

namespace IxroVio.Services;

/// <summary>
/// One row of an import file, after we have worked out what each column
/// was. Rows that cannot be imported stay in the list — marked — so the
/// shopkeeper can see <i>what</i> failed and <i>in which line</i> instead
/// of being told only that something is wrong.
/// </summary>
public sealed record ImportRow(int Line, string Name, double Price, double Stock, string Barcode, string? Problem)
{
    public bool Usable => Problem is null;
}

public sealed record ImportResult(IReadOnlyList<ImportRow> Rows, string? Failure)
{
    public int Good => Rows.Count(r => r.Usable);
    public int Bad  => Rows.Count(r => !r.Usable);
}

/// <summary>
/// Reads a price list out of an Excel (.xlsx) or CSV file and adds the
/// items in it.
///
/// <para>The spreadsheet a shopkeeper has, never, looks like the one a
/// programmer invents: it is named "Item name", "Particulars", "Sale
/// price inc gst" or "Closing", the numbers have "₹" and commas in them,
/// and two hundred lines are not a start. So this does not demand an
/// exact header row — it looks for the <i>meaning</i> of each column:
/// anything that smells like a name, anything that smells like a price,
/// anything that smells like a stock count, and a barcode. What it cannot
/// find, it says so.</para>
/// </summary>
public sealed class ProductImportService
{
    /// <summary>Words that mean each column, in order of preference.</summary>
    private static readonly (string Field, string[] Words)[] Headers =
    {
        ("name",    new[] { "item name", "product name", "particulars", "description", "item", "product", "name" }),
        ("barcode", new[] { "barcode", "bar code", "ean", "upc" }),
        ("price",   new[] { "sale price", "selling price", "sell price", "mrp", "rate", "price" }),
        ("stock",   new[] { "opening stock", "stock", "qty", "quantity", "closing stock" })
    };

    private readonly AppDatabase _db;

    public ProductImportService(AppDatabase db) => _db = db;

    /// <summary>Read a file and say, row by row, what is good and what is
    /// not. Nothing is saved here — the screen shows this to the
    /// shopkeeper first, and only writes once they say so.</summary>
    public static ImportResult Read(string path)
    {
        try
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            // Anything that is not .csv or .txt is opened as a workbook, so an unknown file type
            // fails inside ClosedXML and is reported through the catch below.
            var raw = extension is ".csv" or ".txt" ? ReadCsv(path) : ReadExcel(path);
            if (raw.Count == 0)
                return new ImportResult(Array.Empty<ImportRow>(), "That file has no rows in it.");

            var columns = MapColumns(raw[0]);
            if (!columns.TryGetValue("name", out var nameColumn))
                return new ImportResult(Array.Empty<ImportRow>(),
                    "No column in that file looks like an item name. The first row "
                    + "should be the headings — something like: Name, Price, Stock, Barcode.");

            // -1 means the column was not found; At turns that into an empty string, so every row
            // then has no price, no stock or no barcode.
            var priceColumn = columns.GetValueOrDefault("price", -1);
            var stockColumn = columns.GetValueOrDefault("stock", -1);
            var barcodeColumn = columns.GetValueOrDefault("barcode", -1);

            var rows = new List<ImportRow>();
            for (var i = 1; i < raw.Count; i++)
            {
                var cells = raw[i];
                var name = At(cells, nameColumn).Trim();
                // Only a row that is blank in every cell is skipped; a row with other data but no
                // name is kept and flagged "No name", so the shopkeeper still sees it.
                if (name.Length == 0 && cells.All(c => c.Trim().Length == 0)) continue; // a blank line inside the table

                var price = Num(At(cells, priceColumn));
                var stock = Num(At(cells, stockColumn));
                var barcode = At(cells, barcodeColumn).Trim();

                // A product with no name or no price is a mistake; a product
                // with no stock or barcode is normal and fills in later.
                string? problem = null;
                if (name.Length == 0) problem = "No name";
                else if (price is null) problem = "No price we could read";

                // Line numbers start at 1 and the heading row is line 1, so raw index i is
                // reported as i + 1, matching what the shopkeeper sees in the file. A missing
                // stock is stored as 0, and the price is only stored as 0 on rows already marked
                // unusable.
                rows.Add(new ImportRow(i + 1, name, price ?? 0, stock ?? 0, barcode, problem));
            }
            return new ImportResult(rows, null);
        }
        catch (Exception ex)
        {
            return new ImportResult(Array.Empty<ImportRow>(), "That file could not be read: " + ex.Message);
        }
    }

    /// <summary>Write the good rows into the shop. A barcode that is already
    /// on another product is not allowed to appear twice — the import simply
    /// writes that one without a barcode rather than failing the whole file.</summary>
    public int Save(IReadOnlyList<ImportRow> rows, int unitId)
    {
        var repo = new ProductRepository(_db);
        // Barcodes already in the shop are seeded here, so an import can never reuse one; blanks
        // are left out because an empty barcode means none.
        var taken = new HashSet<string>(repo.ListAll().Select(p => p.Product.Barcode ?? string.Empty)
                                                      .Where(b => b.Length > 0));
        var saved = 0;
        foreach (var row in rows.Where(r => r.Usable))
        {
            // HashSet.Add returns false for a barcode already taken, whether by an existing
            // product or by an earlier row of this same file, so the second occurrence is saved
            // without a barcode.
            var barcode = row.Barcode.Length > 0 && taken.Add(row.Barcode) ? row.Barcode : null;
            repo.Create(row.Name, unitId, row.Price, row.Stock, purchasePrice: 0, barcode: barcode);
            saved++;
        }
        return saved;
    }

    /// <summary>A template the shopkeeper can copy their tariff into without
    /// first understanding what a column is.</summary>
    public static string? WriteTemplate(string path)
    {
        try
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.AddWorksheet("Items");
            sheet.Cell(1, 1).Value = "Name";
            sheet.Cell(1, 2).Value = "Price";
            sheet.Cell(1, 3).Value = "Stock";
            sheet.Cell(1, 4).Value = "Barcode";
            sheet.Row(1).Style.Font.Bold = true;
            sheet.Cell(2, 1).Value = "Aashirvaad Atta 5kg";
            sheet.Cell(2, 2).Value = 285;
            sheet.Cell(2, 3).Value = 10;
            sheet.Cell(2, 4).Value = "8901030865278";
            sheet.Cell(3, 1).Value = "Tata Salt 1kg";
            sheet.Cell(3, 2).Value = 28;
            sheet.Cell(3, 3).Value = 40;
            sheet.Columns().AdjustToContents();
            workbook.SaveAs(path);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>Every row of the first worksheet, as text, keeping blanks so
    /// a column that has nothing in it does not shift the ones after it.</summary>
    internal static List<string[]> ReadExcel(string path)
    {
        var rows = new List<string[]>();
        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheets.First();
        var used = sheet.RangeUsed();
        if (used is null) return rows;

        // Rows come from the used range, so leading empty columns and rows are dropped and raw[0]
        // is the first row that holds anything. GetFormattedString gives the text as displayed,
        // which Num then strips back to a number.
        foreach (var row in used.Rows())
            rows.Add(row.Cells().Select(c => c.GetFormattedString()).ToArray());
        return rows;
    }

    internal static List<string[]> ReadCsv(string path)
    {
        var rows = new List<string[]>();
        foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
        {
            // Unlike ReadExcel, whitespace-only lines are dropped here before any row is kept.
            if (line.Trim().Length == 0) continue;
            rows.Add(SplitCsv(line));
        }
        return rows;
    }

    /// <summary>Splits one CSV line, minding quotes — a product called
    /// "Sugar, refined" would otherwise become two columns.</summary>
    private static string[] SplitCsv(string line)
    {
        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (quoted)
            {
                // Inside quotes a doubled quote stands for one literal quote, so "6"" pipe" reads
                // as 6" pipe.
                if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else cell.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { cells.Add(cell.ToString()); cell.Clear(); }
            else cell.Append(ch);
        }
        // The last cell has no trailing comma, so it is added after the loop; an empty line still
        // yields one empty cell.
        cells.Add(cell.ToString());
        return cells.ToArray();
    }

    /// <summary>Works out which column is which from the headings alone.
    /// A word has to match exactly, or sit inside a heading ("Item name",
    /// "MRP inc gst"); a column already taken is not used twice.</summary>
    private static Dictionary<string, int> MapColumns(string[] header)
        => MapColumns(header, Headers);

    internal static Dictionary<string, int> MapColumns(string[] header,
        (string Field, string[] Words)[] fields)
    {
        var map = new Dictionary<string, int>();
        // Fields are matched in the order of Headers, so "name" claims its column before the
        // others look, and within a field its words are tried in order of preference, each
        // scanning the headings left to right, so "sale price" wins over a "Cost price" before it.
        foreach (var (field, words) in fields)
        {
            foreach (var word in words)
            for (var i = 0; i < header.Length && !map.ContainsKey(field); i++)
            {
                var cell = header[i].Trim().ToLowerInvariant();
                if (cell.Length == 0 || map.ContainsValue(i)) continue;
                // Contains lets "item" match "Item code" and "rate" match "Sale price inc gst"
                // only if no earlier column took it; a heading like "Stock item" can be claimed by
                // name first.
                if (cell == word || cell.Contains(word))
                {
                    map[field] = i;
                    break;
                }
            }
        }
        return map;
    }

    internal static string At(string[] cells, int index)
        => index >= 0 && index < cells.Length ? cells[index] : string.Empty;

    /// <summary>"₹1,234.50" → 1234.5. Null when there is no number at all,
    /// so a missing price is reported rather than silently stored as zero.</summary>
    internal static double? Num(string text)
    {
        // Keeps only digits, '-' and '.': "₹1,234.50" becomes "1234.50". A dot right after a
        // letter closes a word such as "Rs." and is dropped, so "Rs.285" reads as 285. A stray
        // dot or dash elsewhere is kept too, and if the result does not parse the value is null.
        var digits = new string(text.Where((c, i) => char.IsDigit(c) || c == '-'
            || c == '.' && (i == 0 || !char.IsLetter(text[i - 1]))).ToArray());
        return double.TryParse(digits, NumberStyles.Any, CultureInfo.InvariantCulture, out var value)
            ? value : null;
    }
}
