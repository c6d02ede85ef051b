/*
 * Lists recent confirmed sales or purchases with how much of each line has already come back, and
 * records a return against one of them. Returnable loads product and party names, earlier return
 * moves and each original stock move's batch and godown into memory, keyed by document id and
 * product id, then joins them onto the newest documents and their item lines. Save writes the
 * return's stock moves, marks the source document changed and settles the value inside one
 * transaction. The quantities Save records are what Returnable later reads back as already
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxroVio.Models;

namespace IxroVio.Data;

/// <summary>
/// Describes one line being returned, with Rate per unit. A null ProductId carries value but moves
/// no stock.
/// </summary>
public sealed record ReturnLine(int? ProductId, string Name, double Qty, double Rate, string Reason, bool Restock, int? BatchId, int? GodownId)
{
    /// <summary>
    /// Gives the value at rate only, e.g. 3 at 40 gives 120; Save sums these totals for the
    /// settlement amount.
    /// </summary>
    public double Total => Qty * Rate;
}

public sealed class ReturnRepository(AppDatabase db)
{
    /// <summary>
    /// Each of these strings serves both as a table name in SQL and as the ref_table value that
    /// stock moves use to point back.
    /// </summary>
    private const string SaleRef = "sales";
    private const string PurchaseRef = "purchases";

    public List<ReturnableDoc> Returnable(ReturnDirection direction, int limit = 40)
    {
        var fromCustomer = direction == ReturnDirection.FromCustomer;
        var refName = fromCustomer ? SaleRef : PurchaseRef;
        var backKind = fromCustomer ? StockMoveKind.SaleReturn : StockMoveKind.PurchaseReturn;
        var sourceKind = fromCustomer ? StockMoveKind.Sale : StockMoveKind.Purchase;

        var names = new Dictionary<int, string>();
        using (var command = db.Command("SELECT id, name FROM products"))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) names[reader.GetInt32(0)] = reader.GetString(1);

        var people = new Dictionary<int, string>();
        using (var command = db.Command("SELECT id, name FROM parties"))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) people[reader.GetInt32(0)] = reader.GetString(1);

        var returned = new Dictionary<string, double>();
        // Return quantities are summed as absolute values because Save stores customer returns as
        // positive moves and supplier returns as negative ones, so supplier returns of 2 and 3
        // read as 5.
        using (var command = db.Command("SELECT ref_id, product_id, SUM(ABS(qty_base)) FROM stock_moves WHERE kind = $kind AND ref_table = $table AND ref_id IS NOT NULL GROUP BY ref_id, product_id"))
        {
            command.Parameters.AddWithValue("$kind", EnumText.Name(backKind));
            command.Parameters.AddWithValue("$table", refName);
            using var reader = command.ExecuteReader();
            while (reader.Read()) returned[$"{reader.GetInt32(0)}:{reader.GetInt32(1)}"] = reader.GetDouble(2);
        }

        var source = new Dictionary<string, (int? Batch, int? Godown)>();
        // When a document moved the same product more than once, the last row read wins, so only
        // one batch and godown is kept per product.
        using (var command = db.Command("SELECT ref_id, product_id, batch_id, godown_id FROM stock_moves WHERE ref_table = $table AND ref_id IS NOT NULL AND kind = $kind"))
        {
            command.Parameters.AddWithValue("$table", refName);
            command.Parameters.AddWithValue("$kind", EnumText.Name(sourceKind));
            using var reader = command.ExecuteReader();
            while (reader.Read()) source[$"{reader.GetInt32(0)}:{reader.GetInt32(1)}"] = (reader.IsDBNull(2) ? null : reader.GetInt32(2), reader.IsDBNull(3) ? null : reader.GetInt32(3));
        }

        // The purchase query selects a literal 0 in place of number_pending so both queries fill
        // the same seven columns.
        var headerSql = fromCustomer
            ? "SELECT id, invoice_no, party_id, occurred_at, total, paid_amount, number_pending FROM sales WHERE status = $status ORDER BY occurred_at DESC, id DESC LIMIT $limit"
            : "SELECT id, bill_no, party_id, occurred_at, total, paid_amount, 0 FROM purchases WHERE status = $status ORDER BY occurred_at DESC, id DESC LIMIT $limit";
        var shells = new List<(int Id, string No, int? Party, DateTime At, double Total, double Paid)>();
        using (var command = db.Command(headerSql))
        {
            command.Parameters.AddWithValue("$status", EnumText.Name(DocStatus.Confirmed));
            command.Parameters.AddWithValue("$limit", limit);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetInt32(0);
                var no = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                // A pending number overrides any stored one, and a number that is blank after
                // trimming falls back to a label built from the id.
                if (reader.GetInt32(6) != 0) no = "Number pending";
                shells.Add((id, no.Trim().Length > 0 ? no : $"Load #{id}",
                    reader.IsDBNull(2) ? null : reader.GetInt32(2), Clock.ToLocal(reader.GetInt64(3)), reader.GetDouble(4), reader.GetDouble(5)));
            }
        }

        var lines = new Dictionary<int, List<ReturnableLine>>();
        // Items of every document are read, not just those under the limited headers; lines whose
        // document is not in the list are gathered but never attached.
        var itemSql = fromCustomer
            ? "SELECT sale_id, product_id, description, qty, rate, tax_amount FROM sale_items ORDER BY sort_order"
            : "SELECT purchase_id, product_id, description, qty, rate, tax_amount FROM purchase_items";
        using (var command = db.Command(itemSql))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                var head = reader.GetInt32(0);
                var product = reader.IsDBNull(1) ? (int?)null : reader.GetInt32(1);
                var shown = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                // For an item with no product the key ends in a colon and matches nothing, so that
                // line shows nothing returned and no batch or godown.
                var key = $"{head}:{product}";
                var origin = source.GetValueOrDefault(key);
                if (!lines.TryGetValue(head, out var list)) lines[head] = list = new List<ReturnableLine>();
                // The product's current name comes first, then the line's stored description, then
                // 'Item' when both are missing.
                list.Add(new ReturnableLine(
                    product,
                    product.HasValue && names.TryGetValue(product.Value, out var label) ? label : shown.Length == 0 ? "Item" : shown,
                    reader.GetDouble(3), reader.GetDouble(4),
                    returned.GetValueOrDefault(key), reader.IsDBNull(5) ? 0 : reader.GetDouble(5),
                    origin.Batch, origin.Godown));
            }

        // Headers keep the query's newest-first order. A party that is absent or missing from the
        // lookup gets a walk-in or cash-purchase label.
        return shells.Select(shell => new ReturnableDoc(
            shell.Id, shell.No, shell.At,
            shell.Party.HasValue && people.TryGetValue(shell.Party.Value, out var who) ? who : fromCustomer ? "Walk-in" : "Cash purchase",
            shell.Party, shell.Total, shell.Paid,
            lines.GetValueOrDefault(shell.Id, new List<ReturnableLine>()))).ToList();
    }

    /// <summary>
    /// A custom at date stamps the moves and any money record. The settlement amount sums all line
    /// totals, including lines without a product.
    /// </summary>
    public void Save(ReturnDirection direction, ReturnableDoc doc, int? partyId, IReadOnlyList<ReturnLine> lines, ReturnSettlement settlement, DateTime? at = null)
    {
        if (lines.Count == 0) throw new ArgumentException("A return needs at least one line.");
        var when = at ?? DateTime.Now;
        var fromCustomer = direction == ReturnDirection.FromCustomer;
        var amount = lines.Sum(l => l.Total);

        using var transaction = db.BeginTransaction();
        foreach (var line in lines)
        {
            if (line.ProductId is not { } product) continue;
            // A customer return brings stock back in and a supplier return sends it out; both
            // moves are tied to the source document's id.
            StockRepository.InsertMove(db, transaction, product, fromCustomer ? line.Qty : -line.Qty,
                fromCustomer ? StockMoveKind.SaleReturn : StockMoveKind.PurchaseReturn,
                fromCustomer ? SaleRef : PurchaseRef, doc.Id, line.Rate, line.Reason, when, line.BatchId, line.GodownId);
            // A line that is not restocked gets an opposite adjustment, so overall stock is
            // unchanged while the return move still counts toward what Returnable reports as
            // returned.
            if (!line.Restock)
                StockRepository.InsertMove(db, transaction, product, fromCustomer ? -line.Qty : line.Qty,
                    StockMoveKind.Adjustment,
                    fromCustomer ? SaleRef : PurchaseRef, doc.Id, line.Rate,
                    fromCustomer ? "Written off: " + line.Reason : "Already written off: " + line.Reason, when, line.BatchId, line.GodownId);
        }

        // However it is settled, the source document is marked changed, so the sync sends the
        // return's moves with it to the other tills.
        using (var command = db.Command($"UPDATE {(fromCustomer ? SaleRef : PurchaseRef)} SET updated_at = $now WHERE id = $id"))
        {
            command.Transaction = transaction;
            command.Parameters.AddWithValue("$now", Clock.Now());
            command.Parameters.AddWithValue("$id", doc.Id);
            command.ExecuteNonQuery();
        }

        // Any other settlement value matches no case, leaving only the stock moves and the touched
        // source document.
        switch (settlement)
        {
            case ReturnSettlement.OffBalance:
                // Only the open part is applied: with Total 1000 and Paid 600, 400 is open, so a
                // 500 return raises Paid to 1000. Paid comes from doc as loaded and is not re-read
                // inside the transaction.
                var applied = Math.Min(amount, doc.Open);
                if (applied > 0)
                {
                    using var command = db.Command(fromCustomer
                        ? "UPDATE sales SET paid_amount = $paid, updated_at = $now WHERE id = $id"
                        : "UPDATE purchases SET paid_amount = $paid, updated_at = $now WHERE id = $id");
                    command.Transaction = transaction;
                    command.Parameters.AddWithValue("$paid", doc.Paid + applied);
                    command.Parameters.AddWithValue("$now", Clock.Now());
                    command.Parameters.AddWithValue("$id", doc.Id);
                    command.ExecuteNonQuery();
                }
                break;
            case ReturnSettlement.Cash:
            case ReturnSettlement.Bank:
                // A refund to a customer is recorded as money out and a credit from a supplier as
                // money in. With no category, the record appears under 'Uncategorised' in the
                // expense report.
                using (var command = db.Command(
                    @"INSERT INTO expenses (sync_id, device_id, updated_at, occurred_at, category_id, party_id, amount, payment_mode, note, direction)
VALUES ($sync, $device, $now, $at, NULL, $party, $amount, $mode, $note, $direction)"))
                {
                    command.Transaction = transaction;
                    command.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
                    command.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
                    command.Parameters.AddWithValue("$now", Clock.Now());
                    command.Parameters.AddWithValue("$at", Clock.From(when));
                    command.Parameters.AddWithValue("$party", (object?)partyId ?? DBNull.Value);
                    command.Parameters.AddWithValue("$amount", amount);
                    command.Parameters.AddWithValue("$mode", EnumText.Name(settlement == ReturnSettlement.Cash ? PaymentMode.Cash : PaymentMode.Bank));
                    command.Parameters.AddWithValue("$note", (fromCustomer ? "Refund on " : "Return credit on ") + doc.No);
                    command.Parameters.AddWithValue("$direction", EnumText.Name(fromCustomer ? MoneyDirection.MoneyOut : MoneyDirection.MoneyIn));
                    command.ExecuteNonQuery();
                }
                break;
        }
        // An exception before this point leaves the transaction uncommitted, and disposing it
        // discards every move and update written above.
        transaction.Commit();
    }
}
