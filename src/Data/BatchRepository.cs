using IxroVio.Models;
using Microsoft.Data.Sqlite;

namespace IxroVio.Data;

/// <summary>
/// Batch/expiry aware stock. Stock per batch is the sum of <c>stock_moves</c>
/// on that batch.
///
/// Batches are drawn in order of the SOONEST EXPIRY, undated stock last; the
/// same ordering picks the batch a sale is attributed to.
/// </summary>
public sealed class BatchRepository
{
    private readonly AppDatabase _db;

    public BatchRepository(AppDatabase db) => _db = db;

    // ── near expiry ────────────────────────────────────────────────
    // Advisory only. The caller decides what to do with it (home cards,
    // the product batch report) — this does not touch stock.

    /// <summary>Batches with stock left whose expiry falls within <paramref name="within"/> days (already-expired included).</summary>
    public List<ExpiringBatch> ExpiringSoon(int within = 30)
    {
        var today = DateTime.Today;
        var horizon = today.AddDays(within);
        const string sql = """
            SELECT p.name, b.batch_no, b.expiry_date, SUM(m.qty_base) AS qty
            FROM stock_batches b
            JOIN products p ON p.id = b.product_id
            JOIN stock_moves m ON m.batch_id = b.id
            WHERE b.expiry_date IS NOT NULL
            GROUP BY b.id HAVING qty > 0
            """;
        var result = new List<ExpiringBatch>();
        using var cmd = _db.Command(sql);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Expiry is compared as a local calendar date, so a batch expiring today shows
            // DaysLeft 0 and one expired yesterday shows -1.
            var expiry = Clock.ToLocal(r.GetInt64(2)).Date;
            // Horizon filtering happens here rather than in SQL because expiry is stored as Unix
            // seconds; already-expired batches always pass this test.
            if (expiry > horizon) continue;
            result.Add(new ExpiringBatch(r.GetString(0),
                r.IsDBNull(1) ? "" : r.GetString(1), expiry, r.GetDouble(3),
                (int)(expiry - today).TotalDays));
        }
        // Most urgent first: expired batches (negative days) sort ahead of those still in date.
        return result.OrderBy(r => r.DaysLeft).ToList();
    }

    // ── lookup ────────────────────────────────────────────────────

    /// <summary>All batches of a product that currently hold stock, draw order first.</summary>
    public List<BatchStock> Of(int productId)
    {
        var byBatch = new Dictionary<int, double>();
        double legacy = 0;
        using (var cmd = _db.Command("SELECT batch_id, SUM(qty_base) AS qty FROM stock_moves WHERE product_id = $p GROUP BY batch_id"))
        {
            cmd.Parameters.AddWithValue("$p", productId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var qty = r.IsDBNull(1) ? 0 : r.GetDouble(1);
                // Moves with no batch_id are pooled as one undated "legacy" quantity rather than
                // being dropped.
                if (r.IsDBNull(0)) legacy = qty; else byBatch[r.GetInt32(0)] = qty;
            }
        }

        var batches = new List<BatchStock>();
        using (var cmd = _db.Command("SELECT id, batch_no, expiry_date FROM stock_batches WHERE product_id = $p"))
        {
            cmd.Parameters.AddWithValue("$p", productId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var id = r.GetInt32(0);
                // A batch row with no moves, or whose moves net to exactly zero, is left out;
                // negative stock is still listed.
                if (!byBatch.TryGetValue(id, out var qty) || qty == 0) continue;
                batches.Add(new BatchStock(id,
                    r.IsDBNull(1) ? "" : r.GetString(1),
                    r.IsDBNull(2) ? null : Clock.ToLocal(r.GetInt64(2)), qty));
            }
        }
        // Legacy stock has a null BatchId and no expiry, so the sort below always places it after
        // dated batches.
        if (legacy != 0) batches.Add(new BatchStock(null, "", null, legacy));

        // Soonest expiry drains first; undated stock last.
        batches.Sort((a, b) => (a.ExpiryDate, b.ExpiryDate) switch
        {
            ({ } x, { } y) => x.CompareTo(y),
            ({ }, null) => -1,
            (null, { }) => 1,
            _ => 0,
        });
        return batches;
    }

    /// <summary>Find or create the batch a purchase lands in.</summary>
    /// <remarks>
    /// Identified by (product, batch number, expiry): a purchase of batch
    /// "X123" is normally the existing batch being topped up. The same
    /// number with a different expiry is genuinely a different lot.
    /// </remarks>
    public int FindOrCreate(SqliteTransaction transaction, int productId, string batchNo,
        DateTime? expiry, double? purchaseRate)
    {
        // Trimming keeps "X123 " and "X123" from becoming two batches of the same lot.
        batchNo = batchNo.Trim();
        // Only the date part identifies a lot, so two purchases on the same expiry day with
        // different times match.
        DateTime? expDate = expiry?.Date;

        using (var find = _db.Command("""
            SELECT id FROM stock_batches WHERE product_id = $p AND batch_no = $no
              AND ((expiry_date IS NULL AND $exp IS NULL) OR expiry_date = $exp)
            """))
        {
            find.Transaction = transaction;
            find.Parameters.AddWithValue("$p", productId);
            find.Parameters.AddWithValue("$no", batchNo);
            find.Parameters.AddWithValue("$exp", expDate is null ? DBNull.Value : Clock.From(expDate.Value));
            // SQLite returns integer ids as long; a null result means no match and falls through
            // to insert.
            if (find.ExecuteScalar() is long existing) return (int)existing;
        }

        using var create = _db.Command("""
            INSERT INTO stock_batches (sync_id, device_id, updated_at, product_id, batch_no, expiry_date, purchase_rate, created_at)
            VALUES ($sync, $device, $now, $p, $no, $exp, $rate, $now); SELECT last_insert_rowid()
            """);
        create.Transaction = transaction;
        create.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
        create.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
        create.Parameters.AddWithValue("$now", Clock.Now());
        create.Parameters.AddWithValue("$p", productId);
        create.Parameters.AddWithValue("$no", batchNo);
        create.Parameters.AddWithValue("$exp", expDate is null ? DBNull.Value : Clock.From(expDate.Value));
        create.Parameters.AddWithValue("$rate", (object?)purchaseRate ?? DBNull.Value);
        return Convert.ToInt32(create.ExecuteScalar());
    }

    /// <summary>Which batch a sale is attributed to when the cashier has not chosen one — soonest expiry that still has stock.</summary>
    public int? SoonestToExpire(int productId)
    {
        foreach (var batch in Of(productId))
            if (batch.BatchId is { } id && batch.Qty > 0) return id;
        return null;
    }
}
