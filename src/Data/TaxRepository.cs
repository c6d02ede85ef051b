using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using IxroVio.Models;

namespace IxroVio.Data;

/// <summary>The tax report's records: every document in a window that added GST, grouped by rate, on the
/// sales side and on the purchases side.
///
/// <para>Written against the same tables the billing screens write. A document's taxable value is its total
/// minus its round-off and its tax. Cancelled documents are skipped, and a document that carries no tax is
/// left out.</para></summary>
public sealed class TaxRepository
{
    private readonly AppDatabase _db;

    public TaxRepository(AppDatabase db) => _db = db;

    /// <summary>The month before `on`'s, as the window a `from`/`to` bound reads: from the first of it to the
    /// first of the current one.</summary>
    public static (DateTime From, DateTime To) LastMonth(DateTime on)
    {
        DateTime thisMonth = new DateTime(on.Year, on.Month, 1);
        return (thisMonth.AddMonths(-1), thisMonth);
    }

    /// <summary>The Indian financial quarter that holds `on` — April–June, July–September, October–December,
    /// January–March — from its first day to the first day of the next.</summary>
    public static (DateTime From, DateTime To) Quarter(DateTime on)
    {
        // Months run from April = 0, so January gives ((1 - 4) % 12 + 12) % 12 / 3 = 9 / 3 = 3,
        // the fourth quarter; adding 12 keeps C#'s negative remainder positive.
        int offset = (((on.Month - 4) % 12) + 12) % 12 / 3;
        // January to March belong to the financial year that began the previous April, so for
        // February 2025 the start is April 2024 plus nine months, January 2025.
        DateTime start = new DateTime(on.Month < 4 ? on.Year - 1 : on.Year, 4, 1).AddMonths(offset * 3);
        return (start, start.AddMonths(3));
    }

    /// <summary>The report for `from` ≤ document date &lt; `to` — inclusive from, exclusive to. The entries of
    /// both sides are listed newest first.
    ///
    /// <para>When `partyId` is given, only that firm's documents feed the report, on both sides.</para></summary>
    public TaxReport Of(DateTime from, DateTime to, int? partyId = null)
    {
        (List<TaxSlab> collected, List<TaxEntry> collectedLines) = Side(from, to, outgoing: true, partyId);
        (List<TaxSlab> paid, List<TaxEntry> paidLines) = Side(from, to, outgoing: false, partyId);
        // Each side arrives newest first on its own; the merged list is re-sorted so invoices and
        // bills interleave by date.
        List<TaxEntry> entries = [.. collectedLines.Concat(paidLines).OrderByDescending(static e => e.Date)];
        return new TaxReport(collected, paid, entries);
    }

    /// <summary>One side's eligible documents, and their lines grouped by rate. A sale's number column is
    /// <c>invoice_no</c>, a bill's is <c>bill_no</c>.</summary>
    private (List<TaxSlab> Slabs, List<TaxEntry> Lines) Side(DateTime from, DateTime to, bool outgoing, int? partyId = null)
    {
        // The party filter is appended to both queries, so slabs and entries narrow to the same
        // firm.
        string partyClause = partyId is null ? string.Empty : " AND h.party_id = $party";
        string table = outgoing ? "sales" : "purchases";
        string items = outgoing ? "sale_items" : "purchase_items";
        string byColumn = outgoing ? "sale_id" : "purchase_id";
        string number = outgoing ? "h.invoice_no" : "h.bill_no";

        var slabs = new Dictionary<double, TaxSlab>();
        var lines = new List<TaxEntry>();

        using (SqliteCommand readDocuments = _db.Command(
            $"SELECT {number}, h.occurred_at, p.name, h.total, h.round_off, " +
            $"       h.tax_amount, h.id, h.party_id " +
            $"FROM {table} h LEFT JOIN parties p ON p.id = h.party_id " +
            $"WHERE h.occurred_at >= $from AND h.occurred_at < $to " +
            $"  AND h.status <> $dead AND h.tax_amount <> 0{partyClause} " +
            "ORDER BY h.occurred_at DESC"))
        {
            readDocuments.Parameters.AddWithValue("$from", Clock.From(from));
            readDocuments.Parameters.AddWithValue("$to", Clock.From(to));
            readDocuments.Parameters.AddWithValue("$dead", EnumText.Name(DocStatus.Cancelled));
            if (partyId is { } party) readDocuments.Parameters.AddWithValue("$party", party);
            using SqliteDataReader reader = readDocuments.ExecuteReader();
            while (reader.Read())
            {
                string docNo = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                // A document with no number gets a placeholder so the list never shows an empty
                // cell.
                if (docNo.Length == 0) docNo = outgoing ? "Bill" : "Purchase";
                double grandTotal = reader.GetDouble(3);
                double roundOff = reader.GetDouble(4);
                double tax = reader.GetDouble(5);
                lines.Add(new TaxEntry(
                    Id: reader.GetInt32(6), Number: docNo,
                    Date: Clock.ToLocal(reader.GetInt64(1)),
                    Party: reader.IsDBNull(2) ? null : reader.GetString(2),
                    PartyId: reader.IsDBNull(7) ? null : reader.GetInt32(7),
                    Taxable: grandTotal - roundOff - tax, Tax: tax, Incoming: !outgoing));
            }
        }

        // Slabs are summed from the item lines, not the headers, because one document can mix
        // rates.
        using (SqliteCommand tallyByRate = _db.Command(
            $"SELECT i.tax_rate_pct, SUM(i.line_total - i.tax_amount), SUM(i.tax_amount) " +
            $"FROM {items} i JOIN {table} h ON h.id = i.{byColumn} " +
            $"WHERE h.occurred_at >= $from AND h.occurred_at < $to " +
            $"  AND h.status <> $dead AND i.tax_amount <> 0 " +
            $"  AND i.tax_rate_pct > 0{partyClause} " +
            $"GROUP BY i.tax_rate_pct ORDER BY i.tax_rate_pct"))
        {
            tallyByRate.Parameters.AddWithValue("$from", Clock.From(from));
            tallyByRate.Parameters.AddWithValue("$to", Clock.From(to));
            tallyByRate.Parameters.AddWithValue("$dead", EnumText.Name(DocStatus.Cancelled));
            if (partyId is { } party) tallyByRate.Parameters.AddWithValue("$party", party);
            using var reader = tallyByRate.ExecuteReader();
            while (reader.Read())
            {
                double ratePct = reader.GetDouble(0);
                // Grouping by rate in SQL yields one row per rate, so each key is written once.
                slabs[ratePct] = new TaxSlab(ratePct, reader.GetDouble(1), reader.GetDouble(2));
            }
        }

        return ([.. slabs.Values.OrderBy(static s => s.RatePct)], lines);
    }

    /// <summary>A rate as a slab column's header reads — "5%", "12%", "0%" — with a fraction kept only when
    /// the rate needs one ("0.25").</summary>
    public static string RateLabel(double pct) =>
        Math.Abs(pct - Math.Round(pct)) < 0.000000001 ? pct.ToString("0") : pct.ToString("0.##");
}
