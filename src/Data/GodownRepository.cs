using IxroVio.Models;
using Microsoft.Data.Sqlite;

namespace IxroVio.Data;

/// <summary>
/// Godowns, and where a product's units are sitting.
///
/// A product's quantity lives in the stock ledger; where those units are is one more
/// column on each line. Nothing here holds a total of its own — a godown's stock is
/// the sum of the lines that say it is there, so the reports that need both totals
/// cannot disagree with each other.
/// </summary>
public sealed class GodownRepository
{
    private readonly AppDatabase _db;
    public GodownRepository(AppDatabase db) => _db = db;

    public List<Godown> ListActive()
    {
        var list = new List<Godown>();
        using var cmd = _db.Command(
            "SELECT id, sync_id, name, is_archived FROM godowns WHERE is_archived = 0 ORDER BY name COLLATE NOCASE");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(Read(reader));
        return list;
    }

    public List<Godown> All()
    {
        var list = new List<Godown>();
        using var cmd = _db.Command(
            "SELECT id, sync_id, name, is_archived FROM godowns ORDER BY name COLLATE NOCASE");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(Read(reader));
        return list;
    }

    public int Create(string name)
    {
        using var cmd = _db.Command(
            "INSERT INTO godowns (sync_id, device_id, updated_at, name) VALUES ($sync, $device, $now, $name)");
        cmd.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
        cmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$name", name.Trim());
        cmd.ExecuteNonQuery();

        using var idCmd = _db.Command("SELECT last_insert_rowid()");
        return Convert.ToInt32(idCmd.ExecuteScalar());
    }

    public void Rename(int id, string name)
    {
        using var cmd = _db.Command(
            "UPDATE godowns SET name = $name, updated_at = $now WHERE id = $id");
        cmd.Parameters.AddWithValue("$name", name.Trim());
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Where a product's units are, one lot per place. Units recorded before
    /// any godown was chosen are a lot of their own, with no <c>godown_id</c>.</summary>
    public List<GodownStock> StockOf(int productId)
    {
        var list = new List<GodownStock>();
        using var cmd = _db.Command(
            @"SELECT m.godown_id, COALESCE(g.name, ''), SUM(m.qty_base)
              FROM stock_moves m LEFT JOIN godowns g ON g.id = m.godown_id
              WHERE m.product_id = $id
              GROUP BY m.godown_id ORDER BY m.godown_id IS NULL, g.name COLLATE NOCASE");
        cmd.Parameters.AddWithValue("$id", productId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var qty = reader.IsDBNull(2) ? 0 : reader.GetDouble(2);
            // A place whose lines net to zero is left out. Receiving 10 and then moving 10 away
            // shows nothing there.
            if (qty != 0) list.Add(new GodownStock(
                reader.IsDBNull(0) ? null : reader.GetInt32(0),
                reader.IsDBNull(0) ? Unplaced : reader.GetString(1), qty));
        }
        return list;
    }

    /// <summary>The label for units with nowhere against them.</summary>
    public const string Unplaced = "Not put in a godown";

    /// <summary>
    /// Record moving units from one place to another.
    ///
    /// Two moves, never an update of one: Out at the old place and In at the new one, so
    /// the ledger keeps saying how the stock got there the way it does for every other
    /// movement, and a report at one date gives the same answer whether or not someone
    /// moved something afterwards.
    /// </summary>
    public void Transfer(int productId, int? fromGodownId, int? toGodownId, double qty, DateTime? at = null)
    {
        if (qty <= 0) throw new ArgumentException("Nothing to move.", nameof(qty));
        // Two nulls count as the same place too, so moving from unplaced to unplaced is rejected.
        if (fromGodownId == toGodownId) throw new ArgumentException("That is the same place.", nameof(toGodownId));

        // Both moves share one timestamp, so a report at any moment sees neither of them or both.
        var when = at ?? DateTime.Now;
        // The Out and the In are written in one transaction. If the second insert fails and Commit
        // is never reached, the transaction is not committed, so stock is not left taken out with
        // nowhere to go.
        using var tx = _db.BeginTransaction();
        StockRepository.InsertMove(_db, tx, productId, -qty, StockMoveKind.Transfer, null, null, null,
            "Moved between godowns", when, null, fromGodownId);
        StockRepository.InsertMove(_db, tx, productId, qty, StockMoveKind.Transfer, null, null, null,
            "Moved between godowns", when, null, toGodownId);
        tx.Commit();
    }

    public void Archive(int id, bool archived = true)
    {
        // Stock stays where it is recorded — deleting a godown while units sit in it
        // would strand those units with a place that no longer exists.
        using var cmd = _db.Command(
            "UPDATE godowns SET is_archived = $archived, updated_at = $now WHERE id = $id");
        cmd.Parameters.AddWithValue("$archived", archived ? 1 : 0);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    private static Godown Read(SqliteDataReader reader) => new(
        reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3) == 1);
}
