using IxroVio.Models;

namespace IxroVio.Data;

/// <summary>One firm a bill can be made under.</summary>
public sealed record Store(
    int Id,
    string SyncId,
    string Name,
    StoreKind Kind,
    string? Gstin,
    string Prefix,
    bool IsDefault,
    bool IsArchived,
    int SortOrder)
{
    /// <summary>
    /// Only a Pakka firm charges tax; every other kind does not.
    /// </summary>
    public bool ChargesTax => Kind == StoreKind.Pakka;
}

/// <summary>
/// Reads and writes the firms on this computer and remembers which one is chosen.
/// </summary>
public sealed class StoreRepository(AppDatabase db)
{
    public List<Store> All()
    {
        // Archived firms are left out. The sort by name breaks ties between equal sort_order
        // values.
        List<Store> rows = [];
        using var select = db.Command("""
            SELECT id, sync_id, name, kind, gstin, prefix, is_default, is_archived, sort_order
            FROM stores WHERE is_archived = 0 ORDER BY sort_order, name
            """);
        using var reader = select.ExecuteReader();
        while (reader.Read())
            rows.Add(new Store(reader.GetInt32(0), reader.GetString(1), reader.GetString(2),
                Enum.TryParse<StoreKind>(reader.GetString(3), true, out var kind) ? kind : StoreKind.Kachha,
                reader.IsDBNull(4) ? null : reader.GetString(4), reader.GetString(5),
                reader.GetInt32(6) == 1, reader.GetInt32(7) == 1, reader.GetInt32(8)));
        return rows;
    }

    /// <summary>
    /// This setting holds a sync_id, not a row id, so the choice still holds after a restore gives
    /// rows new ids.
    /// </summary>
    private const string CurrentStoreKey = "current_store_v1";

    /// Whether there is more than one active firm to choose between.
    public bool HasMoreThanOne() => All().Count > 1;

    /// <summary>
    /// The chosen store, or null when there are none. Falls back to the default firm, then to the
    /// first one listed.
    /// </summary>
    public Store? Current()
    {
        // Each call reads all firms again from the database.
        var all = All();
        if (all.Count == 0) return null;
        var chosen = db.GetSetting(CurrentStoreKey);
        // A chosen firm that has since been archived or deleted is not in the list, so the choice
        // falls through to the default firm and then to the first one.
        return all.FirstOrDefault(firm => firm.SyncId == chosen)
            ?? all.FirstOrDefault(firm => firm.IsDefault)
            ?? all[0];
    }

    /// <summary>
    /// The id is not checked against the list; an unknown one simply falls through when Current
    /// runs.
    /// </summary>
    public void Choose(string syncId) => db.SetSetting(CurrentStoreKey, syncId);

    /// <summary>
    /// Insert or overwrite one firm. Matched on sync_id, which is what travels in an export, so a
    /// restore rewrites the original rows instead of doubling them.
    /// </summary>
    public void Upsert(Store firm)
    {
        // The row id is never written here, so an update keeps the existing id. updated_at is
        // stored in Unix seconds taken from SQLite's clock.
        using var save = db.Command("""
            INSERT INTO stores (sync_id, name, kind, gstin, prefix, is_default, is_archived, sort_order, updated_at)
            VALUES ($sync, $name, $kind, $gstin, $prefix, $def, $arch, $order, CAST(strftime('%s', CURRENT_TIMESTAMP) AS INTEGER))
            ON CONFLICT(sync_id) DO UPDATE SET name = $name, kind = $kind, gstin = $gstin, prefix = $prefix,
                is_default = $def, is_archived = $arch, sort_order = $order, updated_at = CAST(strftime('%s', CURRENT_TIMESTAMP) AS INTEGER)
            """);
        save.Parameters.AddWithValue("$sync", firm.SyncId);
        save.Parameters.AddWithValue("$name", firm.Name);
        // Written as the enum member name, which All reads back case-insensitively.
        save.Parameters.AddWithValue("$kind", firm.Kind.ToString());
        save.Parameters.AddWithValue("$gstin", (object?)firm.Gstin ?? DBNull.Value);
        save.Parameters.AddWithValue("$prefix", firm.Prefix);
        save.Parameters.AddWithValue("$def", firm.IsDefault ? 1 : 0);
        save.Parameters.AddWithValue("$arch", firm.IsArchived ? 1 : 0);
        save.Parameters.AddWithValue("$order", firm.SortOrder);
        save.ExecuteNonQuery();
    }
}
