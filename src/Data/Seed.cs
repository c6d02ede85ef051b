/*
 * Fills an account's database with starter units, categories and counter settings when they are
 * missing. EnsureBasics runs four independent steps in a fixed order: units, expense categories,
 * income categories, then the invoice and item counters. Each step checks for existing data first
 * and writes only when its check finds none. Every inserted row gets a new GUID sync id, the
 * current device id and a timestamp from Clock.
 */
using IxroVio.Models;
using Microsoft.Data.Sqlite;

namespace IxroVio.Data;

// Seeds the basics for a new, empty account: units, expense and income
// categories, and the invoice and item counters.
public static class Seed
{
    public static void EnsureBasics(AppDatabase db)
    {
        EnsureUnits(db);
        EnsureExpenseCategories(db);
        EnsureIncomeCategories(db);
        EnsureInvoiceCounter(db);
    }

    private static void EnsureUnits(AppDatabase db)
    {
        // The check covers the whole table, so if any unit exists none of these is added, even
        // when some of the codes below are absent.
        if (Count(db, "units") > 0) return;
        // Rows with factor 1.0 (pcs, g, ml) sit beside multiples of them: dzn at 12, and kg and
        // ltr at 1000.
        foreach (var (code, name, factor) in new[]
        {
            ("pcs", "Piece", 1.0), ("dzn", "Dozen", 12.0), ("box", "Box", 1.0),
            ("g", "Gram", 1.0), ("kg", "Kilogram", 1000.0),
            ("ml", "Millilitre", 1.0), ("ltr", "Litre", 1000.0), ("mtr", "Metre", 1.0),
        })
        {
            using var c = db.Command("INSERT INTO units (sync_id, device_id, updated_at, code, name, factor, is_system) " +
                "VALUES ($sync, $device, $now, $code, $name, $factor, 1)");
            c.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
            c.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
            // Clock.Now is read once per row, so rows inserted in one run can carry slightly
            // different timestamps.
            c.Parameters.AddWithValue("$now", Clock.Now());
            c.Parameters.AddWithValue("$code", code);
            c.Parameters.AddWithValue("$name", name);
            c.Parameters.AddWithValue("$factor", factor);
            c.ExecuteNonQuery();
        }
    }

    private static void EnsureExpenseCategories(AppDatabase db)
    {
        // Only rows that have both the expense kind and the money-out direction count toward this
        // guard.
        using (var c = db.Command("SELECT COUNT(*) FROM categories WHERE kind = $kind AND direction = $direction"))
        {
            c.Parameters.AddWithValue("$kind", EnumText.Name(CategoryKind.Expense));
            c.Parameters.AddWithValue("$direction", EnumText.Name(MoneyDirection.MoneyOut));
            if (Convert.ToInt32(c.ExecuteScalar()) > 0) return;
        }
        var names = new[] { "Rent", "Wages", "Electricity", "Transport", "Purchases", "Tea & food", "Repairs", "Other" };
        var order = 0;
        foreach (var name in names)
        {
            using var insert = db.Command("INSERT INTO categories (sync_id, device_id, updated_at, name, kind, sort_order) VALUES ($sync, $device, $now, $name, $kind, $order)");
            insert.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
            insert.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
            insert.Parameters.AddWithValue("$now", Clock.Now());
            insert.Parameters.AddWithValue("$name", name);
            insert.Parameters.AddWithValue("$kind", EnumText.Name(CategoryKind.Expense));
            // sort_order runs from 0 to 7 in the order of the names array.
            insert.Parameters.AddWithValue("$order", order++);
            insert.ExecuteNonQuery();
        }
    }

    private static void EnsureIncomeCategories(AppDatabase db)
    {
        // The guard checks direction alone, so any money-in category, whatever its kind, stops
        // this seeding.
        using (var c = db.Command("SELECT COUNT(*) FROM categories WHERE direction = $direction"))
        {
            c.Parameters.AddWithValue("$direction", EnumText.Name(MoneyDirection.MoneyIn));
            if (Convert.ToInt32(c.ExecuteScalar()) > 0) return;
        }
        var names = new[] { "Rent received", "Scrap sale", "Interest", "Commission", "Discount received", "Other Income" };
        var order = 0;
        foreach (var name in names)
        {
            using var insert = db.Command("INSERT INTO categories (sync_id, device_id, updated_at, name, kind, direction, sort_order) VALUES ($sync, $device, $now, $name, $kind, $direction, $order)");
            insert.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
            insert.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
            insert.Parameters.AddWithValue("$now", Clock.Now());
            insert.Parameters.AddWithValue("$name", name);
            // Income rows share the expense kind and are told apart by the MoneyIn direction bound
            // below.
            insert.Parameters.AddWithValue("$kind", EnumText.Name(CategoryKind.Expense));
            insert.Parameters.AddWithValue("$direction", EnumText.Name(MoneyDirection.MoneyIn));
            // The order restarts at 0, giving 0 to 5 within this set.
            insert.Parameters.AddWithValue("$order", order++);
            insert.ExecuteNonQuery();
        }
    }

    private static void EnsureInvoiceCounter(AppDatabase db)
    {
        // Each counter is set to 1 only when its setting is null or empty, so an existing count is
        // never reset.
        if (string.IsNullOrEmpty(db.GetSetting("next_invoice_no_v1")))
            db.SetSetting("next_invoice_no_v1", "1");
        if (string.IsNullOrEmpty(db.GetSetting("next_item_no_v1")))
            db.SetSetting("next_item_no_v1", "1");
    }

    private static int Count(AppDatabase db, string table)
    {
        // The table name goes into the SQL text itself, and the only caller passes the literal
        // "units".
        using var c = db.Command($"SELECT COUNT(*) FROM {table}");
        return Convert.ToInt32(c.ExecuteScalar());
    }
}
