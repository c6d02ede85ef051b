/*
 * Tests customer records kept by PartyRepository: what is stored after add and edit, the running
 * balance, when archiving is refused, and how a received payment is spread over open bills. The
 * Books helpers save sales and purchases through SaleRepository and PurchaseRepository, so
 * balances come from real bills. Each test builds its own TestDb and disposes it at the end, so no
 * data carries over between tests.
 */
using IxroVio.Data;
using IxroVio.Models;

namespace IxroVio.Tests;

/// <summary>Items and bills made the way the billing and purchase screens make them, for the job tests.</summary>
internal static class Books
{
    /// <summary>
    /// With no party the bill is cash; with a party it is on credit, so any unpaid part becomes
    /// that party's balance. Rate and tax come from the product. A pending bill gets the hold
    /// number "#hold-1" and is flagged as still awaiting its number.
    /// </summary>
    public static int Bill(AppDatabase db, ProductWithStock item, double qty, int? party = null, double paid = 0,
        DateTime? at = null, string? store = null, bool pending = false) =>
        new SaleRepository(db).Create(
            [new DraftLine { Product = item.Product, Unit = item.Unit, Qty = qty, Rate = item.Product.SalePrice,
                TaxRatePct = item.Product.TaxRatePct }],
            party is null ? PaymentMode.Cash : PaymentMode.Credit, party, paidAmount: paid, occurredAt: at,
            storeSyncId: store, invoiceNo: pending ? "#hold-1" : null, numberPending: pending);

    /// <summary>
    /// Every purchase made here carries the supplier bill number "S-1".
    /// </summary>
    public static int Buy(AppDatabase db, ProductWithStock item, double qty, double rate, int? supplier = null,
        double paid = 0, double taxPct = 0, string batch = "", DateTime? expiry = null, DateTime? at = null) =>
        new PurchaseRepository(db).Create(
            [new PurchaseLine { Product = item.Product, Unit = item.Unit, Qty = qty, Rate = rate, TaxRatePct = taxPct,
                BatchNo = batch, ExpiryDate = expiry }],
            supplier, "S-1", paid, occurredAt: at);
}

public class CustomerTests
{
    [Fact]
    public void A_customer_is_added_edited_and_archived_only_once_nothing_is_owed()
    {
        using var shop = new TestDb();
        var parties = new PartyRepository(shop.Db);
        var id = parties.Create("Ravi ", PartyKind.Customer, "98450 11111", "", "", "", 0);
        parties.Update(id, "Ravi Kumar", PartyKind.Both, "98450 11111", "r@k.in", "MG Road", " ", 0);
        // Two at 250 with 100 paid leaves 400 owed, which is the balance checked below.
        Books.Bill(shop.Db, Shelf.Item(shop.Db, "Rice", 250, 10), 2, id, paid: 100);

        var ravi = Assert.Single(parties.WithBalances(true));
        // The blank " " passed in the Gstin position comes back as null, and the later Update
        // values replace the created ones.
        Assert.Equal(("Ravi Kumar", PartyKind.Both, "MG Road", null, 400.0),
            (ravi.Party.Name, ravi.Party.Kind, ravi.Party.Address, (string?)ravi.Party.Gstin, ravi.Balance));
        // While 400 is owed, archiving is refused: the returned message names the amount and the
        // party stays unarchived.
        Assert.Contains("400.00", parties.SetArchived(id, true));
        Assert.False(parties.ById(id)!.IsArchived);

        // ReceivePayment returns whatever it could not place. Exactly 400 clears the balance, so
        // nothing comes back.
        Assert.Equal(0, parties.ReceivePayment(id, 400));
        Assert.Null(parties.SetArchived(id, true));
        // All() leaves out archived parties, and restoring the party brings it back.
        Assert.Empty(parties.All());
        Assert.Null(parties.SetArchived(id, false));
        Assert.Single(parties.All());
        Assert.Empty(parties.OpenBillsOf(id));
    }

    /// <summary>
    /// 100 owed blocks archiving. 0.004 is under half a paisa (0.005), so it counts as settled. A
    /// negative opening of -50 does not block archiving either.
    /// </summary>
    [Theory]
    [InlineData(100, false)]
    [InlineData(0.004, true)]
    [InlineData(-50, true)]
    public void An_opening_balance_counts_as_owed_above_half_a_paisa(double opening, bool archives)
    {
        using var shop = new TestDb();
        var parties = new PartyRepository(shop.Db);
        var id = parties.Create("Asha", openingBalance: opening);

        // The balance shows the opening amount unrounded, even 0.004.
        Assert.Equal(opening, parties.WithBalances().Single().Balance);
        Assert.Equal(archives, parties.SetArchived(id, true) is null);
    }

    [Fact]
    public void A_payment_settles_the_oldest_bills_first_and_hands_back_the_rest()
    {
        using var shop = new TestDb();
        var parties = new PartyRepository(shop.Db);
        var id = parties.Create("Meena");
        var rice = Shelf.Item(shop.Db, "Rice", 100, 20);
        // The bills dated a day and two days back come to 4×100=400 and 5×100=500. The cancelled
        // 900 bill must not take any of the payment.
        var newer = Books.Bill(shop.Db, rice, 4, id, at: DateTime.Now.AddDays(-1));
        var older = Books.Bill(shop.Db, rice, 5, id, at: DateTime.Now.AddDays(-2));
        var cancelled = Books.Bill(shop.Db, rice, 9, id, at: DateTime.Now.AddDays(-3));
        new SaleRepository(shop.Db).Cancel(cancelled);

        // 700 clears the older 500 bill first, then puts 200 on the newer one, which leaves 200
        // due and nothing handed back.
        Assert.Equal(0, parties.ReceivePayment(id, 700, PaymentMode.Upi));
        Assert.Equal(200, new SaleRepository(shop.Db).ById(newer)!.PaidAmount);
        var open = Assert.Single(parties.OpenBillsOf(id));
        Assert.Equal((newer, 200.0), (open.Id, open.Due));
        Assert.Equal(200, parties.WithBalances().Single().Balance);

        // Only 200 is still due, so 300 of the 500 is returned. No mode is passed, and the payment
        // row below shows it recorded as cash.
        Assert.Equal(300, parties.ReceivePayment(id, 500));
        Assert.Equal(0, parties.WithBalances().Single().Balance);
        var paid = shop.Db.Command("SELECT group_concat(sale_id || ':' || amount || ':' || mode, ' ') FROM payments ORDER BY id")
            .ExecuteScalar();
        Assert.Equal($"{older}:500.0:upi {newer}:200.0:upi {newer}:200.0:cash", paid);
    }
}
