using System.Globalization;
using System.Text.Json.Nodes;
using IxroVio.Data;
using Microsoft.Data.Sqlite;

namespace IxroVio.Services.Sync;

/// <summary>
/// Turns the database's rows into the sync wire format: JSON, with a document's item rows and
/// stock moves nested under its header.
///
/// Ids travel as sync ids. A local id is only an index into one desktop's database.
/// </summary>
public sealed class SyncSerializer(AppDatabase db)
{
    // These name only this desktop's database; the other end must not see them.
    private static readonly HashSet<string> Local = ["id", "created_at", "number_pending"];

    // The foreign keys that are not themselves sync ids. Ids never travel, so each becomes
    // the referenced row's sync id: unit_id ships as "unitSyncId".
    private static readonly Dictionary<string, (string Table, string Json)> References = new()
    {
        ["unit_id"] = ("units", "unitSyncId"),
        ["base_unit_id"] = ("units", "baseUnitSyncId"),
        ["category_id"] = ("categories", "categorySyncId"),
        ["party_id"] = ("parties", "partySyncId"),
        ["product_id"] = ("products", "productSyncId"),
        ["batch_id"] = ("stock_batches", "batchSyncId"),
        ["godown_id"] = ("godowns", "godownSyncId"),
    };

    /// <summary>
    /// Every row changed since the given watermark, or all of them when there is none.
    ///
    /// A sale's or purchase's item rows and stock moves travel within it; stock moves that
    /// belong to no document travel as adjustments.
    /// </summary>
    public JsonObject Collect(long? since)
    {
        JsonObject payload = new();
        // The mark starts at the given watermark, so a pass that finds nothing changed hands back
        // the same watermark, or null when there was none.
        long? high = since;

        JsonArray Rows(string table)
        {
            // Sync ids are looked up fresh for each table, so a reference added by an earlier pass
            // still resolves.
            Dictionary<string, Dictionary<int, string>> syncIds = ReferenceMaps();
            JsonArray array = [];
            using SqliteCommand command = db.Command(
                $"SELECT * FROM {table}{(since is null ? "" : " WHERE updated_at > $since")}");
            // $since is bound only when the WHERE clause names it. A full export has neither.
            if (since is not null) command.Parameters.AddWithValue("$since", since.Value);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                array.Add(Encode(reader, syncIds));
                // Only these rows' updated_at feed the mark.
                Mark(ref high, reader.GetInt64(reader.GetOrdinal("updated_at")));
            }
            return array;
        }

        // A document carries its item rows, in their sort order, and its stock moves.
        JsonArray Documents(string table, string itemTable, string? also = null)
        {
            Dictionary<string, Dictionary<int, string>> syncIds = ReferenceMaps();
            JsonArray array = [];
            List<string> filters = [];
            if (since is not null) filters.Add("updated_at > $since");
            if (also is not null) filters.Add(also);
            // With a watermark and a filter this reads " WHERE updated_at > $since AND
            // number_pending = 0". With neither it is empty.
            string where = filters.Count == 0 ? "" : " WHERE " + string.Join(" AND ", filters);

            // Every document first, then the items and moves of all of them at once.
            Dictionary<int, JsonObject> byId = new();
            // The ids are kept apart from byId so the IN list follows the documents' read order.
            List<int> ids = [];
            using (SqliteCommand command = db.Command($"SELECT * FROM {table}{where}"))
            {
                if (since is not null) command.Parameters.AddWithValue("$since", since.Value);
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    int id = reader.GetInt32(reader.GetOrdinal("id"));
                    JsonObject json = Encode(reader, syncIds);
                    json["items"] = new JsonArray();
                    json["moves"] = new JsonArray();
                    // Only a header's updated_at feeds the mark; its items and moves below do not.
                    Mark(ref high, reader.GetInt64(reader.GetOrdinal("updated_at")));
                    ids.Add(id);
                    byId[id] = json;
                    array.Add(json);
                }
            }

            // With no documents there is nothing to fetch, and an empty IN () would not parse.
            if (ids.Count == 0) return array;
            // Any table other than sales is taken to hang its items off purchase_id.
            string parent = table == "sales" ? "sale_id" : "purchase_id";
            // The ids come straight from the integer id column, so they are joined into the SQL
            // text, e.g. "3,7,12".
            string inClause = string.Join(',', ids);

            // One ORDER BY spans all the documents. Each item is appended to its own owner, so
            // every document's items keep their sort order.
            using (SqliteCommand command = db.Command($"SELECT * FROM {itemTable} WHERE {parent} IN ({inClause}) ORDER BY sort_order"))
            {
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Every owner is among ids because of the IN clause, so byId always has it.
                    int owner = reader.GetInt32(reader.GetOrdinal(parent));
                    ((JsonArray)byId[owner]["items"]!).Add(Encode(reader, syncIds));
                }
            }

            // ref_table is the seam: each move row names the table of the document it belongs to, so
            // fetching them by that table and the documents' ids cannot pull in one that merely shares an id.
            using (SqliteCommand moves = db.Command(
                "SELECT * FROM stock_moves WHERE ref_table = $t AND ref_id IN (" + inClause + ")"))
            {
                moves.Parameters.AddWithValue("$t", table);
                using SqliteDataReader reader = moves.ExecuteReader();
                while (reader.Read())
                {
                    int owner = reader.GetInt32(reader.GetOrdinal("ref_id"));
                    ((JsonArray)byId[owner]["moves"]!).Add(Encode(reader, syncIds));
                }
            }
            return array;
        }

        payload["units"] = Rows("units");
        payload["categories"] = Rows("categories");
        payload["parties"] = Rows("parties");
        payload["products"] = Rows("products");
        payload["batches"] = Rows("stock_batches");
        payload["godowns"] = Rows("godowns");
        payload["expenses"] = Rows("expenses");
        // A sale whose number is still pending is held back.
        payload["sales"] = Documents("sales", "sale_items", also: "number_pending = 0");
        payload["purchases"] = Documents("purchases", "purchase_items");
        payload["adjustments"] = LooseMoves(since, ref high);
        // The mark travels as ISO text. It is null only when no watermark was given and no row was
        // read.
        payload["highWaterMark"] = high is null ? null : Iso(high.Value);
        return payload;
    }

    private JsonArray LooseMoves(long? since, ref long? high)
    {
        Dictionary<string, Dictionary<int, string>> syncIds = ReferenceMaps();
        JsonArray array = [];
        using SqliteCommand command = db.Command(
            "SELECT * FROM stock_moves WHERE ref_table IS NULL"
            + (since is null ? "" : " AND updated_at > $since"));
        if (since is not null) command.Parameters.AddWithValue("$since", since.Value);
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Loose moves feed the same mark as the tables and documents above.
            Mark(ref high, reader.GetInt64(reader.GetOrdinal("updated_at")));
            array.Add(Encode(reader, syncIds));
        }
        return array;
    }

    // ----- row -> JSON -----

    private static JsonObject Encode(SqliteDataReader reader, Dictionary<string, Dictionary<int, string>> syncIds)
    {
        JsonObject json = new();
        for (int i = 0; i < reader.FieldCount; i++)
        {
            string column = reader.GetName(i);
            // Local columns are dropped before any other rule can ship them.
            if (Local.Contains(column)) continue;

            if (References.TryGetValue(column, out var reference))
            {
                int? localId = reader.IsDBNull(i) ? null : reader.GetInt32(i);
                // A null reference stays null. A local id with no row in its table also ships as
                // null, since the lookup falls back to null.
                json[reference.Json] = localId is null ? null : syncIds[reference.Table].GetValueOrDefault(localId.Value);
            }
            else
            {
                string property = ToCamelCase(column);
                // A null column ships as JSON null whatever its type, before any date or bool
                // handling.
                if (reader.IsDBNull(i)) json[property] = null;
                else if (column is "updated_at" or "occurred_at" or "expiry_date" or "mfg_date") json[property] = Iso(reader.GetInt64(i));
                else json[property] = reader.GetFieldType(i) == typeof(long)
                    ? (IsBooleanColumn(column) ? JsonValue.Create(reader.GetInt64(i) != 0) : JsonValue.Create(reader.GetInt64(i)))
                    : reader.GetFieldType(i) == typeof(double)
                    ? JsonValue.Create(reader.GetDouble(i))
                    : JsonValue.Create(reader.GetValue(i).ToString());
            }
        }
        return json;
    }

    /// <summary>
    /// SQLite has no bool: is_system, is_archived and track_stock are 0/1 columns, so they
    /// travel as JSON booleans rather than numbers.
    /// </summary>
    private static bool IsBooleanColumn(string column) =>
        column is "is_system" or "is_archived" or "track_stock";

    /// <summary>
    /// Each part after the first gets its first letter raised: "sort_order" becomes "sortOrder",
    /// and "ref_id" becomes "refId". A name with no underscore passes through unchanged.
    /// </summary>
    private static string ToCamelCase(string snake)
    {
        string[] parts = snake.Split('_');
        return parts.Length == 1 ? snake : parts[0] + string.Concat(
            parts.Skip(1).Select(part => char.ToUpperInvariant(part[0]) + part[1..]));
    }

    private Dictionary<string, Dictionary<int, string>> ReferenceMaps()
    {
        Dictionary<string, Dictionary<int, string>> maps = [];
        // Distinct means units, named by both unit_id and base_unit_id, is read only once.
        foreach (string table in References.Values.Select(r => r.Table).Distinct())
        {
            Dictionary<int, string> map = [];
            using SqliteCommand command = db.Command("SELECT id, sync_id FROM " + table);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read()) map[reader.GetInt32(0)] = reader.GetString(1);
            maps[table] = map;
        }
        return maps;
    }

    /// <summary>
    /// Unix seconds to UTC text with milliseconds that are always zero. For example, 0 becomes
    /// "1970-01-01T00:00:00.000Z".
    /// </summary>
    public static string Iso(long unixSeconds) =>
        DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// Text that does not parse gives null, not an exception. Any fraction of a second is dropped.
    /// </summary>
    public static long? FromIso(string iso) =>
        DateTimeOffset.TryParse(iso, out DateTimeOffset when) ? when.ToUnixTimeSeconds() : null;

    // ----- The high-water mark -----
    //
    // The greatest updated_at among the rows collected, starting from the watermark given.
    private static void Mark(ref long? high, long updated)
    {
        // The mark only ever rises. An older updated_at never lowers it.
        if (high is null || updated > high) high = updated;
    }
}
