/*
 * Builds the GST filing for a date window from the sales, purchases and expense rows in SQLite,
 * shaping them into invoices, per-rate tax splits and an HSN summary. Of drives the work: it
 * filters sale and purchase headers, loads their item lines with one batched query per kind
 * through LinesOf, and attaches party names and GSTINs from Parties. It then computes each
 * document's slabs with Split and, for sales only, the HSN rows with Hsn. MoneyEntries supplies
 * the expense list. Every query uses the same half-open window bounds, converted with Clock.From.
 */
using IxroVio.Models;
using Microsoft.Data.Sqlite;

namespace IxroVio.Data;

/// <summary>
/// Assembles a reporting period's GST register from the sales and
/// purchases already on disk, together with the money entries of the
/// same period.
///
/// <para><b>Committed sales only</b>: cancelled documents and a sale whose
/// number is still pending (<c>number_pending</c>) are kept off the
/// register, as are sales of stores that charge no tax. Purchases are
/// taken unless cancelled.</para>
///
/// <para>The place of supply is the party's GST state when one is
/// recorded, otherwise the shop's own.</para>
/// </summary>
public sealed class GstFilingRepository(AppDatabase db)
{
    /// <summary>Return for the half-open window <c>[from, to)</c>.</summary>
    public GstFiling Of(DateTime from, DateTime to)
    {
        var shop = new ShopRepository(db).Get();
        // The shop's trimmed GSTIN is used as its state value and is passed unchanged to the state
        // helpers and to the inter-state test.
        var shopState = (shop.Gstin ?? string.Empty).Trim();

        // Sales, oldest first; those of stores that charge no tax are left out.
        var salesList = new List<(int Id, string No, DateTime At, int? PartyId, double Total, double RoundOff)>();
        var ids = new List<int>();
        // Stores whose ChargesTax is false, keyed by SyncId with ordinal comparison, so sync ids
        // that differ only in letter case do not match.
        var exemptSyncIds = new HashSet<string>(
            new StoreRepository(db).All()
                .Where(f => !f.ChargesTax)
                .Select(f => f.SyncId),
            StringComparer.Ordinal);
        // Cancelled and number-pending sales are dropped in SQL, but the store exemption is
        // applied per row below. Ordering by occurred_at then id keeps sales recorded at the same
        // moment in a stable order.
        var saleSql =
            "SELECT id, invoice_no, party_id, occurred_at, total, round_off, store_sync_id FROM sales " +
            "WHERE occurred_at >= $from AND occurred_at < $to AND status <> $cancelled " +
            "  AND number_pending = 0 " +
            "ORDER BY occurred_at, id";
        using (var cmd = db.Command(saleSql))
        {
            cmd.Parameters.AddWithValue("$from", Clock.From(from));
            cmd.Parameters.AddWithValue("$to", Clock.From(to));
            cmd.Parameters.AddWithValue("$cancelled", EnumText.Name(DocStatus.Cancelled));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var id = r.GetInt32(0);
                // A sale with no store_sync_id is kept. Only a sale tied to an exempt store is
                // skipped, and this happens before its id reaches the line query.
                if (!r.IsDBNull(6) && exemptSyncIds.Contains(r.GetString(6))) continue; // store charges no tax
                // ids mirrors salesList, so LinesOf receives exactly the sales that were kept.
                ids.Add(id);
                salesList.Add((id, r.GetString(1), Clock.ToLocal(r.GetInt64(3)),
                               r.IsDBNull(2) ? null : r.GetInt32(2), r.GetDouble(4), r.GetDouble(5)));
            }
        }

        // Purchases, oldest first, cancelled ones left out.
        var buysList = new List<(int Id, string No, DateTime At, int? PartyId, double Total)>();
        var pIds = new List<int>();
        var buySql =
            "SELECT id, bill_no, party_id, occurred_at, total FROM purchases " +
            "WHERE occurred_at >= $from AND occurred_at < $to AND status <> $cancelled " +
            "ORDER BY occurred_at, id";
        using (var cmd = db.Command(buySql))
        {
            cmd.Parameters.AddWithValue("$from", Clock.From(from));
            cmd.Parameters.AddWithValue("$to", Clock.From(to));
            cmd.Parameters.AddWithValue("$cancelled", EnumText.Name(DocStatus.Cancelled));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var id = r.GetInt32(0);
                pIds.Add(id);
                buysList.Add((id, r.GetString(1), Clock.ToLocal(r.GetInt64(3)),
                              r.IsDBNull(2) ? null : r.GetInt32(2), r.GetDouble(4)));
            }
        }

        var money = MoneyEntries(from, to);

        // With no sale, purchase or money entry, the filing's lists are all empty and no line or
        // party query runs.
        if (ids.Count == 0 && pIds.Count == 0 && money.Count == 0)
            return new GstFiling(shop.Name, shopState, GstStates.Code(shopState) ?? string.Empty, from, to,
                                 [], [], [], []);

        // LinesOf is only called with a non-empty id set, since an empty one would build an empty
        // IN () clause.
        var linesBy = ids.Count == 0 ? new Dictionary<int, List<GstLine>>() : LinesOf("sale_items", "sale_id", ids.ToArray());
        var partyInfo = Parties();

        var invoices = new List<GstInvoice>(salesList.Count);
        foreach (var s in salesList)
        {
            // A sale without a party, or whose party id is missing from the map, gets an empty
            // name and no state.
            var party = s.PartyId is { } pid ? partyInfo.GetValueOrDefault(pid, (string.Empty, null)) : (string.Empty, null);
            var partyState = (party.StateCode ?? string.Empty).Trim();
            // partyState is the party's trimmed GSTIN, and it is empty when none is recorded.
            var interState = Gst.IsInterState(shopState, partyState);
            var lines = linesBy.GetValueOrDefault(s.Id, []);
            // When the party has no state, place of supply falls back to the shop's value, while
            // the invoice's own party state is null.
            invoices.Add(new GstInvoice(s.Id, s.No, s.At, party.Name,
                                        partyState.Length == 0 ? null : partyState,
                                        GstMath.Round(s.Total), GstMath.Round(s.RoundOff), interState,
                                        GstStates.PlaceOfSupply(partyState.Length == 0 ? shopState : partyState),
                                        lines, Split(lines, interState), GstDocKind.Sale));
        }

        // Purchases, as GstInvoice entries tagged GstDocKind.Purchase.
        var purchases = new List<GstInvoice>();
        // Guarded like the sale lines, because an empty pIds would also build an empty IN list.
        if (pIds.Count > 0)
        {
            var pLinesBy = LinesOf("purchase_items", "purchase_id", pIds.ToArray());
            foreach (var p in buysList)
            {
                var party = p.PartyId is { } pid ? partyInfo.GetValueOrDefault(pid, (string.Empty, null)) : (string.Empty, null);
                var partyState = (party.StateCode ?? string.Empty).Trim();
                var interState = Gst.IsInterState(shopState, partyState);
                var lines = pLinesBy.GetValueOrDefault(p.Id, []);
                // Purchases carry no round-off, so 0 is passed in its place.
                purchases.Add(new GstInvoice(p.Id, p.No, p.At, party.Name,
                                             partyState.Length == 0 ? null : partyState,
                                             GstMath.Round(p.Total), 0, interState,
                                             GstStates.PlaceOfSupply(partyState.Length == 0 ? shopState : partyState),
                                             lines, Split(lines, interState), GstDocKind.Purchase));
            }
        }

        // The HSN summary is built from sales only, and purchases are returned without one.
        return new GstFiling(shop.Name, shopState, GstStates.Code(shopState) ?? string.Empty, from, to,
                             invoices, Hsn(invoices), purchases, money);
    }

    /// <summary>Money entries in the period, oldest first.</summary>
    private List<GstMoneyEntry> MoneyEntries(DateTime from, DateTime to)
    {
        // Left joins keep entries that have no category or party, and COALESCE turns those missing
        // names into empty strings.
        var sql =
            "SELECT e.id, e.occurred_at, e.amount, e.direction, e.payment_mode, e.note, " +
            "       COALESCE(c.name, ''), COALESCE(p.name, '') " +
            "FROM expenses e LEFT JOIN categories c ON c.id = e.category_id " +
            "LEFT JOIN parties p ON p.id = e.party_id " +
            "WHERE e.occurred_at >= $from AND e.occurred_at < $to " +
            "ORDER BY e.occurred_at, e.id";
        using var cmd = db.Command(sql);
        cmd.Parameters.AddWithValue("$from", Clock.From(from));
        cmd.Parameters.AddWithValue("$to", Clock.From(to));
        var rows = new List<GstMoneyEntry>();
        using var r = cmd.ExecuteReader();
        // Only a direction that parses to MoneyIn marks the entry as incoming. MoneyOut and Cash
        // are the fallback values handed to EnumText.Parse.
        while (r.Read())
            rows.Add(new GstMoneyEntry(
                r.GetInt32(0), Clock.ToLocal(r.GetInt64(1)), r.GetDouble(2),
                EnumText.Parse(r.GetString(3), MoneyDirection.MoneyOut) == MoneyDirection.MoneyIn,
                r.GetString(6), EnumText.Parse(r.GetString(4), PaymentMode.Cash), r.GetString(7), r.GetString(5)));
        return rows;
    }

    /// <summary>Commercial lines for a batch of documents, ordered as
    /// recorded.</summary>
    private Dictionary<int, List<GstLine>> LinesOf(string table, string key, int[] ids)
    {
        var byDoc = new Dictionary<int, List<GstLine>>();
        // Each id gets its own named parameter ($d0, $d1 and so on), so the id values are bound
        // rather than written into the SQL. Only the table and key column names are interpolated,
        // and both come from the two call sites in Of.
        var names = ids.Select((_, i) => "$d" + i).ToArray();
        // The ORDER BY on sort_order spans the whole batch. Because rows are appended in read
        // order, each document's list ends up in its own sort_order.
        var sql =
            $"SELECT i.{key}, i.description, i.qty, i.tax_rate_pct, i.tax_amount, " +
            $"i.line_total, p.name, p.hsn, u.code FROM {table} i " +
            "LEFT JOIN products p ON p.id = i.product_id LEFT JOIN units u ON u.id = i.unit_id " +
            $"WHERE i.{key} IN ({string.Join(',', names)}) ORDER BY i.sort_order";
        using var cmd = db.Command(sql);
        for (var i = 0; i < ids.Length; i++) cmd.Parameters.AddWithValue(names[i], ids[i]);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var docId = r.GetInt32(0);
            var text = r.GetString(1);
            var product = r.IsDBNull(6) ? null : r.GetString(6);
            // An HSN that is blank or only whitespace becomes null below.
            var hsn = r.IsDBNull(7) ? null : r.GetString(7).Trim();
            var unitCode = r.IsDBNull(8) ? null : r.GetString(8);
            var tax = GstMath.Round(r.GetDouble(4));
            // line_total includes tax, so taxable value is total minus tax, with both rounded
            // first. For example, a line totalling 118 with tax 18 gives taxable 100.
            var total = GstMath.Round(r.GetDouble(5));
            if (!byDoc.TryGetValue(docId, out var list)) byDoc[docId] = list = [];
            // The description falls back from the trimmed text, to the product name, to "Item".
            list.Add(new GstLine(
                text.Trim().Length > 0 ? text.Trim() : product ?? "Item",
                string.IsNullOrWhiteSpace(hsn) ? null : hsn,
                Uqc(unitCode),
                r.GetDouble(2), r.GetDouble(3), GstMath.Round(total - tax), tax, total));
        }
        return byDoc;
    }

    /// <summary>Party name and GSTIN by party id.</summary>
    private Dictionary<int, (string Name, string StateCode)> Parties()
    {
        // Every party is loaded, not only those in the window. The second value is the raw GSTIN,
        // and it is null when the column is null.
        var map = new Dictionary<int, (string, string)>();
        using var cmd = db.Command("SELECT id, name, gstin FROM parties");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            map[r.GetInt32(0)] = (r.GetString(1), r.IsDBNull(2) ? null! : r.GetString(2));
        return map;
    }

    /// <summary>Rate slabs of one document: taxable value and tax summed
    /// per rate, the tax split into CGST and SGST halves within the state
    /// and carried whole as IGST across states.</summary>
    private static List<GstRateSplit> Split(IReadOnlyList<GstLine> lines, bool interState)
    {
        // Slabs are keyed by the exact double rate value, so lines merge only when their rates
        // compare equal.
        var slabs = new Dictionary<double, (double Taxable, double Tax)>();
        foreach (var l in lines)
        {
            // A rate not seen yet yields the default (0, 0) tuple, so its first line starts from
            // zero.
            var acc = slabs.GetValueOrDefault(l.RatePct);
            slabs[l.RatePct] = (acc.Taxable + l.Taxable, acc.Tax + l.Tax);
        }
        return slabs.Select(s =>
        {
            var taxable = GstMath.Round(s.Value.Taxable);
            var t = GstMath.Round(s.Value.Tax);
            // SGST is the slab tax minus the rounded CGST half, not a second half, so the two add
            // back to the slab tax; a slab tax of 7.50 gives 3.75 and 3.75. Across states both are
            // 0 and IGST carries the whole tax.
            var half = interState ? 0 : GstMath.Round(t / 2);
            return new GstRateSplit(s.Key, taxable,
                interState ? 0 : half,
                interState ? 0 : GstMath.Round(t - half),
                interState ? t : 0);
        }).OrderBy(r => r.RatePct).ToList();
    }

    /// <summary>HSN/SAC summary: rows grouped by code, unit, rate and
    /// B2B/B2C across the sales register.</summary>
    private static List<GstHsnRow> Hsn(IReadOnlyList<GstInvoice> invoices)
    {
        var rows = new Dictionary<string, GstHsnRow>();
        foreach (var inv in invoices)
            foreach (var l in inv.Lines)
            {
                // A line without an HSN code groups under the empty code.
                var hsn = l.Hsn ?? string.Empty;
                // For example, a line with no HSN, unit PCS-PIECES and rate 5 on an invoice whose
                // IsB2B is false gets the key "|PCS-PIECES|5|False".
                var key = $"{hsn}|{l.Uqc}|{l.RatePct}|{inv.IsB2B}";
                // Halves here stay unrounded and accumulate, and each row is rounded once at the
                // end. Split, by contrast, rounds per document.
                var half = inv.InterState ? 0 : l.Tax / 2;
                var prev = rows.GetValueOrDefault(key);
                // The first line of a group sets its Description, and later lines only add to the
                // quantity and amounts.
                rows[key] = prev is null
                    ? new GstHsnRow(hsn, l.Description, l.Uqc, l.Qty, l.RatePct, l.Taxable,
                                    half, inv.InterState ? 0 : l.Tax - half, inv.InterState ? l.Tax : 0, inv.IsB2B)
                    : prev with
                    {
                        Qty = prev.Qty + l.Qty,
                        Taxable = prev.Taxable + l.Taxable,
                        Cgst = prev.Cgst + half,
                        Sgst = prev.Sgst + (inv.InterState ? 0 : l.Tax - half),
                        Igst = prev.Igst + (inv.InterState ? l.Tax : 0)
                    };
            }
        // Rows sort by code with ordinal comparison, so lines without a code come first, and then
        // by rate.
        return rows.Values.Select(r => r with
        {
            Taxable = GstMath.Round(r.Taxable), Cgst = GstMath.Round(r.Cgst),
            Sgst = GstMath.Round(r.Sgst), Igst = GstMath.Round(r.Igst)
        }).OrderBy(r => r.Hsn, StringComparer.Ordinal).ThenBy(r => r.RatePct).ToList();
    }

    /// <summary>Print UQC mnemonic for a unit code: returns <c>"OTH-OTHERS"</c>
    /// for unknown units.</summary>
    private static string Uqc(string? unitCode) => unitCode switch
    {
        "pcs" => "PCS-PIECES",
        "kg" => "KGS-KILOGRAMS",
        "g" => "GMS-GRAMMES",
        "quintal" => "QTL-QUINTAL",
        "ltr" or "L" => "LTR-LITRE",
        "ml" => "MLT-MILILITRE",
        "mtr" or "m" => "MTR-METERS",
        "cm" => "CMS-CENTIMETER",
        "ft" => "FTS-FEET",
        "box" => "BOX-BOX",
        "pkt" => "PAC-PACKS",
        "pair" => "PRS-PAIRS",
        "dzn" or "dozen" => "DOZ-DOZENS",
        _ => "OTH-OTHERS",
    };
}
