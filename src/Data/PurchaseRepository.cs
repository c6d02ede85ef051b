/*
 * Records supplier purchases and reads them back, and also defines small result records for period
 * totals and rankings. Create writes the purchase header, reads back its new row id, and then
 * handles each line in order. For each line it inserts the item row, adds a stock move for
 * stock-tracked products, and resets the product's purchase price. All of this runs in one
 * transaction, committed only at the end. Between returns confirmed purchases in a half-open date
 * range, newest first, with the supplier name joined in.
 */
namespace IxroVio.Data;

using IxroVio.Models;

/// <summary>A purchase bill in a period.</summary>
public sealed record PurchaseRow(int Id, string BillNo, string Supplier, DateTime OccurredAt,
    double Total, double Paid)
{
    /// <summary>Unpaid balance owed to the supplier.</summary>
    public double Due => Total - Paid;
}

/// <summary>Records purchases and lists the confirmed ones in a period.</summary>
public sealed class PurchaseRepository(AppDatabase db)
{
    private readonly AppDatabase _db = db;

    /// <summary>Records a purchase: increases stock, sets each product's purchase price to the new rate.</summary>
    public int Create(IReadOnlyList<PurchaseLine> lines, int? partyId = null,
        string billNo = "", double paidAmount = 0, PaymentMode paymentMode = PaymentMode.Cash,
        DateTime? occurredAt = null, int? godownId = null, string note = "",
        string? storeSyncId = null)
    {
        // Empty input is rejected before any transaction opens, so nothing is written.
        if (lines.Count == 0) throw new ArgumentException("A purchase needs at least one line.", nameof(lines));

        // This one timestamp dates both the purchase and its stock moves, while updated_at columns
        // take Clock.Now separately.
        var at = occurredAt ?? DateTime.Now;
        // Header figures are line sums rounded to two places, e.g. one line of 3 × 3.333 gives a
        // subtotal of 9.999, stored as 10.00.
        var total = Math.Round(lines.Sum(l => l.Total), 2);
        var tax = Math.Round(lines.Sum(l => l.Tax), 2);
        var discount = Math.Round(lines.Sum(l => l.DiscountAmount), 2);
        // Subtotal is quantity times rate before any discount or tax.
        var subtotal = Math.Round(lines.Sum(l => l.Qty * l.Rate), 2);

        // Every command below joins this transaction; if anything throws before Commit, disposing
        // it undoes the header, items, moves and price updates together.
        using var tx = _db.BeginTransaction();

        using (var command = _db.Command("""
            INSERT INTO purchases (sync_id, device_id, updated_at, bill_no, store_sync_id, party_id, occurred_at,
                                   subtotal, discount_amount, tax_amount, total, paid_amount,
                                   payment_mode, status, note, godown_id)
            VALUES ($sync, $device, $now, $bill, $store, $party, $at, $sub, $disc, $tax, $total, $paid,
                    $mode, $status, $note, $godown)
            """))
        {
            // A command run on the connection outside the open transaction is not part of it, so
            // each command is bound explicitly.
            command.Transaction = tx;
            command.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
            command.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
            command.Parameters.AddWithValue("$now", Clock.Now());
            command.Parameters.AddWithValue("$bill", billNo.Trim());
            // Store, party and godown become SQL NULL when not supplied.
            command.Parameters.AddWithValue("$store", storeSyncId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$party", partyId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$at", Clock.From(at));
            command.Parameters.AddWithValue("$sub", subtotal);
            command.Parameters.AddWithValue("$tax", tax);
            command.Parameters.AddWithValue("$disc", discount);
            command.Parameters.AddWithValue("$total", total);
            command.Parameters.AddWithValue("$paid", paidAmount);
            command.Parameters.AddWithValue("$mode", EnumText.Name(paymentMode));
            // The status is written as Confirmed, which is the status Between filters on.
            command.Parameters.AddWithValue("$status", EnumText.Name(DocStatus.Confirmed));
            command.Parameters.AddWithValue("$godown", godownId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$note", note.Trim());
            command.ExecuteNonQuery();
        }

        int purchaseId;
        // last_insert_rowid reports the most recent insert on this connection, so it must run
        // before the item inserts replace that value.
        using (var command = _db.Command("SELECT last_insert_rowid()")) {
            command.Transaction = tx;
            purchaseId = Convert.ToInt32(command.ExecuteScalar());
        }

        // Gives items sort_order 0, 1, 2… in the order the caller passed them.
        var order = 0;
        foreach (var line in lines) {
            using (var command = _db.Command("""
                INSERT INTO purchase_items (sync_id, device_id, updated_at, purchase_id, product_id, description, qty, unit_id, qty_base,
                                                    rate, discount_amount, tax_rate_pct, tax_amount,
                                                    line_total, sort_order)
                   VALUES ($sync, $device, $now, $purchase, $product, $desc, $qty, $unit, $qtyBase, $rate, $disc,
                           $taxPct, $taxAmt, $total, $order)
                """))
            {
                command.Transaction = tx;
                command.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
                command.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
                command.Parameters.AddWithValue("$now", Clock.Now());
                command.Parameters.AddWithValue("$purchase", purchaseId);
                command.Parameters.AddWithValue("$product", line.Product.Id);
                // The product's current name is copied into the item, so later renames do not
                // change this bill.
                command.Parameters.AddWithValue("$desc", line.Product.Name);
                command.Parameters.AddWithValue("$qty", line.Qty);
                command.Parameters.AddWithValue("$unit", line.Unit.Id);
                command.Parameters.AddWithValue("$qtyBase", line.QtyBase);
                command.Parameters.AddWithValue("$rate", line.Rate);
                command.Parameters.AddWithValue("$disc", line.DiscountAmount);
                command.Parameters.AddWithValue("$taxPct", line.TaxRatePct);
                command.Parameters.AddWithValue("$taxAmt", line.Tax);
                command.Parameters.AddWithValue("$total", line.Total);
                command.Parameters.AddWithValue("$order", order++);
                command.ExecuteNonQuery();
            }

            // Only stock-tracked products get a stock move; the price update below runs for every
            // line.
            if (line.Product.TrackStock) {
                // The batch cost is the per-unit line total, e.g. 120 over 12 gives 10; a zero
                // quantity passes null instead of dividing by zero.
                int? batchId = line.HasBatch
                    ? new BatchRepository(_db).FindOrCreate(tx, line.Product.Id, line.BatchNo,
                        line.ExpiryDate, line.Qty == 0 ? null : line.Total / line.Qty)
                    : null;
                // The move uses the base-unit quantity and points back to this purchase by table
                // name and id, in the purchase's godown.
                StockRepository.InsertMove(_db, tx, line.Product.Id, line.QtyBase, StockMoveKind.Purchase,
                    "purchases", purchaseId, line.Rate, string.Empty, at, batchId, godownId);
            }

            // The new purchase rate becomes the product's default cost.
            using var update = _db.Command("UPDATE products SET purchase_price = $rate, updated_at = $now WHERE id = $id");
            // If a product appears on several lines, the last line's rate is the one that remains.
            update.Transaction = tx;
            update.Parameters.AddWithValue("$rate", line.Rate);
            update.Parameters.AddWithValue("$now", Clock.Now());
            update.Parameters.AddWithValue("$id", line.Product.Id);
            update.ExecuteNonQuery();
        }

        // Commit comes only after every line has succeeded, and the new purchase id is returned.
        tx.Commit();
        return purchaseId;
    }

    /// <summary>Confirmed purchases whose <c>occurred_at</c> falls within [from, to).</summary>
    public List<PurchaseRow> Between(DateTime from, DateTime to)
    {
        var result = new List<PurchaseRow>();
        // A LEFT JOIN keeps purchases with no party and reports an empty supplier name; ties on
        // time are ordered by id, newest first.
        using var command = _db.Command("""
            SELECT p.id, p.bill_no, COALESCE(pa.name, ''), p.occurred_at, p.total, p.paid_amount
            FROM purchases p
            LEFT JOIN parties pa ON pa.id = p.party_id
            WHERE p.occurred_at >= $from AND p.occurred_at < $to AND p.status = $status
            ORDER BY p.occurred_at DESC, p.id DESC
            """);
        // The bounds go through the same Clock conversion used when storing occurred_at, so the
        // comparison stays consistent.
        command.Parameters.AddWithValue("$from", Clock.From(from));
        command.Parameters.AddWithValue("$to", Clock.From(to));
        command.Parameters.AddWithValue("$status", EnumText.Name(DocStatus.Confirmed));
        using var reader = command.ExecuteReader();
        // Times are read back as integers and converted to local time.
        while (reader.Read())
            result.Add(new PurchaseRow(reader.GetInt32(0), reader.GetString(1), reader.GetString(2),
                Clock.ToLocal(reader.GetInt64(3)), reader.GetDouble(4), reader.GetDouble(5)));
        return result;
    }
}

/// <summary>
/// A period's numbers.
/// <c>Net</c> is cash-flow net for the period, not an accounting profit.
/// </summary>
public sealed record PeriodSummary(
    double Sales,
    double Collected,
    double Outstanding,
    double Expenses,
    int Bills,
    double OtherIncome = 0)
{
    /// <summary>Collected − expenses + other income.</summary>
    public double Net => Collected + OtherIncome - Expenses;

    /// <summary>
    /// With no bills this returns 0 instead of dividing, e.g. sales of 500 over 4 bills average
    /// 125.
    /// </summary>
    public double AverageBill => Bills == 0 ? 0 : Sales / Bills;
}

/// <summary>One row of a "best/worst" ranking.</summary>
public sealed record ReportLine(string Name, double Qty, double Amount);
