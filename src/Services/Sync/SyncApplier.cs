/*
 * Merges a JSON sync payload into the local SQLite database inside one transaction and returns how
 * many top-level records were inserted or updated. Apply walks the payload arrays in a fixed
 * order, and each record goes through Upsert, which keeps it only when its updatedAt is newer than
 * the local copy. ToColumns maps camelCase JSON keys to the snake_case columns the table actually
 * has, turning foreign sync ids into local integer ids through References. Sales and purchases
 * also have their line items and stock moves replaced wholesale. Each table's column list is
 * cached in _columns for the life of the instance.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using IxroVio.Data;
using Microsoft.Data.Sqlite;

namespace IxroVio.Services.Sync;

public sealed class SyncApplier
{
    private readonly AppDatabase _db;
    /// <summary>
    /// Per-table column names, filled on first use by ColumnsOf and compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _columns = new();

    /// <summary>
    /// Maps a local foreign-key column to the table it points into and to the JSON key holding the
    /// referenced record's sync id. ToColumns resolves each entry through LocalId, and the JSON
    /// keys are excluded from the generic field copy.
    /// </summary>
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

    public SyncApplier(AppDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// The order is needed because ToColumns resolves references with LocalId: a product naming a
    /// unitSyncId that is new in this payload resolves only because units are applied before
    /// products. The count covers top-level records only, not line items or moves. If any step
    /// throws, the transaction is disposed without Commit and none of the payload is kept.
    /// </summary>
    public int Apply(JsonObject payload)
    {
        int changes = 0;
        using var transaction = _db.BeginTransaction();
        changes += UpsertAll(transaction, payload, "stores", "stores");
        changes += UpsertAll(transaction, payload, "units", "units");
        changes += UpsertAll(transaction, payload, "categories", "categories");
        changes += UpsertAll(transaction, payload, "parties", "parties");
        changes += UpsertAll(transaction, payload, "products", "products");
        // The payload key and the table name differ here, as they do for adjustments, which write
        // straight into stock_moves.
        changes += UpsertAll(transaction, payload, "batches", "stock_batches");
        changes += UpsertAll(transaction, payload, "godowns", "godowns");
        changes += UpsertAll(transaction, payload, "expenses", "expenses");
        changes += UpsertDocuments(transaction, payload, "sales", "sale_items", "sale_id");
        changes += UpsertDocuments(transaction, payload, "purchases", "purchase_items", "purchase_id");
        changes += UpsertAll(transaction, payload, "adjustments", "stock_moves");
        transaction.Commit();
        return changes;
    }

    private int UpsertAll(SqliteTransaction transaction, JsonObject payload, string key, string table)
    {
        // A missing key or a non-array value counts as zero changes, and non-object elements are
        // skipped.
        if (payload[key] is not JsonArray array)
        {
            return 0;
        }
        int changes = 0;
        foreach (JsonNode? node in array)
        {
            if (node is JsonObject row && Upsert(transaction, table, row))
            {
                changes++;
            }
        }
        return changes;
    }

    /// <summary>
    /// The table name doubles as the payload key. Children are rewritten only when the header
    /// itself was written, so a stale header leaves its existing items and moves untouched.
    /// </summary>
    private int UpsertDocuments(SqliteTransaction transaction, JsonObject payload, string table, string itemTable, string parentColumn)
    {
        if (payload[table] is not JsonArray array)
        {
            return 0;
        }
        int changes = 0;
        foreach (JsonNode? node in array)
        {
            if (node is not JsonObject row || !Upsert(transaction, table, row))
            {
                continue;
            }
            changes++;
            string? syncId = row["syncId"]?.GetValue<string>();
            if (syncId is null)
            {
                continue;
            }
            int? localId = LocalId(transaction, table, syncId);
            if (localId is null)
            {
                continue;
            }
            // Delete-then-insert makes the local children match the payload exactly, so a line
            // removed elsewhere disappears here too. Moves are tied to their document by ref_table
            // and ref_id.
            Delete(transaction, itemTable, $"{parentColumn} = {localId}");
            Delete(transaction, "stock_moves", $"ref_table = '{table}' AND ref_id = {localId}");
            if (row["items"] is JsonArray items)
            {
                foreach (JsonObject item in items.OfType<JsonObject>())
                {
                    // Extra values are applied after ToColumns, so the parent id overrides any
                    // value in the item JSON. The result of Insert is ignored, so an item whose
                    // unit does not resolve is not stored.
                    Insert(transaction, itemTable, item, new Dictionary<string, object?> { [parentColumn] = localId.Value });
                }
            }
            if (row["moves"] is JsonArray moves)
            {
                foreach (JsonObject move in moves.OfType<JsonObject>())
                {
                    Insert(transaction, "stock_moves", move, new Dictionary<string, object?> { ["ref_table"] = table, ["ref_id"] = localId.Value });
                }
            }
        }
        return changes;
    }

    /// <summary>
    /// Last writer wins by updatedAt. If the local updated_at is 1000, an incoming 1000 is skipped
    /// and 1001 goes to Update. A record without syncId or with an unparsable updatedAt is
    /// rejected. When no local row exists, or its updated_at is NULL, the Insert path is taken.
    /// </summary>
    private bool Upsert(SqliteTransaction transaction, string table, JsonObject row)
    {
        string? syncId = row["syncId"]?.GetValue<string>();
        if (syncId is null)
        {
            return false;
        }
        long? incomingUpdatedAt = SyncSerializer.FromIso(row["updatedAt"]?.GetValue<string>());
        if (incomingUpdatedAt is null)
        {
            return false;
        }
        long? localUpdatedAt = ExistingUpdatedAt(transaction, table, syncId);
        if (localUpdatedAt is not null && incomingUpdatedAt <= localUpdatedAt)
        {
            return false;
        }
        return localUpdatedAt is null
            ? Insert(transaction, table, row)
            : Update(transaction, table, row, syncId);
    }

    /// <summary>
    /// Returns false only when ToColumns rejects the row. With INSERT OR REPLACE, a row that
    /// collides with a unique constraint makes SQLite delete the existing row before inserting.
    /// </summary>
    private bool Insert(SqliteTransaction transaction, string table, JsonObject row, Dictionary<string, object?>? extra = null)
    {
        var values = ToColumns(transaction, table, row);
        if (values is null)
        {
            return false;
        }
        if (extra is not null)
        {
            foreach ((string column, object? value) in extra)
            {
                values[column] = value;
            }
        }
        // Every key has passed ToColumns' check against the table's columns, apart from the
        // caller's extra keys.
        string columns = string.Join(", ", values.Keys);
        string parameters = string.Join(", ", values.Keys.Select(k => "$" + k));
        using var command = _db.Command($"INSERT OR REPLACE INTO {table} ({columns}) VALUES ({parameters})");
        command.Transaction = transaction;
        foreach ((string column, object? value) in values)
        {
            command.Parameters.AddWithValue("$" + column, value);
        }
        command.ExecuteNonQuery();
        return true;
    }

    private bool Update(SqliteTransaction transaction, string table, JsonObject row, string syncId)
    {
        var values = ToColumns(transaction, table, row);
        if (values is null)
        {
            return false;
        }
        // sync_id is the WHERE key and is left as it is. ToColumns already drops id and
        // created_at, so an update keeps the local identity and creation time.
        values.Remove("sync_id");
        string assignments = string.Join(", ", values.Keys.Select(k => $"{k} = ${k}"));
        using var command = _db.Command($"UPDATE {table} SET {assignments} WHERE sync_id = $syncId");
        command.Transaction = transaction;
        foreach ((string column, object? value) in values)
        {
            command.Parameters.AddWithValue("$" + column, value);
        }
        command.Parameters.AddWithValue("$syncId", syncId);
        command.ExecuteNonQuery();
        return true;
    }

    /// <summary>
    /// Runs two passes: references first, then plain fields. Returns null to reject the whole row.
    /// A reference is only touched when its JSON key is present and the table has the column, so an
    /// absent key leaves the column out and Update keeps its current value.
    /// </summary>
    private Dictionary<string, object?>? ToColumns(SqliteTransaction transaction, string table, JsonObject row)
    {
        HashSet<string> columns = ColumnsOf(transaction, table);
        var values = new Dictionary<string, object?>();
        foreach ((string column, (string referenceTable, string syncKey)) in References)
        {
            if (!row.ContainsKey(syncKey) || !columns.Contains(column))
            {
                continue;
            }
            string? referenceSyncId = row[syncKey]?.GetValue<string>();
            if (referenceSyncId is null)
            {
                values[column] = DBNull.Value;
                continue;
            }
            int? localId = LocalId(transaction, referenceTable, referenceSyncId);
            if (localId is null)
            {
                // Only an unresolved unit rejects the row. A product whose categorySyncId is
                // unknown is still saved with category_id NULL, but one whose unitSyncId is
                // unknown is not saved.
                if (column == "unit_id")
                {
                    return null;
                }
                values[column] = DBNull.Value;
                continue;
            }
            values[column] = localId.Value;
        }
        foreach ((string name, JsonNode? node) in row)
        {
            // Nested arrays belong to UpsertDocuments, and reference keys were handled in the
            // first pass.
            if (name is "items" or "moves" || References.Values.Any(r => r.Json == name))
            {
                continue;
            }
            string column = ToSnake(name);
            // id and created_at are local values and are never taken from the payload.
            if (column is "id" or "created_at" || !columns.Contains(column))
            {
                continue;
            }
            if (node is null)
            {
                values[column] = DBNull.Value;
            }
            else if (column is "updated_at" or "occurred_at" or "expiry_date" or "mfg_date")
            {
                // Date columns are stored as epoch values from SyncSerializer.FromIso, and
                // unparsable text becomes NULL.
                values[column] = SyncSerializer.FromIso(node.GetValue<string>()) is long epoch ? epoch : DBNull.Value;
            }
            else
            {
                // Booleans are stored as 1 or 0 integers, since SQLite has no boolean type.
                values[column] = node.GetValueKind() switch
                {
                    JsonValueKind.True => 1L,
                    JsonValueKind.False => 0L,
                    JsonValueKind.Number => ReadNumber(node),
                    _ => node.GetValue<string>(),
                };
            }
        }
        return values;
    }

    private HashSet<string> ColumnsOf(SqliteTransaction transaction, string table)
    {
        if (_columns.TryGetValue(table, out HashSet<string>? cached))
        {
            return cached;
        }
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = _db.Command("PRAGMA table_info(" + table + ")");
        command.Transaction = transaction;
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            columns.Add(reader.GetString(1));
        }
        _columns[table] = columns;
        return columns;
    }

    /// <summary>
    /// Whole numbers stay integers and others become doubles, for example 5 gives 5L and 2.5 gives
    /// 2.5.
    /// </summary>
    private static object ReadNumber(JsonNode node)
    {
        JsonValue value = node.AsValue();
        if (value.TryGetValue<long>(out long integer))
        {
            return integer;
        }
        if (value.TryGetValue<double>(out double real))
        {
            return real;
        }
        return Convert.ToDouble(value.ToString());
    }

    private long? ExistingUpdatedAt(SqliteTransaction transaction, string table, string syncId)
    {
        using var command = _db.Command("SELECT updated_at FROM " + table + " WHERE sync_id = $s LIMIT 1");
        command.Transaction = transaction;
        command.Parameters.AddWithValue("$s", syncId);
        object? value = command.ExecuteScalar();
        // Null means there is no row or its updated_at is NULL, and Upsert treats both as absent.
        return value is null or DBNull ? null : Convert.ToInt64(value);
    }

    private int? LocalId(SqliteTransaction transaction, string table, string syncId)
    {
        using var command = _db.Command("SELECT id FROM " + table + " WHERE sync_id = $s LIMIT 1");
        command.Transaction = transaction;
        command.Parameters.AddWithValue("$s", syncId);
        object? value = command.ExecuteScalar();
        // Null means the sync id is not known locally, which ToColumns and UpsertDocuments treat
        // as an unresolved reference.
        return value is null or DBNull ? null : Convert.ToInt32(value);
    }

    private void Delete(SqliteTransaction transaction, string table, string where)
    {
        using var command = _db.Command("DELETE FROM " + table + " WHERE " + where);
        command.Transaction = transaction;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Each uppercase letter becomes an underscore plus its lowercase form, so "unitSyncId" gives
    /// "unit_sync_id" and "updatedAt" gives "updated_at".
    /// </summary>
    private static string ToSnake(string camel)
    {
        var builder = new StringBuilder();
        foreach (char c in camel)
        {
            if (char.IsUpper(c))
            {
                builder.Append('_').Append(char.ToLowerInvariant(c));
            }
            else
            {
                builder.Append(c);
            }
        }
        return builder.ToString();
    }

    private static string ToCamel(string snake)
    {
        string[] parts = snake.Split('_');
        return parts[0] + string.Concat(parts.Skip(1).Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
    }
}
