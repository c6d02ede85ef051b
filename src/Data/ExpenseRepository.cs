/*
 * Stores and reads cash-book entries and their categories in SQLite through commands built by
 * AppDatabase. Each insert stamps the row with a fresh GUID sync id, the current device id and
 * Clock.Now(). A second command then reads last_insert_rowid() to return the new id. Reads join
 * category and party names onto each entry, take a half-open time range, and compare money
 * direction as enum text from EnumText.
 */
using IxroVio.Models;
using Microsoft.Data.Sqlite;

namespace IxroVio.Data;

/// <summary>A cash-book entry with what it refers to named.</summary>
public sealed record ExpenseRow(Expense Expense, string CategoryName, string? PartyName);

public sealed class ExpenseRepository
{
    private readonly AppDatabase _db;
    public ExpenseRepository(AppDatabase db) => _db = db;

    /// <summary>
    /// Orders active expense categories in one direction by how many entries use them, so the
    /// most-used come first. The LEFT JOIN keeps categories with no entries, and these count zero
    /// and fall to the end. Ties are ordered by sort_order, then by name ignoring case. For
    /// example, a category with 5 entries comes before one with 2.
    /// </summary>
    public List<Category> CategoriesByUse(MoneyDirection direction = MoneyDirection.MoneyOut)
    {
        var list = new List<Category>();
        using var cmd = _db.Command(
            "SELECT c.id, c.sync_id, c.name, c.kind, c.icon_emoji, c.is_archived, c.sort_order, c.direction"
            + " FROM categories c LEFT JOIN expenses e ON e.category_id = c.id AND e.direction = $direction"
            + " WHERE c.kind = $kind AND c.direction = $direction AND c.is_archived = 0"
            + " GROUP BY c.id ORDER BY COUNT(e.id) DESC, c.sort_order, c.name COLLATE NOCASE");
        cmd.Parameters.AddWithValue("$kind", EnumText.Name(CategoryKind.Expense));
        // The one $direction value serves both the join and the WHERE clause, so only entries in
        // the category's own direction are counted.
        cmd.Parameters.AddWithValue("$direction", EnumText.Name(direction));
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new Category(reader.GetInt32(0), reader.GetString(1), reader.GetString(2),
                EnumText.Parse(reader.GetString(3), CategoryKind.Expense), reader.GetString(4),
                reader.GetInt64(5) != 0, reader.GetInt32(6),
                EnumText.Parse(reader.GetString(7), MoneyDirection.MoneyOut)));
        return list;
    }

    /// <summary>A category made by hand while logging an entry. <paramref name="direction"/>
    /// is whether it lists money paid out or in.</summary>
    public int CreateCategory(string name, string iconEmoji = "", MoneyDirection direction = MoneyDirection.MoneyOut)
    {
        using var cmd = _db.Command(
            "INSERT INTO categories (sync_id, device_id, updated_at, name, kind, icon_emoji, direction)"
            + " VALUES ($sync, $device, $now, $name, $kind, $icon, $direction)");
        cmd.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
        cmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        // The name is stored trimmed, so "  Rent " and "Rent" are saved the same.
        cmd.Parameters.AddWithValue("$name", name.Trim());
        cmd.Parameters.AddWithValue("$kind", EnumText.Name(CategoryKind.Expense));
        cmd.Parameters.AddWithValue("$icon", iconEmoji);
        cmd.Parameters.AddWithValue("$direction", EnumText.Name(direction));
        cmd.ExecuteNonQuery();
        // This reads the row id SQLite gave the insert above and narrows it from long to int.
        using var idCmd = _db.Command("SELECT last_insert_rowid()");
        return Convert.ToInt32(idCmd.ExecuteScalar());
    }

    public int Create(double amount, int? categoryId = null, PaymentMode mode = PaymentMode.Cash,
        string note = "", int? partyId = null, DateTime? occurredAt = null,
        MoneyDirection direction = MoneyDirection.MoneyOut)
    {
        // Zero and negative amounts are refused, because direction, not the sign, says whether
        // money went out or came in.
        if (amount <= 0) throw new ArgumentException("An entry needs an amount.", nameof(amount));

        using var cmd = _db.Command(
            @"INSERT INTO expenses (sync_id, device_id, updated_at, occurred_at, category_id,
                                    party_id, amount, payment_mode, note, direction)
              VALUES ($sync, $device, $now, $at, $cat, $party, $amount, $mode, $note, $direction)");
        cmd.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
        cmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        // When no time is given, the entry is dated now in local time.
        cmd.Parameters.AddWithValue("$at", Clock.From(occurredAt ?? DateTime.Now));
        // A missing category or party is stored as NULL; Between later labels a NULL category
        // "Uncategorised".
        cmd.Parameters.AddWithValue("$cat", (object?)categoryId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$party", (object?)partyId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$amount", amount);
        cmd.Parameters.AddWithValue("$mode", EnumText.Name(mode));
        cmd.Parameters.AddWithValue("$note", note.Trim());
        cmd.Parameters.AddWithValue("$direction", EnumText.Name(direction));
        cmd.ExecuteNonQuery();

        using var idCmd = _db.Command("SELECT last_insert_rowid()");
        return Convert.ToInt32(idCmd.ExecuteScalar());
    }

    /// <summary>
    /// Entries run from the start of `from` up to but not including `to`, newest first. For
    /// example, from 1 March 00:00 to 1 April 00:00 gives exactly March. A null direction returns
    /// entries in both directions.
    /// </summary>
    public List<ExpenseRow> Between(DateTime from, DateTime to, MoneyDirection? direction = null)
    {
        var list = new List<ExpenseRow>();
        using var cmd = _db.Command(
            @"SELECT e.id, e.sync_id, e.occurred_at, e.category_id, e.party_id, e.amount,
                     e.payment_mode, e.note, c.name, p.name, e.direction
              FROM expenses e
              LEFT JOIN categories c ON c.id = e.category_id
              LEFT JOIN parties p    ON p.id = e.party_id
              WHERE e.occurred_at >= $from AND e.occurred_at < $to
                AND ($direction IS NULL OR e.direction = $direction)
              ORDER BY e.occurred_at DESC");
        cmd.Parameters.AddWithValue("$from", Clock.From(from));
        cmd.Parameters.AddWithValue("$to", Clock.From(to));
        // Binding DBNull makes "$direction IS NULL" true, which switches the direction filter off.
        cmd.Parameters.AddWithValue("$direction",
            direction is { } d ? EnumText.Name(d) : DBNull.Value);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var entry = new Expense(
                reader.GetInt32(0), reader.GetString(1), Clock.ToLocal(reader.GetInt64(2)),
                reader.IsDBNull(3) ? null : reader.GetInt32(3),
                reader.IsDBNull(4) ? null : reader.GetInt32(4),
                reader.GetDouble(5), EnumText.Parse(reader.GetString(6), PaymentMode.Cash),
                reader.GetString(7), EnumText.Parse(reader.GetString(10), MoneyDirection.MoneyOut));
            // Columns 8 and 9 come from the LEFT JOINs, so they are NULL when the entry has no
            // category or party.
            list.Add(new ExpenseRow(entry,
                reader.IsDBNull(8) ? "Uncategorised" : reader.GetString(8),
                reader.IsDBNull(9) ? null : reader.GetString(9)));
        }
        return list;
    }

    /// <summary>Money over a period in one direction — what the shop paid out by default.</summary>
    public double TotalBetween(DateTime from, DateTime to, MoneyDirection direction = MoneyDirection.MoneyOut)
    {
        using var cmd = _db.Command(
            @"SELECT COALESCE(SUM(amount), 0) FROM expenses
              WHERE occurred_at >= $from AND occurred_at < $to AND direction = $direction");
        cmd.Parameters.AddWithValue("$from", Clock.From(from));
        cmd.Parameters.AddWithValue("$to", Clock.From(to));
        cmd.Parameters.AddWithValue("$direction", EnumText.Name(direction));
        return Convert.ToDouble(cmd.ExecuteScalar());
    }

    /// <summary>Cash that came in over a period.</summary>
    public double IncomeBetween(DateTime from, DateTime to) =>
        TotalBetween(from, to, MoneyDirection.MoneyIn);

    public void Delete(int id)
    {
        // Only the matching entry row is removed; an id that matches nothing deletes nothing and
        // does not throw.
        using var cmd = _db.Command("DELETE FROM expenses WHERE id = $id");
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }
}
