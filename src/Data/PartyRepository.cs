/*
 * Keeps the parties table of customers and suppliers and works out what each of them owes or is
 * owed from the sales and purchases tables. Every query goes through the shared AppDatabase, and
 * every row is turned into a Party by the private Read helper, so the column order of the SELECT
 * lists must match it. WithBalances adds up the unpaid confirmed sales per party, and SetArchived
 * uses it to refuse archiving a party who still owes money. OpenBillsOf lists a party's unpaid
 * bills, and ReceivePayment spreads a payment over them, oldest first, inside one transaction.
 */
using Microsoft.Data.Sqlite;
using IxroVio.Models;

namespace IxroVio.Data;

/// <summary>
/// Reads and writes customers and suppliers. <c>id</c> is this machine's
/// local key; <c>sync_id</c> is a UUID, and that is the one that travels.
/// </summary>
public sealed class PartyRepository
{
    private readonly AppDatabase _db;
    public PartyRepository(AppDatabase db) => _db = db;

    /// <summary>
    /// Archived parties are left out unless asked for; the list is sorted by name without regard to
    /// case, so "asha" and "Asha" sit together.
    /// </summary>
    public List<Party> All(bool includeArchived = false)
    {
        var result = new List<Party>();
        // The WHERE clause is spliced in only when archived rows are excluded, which is why it
        // ends with a space before ORDER BY.
        using var cmd = _db.Command(
            "SELECT id, sync_id, name, kind, phone, email, address, gstin, opening_balance, is_archived " +
            $"FROM parties {(includeArchived ? "" : "WHERE is_archived = 0 ")}ORDER BY name COLLATE NOCASE");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) result.Add(Read(reader));
        return result;
    }

    /// <summary>
    /// Returns null when no row has this id, whether or not the party is archived.
    /// </summary>
    public Party? ById(int id)
    {
        using var cmd = _db.Command("SELECT id, sync_id, name, kind, phone, email, address, gstin, opening_balance, is_archived FROM parties WHERE id = $id");
        cmd.Parameters.AddWithValue("$id", id);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? Read(reader) : null;
    }

    /// <summary>
    /// Matches on phone alone. The name is not compared, and kind is used only when a new party is
    /// created, so a known phone returns the existing party whatever its name or kind.
    /// </summary>
    public int FindOrCreate(string name, string phone, PartyKind kind = PartyKind.Customer)
    {
        string cleanPhone = phone.Trim();
        // A blank phone never matches anything, so every call with an empty phone creates a new
        // party.
        if (cleanPhone.Length > 0)
        {
            // Archived parties are ignored here, so a number that belongs only to an archived
            // party gets a fresh record.
            using var cmd = _db.Command("SELECT id FROM parties WHERE phone = $phone AND is_archived = 0 LIMIT 1");
            cmd.Parameters.AddWithValue("$phone", cleanPhone);
            object? existing = cmd.ExecuteScalar();
            if (existing is not null and not DBNull) return Convert.ToInt32(existing);
        }
        return Create(name, kind, cleanPhone);
    }

    public int Create(string name, PartyKind kind = PartyKind.Customer, string phone = "",
        string email = "", string address = "", string? gstin = null, double openingBalance = 0)
    {
        using var cmd = _db.Command(
            "INSERT INTO parties (sync_id, device_id, updated_at, name, kind, phone, email, address, gstin, opening_balance) " +
            "VALUES ($sync, $device, $now, $name, $kind, $phone, $email, $address, $gstin, $opening)");
        // Each new party gets a fresh GUID as its sync_id and is stamped with this device and the
        // current time; the local id comes from the insert itself.
        cmd.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
        cmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$name", name.Trim());
        cmd.Parameters.AddWithValue("$kind", EnumText.Name(kind));
        cmd.Parameters.AddWithValue("$phone", phone.Trim());
        cmd.Parameters.AddWithValue("$email", email.Trim());
        cmd.Parameters.AddWithValue("$address", address.Trim());
        // A null gstin is stored as SQL NULL. Other text fields are trimmed but kept as empty
        // strings.
        cmd.Parameters.AddWithValue("$gstin", (object?)gstin ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$opening", openingBalance);
        cmd.ExecuteNonQuery();
        // Reads back the rowid of the insert just made, which is the party's local id.
        using var idCmd = _db.Command("SELECT last_insert_rowid()");
        return Convert.ToInt32(idCmd.ExecuteScalar());
    }

    /// <summary>
    /// Overwrites every editable field and refreshes updated_at. sync_id and device_id are left as
    /// they were.
    /// </summary>
    public void Update(int id, string name, PartyKind kind, string phone, string email, string address, string? gstin, double openingBalance)
    {
        using var cmd = _db.Command(
            "UPDATE parties SET name = $name, kind = $kind, phone = $phone, email = $email, address = $address, " +
            "gstin = $gstin, opening_balance = $opening, updated_at = $now WHERE id = $id");
        cmd.Parameters.AddWithValue("$name", name.Trim());
        cmd.Parameters.AddWithValue("$kind", EnumText.Name(kind));
        cmd.Parameters.AddWithValue("$phone", phone.Trim());
        cmd.Parameters.AddWithValue("$email", email.Trim());
        cmd.Parameters.AddWithValue("$address", address.Trim());
        // A blank or whitespace-only GSTIN is stored as NULL rather than as an empty string.
        cmd.Parameters.AddWithValue("$gstin", string.IsNullOrWhiteSpace(gstin) ? DBNull.Value : gstin.Trim());
        cmd.Parameters.AddWithValue("$opening", openingBalance);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Archives or restores a party. Returns null when done, or the reason it
    /// was refused: a party that still owes money is not archived.
    /// </summary>
    public string? SetArchived(int id, bool archived)
    {
        // Only archiving is checked; restoring a party always goes through.
        if (archived)
        {
            // Archived parties are included so that the check also finds a party that is already
            // archived. The balance includes the opening balance. An unknown id counts as owing 0.
            double owed = WithBalances(includeArchived: true).FirstOrDefault(p => p.Party.Id == id)?.Balance ?? 0;
            // Balances up to 0.005 are treated as settled, which absorbs rounding left over from
            // summing doubles. A negative balance, meaning the party is in credit, does not block
            // archiving.
            if (owed > 0.005)
                return $"They still owe Rs {owed:N2}. Settle it first, or write it off " +
                       "by taking a payment for the whole amount.";
        }

        using var cmd = _db.Command("UPDATE parties SET is_archived = $on, updated_at = $now WHERE id = $id");
        cmd.Parameters.AddWithValue("$on", archived ? 1 : 0);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        return null;
    }

    /// <summary>
    /// The confirmed sales carrying an unpaid balance for this party, oldest first.
    /// </summary>
    public List<Sale> OpenBillsOf(int partyId)
    {
        var result = new List<Sale>();
        // Only confirmed sales with paid_amount below total are returned. Ties on occurred_at are
        // ordered by id, so the oldest entered bill is paid first.
        using var cmd = _db.Command(
            "SELECT id, sync_id, device_id, invoice_no, party_id, occurred_at, subtotal, discount_amount, tax_amount, " +
            "round_off, total, paid_amount, payment_mode, status, note, store_sync_id, number_pending FROM sales " +
            "WHERE party_id = $party AND status = $confirmed AND paid_amount < total " +
            "ORDER BY occurred_at, id");
        cmd.Parameters.AddWithValue("$party", partyId);
        cmd.Parameters.AddWithValue("$confirmed", EnumText.Name(DocStatus.Confirmed));
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // party_id and store_sync_id may be NULL. occurred_at is stored as an integer and
            // turned into local time, and number_pending is stored as 0 or 1.
            result.Add(new Sale(
                reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetInt32(4), Clock.ToLocal(reader.GetInt64(5)),
                reader.GetDouble(6), reader.GetDouble(7), reader.GetDouble(8), reader.GetDouble(9),
                reader.GetDouble(10), reader.GetDouble(11),
                EnumText.Parse(reader.GetString(12), PaymentMode.Cash),
                EnumText.Parse(reader.GetString(13), DocStatus.Confirmed),
                reader.GetString(14), reader.IsDBNull(15) ? null : reader.GetString(15), reader.GetInt32(16) != 0));
        }
        return result;
    }

    /// <summary>
    /// Spreads a payment over the party's open bills, oldest first, recording a
    /// payment against each bill it touches. Returns what is left over.
    /// </summary>
    public double ReceivePayment(int partyId, double amount, PaymentMode mode = PaymentMode.Cash, DateTime? at = null)
    {
        // A missing time means now. The same moment is used for the sale's updated_at and the
        // payment's occurred_at.
        DateTime when = at ?? DateTime.Now;
        double left = amount;

        using SqliteTransaction transaction = _db.BeginTransaction();
        // Example: 700 against bills owing 500 and 300 (a 400 bill with 100 paid) puts 500 on the
        // first, then 200 on the second, and returns 0. Paying 1000 against the same bills returns
        // 200.
        foreach (Sale sale in OpenBillsOf(partyId))
        {
            // A zero or negative amount stops the loop at once; nothing is written and the amount
            // comes back unchanged.
            if (left <= 0) break;
            // Never takes more than the bill still owes, so paid_amount can reach total but not
            // pass it.
            double take = Math.Min(left, sale.Total - sale.PaidAmount);

            using (var upd = _db.Command("UPDATE sales SET paid_amount = $paid, updated_at = $now WHERE id = $id"))
            {
                // Both the sale update and the payment insert join the transaction, so a bill is
                // never marked paid without its payment row.
                upd.Transaction = transaction;
                upd.Parameters.AddWithValue("$paid", sale.PaidAmount + take);
                upd.Parameters.AddWithValue("$now", Clock.From(when));
                upd.Parameters.AddWithValue("$id", sale.Id);
                upd.ExecuteNonQuery();
            }

            using (var pay = _db.Command(
                "INSERT INTO payments (sync_id, device_id, updated_at, sale_id, party_id, occurred_at, amount, mode, note) " +
                "VALUES ($sync, $device, $now, $sale, $party, $at, $amount, $mode, '')"))
            {
                pay.Transaction = transaction;
                pay.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
                pay.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
                pay.Parameters.AddWithValue("$now", Clock.Now());
                pay.Parameters.AddWithValue("$sale", sale.Id);
                pay.Parameters.AddWithValue("$party", partyId);
                pay.Parameters.AddWithValue("$at", Clock.From(when));
                pay.Parameters.AddWithValue("$amount", take);
                pay.Parameters.AddWithValue("$mode", EnumText.Name(mode));
                pay.ExecuteNonQuery();
            }

            left -= take;
        }
        // Nothing is saved until every bill is updated; an exception before this line disposes the
        // transaction without committing it.
        transaction.Commit();
        return left;
    }

    /// <summary>Running balance per customer, including their opening balance.</summary>
    public List<PartyWithBalance> WithBalances(bool includeArchived = false)
    {
        // Maps party id to the unpaid total of its confirmed sales; parties with no such sales are
        // simply absent.
        var owed = new Dictionary<int, double>();
        using (var cmd = _db.Command(
            "SELECT party_id, SUM(total - paid_amount) FROM sales WHERE status = $confirmed AND party_id IS NOT NULL GROUP BY party_id"))
        {
            cmd.Parameters.AddWithValue("$confirmed", EnumText.Name(DocStatus.Confirmed));
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) owed[reader.GetInt32(0)] = reader.IsDBNull(1) ? 0 : reader.GetDouble(1);
        }

        // Balance is the opening balance plus what is unpaid. Example: opening 200 and sales of
        // 1000 with 600 paid give 600.
        return All(includeArchived)
            .Select(p => new PartyWithBalance(p, p.OpeningBalance + (owed.TryGetValue(p.Id, out double b) ? b : 0)))
            .ToList();
    }

    /// <summary>
    /// Money the dealer owes to suppliers — a confirmed purchase that has not
    /// been paid. The mirror of <see cref="WithBalances"/>.
    /// </summary>
    public List<PartyWithBalance> PayableBalances(bool includeArchived = false)
    {
        // Same sum as WithBalances, taken over purchases instead of sales.
        var owed = new Dictionary<int, double>();
        using (var cmd = _db.Command(
            "SELECT party_id, SUM(total - paid_amount) FROM purchases WHERE status = $confirmed AND party_id IS NOT NULL GROUP BY party_id"))
        {
            cmd.Parameters.AddWithValue("$confirmed", EnumText.Name(DocStatus.Confirmed));
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) owed[reader.GetInt32(0)] = reader.IsDBNull(1) ? 0 : reader.GetDouble(1);
        }

        // Unlike WithBalances, the opening balance is not added here.
        return All(includeArchived)
            .Select(p => new PartyWithBalance(p, owed.TryGetValue(p.Id, out double amount) ? amount : 0))
            .ToList();
    }

    /// <summary>
    /// Column positions follow the SELECT order used by All and ById. An unknown kind text falls
    /// back to Customer, and a nonzero is_archived means archived.
    /// </summary>
    private static Party Read(SqliteDataReader reader) => new(
        reader.GetInt32(0), reader.GetString(1), reader.GetString(2),
        EnumText.Parse(reader.GetString(3), PartyKind.Customer),
        reader.GetString(4), reader.GetString(5), reader.GetString(6),
        reader.IsDBNull(7) ? null : reader.GetString(7),
        reader.GetDouble(8), reader.GetInt64(9) != 0);
}
