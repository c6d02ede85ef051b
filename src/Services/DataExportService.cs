using System;
using System.Collections.Generic;
using System.Globalization;
using IxroVio.Data;
using ClosedXML.Excel;

namespace IxroVio.Services;

/// <summary>
/// Writes everything in the database into one Excel workbook, so the
/// owner can take their whole shop out — into another program, into an
/// accountant's hands, or just to keep.
///
/// The JSON backups already hold everything, but a JSON file has to be
/// *read* by something. Excel opens in any spreadsheet program, and a
/// bill or an account can be looked at without this program at all.
/// </summary>
public sealed class DataExportService
{
    private readonly AppDatabase _db;

    public DataExportService(AppDatabase db) => _db = db;

    // ---- file name --------------------------------------------

    /// <summary>"billoren-everything-2026-06-05.xlsx"</summary>
    public static string SuggestedName(DateTime? now = null)
        => $"billoren-everything-{now ?? DateTime.Now:yyyy-MM-dd}.xlsx";

    // ---- counts -----------------------------------------------
    //
    // How many rows there are in each table, so the window can say what
    // is about to be written rather than only promising something.

    /// <summary>
    /// The records behind every screen: items, people, bills, the things
    /// bought, the money in and out, who paid what, and every stock move.
    /// </summary>
    public Dictionary<string, int> Counts()
        => new()
        {
            ["Products"] = CountOf("products"),
            ["Customers & suppliers"] = CountOf("parties"),
            ["Bills"] = CountOf("sales"),
            ["Bill items"] = CountOf("sale_items"),
            ["Purchases"] = CountOf("purchases"),
            ["Purchase items"] = CountOf("purchase_items"),
            ["Money in & out"] = CountOf("expenses"),
            ["Payments"] = CountOf("payments"),
            ["Stock movements"] = CountOf("stock_moves"),
        };

    /// <summary>
    /// Writes the whole workbook, or says in plain words what stopped it.
    ///
    /// Money is kept to the paisa: nothing is rounded to whole rupees,
    /// since an export that quietly answers a rupee short would be wrong
    /// in exactly the place an accounts list gets read.
    /// </summary>
    public string? Export(string path)
    {
        // On success the caller gets null, and on any failure the exception's message, so the
        // window can show plain words instead of crashing.
        try
        {
            // Sheets are added in the order of the calls below, and that order is the tab order
            // the reader sees in the workbook.
            using var workbook = new XLWorkbook();
            Shop(workbook);
            Products(workbook);
            Parties(workbook);
            Bills(workbook);
            BillItems(workbook);
            Purchases(workbook);
            PurchaseItems(workbook);
            Money(workbook);
            Payments(workbook);
            Movements(workbook);

            // Nothing is written to disk until every sheet has been built, so a failing query
            // stops the export before the save.
            workbook.SaveAs(path);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    // ---- the shop itself --------------------------------------
    //
    // One page, loose key-and-value rows rather than a one-row table —
    // someone reading this is opening it to look, not to filter.

    private void Shop(XLWorkbook workbook)
    {
        var sheet = workbook.AddWorksheet("Shop");

        int line = 1;
        // A local function that shares the outer line counter, so each call writes its label and
        // value one row below the previous call.
        void Row(string label, string? value)
        {
            sheet.Cell(line, 1).Value = label;
            sheet.Cell(line, 2).Value = value;
            sheet.Cell(line, 1).Style.Font.Bold = true;
            line++;
        }

        var shop = new ShopRepository(_db).Get();
        Row("Shop", shop.Name);
        Row("Owner", shop.OwnerName);
        Row("Phone", shop.Phone);
        Row("Email", shop.Email);
        Row("Address", shop.Address);
        Row("GSTIN", shop.Gstin ?? "");
        // The invariant culture keeps the slashes and digits fixed, whatever regional settings
        // this computer has.
        Row("Exported on", DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));

        sheet.Columns().AdjustToContents();
    }

    // ---- items ------------------------------------------------
    //
    // Stock in hand and the money tied up in it are the answer to "how
    // much do I have", so both are here as plain columns — the stock
    // figure is the sum of the item's stock moves — rather than making
    // someone work them out from several sheets.

    private void Products(XLWorkbook workbook)
    {
        var sheet = Sheet(workbook, "Products",
            "Id", "Item no", "Name", "Category", "Unit", "Barcode", "SKU", "HSN",
            "Rack", "Pack", "MRP", "Sale price", "Cost price", "GST %",
            "In stock", "Stock value at cost", "Warn below", "Expiry", "Made on",
            "Counts stock", "Archived");

        // The columns must stay in the same order as the headers above, because Fill writes by
        // position. Stock value is the summed stock moves times the cost price, rounded to the
        // paisa. For example, 12 units at 45.50 gives 546.00. Items that don't count stock show 0
        // for both figures, not their moves.
        Fill(sheet, @"
            SELECT p.id, p.item_no, p.name, COALESCE(c.name, ''), COALESCE(u.code, ''),
                   COALESCE(p.barcode, ''), COALESCE(p.sku, ''), COALESCE(p.hsn, ''),
                   p.rack, p.pack_size, p.mrp, p.sale_price, p.purchase_price,
                   p.tax_rate_pct,
                   CASE WHEN p.track_stock = 1
                        THEN COALESCE((SELECT SUM(m.qty_base) FROM stock_moves m
                                       WHERE m.product_id = p.id), 0) ELSE 0 END,
                   CASE WHEN p.track_stock = 1
                        THEN ROUND(COALESCE((SELECT SUM(m.qty_base) FROM stock_moves m
                                       WHERE m.product_id = p.id), 0) * p.purchase_price, 2)
                        ELSE 0 END,
                   p.low_stock_alert, p.expiry_date, p.mfg_date, p.track_stock, p.is_archived
            FROM products p
            LEFT JOIN categories c ON c.id = p.category_id
            LEFT JOIN units u      ON u.id = p.unit_id
            ORDER BY p.item_no",
            dates: new[] { 17, 18 }, flags: new[] { 19, 20 });
    }

    // ---- people -----------------------------------------------
    //
    // "Owes on bills" beside the starting figure is what someone reading
    // this is after, and leaving it out would send them somewhere else
    // to work it out.

    private void Parties(XLWorkbook workbook)
    {
        var sheet = Sheet(workbook, "Customers & suppliers",
            "Id", "Name", "Kind", "Phone", "Email", "Address", "GSTIN",
            "Opening balance", "Owes on bills", "Archived");

        // The amount owed covers only bills that are not cancelled, and the opening balance is not
        // added to it. For example, bills totalling 1180 with 1000 paid give 180. A party with no
        // bills gets 0 through COALESCE.
        Fill(sheet, @"
            SELECT p.id, p.name, p.kind, p.phone, p.email, p.address, COALESCE(p.gstin, ''),
                   p.opening_balance,
                   ROUND(COALESCE((SELECT SUM(s.total - s.paid_amount) FROM sales s
                        WHERE s.party_id = p.id AND s.status <> 'cancelled'), 0), 2),
                   p.is_archived
            FROM parties p
            ORDER BY p.name COLLATE NOCASE",
            flags: new[] { 9 });
    }

    // ---- bills and the things bought --------------------------
    //
    // What the books are made of. An item's description is what
    // actually printed on the bill when one was written over the item's
    // own name, so it is what's here.

    private void Bills(XLWorkbook workbook)
    {
        var sheet = Sheet(workbook, "Bills",
            "Id", "Bill", "Date", "Customer", "Customer GSTIN", "Goods", "Discount",
            "Tax", "Round off", "Total", "Paid", "Still owed", "Paid by", "Status", "Note");

        // The amount still owed is rounded to two places, so a difference of floating figures such
        // as 100.10 minus 100.00 reads 0.10 and not a long tail of digits.
        Fill(sheet, @"
            SELECT s.id, s.invoice_no, s.occurred_at, COALESCE(p.name, ''),
                   COALESCE(p.gstin, ''), s.subtotal, s.discount_amount, s.tax_amount,
                   s.round_off, s.total, s.paid_amount,
                   ROUND(s.total - s.paid_amount, 2), s.payment_mode, s.status, s.note
            FROM sales s
            LEFT JOIN parties p ON p.id = s.party_id
            ORDER BY s.occurred_at, s.id",
            times: new[] { 2 });
    }

    private void BillItems(XLWorkbook workbook)
    {
        var sheet = Sheet(workbook, "Bill items",
            "Bill id", "Bill", "Date", "Item id", "Item", "Qty", "Unit", "Rate",
            "Discount", "GST %", "Tax", "Line total");

        // The inner JOIN on sales drops any line whose bill is not found. The LEFT JOIN on
        // products keeps a line even when its item is gone, and an empty description falls back to
        // the item's name, or to blank.
        Fill(sheet, @"
            SELECT i.sale_id, s.invoice_no, s.occurred_at, i.product_id,
                   CASE WHEN i.description = '' THEN COALESCE(p.name, '')
                        ELSE i.description END,
                   i.qty, COALESCE(u.code, ''), i.rate, i.discount_amount, i.tax_rate_pct,
                   i.tax_amount, i.line_total
            FROM sale_items i
            JOIN sales s            ON s.id = i.sale_id
            LEFT JOIN products p    ON p.id = i.product_id
            LEFT JOIN units u       ON u.id = i.unit_id
            ORDER BY i.sale_id, i.sort_order",
            times: new[] { 2 });
    }

    // ---- what came in -----------------------------------------
    //
    // What a shop bought, and what it was billed, to keep its shelves full.

    private void Purchases(XLWorkbook workbook)
    {
        var sheet = Sheet(workbook, "Purchases",
            "Id", "Supplier bill no", "Date", "Supplier", "Supplier GSTIN",
            "Goods", "Discount", "Tax", "Round off", "Total", "Paid",
            "Still owed", "Paid by", "Status", "Note");

        Fill(sheet, @"
            SELECT b.id, b.bill_no, b.occurred_at, COALESCE(p.name, ''),
                   COALESCE(p.gstin, ''), b.subtotal, b.discount_amount, b.tax_amount,
                   b.round_off, b.total, b.paid_amount,
                   ROUND(b.total - b.paid_amount, 2), b.payment_mode, b.status, b.note
            FROM purchases b
            LEFT JOIN parties p ON p.id = b.party_id
            ORDER BY b.occurred_at, b.id",
            times: new[] { 2 });
    }

    private void PurchaseItems(XLWorkbook workbook)
    {
        var sheet = Sheet(workbook, "Purchase items",
            "Purchase id", "Supplier bill no", "Date", "Item id", "Item", "Qty", "Unit", "Rate",
            "Discount", "GST %", "Tax", "Line total");

        Fill(sheet, @"
            SELECT i.purchase_id, b.bill_no, b.occurred_at, i.product_id,
                   CASE WHEN i.description = '' THEN COALESCE(p.name, '')
                        ELSE i.description END,
                   i.qty, COALESCE(u.code, ''), i.rate, i.discount_amount, i.tax_rate_pct,
                   i.tax_amount, i.line_total
            FROM purchase_items i
            JOIN purchases b        ON b.id = i.purchase_id
            LEFT JOIN products p    ON p.id = i.product_id
            LEFT JOIN units u       ON u.id = i.unit_id
            ORDER BY i.purchase_id, i.sort_order",
            times: new[] { 2 });
    }

    // ---- what moved -------------------------------------------
    //
    // Written as "In" and "Out" rather than the stored key, which means
    // nothing to someone reading the sheet.

    private void Money(XLWorkbook workbook)
    {
        var sheet = Sheet(workbook, "Money in & out",
            "Id", "Date", "In or out", "Category", "Who", "Amount", "Paid via", "Note");

        // Every direction other than 'moneyIn' is written as "Out", including any unexpected
        // value.
        Fill(sheet, @"
            SELECT e.id, e.occurred_at,
                   CASE WHEN e.direction = 'moneyIn' THEN 'In' ELSE 'Out' END,
                   COALESCE(c.name, ''), COALESCE(p.name, ''), e.amount, e.payment_mode,
                   e.note
            FROM expenses e
            LEFT JOIN categories c ON c.id = e.category_id
            LEFT JOIN parties p    ON p.id = e.party_id
            ORDER BY e.occurred_at, e.id",
            times: new[] { 1 });
    }

    private void Payments(XLWorkbook workbook)
    {
        var sheet = Sheet(workbook, "Payments",
            "Id", "Date", "Bill id", "Who", "Amount", "Taken as", "Note");

        Fill(sheet, @"
            SELECT y.id, y.occurred_at, y.sale_id, COALESCE(p.name, ''), y.amount, y.mode,
                   y.note
            FROM payments y
            LEFT JOIN parties p ON p.id = y.party_id
            ORDER BY y.occurred_at, y.id",
            times: new[] { 1 });
    }

    private void Movements(XLWorkbook workbook)
    {
        var sheet = Sheet(workbook, "Stock movements",
            "Id", "Date", "Item id", "Item", "Change", "Why", "Godown", "Batch",
            "From", "Document id", "Rate then", "Note");

        Fill(sheet, @"
            SELECT m.id, m.occurred_at, m.product_id, COALESCE(p.name, ''), m.qty_base,
                   m.kind, COALESCE(g.name, ''), COALESCE(b.batch_no, ''),
                   COALESCE(m.ref_table, ''), m.ref_id, m.rate_at_move, m.note
            FROM stock_moves m
            LEFT JOIN products p      ON p.id = m.product_id
            LEFT JOIN godowns g       ON g.id = m.godown_id
            LEFT JOIN stock_batches b ON b.id = m.batch_id
            ORDER BY m.occurred_at, m.id",
            times: new[] { 1 });
    }

    // ---- Helpers ----------------------------------------------

    private int CountOf(string table)
    {
        // The table name is put straight into the SQL text, so only the fixed names from Counts
        // should ever reach here.
        using var cmd = _db.Command($"SELECT COUNT(*) FROM {table}");
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>A sheet with its header row already bolded.</summary>
    private static IXLWorksheet Sheet(XLWorkbook workbook, string name, params string[] headers)
    {
        var sheet = workbook.AddWorksheet(name);
        for (int i = 0; i < headers.Length; i++)
            sheet.Cell(1, i + 1).Value = headers[i];
        sheet.Row(1).Style.Font.Bold = true;
        return sheet;
    }

    /// <summary>
    /// Times and dates are written as local text, and the yes-or-no
    /// fields in words rather than as a bare 0 or 1.
    /// </summary>
    private void Fill(IXLWorksheet sheet, string sql,
        int[]? times = null, int[]? dates = null, int[]? flags = null)
    {
        using var cmd = _db.Command(sql);
        using var reader = cmd.ExecuteReader();

        // Row 1 already holds the headers that Sheet wrote.
        int row = 2;
        while (reader.Read())
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var cell = sheet.Cell(row, i + 1);
                // A NULL leaves the cell empty. Skipping it matters because GetInt64, GetInt32 or
                // GetDouble would throw on a NULL.
                if (reader.IsDBNull(i))
                {
                    continue;
                }

                // The listed positions are checked in order: times first, then dates, then flags,
                // so a position in more than one list is treated as the first match.
                if (times != null && Array.Exists(times, n => n == i))
                    cell.Value = Clock.ToLocal(reader.GetInt64(i)).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                else if (dates != null && Array.Exists(dates, n => n == i))
                    cell.Value = Clock.ToLocal(reader.GetInt64(i)).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                else if (flags != null && Array.Exists(flags, n => n == i))
                    cell.Value = reader.GetInt32(i) == 1 ? "Yes" : "No";
                else
                    cell.Value = reader.GetFieldType(i) == typeof(string)
                        ? reader.GetString(i)
                        : reader.GetDouble(i);
            }
            row++;
        }

        // Widths are fitted only after every row is in, so the longest value sets each column's
        // width.
        sheet.Columns().AdjustToContents();
    }
}
