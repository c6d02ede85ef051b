using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using IxroVio.Models;
using Microsoft.Data.Sqlite;

namespace IxroVio.Data;

public sealed class SaleRepository
{
    // Where the ask lives. A function rather than a reference to the
    // store: the store talks to a phone, and this speaks SQL — naming
    // one from the other would make the whole book wait for a
    // connection it was never meant to need. The shell supplies it,
    // and leaves it empty until somebody has typed an address.
    private readonly Func<int, System.Threading.Tasks.Task<IReadOnlyList<string>>>? _serverNumbers;

    private readonly AppDatabase _db;

    public SaleRepository(AppDatabase db,
        Func<int, System.Threading.Tasks.Task<IReadOnlyList<string>>>? serverNumbers = null)
    {
        _serverNumbers = serverNumbers;
        _db = db;
    }

    /// <summary>A number held until the counter is reachable again.
    /// Made here and nowhere else: the constructor can be asked of a
    /// bill before the store's own question is known, and a fallback
    /// two files away would be found by nobody.</summary>
    private static string HoldTicket() => "#hold-" + DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);

    // Whether there is an address, rather than whether a sync has
    // currently reached it: the latter flips up and down with the
    // weather, and a bill made while it is up has to be foldable to
    // match. SQL, not the store's own class — the store checks itself
    // through a web connection, and reading the flag does not need one.
    public bool NumbersComeFromTheServer() =>
        string.Equals(_db.GetSetting("billing_mode_v1")?.Trim(), "online", StringComparison.OrdinalIgnoreCase);

    /// <summary>The number the next bill will carry, taken from the
    /// local count, which then moves on by one.</summary>
    private string AllocateInvoiceNo()
    {
        // Read before the count moves, so the number returned is the one shown by
        // PeekNextInvoiceNo. An unreadable or missing count is taken as 1, so a first bill reads
        // 0001 and the stored count becomes 2.
        var no = PeekNextInvoiceNo();
        var next = int.TryParse(_db.GetSetting("next_invoice_no_v1"), out var parsed) ? parsed : 1;
        // The count moves on even if the insert that uses this number later fails. That number is
        // then skipped, not reused.
        _db.SetSetting("next_invoice_no_v1", (next + 1).ToString());
        return no;
    }

    /// <summary>One ask, one number. When the server cannot be reached
    /// the bill is still made and carries a ticket instead — see
    /// <see cref="HoldTicket"/> — and it is numbered the next time there
    /// is a connection to be had. The shell's own rule turned around:
    /// where loading a half-list is worse than refusing to load, making
    /// a sale is never worse than having written a number in the wrong
    /// place first. Nothing here knows about the network; the
    /// question is put to it.</summary>
    private async System.Threading.Tasks.Task<(string InvoiceNo, bool Pending)> NumberAsync()
    {
        // Offline mode numbers locally and never holds a ticket. Only online mode can give a
        // pending bill.
        if (!NumbersComeFromTheServer())
            return (AllocateInvoiceNo(), false);

        var ask = await AskTheServerAsync(1);
        // Only the first number of the reply is used. An empty reply gives a time-stamped ticket
        // and marks the bill pending, so NumberTheHeldBillsAsync picks it up later.
        return ask.Count > 0 ? (ask[0], false) : (HoldTicket(), true);
    }

    // Asked in its own right as well, for the heart of it: the shell's
    // "answer again" asks many bills at a time, and threading two ways
    // of ordering and clamping an API's reply through one method would
    // hide which is which. A question that did not answer answers with
    // nothing — a bill is held under its ticket, not substituted for
    // another one's.
    private async System.Threading.Tasks.Task<IReadOnlyList<string>> AskTheServerAsync(int count)
    {
        // No asker supplied means no address yet. That reads the same as an unreachable server:
        // held, not refused.
        if (_serverNumbers == null) return Array.Empty<string>();
        try
        {
            return await _serverNumbers(count);
        }
        catch (Exception e)
        {
            // Any failure, network or otherwise, is logged and swallowed. The caller cannot tell a
            // refusal from a server that returned nothing.
            App.Log("Taking a bill number from the server", e);
            return Array.Empty<string>();
        }
    }

    /// <summary>Numbers the bills that were held — oldest first, into the
    /// numbers handed back — so the next screen that greets a connection
    /// picks up where this one could not. How many were numbered.</summary>
    public async System.Threading.Tasks.Task<int> NumberTheHeldBillsAsync()
    {
        // Ids ascend in insert order, so ORDER BY id hands the oldest held bill the first number
        // the server returns; the pairing below depends on that order.
        var held = new List<int>();
        using (var cmd = _db.Command(
                   "SELECT id FROM sales WHERE number_pending = 1 ORDER BY id"))
        using (var reader = cmd.ExecuteReader())
            while (reader.Read()) held.Add(reader.GetInt32(0));

        // Asked for exactly the number wanted, in the order given.
        if (held.Count == 0) return 0;
        // Asked for every held bill in one call. An empty reply means the server was absent,
        // failed or gave nothing, and every bill stays held untouched.
        var numbers = await AskTheServerAsync(held.Count);
        if (numbers.Count == 0) return 0;

        // Fewer numbers than bills is possible and not an error: the
        // bills that came back take the numbers, the rest keep their
        // tickets and wait for the next connection.
        var take = Math.Min(held.Count, numbers.Count);
        // Pairs by position: held[i] takes numbers[i]. With 5 held and 3 numbers back, the three
        // oldest are numbered and the last two keep their tickets. Numbers beyond the held count
        // are dropped.
        for (var i = 0; i < take; i++)
        {
            // Each update runs on its own, with no transaction, so a failure partway leaves the
            // earlier bills numbered and the rest still pending.
            using var cmd = _db.Command(
                "UPDATE sales SET invoice_no = $no, number_pending = 0, updated_at = $now WHERE id = $id");
            cmd.Parameters.AddWithValue("$no", numbers[i]);
            cmd.Parameters.AddWithValue("$now", Clock.Now());
            cmd.Parameters.AddWithValue("$id", held[i]);
            cmd.ExecuteNonQuery();
        }
        // Counts the bills renumbered on this call, not the bills still held.
        return take;
    }

    /// <summary>One bill by number — the address a review screen needs
    /// when the tap that opens it is for a different bill than the
    /// newest, and for answering again after the network comes back.</summary>
    public Sale? ById(int saleId)
    {
        using var cmd = _db.Command(
            "SELECT id, sync_id, device_id, invoice_no, party_id, occurred_at, subtotal, "
            + "discount_amount, tax_amount, round_off, total, paid_amount, payment_mode, "
            + "status, note, store_sync_id, number_pending FROM sales WHERE id = $id");
        cmd.Parameters.AddWithValue("$id", saleId);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        return new Sale(
            reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
            reader.IsDBNull(4) ? null : reader.GetInt32(4), Clock.ToLocal(reader.GetInt64(5)),
            reader.GetDouble(6), reader.GetDouble(7), reader.GetDouble(8), reader.GetDouble(9),
            reader.GetDouble(10), reader.GetDouble(11),
            EnumText.Parse(reader.GetString(12), PaymentMode.Cash),
            EnumText.Parse(reader.GetString(13), DocStatus.Confirmed),
            reader.GetString(14), reader.IsDBNull(15) ? null : reader.GetString(15),
            reader.GetInt32(16) != 0);
    }

    /// <summary>How many bills are still holding a ticket — the home
    /// screen counts them so a checker knows something is waiting.</summary>
    public int HeldBillCount()
    {
        using var cmd = _db.Command("SELECT COUNT(*) FROM sales WHERE number_pending = 1");
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>What the next bill's number will read when shown where a
    /// number is about to be printed.</summary>
    public string NextNumberLabel()
    {
        if (!NumbersComeFromTheServer())
            return PeekNextInvoiceNo();
        // The prefix is the one thing of it this device knows: the rest
        // comes back with the pull, and an ellipsis says so rather than
        // printing a digit that has not been taken.
        var prefix = _db.GetSetting("server_number_prefix_v1")?.Trim();
        // The prefix may be missing or blank. The label then names the mode, because no number can
        // be shown.
        return string.IsNullOrEmpty(prefix)
            ? "numbered online"
            : prefix + "…";
    }

    public string PeekNextInvoiceNo()
    {
        // A never-set letter is "A".
        var deviceLetter = _db.GetSetting("device_letter_v1") ?? "A";
        var prefix = _db.GetSetting("invoice_prefix_v1");
        // A blank prefix falls back to letter plus dash, so "B" gives "B-0007". A set prefix is
        // used exactly, with no dash added.
        var head = string.IsNullOrWhiteSpace(prefix)
            ? deviceLetter + "-"
            : prefix;
        var next = int.TryParse(_db.GetSetting("next_invoice_no_v1"), out var parsed) ? parsed : 1;
        // D4 pads to at least four digits: 7 gives "0007". Past 9999 it just grows, so 10000 stays
        // "10000".
        return $"{head}{next:D4}";
    }

    /// <summary>Changing the prefix starts the count again at 0001. Look
    /// at the bills that already carry the one about to be used and make
    /// the next number clear of them — otherwise the first bill made
    /// after a change collides with the last one made before it, which
    /// the database refuses as a repeated bill number.</summary>
    public void ResumeRunFor(string prefix)
    {
        using var cmd = _db.Command(
            "SELECT invoice_no FROM sales WHERE invoice_no LIKE $like");
        // The prefix goes into LIKE as typed, so % or _ inside it act as wildcards and can match
        // bills with other prefixes. The parse below skips most of those.
        cmd.Parameters.AddWithValue("$like", prefix + "%");
        var highest = 0;
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                // Only the part after the prefix is parsed. A tail that is not a whole number,
                // such as a held ticket or some other scheme, is ignored and cannot raise the
                // highest.
                if (int.TryParse(reader.GetString(0)[prefix.Length..], out var n) && n > highest)
                    highest = n;
            }
        }
        // No matching bills leaves highest at 0, so the count restarts at 1. Prefix "INV" with
        // "INV0042" already present makes the next number 43.
        _db.SetSetting("next_invoice_no_v1", (highest + 1).ToString());
    }

    /// <summary>
    /// Writes a bill and, in the same transaction, removes the goods
    /// from the store — that withdrawal is a <see cref="StockMove"/>
    /// of kind Sale, never an assignment. The removal
    /// sits inside the transaction that writes the bill because a bill
    /// whose goods have not left would let the same goods be sold
    /// twice, which is the drift the ledger exists to end.
    /// </summary>
    public int Create(IReadOnlyList<DraftLine> lines, PaymentMode paymentMode,
        int? partyId = null, double billDiscount = 0, double paidAmount = 0,
        string note = "", DateTime? occurredAt = null, string? storeSyncId = null,
        string? invoiceNo = null, bool numberPending = false, bool roundToRupee = true)
    {
        // Checked before any number is taken or any transaction opened, so an empty bill uses up
        // no number.
        if (lines.Count == 0)
            throw new ArgumentException("A bill needs at least one line.", nameof(lines));

        // The local time now is the default. The same moment is used for the bill and its stock
        // moves so they fall on the same day.
        var when = occurredAt ?? DateTime.Now;
        var totals = BillTotals.Of(lines, billDiscount, roundToRupee);
        using var tx = _db.BeginTransaction();
        using (var cmd = _db.Command(
            "INSERT INTO sales (sync_id, device_id, updated_at, invoice_no, number_pending, store_sync_id, party_id, occurred_at, subtotal, "
            + "discount_amount, tax_amount, round_off, total, paid_amount, payment_mode, status, note) "
            + "VALUES ($sync, $device, $now, $inv, $pending, $store, $party, $at, $sub, $disc, $tax, $round, $total, $paid, $mode, $status, $note)"))
        {
            cmd.Transaction = tx;
            cmd.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
            cmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
            cmd.Parameters.AddWithValue("$now", Clock.Now());
            // A number passed in, from the server or a ticket, is used as given. Only when none is
            // passed does the local count move on.
            cmd.Parameters.AddWithValue("$inv", invoiceNo ?? AllocateInvoiceNo());
            cmd.Parameters.AddWithValue("$pending", numberPending ? 1 : 0);
            // Null store id is written as NULL. Between treats that as belonging to the default
            // store.
            cmd.Parameters.AddWithValue("$store", storeSyncId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$party", (object?)partyId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$at", Clock.From(when));
            cmd.Parameters.AddWithValue("$sub", totals.Subtotal);
            // The head stores one discount figure: the line discounts and the bill discount added
            // together.
            cmd.Parameters.AddWithValue("$disc", totals.LineDiscount + totals.BillDiscount);
            cmd.Parameters.AddWithValue("$tax", totals.Tax);
            cmd.Parameters.AddWithValue("$round", totals.RoundOff);
            cmd.Parameters.AddWithValue("$total", totals.Total);
            cmd.Parameters.AddWithValue("$paid", paidAmount);
            cmd.Parameters.AddWithValue("$mode", EnumText.Name(paymentMode));
            cmd.Parameters.AddWithValue("$status", EnumText.Name(DocStatus.Confirmed));
            cmd.Parameters.AddWithValue("$note", note);
            cmd.ExecuteNonQuery();
        }

        // Run on the same connection inside the transaction, straight after the insert, so it
        // returns this bill's row id.
        using var idCmd = _db.Command("SELECT last_insert_rowid()");
        idCmd.Transaction = tx;
        var saleId = Convert.ToInt32(idCmd.ExecuteScalar());

        var order = 0;
        foreach (var line in lines)
        {
            using (var cmd = _db.Command(
                "INSERT INTO sale_items (sync_id, device_id, updated_at, sale_id, product_id, description, qty, unit_id, qty_base, "
                + "rate, discount_amount, tax_rate_pct, tax_amount, line_total, sort_order) VALUES ($sync, $device, $now, $sale, $product, $desc, $qty, $unit, $qtyBase, "
                + "$rate, $disc, $tax, $taxAmt, $total, $order)"))
            {
                cmd.Transaction = tx;
                cmd.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
                cmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
                cmd.Parameters.AddWithValue("$now", Clock.Now());
                cmd.Parameters.AddWithValue("$sale", saleId);
                cmd.Parameters.AddWithValue("$product", line.Product.Id);
                // Written from the product so the copy survives a later
                // rename.
                cmd.Parameters.AddWithValue("$desc", line.Product.Name);
                cmd.Parameters.AddWithValue("$qty", line.Qty);
                cmd.Parameters.AddWithValue("$unit", line.Unit.Id);
                cmd.Parameters.AddWithValue("$qtyBase", line.QtyBase);
                cmd.Parameters.AddWithValue("$rate", line.Rate);
                cmd.Parameters.AddWithValue("$disc", line.DiscountAmount);
                cmd.Parameters.AddWithValue("$tax", line.TaxRatePct);
                cmd.Parameters.AddWithValue("$taxAmt", line.Tax);
                // The page's own row total, not a round of taxable +
                // tax — that disagreed when discount was entered as a
                // total against a priced rate.
                cmd.Parameters.AddWithValue("$total", line.Total);
                cmd.Parameters.AddWithValue("$order", order++);
                cmd.ExecuteNonQuery();
            }

            // Products that do not track stock leave the ledger alone. Only tracked ones write a
            // Sale move.
            if (line.Product.TrackStock)
            {
                // With no batch chosen on the line, the batch soonest to expire is drawn from.
                var batchId = line.BatchId ?? new BatchRepository(_db).SoonestToExpire(line.Product.Id);
                // Quantity goes in base units and is negated, so a sale lowers stock. The move is
                // tied back to this bill through "sales" and saleId, which lets Edit and Cancel
                // find and delete it.
                StockRepository.InsertMove(_db, tx, line.Product.Id, -line.QtyBase,
                    StockMoveKind.Sale, "sales", saleId, line.Rate, string.Empty, occurredAt: when,
                    batchId: batchId);
            }
        }

        // Nothing is committed until every line and move is in. An exception before this point
        // disposes the transaction without committing, and the bill is not saved.
        tx.Commit();
        return saleId;
    }

    /// <summary>Takes the number first — from the server when billing
    /// is online, with a held ticket when it cannot be reached — and then
    /// writes the bill as <see cref="Create"/> does.</summary>
    public async System.Threading.Tasks.Task<int> CreateAsync(
        IReadOnlyList<DraftLine> lines, PaymentMode paymentMode,
        int? partyId = null, double billDiscount = 0, double paidAmount = 0,
        string note = "", DateTime? occurredAt = null, string? storeSyncId = null,
        bool roundToRupee = true)
    {
        // The number is taken before the transaction opens, so the network wait never holds the
        // database. A server number whose write then fails is still used up.
        var (invoice, pending) = await NumberAsync();
        return Create(lines, paymentMode, partyId, billDiscount, paidAmount, note,
            occurredAt, storeSyncId, invoice, pending, roundToRupee);
    }

    public List<Sale> Recent(int limit = 20)
    {
        var list = new List<Sale>();
        using var cmd = _db.Command(
            "SELECT id, sync_id, device_id, invoice_no, party_id, occurred_at, subtotal, "
            + "discount_amount, tax_amount, round_off, total, paid_amount, payment_mode, "
            + "status, note, store_sync_id, number_pending FROM sales WHERE status = $status ORDER BY occurred_at DESC, id DESC LIMIT $limit");
        cmd.Parameters.AddWithValue("$status", EnumText.Name(DocStatus.Confirmed));
        cmd.Parameters.AddWithValue("$limit", limit);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new Sale(
                reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetInt32(4), Clock.ToLocal(reader.GetInt64(5)),
                reader.GetDouble(6), reader.GetDouble(7), reader.GetDouble(8), reader.GetDouble(9),
                reader.GetDouble(10), reader.GetDouble(11),
                EnumText.Parse(reader.GetString(12), PaymentMode.Cash),
                EnumText.Parse(reader.GetString(13), DocStatus.Confirmed),
                reader.GetString(14), reader.IsDBNull(15) ? null : reader.GetString(15),
                reader.GetInt32(16) != 0));
        }
        return list;
    }

    public List<Sale> Between(DateTime from, DateTime to, Store? firm = null)
    {
        var list = new List<Sale>();
        // No store given means no filter. For the default store, bills with no store id are
        // counted as its own as well.
        var firmScope = firm == null ? string.Empty : firm.IsDefault
            // A bill made before firms existed is the original one's.
            ? " AND (store_sync_id = $firm OR store_sync_id IS NULL)"
            : " AND store_sync_id = $firm";
        using var cmd = _db.Command(
            "SELECT id, sync_id, device_id, invoice_no, party_id, occurred_at, subtotal, "
            + "discount_amount, tax_amount, round_off, total, paid_amount, payment_mode, "
            + "status, note, store_sync_id, number_pending FROM sales WHERE occurred_at >= $from AND occurred_at < $to" + firmScope + " ORDER BY occurred_at DESC, id DESC");
        cmd.Parameters.AddWithValue("$from", Clock.From(from));
        cmd.Parameters.AddWithValue("$to", Clock.From(to));
        // $firm is bound only when the SQL above names it.
        if (firm != null) cmd.Parameters.AddWithValue("$firm", firm.SyncId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new Sale(
                reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetInt32(4), Clock.ToLocal(reader.GetInt64(5)),
                reader.GetDouble(6), reader.GetDouble(7), reader.GetDouble(8), reader.GetDouble(9),
                reader.GetDouble(10), reader.GetDouble(11),
                EnumText.Parse(reader.GetString(12), PaymentMode.Cash),
                EnumText.Parse(reader.GetString(13), DocStatus.Confirmed),
                reader.GetString(14), reader.IsDBNull(15) ? null : reader.GetString(15),
                reader.GetInt32(16) != 0));
        }
        return list;
    }

    // Everything written today, cancelled bills excluded — the figure a
    // retailer reads off the counter. The status test is here and not in
    // the caller because a cancelled bill is still a row the sync must
    // carry (it is how the phone learns of the cancellation), and a
    // report that forgets to exclude it quietly counts money that was
    // handed back. TO is start + one full day, so a DST transition day
    // stays in its own window.
    public (double Total, double Paid, double Change, int Bills) Today()
    {
        // Bounds come from local midnights, so a DST day still covers exactly that calendar day.
        var from = Clock.From(DateTime.Today);
        var to = Clock.From(DateTime.Today.AddDays(1));
        using var cmd = _db.Command(
            "SELECT COALESCE(SUM(total), 0), COALESCE(SUM(paid_amount), 0), "
            + "COUNT(*) FROM sales WHERE status = $status AND occurred_at >= $from AND occurred_at < $to");
        cmd.Parameters.AddWithValue("$status", EnumText.Name(DocStatus.Confirmed));
        cmd.Parameters.AddWithValue("$from", from);
        cmd.Parameters.AddWithValue("$to", to);
        using var reader = cmd.ExecuteReader();
        // An aggregate always gives one row, and COALESCE makes an empty day read zeros, so this
        // guard is a fallback.
        if (!reader.Read()) return (0, 0, 0, 0);
        var total = reader.GetDouble(0);
        var paid = reader.GetDouble(1);
        // Change is total minus paid. With 1,200 billed and 1,000 paid it is 200, and it goes
        // negative when more was paid than billed.
        return (total, paid, total - paid, reader.GetInt32(2));
    }

    /// <summary>How many collections have been made against a bill after
    /// it was written — the page refuses to rewrite a bill somebody has
    /// already handed money against, and says why without opening the
    /// page that would be refused.</summary>
    public int LaterCollectionCount(int saleId)
    {
        using var cmd = _db.Command("SELECT COUNT(*) FROM payments WHERE sale_id = $id");
        cmd.Parameters.AddWithValue("$id", saleId);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>A bill's lines read back as draft lines, in their order,
    /// so the bill can be written again.</summary>
    public List<DraftLine?> DraftLinesOf(int saleId, ProductRepository products)
    {
        // Inactive products are included so that a bill selling a product later retired can still
        // be read back.
        var byId = products.ListAll(includeArchived: true).ToDictionary(p => p.Product.Id);
        var units = products.ListUnits().ToDictionary(u => u.Id);
        var lines = new List<DraftLine?>();
        using var cmd = _db.Command(
            "SELECT product_id, qty, rate, discount_amount, tax_rate_pct, unit_id FROM sale_items WHERE sale_id = $id ORDER BY sort_order");
        cmd.Parameters.AddWithValue("$id", saleId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // A product hard-deleted since: the row is there still, and
            // the draft says so rather than inventing what it was.
            if (reader.IsDBNull(0) || !byId.TryGetValue(reader.GetInt32(0), out var product))
            {
                // A null is kept in place of the missing product, so positions still match
                // sort_order. Callers must allow for null lines.
                lines.Add(null);
                continue;
            }
            // Unit is the one stored on the line, or the product's current unit when the line has
            // none; the batch is not restored.
            lines.Add(new DraftLine
            {
                Product = product.Product,
                Unit = !reader.IsDBNull(5) && units.TryGetValue(reader.GetInt32(5), out var unit) ? unit : product.Unit,
                Qty = reader.GetDouble(1),
                Rate = reader.GetDouble(2),
                DiscountAmount = reader.GetDouble(3),
                TaxRatePct = reader.GetDouble(4),
            });
        }
        return lines;
    }

    /// <summary>
    /// Rewrites a bill that nobody has collected against: the lines are
    /// taken off and the stock moves they wrote are deleted, then the new
    /// lines and their moves go in. The number on the bill's head is kept
    /// untouched, so the number is the business's as it was.
    /// </summary>
    public void Edit(int saleId, IReadOnlyList<DraftLine> lines, PaymentMode paymentMode,
        int? partyId = null, double billDiscount = 0, double paidAmount = 0,
        string note = "", bool roundToRupee = true)
    {
        if (lines.Count == 0)
            throw new ArgumentException("A bill needs at least one line.", nameof(lines));
        // All three checks run before the transaction opens. A refusal changes nothing.
        var existing = ById(saleId)
            ?? throw new InvalidOperationException("That bill is no longer here.");
        if (existing.Status == DocStatus.Cancelled)
            throw new InvalidOperationException("A cancelled bill cannot be corrected.");
        // Any recorded payment against the bill blocks the rewrite, however small.
        if (LaterCollectionCount(saleId) > 0)
            throw new InvalidOperationException("Money has been collected against this bill since it was written, so it cannot be rewritten. Cancel it and make a new one instead.");

        // The original sale time is reused for the new stock moves, so a correction stays on the
        // day the bill was made.
        var occurredAt = existing.OccurredAt;
        var totals = BillTotals.Of(lines, billDiscount, roundToRupee);
        using var tx = _db.BeginTransaction();
        // Invoice number, status, store and sale time are left out of the update. The bill keeps
        // the number it was given.
        using (var cmd = _db.Command(
            "UPDATE sales SET party_id = $party, subtotal = $sub, "
            + "discount_amount = $disc, tax_amount = $tax, round_off = $round, total = $total, "
            + "paid_amount = $paid, payment_mode = $mode, note = $note, updated_at = $now WHERE id = $id"))
        {
            cmd.Transaction = tx;
            cmd.Parameters.AddWithValue("$party", (object?)partyId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$sub", totals.Subtotal);
            cmd.Parameters.AddWithValue("$disc", totals.LineDiscount + totals.BillDiscount);
            cmd.Parameters.AddWithValue("$tax", totals.Tax);
            cmd.Parameters.AddWithValue("$round", totals.RoundOff);
            cmd.Parameters.AddWithValue("$total", totals.Total);
            cmd.Parameters.AddWithValue("$paid", paidAmount);
            cmd.Parameters.AddWithValue("$mode", EnumText.Name(paymentMode));
            cmd.Parameters.AddWithValue("$note", note);
            cmd.Parameters.AddWithValue("$now", Clock.Now());
            cmd.Parameters.AddWithValue("$id", saleId);
            cmd.ExecuteNonQuery();
        }

        // Old lines are deleted and new ones written with new sync ids, not matched up with the
        // old ones.
        using (var cmd = _db.Command("DELETE FROM sale_items WHERE sale_id = $id"))
        {
            cmd.Transaction = tx;
            cmd.Parameters.AddWithValue("$id", saleId);
            cmd.ExecuteNonQuery();
        }
        // The bill takes its old numbers off before the lines go in, so
        // stock reads the way the bill now does and never the two bills
        // at once. Only its sale moves: a return taken against it since stays.
        StockRepository.DeleteMovesFor(_db, tx, "sales", saleId, StockMoveKind.Sale);

        var order = 0;
        foreach (var line in lines)
        {
            using (var cmd = _db.Command(
                "INSERT INTO sale_items (sync_id, device_id, updated_at, sale_id, product_id, description, qty, unit_id, qty_base, "
                + "rate, discount_amount, tax_rate_pct, tax_amount, line_total, sort_order) VALUES ($sync, $device, $now, $sale, $product, $desc, $qty, $unit, $qtyBase, "
                + "$rate, $disc, $tax, $taxAmt, $total, $order)"))
            {
                cmd.Transaction = tx;
                cmd.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
                cmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
                cmd.Parameters.AddWithValue("$now", Clock.Now());
                cmd.Parameters.AddWithValue("$sale", saleId);
                cmd.Parameters.AddWithValue("$product", line.Product.Id);
                cmd.Parameters.AddWithValue("$desc", line.Product.Name);
                cmd.Parameters.AddWithValue("$qty", line.Qty);
                cmd.Parameters.AddWithValue("$unit", line.Unit.Id);
                cmd.Parameters.AddWithValue("$qtyBase", line.QtyBase);
                cmd.Parameters.AddWithValue("$rate", line.Rate);
                cmd.Parameters.AddWithValue("$disc", line.DiscountAmount);
                cmd.Parameters.AddWithValue("$tax", line.TaxRatePct);
                cmd.Parameters.AddWithValue("$taxAmt", line.Tax);
                // The page's own row total, not a round of taxable +
                // tax — that disagreed when discount was entered as a
                // total against a priced rate.
                cmd.Parameters.AddWithValue("$total", line.Total);
                cmd.Parameters.AddWithValue("$order", order++);
                cmd.ExecuteNonQuery();
            }

            if (line.Product.TrackStock)
            {
                var batchId = line.BatchId ?? new BatchRepository(_db).SoonestToExpire(line.Product.Id);
                StockRepository.InsertMove(_db, tx, line.Product.Id, -line.QtyBase,
                    StockMoveKind.Sale, "sales", saleId, line.Rate, string.Empty, occurredAt: occurredAt,
                    batchId: batchId);
            }
        }

        tx.Commit();
    }

    /// <summary>
    /// Cancels a bill and puts the stock back by deleting the stock
    /// moves the bill wrote, in the same transaction that marks it
    /// cancelled.
    /// </summary>
    public void Cancel(int saleId)
    {
        // The status change and the stock returned are committed together, so stock never shows
        // goods returned for a bill that is still live.
        using var tx = _db.BeginTransaction();
        // No check for a bill already cancelled or collected against. Cancelling twice just sets
        // the same status again and deletes moves that are already gone.
        using (var cmd = _db.Command("UPDATE sales SET status = $status, updated_at = $now WHERE id = $id"))
        {
            cmd.Transaction = tx;
            cmd.Parameters.AddWithValue("$status", EnumText.Name(DocStatus.Cancelled));
            cmd.Parameters.AddWithValue("$now", Clock.Now());
            cmd.Parameters.AddWithValue("$id", saleId);
            cmd.ExecuteNonQuery();
        }

        // Deleted rather than answered: cancellation is a correction for
        // the same sale, not trade that happened.
        StockRepository.DeleteMovesFor(_db, tx, "sales", saleId);

        tx.Commit();
    }
}
