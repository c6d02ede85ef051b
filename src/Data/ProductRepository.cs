/*
 * Reads and writes product master rows, units, categories and stock totals in the SQLite database
 * reached through AppDatabase. Every product query selects the fixed ProductColumns list, and
 * ReadProduct maps those columns to a Product by position. Stock on hand is never stored on the
 * product row; it is summed from the signed quantities in stock_moves. Create and AdjustStock open
 * a transaction and record stock changes through StockRepository.InsertMove, and Create takes its
 * item number from a counter kept in the settings store. Product and category writes stamp
 * updated_at from Clock.Now(), and categories are de-duplicated by case-insensitive name.
 */
using IxroVio.Models;
using Microsoft.Data.Sqlite;

namespace IxroVio.Data;

/// <summary>
/// Holds no state beyond the database handle, so each call runs its own commands and sees whatever
/// the database holds at that moment.
/// </summary>
public sealed class ProductRepository
{
    /// <summary>
    /// The column order here is the ordinal contract for ReadProduct, so unit_id must stay at index
    /// 12 and is_archived at 20. A new column has to be appended here and read at the next ordinal
    /// there.
    /// </summary>
    private const string ProductColumns =
        "id, sync_id, name, item_no, sku, barcode, icon_emoji, rack, mrp, pack_size, hsn, category_id, unit_id, " +
        "sale_price, purchase_price, tax_rate_pct, track_stock, low_stock_alert, expiry_date, mfg_date, is_archived";

    private readonly AppDatabase _db;

    public ProductRepository(AppDatabase db) => _db = db;

    // ---- read side ------------------------------------------------------

    /// <summary>
    /// Every product with its unit resolved and its stock balance. Products whose unit row is
    /// missing are skipped.
    /// </summary>
    public List<ProductWithStock> ListAll(bool includeArchived = false)
    {
        // Units are loaded once and keyed by Id, so each product row needs only a dictionary
        // lookup rather than a query. ToDictionary throws if two unit rows share an Id.
        var units = ListUnits().ToDictionary(u => u.Id);
        // The balances are fetched in one grouped query before the product loop. A product with no
        // moves has no key, so GetValueOrDefault gives it 0.
        var stock = StockByProduct();
        var result = new List<ProductWithStock>();
        // Only fixed text is concatenated into the SQL. includeArchived just drops the WHERE
        // clause, and rows come back in item_no order in both cases.
        using var c = _db.Command(
            $"SELECT {ProductColumns} FROM products " +
            (includeArchived ? "" : "WHERE is_archived = 0 ") + "ORDER BY item_no");
        using var r = c.ExecuteReader();
        while (r.Read())
        {
            var p = ReadProduct(r);
            // A product whose unit_id has no matching unit row is silently left out of the result
            // rather than raising an error.
            if (units.TryGetValue(p.UnitId, out var unit))
                result.Add(new ProductWithStock(p, unit, stock.GetValueOrDefault(p.Id)));
        }
        return result;
    }

    /// <summary>Qty-on-hand for every product in one query.</summary>
    public Dictionary<int, double> StockByProduct()
    {
        var map = new Dictionary<int, double>();
        // Moves carry signed quantities, so the sum is the balance. For example, an opening move
        // of 10 and an adjustment of -3 give 7.
        using var c = _db.Command("SELECT product_id, SUM(qty_base) FROM stock_moves GROUP BY product_id");
        using var r = c.ExecuteReader();
        while (r.Read())
            map[r.GetInt32(0)] = r.IsDBNull(1) ? 0 : r.GetDouble(1);
        return map;
    }

    /// <summary>Qty-on-hand for one product.</summary>
    public double StockOf(int productId)
    {
        using var c = _db.Command("SELECT SUM(qty_base) FROM stock_moves WHERE product_id = $id");
        c.Parameters.AddWithValue("$id", productId);
        var v = c.ExecuteScalar();
        // With no matching rows SUM still returns one row holding NULL, which arrives as DBNull
        // and becomes 0. The null check covers an empty result.
        return v is null or DBNull ? 0 : Convert.ToDouble(v);
    }

    public List<Unit> ListUnits()
    {
        var result = new List<Unit>();
        // Rows come back ordered by sort_order. base_unit_id may be NULL and is then passed to
        // Unit as null.
        using var c = _db.Command(
            "SELECT id, sync_id, code, name, base_unit_id, factor, is_system, is_archived, sort_order " +
            "FROM units ORDER BY sort_order");
        using var r = c.ExecuteReader();
        while (r.Read())
            result.Add(new Unit(r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetString(3),
                r.IsDBNull(4) ? null : r.GetInt32(4), r.GetDouble(5), r.GetBoolean(6), r.GetBoolean(7), r.GetInt32(8)));
        return result;
    }

    /// <summary>The product with this <c>item_no</c>, or null.</summary>
    public Product? ByItemNo(int itemNo)
    {
        using var c = _db.Command(
            $"SELECT {ProductColumns} FROM products WHERE item_no = $no LIMIT 1");
        c.Parameters.AddWithValue("$no", itemNo);
        using var r = c.ExecuteReader();
        return r.Read() ? ReadProduct(r) : null;
    }

    // ---- item numbers ---------------------------------------------------

    /// <summary>
    /// Hands out the next auto item number and advances the stored counter.
    /// </summary>
    public int AllocateItemNo()
    {
        // A missing or non-numeric setting starts the sequence at 1. For example, a stored "42"
        // returns 42 and writes back "43", so each call uses up one number.
        int next = int.TryParse(_db.GetSetting("next_item_no_v1"), out var v) ? v : 1;
        _db.SetSetting("next_item_no_v1", (next + 1).ToString());
        return next;
    }

    // ---- writes ---------------------------------------------------------

    /// <summary>
    /// Create a product, optionally with an initial stock figure — the opening stock goes through
    /// the ledger as a single move.
    /// </summary>
    public int Create(string name, int unitId, double salePrice, double openingStock = 0, double purchasePrice = 0,
        int? categoryId = null, string iconEmoji = "", bool trackStock = true, string? barcode = null,
        double? mrp = null, string? hsn = null, string packSize = "", string rack = "", string? sku = null,
        double taxRatePct = 0, double? lowStockAlert = null, DateTime? expiryDate = null, DateTime? mfgDate = null)
    {
        // The product insert and its opening-stock move share this transaction. If anything throws
        // before Commit, disposing the transaction rolls both back.
        using var tx = _db.BeginTransaction();
        // The number is taken inside the transaction, before the insert, because the INSERT below
        // writes it into item_no.
        int itemNo = AllocateItemNo();
        int id;
        using (var c = _db.Command(
            "INSERT INTO products (sync_id, device_id, updated_at, name, item_no, icon_emoji, category_id, unit_id, " +
            "sale_price, purchase_price, track_stock, barcode, mrp, hsn, pack_size, rack, sku, tax_rate_pct, " +
            "low_stock_alert, expiry_date, mfg_date) " +
            "VALUES ($sync, $device, $now, $name, $no, $icon, $cat, $unit, $sale, $buy, $track, $barcode, $mrp, " +
            "$hsn, $pack, $rack, $sku, $tax, $low, $expiry, $mfg)"))
        {
            // Microsoft.Data.Sqlite requires a command to be enlisted in the connection's pending
            // transaction, or it refuses to execute.
            c.Transaction = tx;
            c.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
            c.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
            c.Parameters.AddWithValue("$now", Clock.Now());
            c.Parameters.AddWithValue("$name", name);
            c.Parameters.AddWithValue("$no", itemNo);
            c.Parameters.AddWithValue("$icon", iconEmoji);
            // AddWithValue cannot take a plain null, so absent optional values are sent as DBNull
            // to store SQL NULL.
            c.Parameters.AddWithValue("$cat", (object?)categoryId ?? DBNull.Value);
            c.Parameters.AddWithValue("$unit", unitId);
            c.Parameters.AddWithValue("$sale", salePrice);
            c.Parameters.AddWithValue("$buy", purchasePrice);
            c.Parameters.AddWithValue("$track", trackStock ? 1 : 0);
            // A blank or whitespace-only barcode is stored as NULL rather than as an empty string.
            // Otherwise the code is trimmed.
            c.Parameters.AddWithValue("$barcode", string.IsNullOrWhiteSpace(barcode) ? DBNull.Value : barcode.Trim());
            c.Parameters.AddWithValue("$mrp", (object?)mrp ?? DBNull.Value);
            c.Parameters.AddWithValue("$hsn", string.IsNullOrWhiteSpace(hsn) ? DBNull.Value : hsn.Trim());
            c.Parameters.AddWithValue("$pack", packSize.Trim());
            c.Parameters.AddWithValue("$rack", rack.Trim());
            c.Parameters.AddWithValue("$sku", string.IsNullOrWhiteSpace(sku) ? DBNull.Value : sku.Trim());
            c.Parameters.AddWithValue("$tax", taxRatePct);
            c.Parameters.AddWithValue("$low", (object?)lowStockAlert ?? DBNull.Value);
            // Dates are stored in whatever form Clock.From returns. ReadProduct reads them back as
            // 64-bit integers through Clock.ToLocal.
            c.Parameters.AddWithValue("$expiry", expiryDate is { } xd ? Clock.From(xd) : DBNull.Value);
            c.Parameters.AddWithValue("$mfg", mfgDate is { } md ? Clock.From(md) : DBNull.Value);
            c.ExecuteNonQuery();
        }
        // last_insert_rowid() reports the rowid of the most recent insert on this connection,
        // which is the product just added.
        using (var c = _db.Command("SELECT last_insert_rowid()"))
        {
            c.Transaction = tx;
            id = Convert.ToInt32(c.ExecuteScalar());
        }
        // An opening move is written only for a tracked product with a non-zero figure, so a
        // negative opening stock is accepted. It carries the purchase price and the note "Opening
        // stock".
        if (trackStock && openingStock != 0)
            StockRepository.InsertMove(_db, tx, id, openingStock, StockMoveKind.Opening, null, null, purchasePrice, "Opening stock");
        tx.Commit();
        return id;
    }

    /// <summary>
    /// The active product with this barcode. Null for a blank code or no match.
    /// </summary>
    public Product? ByBarcode(string barcode)
    {
        string code = barcode.Trim();
        if (code.Length == 0) return null;
        using var c = _db.Command(
            $"SELECT {ProductColumns} FROM products WHERE barcode = $code AND is_archived = 0 LIMIT 1");
        c.Parameters.AddWithValue("$code", code);
        using var r = c.ExecuteReader();
        return r.Read() ? ReadProduct(r) : null;
    }

    /// <summary>
    /// Edit a product's master fields.
    /// </summary>
    public void Update(int id, string name, int unitId, double salePrice, double purchasePrice,
        int? categoryId, string iconEmoji, bool trackStock, string? barcode, double? mrp, string? hsn,
        string packSize, string rack, string? sku, double taxRatePct, double? lowStockAlert, DateTime? expiryDate,
        DateTime? mfgDate)
    {
        // item_no, sync_id, is_archived and stock are left untouched. Switching trackStock adds or
        // removes no stock moves.
        using var c = _db.Command(
            "UPDATE products SET name = $name, unit_id = $unit, sale_price = $sale, purchase_price = $buy, " +
            "category_id = $cat, icon_emoji = $icon, track_stock = $track, barcode = $barcode, mrp = $mrp, hsn = $hsn, " +
            "pack_size = $pack, rack = $rack, sku = $sku, tax_rate_pct = $tax, low_stock_alert = $low, " +
            "expiry_date = $expiry, mfg_date = $mfg, updated_at = $now WHERE id = $id");
        // Unlike Create, Update trims the name and the icon before storing them.
        c.Parameters.AddWithValue("$name", name.Trim());
        c.Parameters.AddWithValue("$unit", unitId);
        c.Parameters.AddWithValue("$sale", salePrice);
        c.Parameters.AddWithValue("$buy", purchasePrice);
        c.Parameters.AddWithValue("$cat", (object?)categoryId ?? DBNull.Value);
        c.Parameters.AddWithValue("$icon", iconEmoji.Trim());
        c.Parameters.AddWithValue("$track", trackStock ? 1 : 0);
        c.Parameters.AddWithValue("$barcode", string.IsNullOrWhiteSpace(barcode) ? DBNull.Value : barcode.Trim());
        c.Parameters.AddWithValue("$mrp", (object?)mrp ?? DBNull.Value);
        c.Parameters.AddWithValue("$hsn", string.IsNullOrWhiteSpace(hsn) ? DBNull.Value : hsn.Trim());
        c.Parameters.AddWithValue("$pack", packSize.Trim());
        c.Parameters.AddWithValue("$rack", rack.Trim());
        c.Parameters.AddWithValue("$sku", string.IsNullOrWhiteSpace(sku) ? DBNull.Value : sku.Trim());
        c.Parameters.AddWithValue("$tax", taxRatePct);
        c.Parameters.AddWithValue("$low", (object?)lowStockAlert ?? DBNull.Value);
        c.Parameters.AddWithValue("$expiry", expiryDate is { } xd ? Clock.From(xd) : DBNull.Value);
        c.Parameters.AddWithValue("$mfg", mfgDate is { } md ? Clock.From(md) : DBNull.Value);
        c.Parameters.AddWithValue("$now", Clock.Now());
        c.Parameters.AddWithValue("$id", id);
        // An id that matches no row updates nothing and raises no error.
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Set or clear just the expiry date on an existing product.
    /// </summary>
    public void SetExpiry(int id, DateTime? expiryDate)
    {
        using var c = _db.Command("UPDATE products SET expiry_date = $expiry, updated_at = $now WHERE id = $id");
        // Passing null clears the expiry to NULL.
        c.Parameters.AddWithValue("$expiry", expiryDate is { } d ? Clock.From(d) : DBNull.Value);
        c.Parameters.AddWithValue("$now", Clock.Now());
        c.Parameters.AddWithValue("$id", id);
        c.ExecuteNonQuery();
    }

    /// <summary>Archive (hide) or restore a product.</summary>
    public void SetArchived(int id, bool archived)
    {
        using var c = _db.Command("UPDATE products SET is_archived = $on, updated_at = $now WHERE id = $id");
        // Archiving only flips the flag, so the product's stock moves remain and still count in
        // StockByProduct.
        c.Parameters.AddWithValue("$on", archived ? 1 : 0);
        c.Parameters.AddWithValue("$now", Clock.Now());
        c.Parameters.AddWithValue("$id", id);
        c.ExecuteNonQuery();
    }

    // ---- categories -----------------------------------------------------

    /// <summary>
    /// Create a product-kind category with a picked icon, or return the existing one's id if the
    /// name (case-insensitively) is already taken — reactivating a previously archived one rather
    /// than failing.
    /// </summary>
    public int CreateCategory(string name, string iconEmoji = "")
    {
        string trimmed = name.Trim();
        // A blank name throws here, whereas RenameCategory silently ignores one.
        if (trimmed.Length == 0)
            throw new ArgumentException("A category needs a name.");

        using (var lookup = _db.Command(
            "SELECT id, is_archived FROM categories WHERE kind = $kind AND name = $name COLLATE NOCASE"))
        {
            lookup.Parameters.AddWithValue("$kind", EnumText.Name(CategoryKind.Product));
            lookup.Parameters.AddWithValue("$name", trimmed);
            using var r = lookup.ExecuteReader();
            if (r.Read())
            {
                int existingId = r.GetInt32(0);
                bool archived = r.GetInt64(1) != 0;
                // The reader is closed before ArchiveCategory runs a second command on the same
                // connection.
                r.Close();
                // An existing match keeps its own icon; the iconEmoji passed in is used only when
                // a new row is inserted.
                if (archived) ArchiveCategory(existingId, archived: false);
                return existingId;
            }
        }

        // sort_order is the count of this kind's categories, archived ones included, so a new
        // category goes last. For example, with five existing rows it gets 5. ExecuteScalar
        // returns the trailing SELECT's new rowid.
        using var c = _db.Command(
            "INSERT INTO categories (sync_id, device_id, updated_at, name, kind, icon_emoji, is_archived, sort_order) " +
            "VALUES ($sync, $device, $now, $name, $kind, $icon, 0, " +
            "  (SELECT COUNT(*) FROM categories WHERE kind = $kind)); SELECT last_insert_rowid()");
        c.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
        c.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
        c.Parameters.AddWithValue("$now", Clock.Now());
        c.Parameters.AddWithValue("$name", trimmed);
        c.Parameters.AddWithValue("$kind", EnumText.Name(CategoryKind.Product));
        c.Parameters.AddWithValue("$icon", iconEmoji);
        return Convert.ToInt32(c.ExecuteScalar());
    }

    /// <summary>Rename a category in place, so every product already pointing at it stays put.</summary>
    public void RenameCategory(int id, string name)
    {
        string trimmed = name.Trim();
        // A blank name leaves the category unchanged without an error.
        if (trimmed.Length == 0) return;
        using var c = _db.Command("UPDATE categories SET name = $name, updated_at = $now WHERE id = $id");
        c.Parameters.AddWithValue("$name", trimmed);
        c.Parameters.AddWithValue("$now", Clock.Now());
        c.Parameters.AddWithValue("$id", id);
        c.ExecuteNonQuery();
    }

    /// <summary>Archive (hide) or restore a category; products already pointing at it are unaffected.</summary>
    public void ArchiveCategory(int id, bool archived = true)
    {
        // archived defaults to true. CreateCategory passes false to restore a name that is being
        // reused.
        using var c = _db.Command("UPDATE categories SET is_archived = $a, updated_at = $now WHERE id = $id");
        c.Parameters.AddWithValue("$a", archived ? 1 : 0);
        c.Parameters.AddWithValue("$now", Clock.Now());
        c.Parameters.AddWithValue("$id", id);
        c.ExecuteNonQuery();
    }

    /// <summary>The product-kind categories that aren't archived.</summary>
    public List<Category> ListCategories()
    {
        var result = new List<Category>();
        using var c = _db.Command(
            "SELECT id, sync_id, name, kind, icon_emoji, is_archived, sort_order FROM categories " +
            "WHERE kind = $kind AND is_archived = 0 ORDER BY sort_order, name COLLATE NOCASE");
        c.Parameters.AddWithValue("$kind", EnumText.Name(CategoryKind.Product));
        using var r = c.ExecuteReader();
        while (r.Read())
            result.Add(new Category(
                r.GetInt32(0), r.GetString(1), r.GetString(2),
                EnumText.Parse(r.GetString(3), CategoryKind.Product), r.GetString(4),
                r.GetInt64(5) != 0, r.GetInt32(6), MoneyDirection.MoneyOut));
        return result;
    }

    /// <summary>
    /// Set or clear just the barcode on an existing product. Stamps <c>updated_at</c> like
    /// <see cref="SetExpiry"/>.
    /// </summary>
    public void SetBarcode(int productId, string? barcode)
    {
        using var c = _db.Command("UPDATE products SET barcode = $code, updated_at = $now WHERE id = $id");
        // A blank barcode clears the column to NULL, the same rule Create and Update follow.
        c.Parameters.AddWithValue("$code", string.IsNullOrWhiteSpace(barcode) ? DBNull.Value : barcode.Trim());
        c.Parameters.AddWithValue("$now", Clock.Now());
        c.Parameters.AddWithValue("$id", productId);
        c.ExecuteNonQuery();
    }

    /// <summary>A stock correction — negative for a write-off, positive for found stock.</summary>
    public void AdjustStock(int productId, double delta, string? reason)
    {
        // A zero delta returns early, so no empty move is recorded.
        if (delta == 0) return;
        // StockRepository.InsertMove takes a transaction, so even a single adjustment opens one
        // and commits it.
        using var tx = _db.BeginTransaction();
        StockRepository.InsertMove(_db, tx, productId, delta, StockMoveKind.Adjustment, null, null, null, reason ?? string.Empty);
        tx.Commit();
    }

    /// <summary>
    /// The ordinals follow ProductColumns. Columns that may be NULL are checked with IsDBNull
    /// first, and the two date columns are converted with Clock.ToLocal.
    /// </summary>
    private static Product ReadProduct(SqliteDataReader r) => new(
        Id: r.GetInt32(0), SyncId: r.GetString(1), Name: r.GetString(2), ItemNo: r.GetInt32(3),
        Sku: r.IsDBNull(4) ? null : r.GetString(4),
        Barcode: r.IsDBNull(5) ? null : r.GetString(5),
        IconEmoji: r.GetString(6), Rack: r.GetString(7),
        Mrp: r.IsDBNull(8) ? null : r.GetDouble(8),
        PackSize: r.GetString(9), Hsn: r.IsDBNull(10) ? null : r.GetString(10),
        CategoryId: r.IsDBNull(11) ? null : r.GetInt32(11), UnitId: r.GetInt32(12),
        SalePrice: r.GetDouble(13), PurchasePrice: r.GetDouble(14), TaxRatePct: r.GetDouble(15),
        TrackStock: r.GetBoolean(16),
        LowStockAlert: r.IsDBNull(17) ? null : r.GetDouble(17),
        ExpiryDate: r.IsDBNull(18) ? null : Clock.ToLocal(r.GetInt64(18)),
        MfgDate: r.IsDBNull(19) ? null : Clock.ToLocal(r.GetInt64(19)),
        IsArchived: r.GetBoolean(20));
}
