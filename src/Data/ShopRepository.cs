/*
 * Reads and writes the shop's business profile as one row of the business table. Get maps the
 * lowest-id row to a Shop, or returns Shop.Empty when the table has no rows. Save calls Get first
 * and uses its Id to choose between inserting a new row and updating that one. Bind trims every
 * text field that both statements share.
 */
using Microsoft.Data.Sqlite;

namespace IxroVio.Data;

public sealed record Shop(
    int Id,
    string Name,
    string OwnerName,
    string Phone,
    string Email,
    string Address,
    string? Gstin)
{
    /// <summary>
    /// An Id of 0 means no row exists, and Save treats it as the signal to insert.
    /// </summary>
    public static Shop Empty => new(0, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, null);
    /// <summary>
    /// A name made only of spaces counts as not set up.
    /// </summary>
    public bool IsSetUp => Name.Trim().Length > 0;
}

public sealed class ShopRepository
{
    private readonly AppDatabase _db;
    public ShopRepository(AppDatabase db) => _db = db;

    public Shop Get()
    {
        using var c = _db.Command("SELECT id, name, owner_name, phone, email, address, gstin FROM business ORDER BY id LIMIT 1");
        using var r = c.ExecuteReader();
        if (!r.Read()) return Shop.Empty;
        return new Shop(
            r.GetInt32(0),
            r.GetString(1),
            r.GetString(2),
            r.GetString(3),
            r.GetString(4),
            r.GetString(5),
            r.IsDBNull(6) ? null : r.GetString(6));
    }

    public void Save(Shop shop)
    {
        var current = Get();
        if (current.Id == 0)
        {
            using var insert = _db.Command("INSERT INTO business (name, pack, owner_name, phone, email, address, gstin) VALUES ($name, $pack, $owner, $phone, $email, $address, $gstin)");
            Bind(insert, shop);
            // pack is set only on insert, and updates leave it unchanged.
            insert.Parameters.AddWithValue("$pack", "general");
            insert.ExecuteNonQuery();
        }
        else
        {
            using var update = _db.Command("UPDATE business SET name = $name, owner_name = $owner, phone = $phone, email = $email, address = $address, gstin = $gstin, updated_at = $now WHERE id = $id");
            Bind(update, shop);
            update.Parameters.AddWithValue("$now", Clock.Now());
            update.Parameters.AddWithValue("$id", current.Id);
            update.ExecuteNonQuery();
        }
    }

    private static void Bind(SqliteCommand command, Shop shop)
    {
        command.Parameters.AddWithValue("$name", shop.Name.Trim());
        command.Parameters.AddWithValue("$owner", shop.OwnerName.Trim());
        command.Parameters.AddWithValue("$phone", shop.Phone.Trim());
        command.Parameters.AddWithValue("$email", shop.Email.Trim());
        command.Parameters.AddWithValue("$address", shop.Address.Trim());
        // A blank or whitespace-only GSTIN is stored as NULL, which Get reads back as null.
        command.Parameters.AddWithValue("$gstin", string.IsNullOrWhiteSpace(shop.Gstin) ? DBNull.Value : shop.Gstin.Trim());
    }
}
