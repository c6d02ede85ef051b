using IxroVio.Models;
using Microsoft.Data.Sqlite;

namespace IxroVio.Data;

/// <summary>
/// The one door to stock_moves: every write runs inside the caller's transaction.
/// </summary>
public static class StockRepository
{
    /// <summary>
    /// Append one stock move. Nothing is validated or rounded here.
    /// `transaction` null runs the insert on its own.
    /// </summary>
    public static void InsertMove(
        AppDatabase db, SqliteTransaction? transaction, int productId, double qtyBase,
        StockMoveKind kind, string? refTable, int? refId, double? rateAtMove, string note,
        DateTime? occurredAt = null, int? batchId = null, int? godownId = null)
    {
        // Nothing in this insert checks that the product exists or that the quantity has the right
        // sign. Callers must pass the quantity in base units, with its sign already set.
        using var insert = db.Command("""
            INSERT INTO stock_moves (sync_id, device_id, updated_at, product_id, occurred_at, qty_base, kind,
                                     batch_id, ref_table, ref_id, rate_at_move, note, godown_id)
            VALUES ($sync, $device, $now, $product, $at, $qty, $kind,
                    $batch, $refTable, $refId, $rate, $note, $godown)
            """);
        // With no transaction the insert commits by itself. It is then not undone if the rest of
        // the caller's work fails.
        if (transaction is not null) insert.Transaction = transaction;
        insert.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
        insert.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
        insert.Parameters.AddWithValue("$now", Clock.Now());
        insert.Parameters.AddWithValue("$product", productId);
        // occurred_at falls back to local DateTime.Now, while updated_at comes from Clock.Now().
        // The two stamps can therefore differ.
        insert.Parameters.AddWithValue("$at", Clock.From(occurredAt ?? DateTime.Now));
        insert.Parameters.AddWithValue("$qty", qtyBase);
        insert.Parameters.AddWithValue("$kind", EnumText.Name(kind));
        insert.Parameters.AddWithValue("$batch", batchId ?? (object)DBNull.Value);
        insert.Parameters.AddWithValue("$refTable", refTable ?? (object)DBNull.Value);
        insert.Parameters.AddWithValue("$refId", refId ?? (object)DBNull.Value);
        insert.Parameters.AddWithValue("$rate", rateAtMove ?? (object)DBNull.Value);
        insert.Parameters.AddWithValue("$note", note);
        insert.Parameters.AddWithValue("$godown", godownId ?? (object)DBNull.Value);
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Delete the move(s) a document left behind. refTable + refId identify the document, so
    /// whatever was pulled from stock when it was saved is exactly what gets put back. A kind keeps
    /// the other moves filed against the document, such as a return taken against a bill.
    /// </summary>
    public static void DeleteMovesFor(AppDatabase db, SqliteTransaction transaction, string refTable, int refId,
        StockMoveKind? kind = null)
    {
        // Removes every move with this reference pair (and kind, when given), however many there
        // are. Calling it for a document with no moves does nothing.
        using var delete = db.Command("DELETE FROM stock_moves WHERE ref_table = $table AND ref_id = $id AND ($kind IS NULL OR kind = $kind)");
        delete.Transaction = transaction;
        delete.Parameters.AddWithValue("$table", refTable);
        delete.Parameters.AddWithValue("$id", refId);
        delete.Parameters.AddWithValue("$kind", kind is { } k ? EnumText.Name(k) : DBNull.Value);
        delete.ExecuteNonQuery();
    }
}
