using IxroVio.Data;
using IxroVio.Models;

namespace IxroVio.Services.Printing;

/// <summary>The data a receipt needs, pulled out of the ledger in one place.</summary>
/// <remarks>
/// The printer never gets hand-built arguments — it reads the stored sale through
/// <see cref="Load"/>.
/// </remarks>
public sealed record BillDocument(
    string ShopName,
    string ShopPhone,
    string ShopAddress,
    string Gstin,
    string InvoiceNo,
    DateTime Date,
    string CustomerName,
    IReadOnlyList<BillLineOut> Lines,
    double Subtotal,
    double Discount,
    double Tax,
    double RoundOff,
    double Total,
    double Paid,
    string PaymentMode,
    string Footer,
    string UpiId = "",
    double Taxable = 0,
    IReadOnlyList<TaxSlab>? Slabs = null,
    bool InterState = false,
    string? PartyGstin = null)
{
    /// <summary>
    /// This goes negative when more than the total was paid, which the UPI link treats as nothing
    /// due.
    /// </summary>
    public double Due => Total - Paid;

    /// <summary>The tax split into its slabs, the lowest rate first — never null, maybe empty.</summary>
    public IReadOnlyList<TaxSlab> TaxSlabs => Slabs ?? Array.Empty<TaxSlab>();

    /// <summary>
    /// The <c>upi://pay</c> link for this bill, or null when there is nothing to collect.
    /// </summary>
    /// <remarks>
    /// We ask for the <b>due</b>, not the total — a part of the bill may already be paid.
    /// A bill with nothing due asks for the total only when it was paid by UPI; otherwise
    /// the amount is zero and no link is produced.
    /// </remarks>
    public string? UpiLinkOrNull
    {
        get
        {
            // An amount-due example: a total of 500 with 200 paid asks for 300. With nothing due,
            // a UPI bill asks for its total and any other mode gives zero.
            var amount = Due > 0 ? Due
                : string.Equals(PaymentMode, "upi", StringComparison.OrdinalIgnoreCase) ? Total
                : 0;
            // A zero or negative amount never yields a link, so an overpaid non-UPI bill shows
            // none.
            return amount <= 0 ? null : UpiLink.Build(UpiId, ShopName, amount, InvoiceNo);
        }
    }

    public static BillDocument? Load(AppDatabase db, int saleId, string footer = "")
    {
        var shop = new ShopRepository(db).Get();
        Sale? sale = null;
        var lines = new List<BillLineOut>();

        // Collected while the bill is read line by line — the slip's own slab table comes
        // from the stored lines, not from the current product master.
        var slabs = new Dictionary<double, TaxSlab>();
        var taxableTotal = 0.0;
        var linesTax = 0.0;

        using (var cmd = db.Command(
            "SELECT id, sync_id, device_id, invoice_no, party_id, occurred_at, subtotal, " +
            "discount_amount, tax_amount, round_off, total, paid_amount, payment_mode, status, " +
            "note, store_sync_id, number_pending FROM sales WHERE id = $id"))
        {
            cmd.Parameters.AddWithValue("$id", saleId);
            using var r = cmd.ExecuteReader();
            // When no row has this id, sale stays null and the method returns null below.
            if (r.Read())
            {
                // A missing party or firm id becomes null. An unparsable mode or status is read
                // with Cash or Confirmed passed as the fallback.
                sale = new Sale(r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetString(3),
                    r.IsDBNull(4) ? null : r.GetInt32(4), Clock.ToLocal(r.GetInt64(5)), r.GetDouble(6),
                    r.GetDouble(7), r.GetDouble(8), r.GetDouble(9), r.GetDouble(10), r.GetDouble(11),
                    EnumText.Parse(r.GetString(12), IxroVio.Models.PaymentMode.Cash),
                    EnumText.Parse(r.GetString(13), DocStatus.Confirmed),
                    r.GetString(14), r.IsDBNull(15) ? null : r.GetString(15), r.GetInt32(16) != 0);
            }
        }
        // A bill whose permanent number is still pending is not printed.
        if (sale is null || sale.NumberPending) return null;

        using (var cmd = db.Command(
            "SELECT i.description, i.qty, i.rate, i.line_total, p.item_no, u.code, " +
            "       i.tax_rate_pct, i.tax_amount " +
            "FROM sale_items i LEFT JOIN products p ON p.id = i.product_id " +
            "LEFT JOIN units u ON u.id = i.unit_id WHERE i.sale_id = $id ORDER BY i.sort_order"))
        {
            cmd.Parameters.AddWithValue("$id", saleId);
            using var items = cmd.ExecuteReader();
            while (items.Read())
            {
                lines.Add(new BillLineOut(
                    items.IsDBNull(4) ? null : items.GetInt32(4),
                    items.GetString(0), items.GetDouble(1),
                    items.IsDBNull(5) ? "" : items.GetString(5),
                    items.GetDouble(2), items.GetDouble(3)));

                // The slice below comes from the same stored tax_amount the bill was saved
                // with, so the slab table matches the tax on this invoice.
                var lineTotal = items.GetDouble(3);
                var rate = items.GetDouble(6);
                var tax = items.GetDouble(7);
                // Each line's total includes its tax, so the pre-tax part is the difference. For
                // example, a line total of 118 with 18 tax gives 100 taxable.
                var taxable = lineTotal - tax;

                // Every line's pre-tax value is added here, taxed or not, before the skip below.
                // So Taxable is the whole bill's pre-tax value.
                taxableTotal += taxable;
                linesTax += tax;
                // Zero-rate lines and lines with no stored tax add no slab row but still count in
                // Taxable above.
                if (rate <= 0 || tax == 0) continue;

                // Slabs are keyed by the exact stored rate, so rates that differ in any digit get
                // separate rows. seen stays null for a rate met for the first time.
                slabs.TryGetValue(rate, out var seen);
                slabs[rate] = new TaxSlab(rate,
                    (seen?.Taxable ?? 0) + taxable,
                    (seen?.Tax ?? 0) + tax);
            }
        }

        // The lines are stored before the bill discount, which the bill shares over them before
        // tax; its own tax says by how much their figures shrink.
        var share = linesTax > 0 ? sale.TaxAmount / linesTax : 1;

        string? customer = null, partyGstin = null;
        if (sale.PartyId is { } partyId)
        {
            var party = new PartyRepository(db).ById(partyId);
            customer = party?.Name;
            partyGstin = party?.Gstin;
        }

        // Whose GSTIN and whose name go on the printed slip. A firm that does not charge tax
        // stamps no GSTIN.
        var firm = FirmOf(db, sale);
        var gstin = GstinFor(firm, shop);

        // The name falls back from the firm to the set-up shop, and then to the literal "Shop".
        return new BillDocument(
            ShopName: firm?.Name ?? (shop.IsSetUp ? shop.Name : "Shop"),
            ShopPhone: shop.Phone,
            ShopAddress: shop.Address,
            Gstin: gstin,
            InvoiceNo: sale.InvoiceNo,
            Date: sale.OccurredAt,
            CustomerName: customer,
            Lines: lines,
            Subtotal: sale.Subtotal,
            Discount: sale.DiscountAmount,
            Tax: sale.TaxAmount,
            RoundOff: sale.RoundOff,
            Total: sale.Total,
            Paid: sale.PaidAmount,
            PaymentMode: Words(sale.PaymentMode),
            Footer: footer,
            UpiId: db.GetSetting("upi_id_v1") ?? "",
            Taxable: taxableTotal * share,
            Slabs: slabs.Values.OrderBy(s => s.RatePct).Select(s => s with { Taxable = s.Taxable * share, Tax = s.Tax * share }).ToList(),
            InterState: Gst.IsInterState(gstin, partyGstin),
            PartyGstin: partyGstin);
    }

    /// <summary>The firm a bill is invoiced under, or null for a bill with no firm.</summary>
    private static Store? FirmOf(AppDatabase db, Sale sale)
    {
        // A bill with no firm id skips the store lookup entirely.
        if (string.IsNullOrWhiteSpace(sale.StoreSyncId)) return null;
        return new StoreRepository(db).All().FirstOrDefault(f => f.SyncId == sale.StoreSyncId);
    }

    /// <summary>
    /// The GSTIN that belongs on the slip: the firm's own when it has one, else the shop's;
    /// a firm that charges no tax prints none at all.
    /// </summary>
    private static string? GstinFor(Store? firm, Shop shop)
    {
        if (firm is { ChargesTax: false }) return null;
        // With no firm, or a firm with a blank GSTIN, the shop's GSTIN is printed.
        return string.IsNullOrWhiteSpace(firm?.Gstin) ? shop.Gstin : firm.Gstin;
    }

    /// <summary>
    /// A mode not listed here prints as empty text.
    /// </summary>
    private static string Words(PaymentMode mode) => mode switch
    {
        IxroVio.Models.PaymentMode.Cash => "Cash",
        IxroVio.Models.PaymentMode.Bank => "Bank",
        IxroVio.Models.PaymentMode.Upi => "UPI",
        IxroVio.Models.PaymentMode.Card => "Card",
        IxroVio.Models.PaymentMode.Cheque => "Cheque",
        IxroVio.Models.PaymentMode.Credit => "Credit",
        _ => "",
    };
}
