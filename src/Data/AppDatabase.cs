/*
 * Opens the shop's SQLite file and wraps its single connection with small helpers for commands, a
 * shared transaction, key-value settings and a record count. Open is the only way to get an
 * instance. It makes the folder, opens the connection, switches the journal to WAL, creates any
 * missing tables and stamps the data shape, in that order. Every query then goes through Command,
 * which attaches the most recently begun transaction while it is still live. So the setting
 * helpers and outside callers all share one connection and one transaction state. Dispose closes
 * the connection and, with it, the file.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace IxroVio.Data;

/// <summary>
/// The shop's one SQLite file and the one connection to it. Not safe to use from two tasks at once.
/// A new file gets the tables on first open.
/// </summary>
public sealed class AppDatabase : IDisposable
{
    /// <summary>
    /// Owned by this object and opened once in Open; Dispose is the only place it is closed.
    /// </summary>
    private readonly SqliteConnection _connection;
    /// <summary>
    /// The transaction most recently begun. It stays here after it ends, so Command checks whether
    /// it is still live before attaching it.
    /// </summary>
    private SqliteTransaction? _transaction;

    /// <summary>
    /// Private, so every instance comes from Open and always holds an open connection with the
    /// schema in place.
    /// </summary>
    private AppDatabase(SqliteConnection connection) => _connection = connection;

    /// <summary>The live file, beside the crash log and the backups folder.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Valvidor", "valvidor.db");

    /// <summary>
    /// A null path means DefaultPath. Open returns the database even when the file's shape is newer
    /// than this build, so the caller must still run UpgradeCheck before using it.
    /// </summary>
    public static AppDatabase Open(string? path = null)
    {
        path ??= DefaultPath;
        // GetFullPath first turns a bare name such as "shop.db" into a full path. Without it,
        // GetDirectoryName would give an empty string, which CreateDirectory rejects.
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Pooling is off so that disposing the connection really releases the file. With a pool,
        // the handle could stay open and the file could not be moved or replaced.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        connection.Open();
        var db = new AppDatabase(connection);
        // The WAL journal mode is stored in the file itself, so repeating it on every open is
        // harmless; it lets reads go on while a write is in progress.
        using (var wal = db.Command("PRAGMA journal_mode = WAL")) wal.ExecuteNonQuery();
        // Every statement in Schema is CREATE TABLE IF NOT EXISTS. On an existing file this
        // changes nothing, and on a new one it builds every table in one call. It must run before
        // the shape check and before any setting is read.
        using (var schema = db.Command(Schema)) schema.ExecuteNonQuery();
        // The file keeps the data shape that wrote it; a newer one keeps its own, for UpgradeCheck to refuse.
        if (new UpgradeCheck().Check(db) == null)
            using (var shape = db.Command($"PRAGMA user_version = {Build.Latest.Shape}")) shape.ExecuteNonQuery();
        // By here a new file (user_version 0) has been stamped with Build.Latest.Shape, 1. A file
        // at shape 2 keeps 2, so a later UpgradeCheck returns "a newer version (data shape 2)".
        return db;
    }

    /// <summary>
    /// A command on the shared connection. While a transaction from <see cref="BeginTransaction" />
    /// is open, the command joins it.
    /// </summary>
    public SqliteCommand Command(string sql)
    {
        // Each call makes a new command that the caller owns and must dispose, as the methods
        // below do with using.
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        // A committed or rolled-back SqliteTransaction reports a null Connection, so a finished
        // transaction is left off and the command runs on its own. A live one must be attached,
        // because Microsoft.Data.Sqlite refuses a command without it while a transaction is
        // pending.
        if (_transaction?.Connection != null) command.Transaction = _transaction;
        return command;
    }

    /// <summary>
    /// The connection allows one pending transaction at a time. The returned transaction is also
    /// kept, so every later Command joins it until the caller commits, rolls back or disposes it.
    /// </summary>
    public SqliteTransaction BeginTransaction() => _transaction = _connection.BeginTransaction();

    public string? GetSetting(string key)
    {
        using var command = Command("SELECT value FROM app_settings WHERE key = $key");
        // The key is bound as a parameter, so any text, quotes included, is matched literally.
        command.Parameters.AddWithValue("$key", key);
        // ExecuteScalar gives null when no row matches and DBNull when the stored value is NULL.
        // Neither is a string, so both return null, as does any non-text value.
        return command.ExecuteScalar() is string value ? value : null;
    }

    public void SetSetting(string key, string value)
    {
        // An upsert on the primary key. A new key is inserted; an existing one has its value and
        // updated_at overwritten in place, so a key never appears twice.
        using var command = Command("INSERT INTO app_settings (key, value, updated_at) VALUES ($key, $value, $now) " +
                                    "ON CONFLICT(key) DO UPDATE SET value = $value, updated_at = $now");
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        // One $now parameter serves both the insert and the update branch, so both record the same
        // time.
        command.Parameters.AddWithValue("$now", Clock.Now());
        command.ExecuteNonQuery();
    }

    public void DeleteSetting(string key)
    {
        using var command = Command("DELETE FROM app_settings WHERE key = $key");
        command.Parameters.AddWithValue("$key", key);
        // Deleting a key that is not there changes nothing and raises no error.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Only the exact texts "1" and "0" count. A missing key, a NULL value or any other text such
    /// as "true" gives defaultValue; for example, with no row, GetFlag("x", true) is true.
    /// </summary>
    public bool GetFlag(string key, bool defaultValue = false) => GetSetting(key) switch
    {
        "1" => true,
        "0" => false,
        _ => defaultValue,
    };

    /// <summary>
    /// Writes the only two texts GetFlag reads back, so a flag round-trips exactly.
    /// </summary>
    public void SetFlag(string key, bool value) => SetSetting(key, value ? "1" : "0");

    /// <summary>Bills, products, customers and expenses: what "erase everything" would lose.</summary>
    public int RecordCount()
    {
        // One round trip that sums four table counts; line items, purchases, payments and settings
        // are not counted. Example: 3 sales, 10 products, 0 parties and 2 expenses give 15.
        using var command = Command("SELECT (SELECT COUNT(*) FROM sales) + (SELECT COUNT(*) FROM products) + " +
                                    "(SELECT COUNT(*) FROM parties) + (SELECT COUNT(*) FROM expenses)");
        // SQLite returns the sum as a 64-bit integer. Convert.ToInt32 narrows it and would throw
        // OverflowException past int.MaxValue.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>Closes the file, so it can be moved aside or replaced.</summary>
    public void Dispose()
    {
        // With pooling off, this closes the file handle itself. Commands and transactions made
        // from this connection cannot be used afterwards.
        _connection.Dispose();
    }

    // Times are Unix seconds, enums camelCase text, flags 0/1. Every synced table carries sync_id,
    // device_id and updated_at; ids never travel.
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS app_settings (
            key TEXT PRIMARY KEY, value TEXT,
            updated_at INTEGER NOT NULL DEFAULT (CAST(strftime('%s','now') AS INTEGER)));
        CREATE TABLE IF NOT EXISTS business (
            id INTEGER PRIMARY KEY, name TEXT NOT NULL DEFAULT '', pack TEXT NOT NULL DEFAULT 'general',
            owner_name TEXT NOT NULL DEFAULT '', phone TEXT NOT NULL DEFAULT '', email TEXT NOT NULL DEFAULT '',
            address TEXT NOT NULL DEFAULT '', gstin TEXT,
            updated_at INTEGER NOT NULL DEFAULT (CAST(strftime('%s','now') AS INTEGER)));
        CREATE TABLE IF NOT EXISTS stores (
            id INTEGER PRIMARY KEY, sync_id TEXT NOT NULL UNIQUE, name TEXT NOT NULL,
            kind TEXT NOT NULL DEFAULT 'Kachha', gstin TEXT, prefix TEXT NOT NULL DEFAULT '',
            is_default INTEGER NOT NULL DEFAULT 0, is_archived INTEGER NOT NULL DEFAULT 0,
            sort_order INTEGER NOT NULL DEFAULT 0,
            updated_at INTEGER NOT NULL DEFAULT (CAST(strftime('%s','now') AS INTEGER)));
        CREATE TABLE IF NOT EXISTS units (
            id INTEGER PRIMARY KEY, sync_id TEXT NOT NULL UNIQUE, device_id TEXT NOT NULL DEFAULT '',
            updated_at INTEGER NOT NULL, code TEXT NOT NULL, name TEXT NOT NULL,
            base_unit_id INTEGER REFERENCES units(id), factor REAL NOT NULL DEFAULT 1,
            is_system INTEGER NOT NULL DEFAULT 0, is_archived INTEGER NOT NULL DEFAULT 0,
            sort_order INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS categories (
            id INTEGER PRIMARY KEY, sync_id TEXT NOT NULL UNIQUE, device_id TEXT NOT NULL DEFAULT '',
            updated_at INTEGER NOT NULL, name TEXT NOT NULL, kind TEXT NOT NULL,
            icon_emoji TEXT NOT NULL DEFAULT '', is_archived INTEGER NOT NULL DEFAULT 0,
            sort_order INTEGER NOT NULL DEFAULT 0, direction TEXT NOT NULL DEFAULT 'moneyOut');
        CREATE TABLE IF NOT EXISTS parties (
            id INTEGER PRIMARY KEY, sync_id TEXT NOT NULL UNIQUE, device_id TEXT NOT NULL DEFAULT '',
            updated_at INTEGER NOT NULL, name TEXT NOT NULL, kind TEXT NOT NULL DEFAULT 'customer',
            phone TEXT NOT NULL DEFAULT '', email TEXT NOT NULL DEFAULT '', address TEXT NOT NULL DEFAULT '',
            gstin TEXT, opening_balance REAL NOT NULL DEFAULT 0, is_archived INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS products (
            id INTEGER PRIMARY KEY, sync_id TEXT NOT NULL UNIQUE, device_id TEXT NOT NULL DEFAULT '',
            updated_at INTEGER NOT NULL, name TEXT NOT NULL, item_no INTEGER NOT NULL,
            sku TEXT, barcode TEXT, hsn TEXT, icon_emoji TEXT NOT NULL DEFAULT '', rack TEXT NOT NULL DEFAULT '',
            pack_size TEXT NOT NULL DEFAULT '', mrp REAL, low_stock_alert REAL,
            category_id INTEGER REFERENCES categories(id), unit_id INTEGER NOT NULL REFERENCES units(id),
            sale_price REAL NOT NULL DEFAULT 0, purchase_price REAL NOT NULL DEFAULT 0,
            tax_rate_pct REAL NOT NULL DEFAULT 0, track_stock INTEGER NOT NULL DEFAULT 1,
            expiry_date INTEGER, mfg_date INTEGER, is_archived INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS godowns (
            id INTEGER PRIMARY KEY, sync_id TEXT NOT NULL UNIQUE, device_id TEXT NOT NULL DEFAULT '',
            updated_at INTEGER NOT NULL, name TEXT NOT NULL, is_archived INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS stock_batches (
            id INTEGER PRIMARY KEY, sync_id TEXT NOT NULL UNIQUE, device_id TEXT NOT NULL DEFAULT '',
            updated_at INTEGER NOT NULL, product_id INTEGER NOT NULL REFERENCES products(id),
            batch_no TEXT, expiry_date INTEGER, purchase_rate REAL,
            created_at INTEGER NOT NULL DEFAULT (CAST(strftime('%s','now') AS INTEGER)));
        CREATE TABLE IF NOT EXISTS sales (
            id INTEGER PRIMARY KEY, sync_id TEXT NOT NULL UNIQUE, device_id TEXT NOT NULL DEFAULT '',
            updated_at INTEGER NOT NULL, invoice_no TEXT NOT NULL UNIQUE,
            number_pending INTEGER NOT NULL DEFAULT 0, store_sync_id TEXT,
            party_id INTEGER REFERENCES parties(id), occurred_at INTEGER NOT NULL,
            subtotal REAL NOT NULL DEFAULT 0, discount_amount REAL NOT NULL DEFAULT 0,
            tax_amount REAL NOT NULL DEFAULT 0, round_off REAL NOT NULL DEFAULT 0,
            total REAL NOT NULL DEFAULT 0, paid_amount REAL NOT NULL DEFAULT 0,
            payment_mode TEXT NOT NULL DEFAULT 'cash', status TEXT NOT NULL DEFAULT 'confirmed',
            note TEXT NOT NULL DEFAULT '');
        CREATE TABLE IF NOT EXISTS sale_items (
            id INTEGER PRIMARY KEY, sync_id TEXT NOT NULL UNIQUE, device_id TEXT NOT NULL DEFAULT '',
            updated_at INTEGER NOT NULL, sale_id INTEGER NOT NULL REFERENCES sales(id),
            product_id INTEGER REFERENCES products(id), description TEXT NOT NULL DEFAULT '',
            qty REAL NOT NULL DEFAULT 0, unit_id INTEGER REFERENCES units(id), qty_base REAL NOT NULL DEFAULT 0,
            rate REAL NOT NULL DEFAULT 0, discount_amount REAL NOT NULL DEFAULT 0,
            tax_rate_pct REAL NOT NULL DEFAULT 0, tax_amount REAL NOT NULL DEFAULT 0,
            line_total REAL NOT NULL DEFAULT 0, sort_order INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS purchases (
            id INTEGER PRIMARY KEY, sync_id TEXT NOT NULL UNIQUE, device_id TEXT NOT NULL DEFAULT '',
            updated_at INTEGER NOT NULL, bill_no TEXT NOT NULL DEFAULT '', store_sync_id TEXT,
            party_id INTEGER REFERENCES parties(id), occurred_at INTEGER NOT NULL,
            subtotal REAL NOT NULL DEFAULT 0, discount_amount REAL NOT NULL DEFAULT 0,
            tax_amount REAL NOT NULL DEFAULT 0, round_off REAL NOT NULL DEFAULT 0,
            total REAL NOT NULL DEFAULT 0, paid_amount REAL NOT NULL DEFAULT 0,
            payment_mode TEXT NOT NULL DEFAULT 'cash', status TEXT NOT NULL DEFAULT 'confirmed',
            note TEXT NOT NULL DEFAULT '', godown_id INTEGER REFERENCES godowns(id));
        CREATE TABLE IF NOT EXISTS purchase_items (
            id INTEGER PRIMARY KEY, sync_id TEXT NOT NULL UNIQUE, device_id TEXT NOT NULL DEFAULT '',
            updated_at INTEGER NOT NULL, purchase_id INTEGER NOT NULL REFERENCES purchases(id),
            product_id INTEGER REFERENCES products(id), description TEXT NOT NULL DEFAULT '',
            qty REAL NOT NULL DEFAULT 0, unit_id INTEGER REFERENCES units(id), qty_base REAL NOT NULL DEFAULT 0,
            rate REAL NOT NULL DEFAULT 0, discount_amount REAL NOT NULL DEFAULT 0,
            tax_rate_pct REAL NOT NULL DEFAULT 0, tax_amount REAL NOT NULL DEFAULT 0,
            line_total REAL NOT NULL DEFAULT 0, sort_order INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS stock_moves (
            id INTEGER PRIMARY KEY, sync_id TEXT NOT NULL UNIQUE, device_id TEXT NOT NULL DEFAULT '',
            updated_at INTEGER NOT NULL, product_id INTEGER NOT NULL REFERENCES products(id),
            occurred_at INTEGER NOT NULL, qty_base REAL NOT NULL, kind TEXT NOT NULL,
            batch_id INTEGER REFERENCES stock_batches(id), ref_table TEXT, ref_id INTEGER,
            rate_at_move REAL, note TEXT NOT NULL DEFAULT '', godown_id INTEGER REFERENCES godowns(id));
        CREATE TABLE IF NOT EXISTS expenses (
            id INTEGER PRIMARY KEY, sync_id TEXT NOT NULL UNIQUE, device_id TEXT NOT NULL DEFAULT '',
            updated_at INTEGER NOT NULL, occurred_at INTEGER NOT NULL,
            category_id INTEGER REFERENCES categories(id), party_id INTEGER REFERENCES parties(id),
            amount REAL NOT NULL, payment_mode TEXT NOT NULL, note TEXT NOT NULL DEFAULT '',
            direction TEXT NOT NULL DEFAULT 'moneyOut');
        CREATE TABLE IF NOT EXISTS payments (
            id INTEGER PRIMARY KEY, sync_id TEXT NOT NULL UNIQUE, device_id TEXT NOT NULL DEFAULT '',
            updated_at INTEGER NOT NULL, sale_id INTEGER NOT NULL REFERENCES sales(id),
            party_id INTEGER REFERENCES parties(id), occurred_at INTEGER NOT NULL,
            amount REAL NOT NULL, mode TEXT NOT NULL, note TEXT NOT NULL DEFAULT '');
        """;
}
