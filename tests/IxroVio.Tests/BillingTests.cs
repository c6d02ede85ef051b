/*
 * Exercises selling through SaleRepository on a fresh TestDb. Each test adds items with Shelf,
 * builds lines the way the billing screen does, saves a bill and reads it back by id to check its
 * number, tax, total, dues and stock. Local numbers run A-0001, A-0002 and so on. In online mode a
 * number source passed to SaleRepository supplies them instead. Later tests cover correcting and
 * cancelling bills, quick-adding items and customers, the thermal slip text, and bills made under
 * a chosen firm.
 */
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services.Printing;

namespace IxroVio.Tests;

/// <summary>Items and bill lines made the way the screens make them, for the billing, product,
/// purchase and return tests.</summary>
internal static class Shelf
{
    /// <summary>A new item in pieces, as the Products screen saves it, read back with its stock.</summary>
    public static ProductWithStock Item(AppDatabase db, string name, double price, double stock = 0,
        double taxPct = 0, double cost = 0, bool track = true, string? hsn = null)
    {
        var products = new ProductRepository(db);
        var id = products.Create(name, products.ListUnits().First(u => u.Code == "pcs").Id, price, stock, cost,
            trackStock: track, hsn: hsn, taxRatePct: taxPct);
        // Create returns only the id, so the item is read back from ListAll to give the caller the
        // row with its stock as the list shows it.
        return products.ListAll().Single(p => p.Product.Id == id);
    }

    /// <summary>A bill line as BillLine.ToDraft makes it, under a firm that charges tax.</summary>
    public static DraftLine Line(AppDatabase db, ProductWithStock item, double qty, double discount = 0) => new()
    {
        Product = item.Product, Unit = item.Unit, Qty = qty, Rate = item.Product.SalePrice, DiscountAmount = discount,
        TaxRatePct = db.GetFlag("tax_on_v1") ? item.Product.TaxRatePct : 0,
        TaxMode = TaxModeExtensions.FromName(db.GetSetting("tax_mode_v1")),
    };

    /// <summary>
    /// Stock is read fresh on each call, so a test can compare it before and after a bill.
    /// </summary>
    public static double Stock(AppDatabase db, ProductWithStock item) => new ProductRepository(db).StockOf(item.Product.Id);

    /// <summary>
    /// Gives the start and end of today as the reports bound a day, for the Between listings.
    /// </summary>
    public static (DateTime From, DateTime To) Today => ReportRepository.Day(DateTime.Now);
}

/// <summary>
/// Tests in the db collection run one after another, never in parallel with each other.
/// </summary>
[Collection("db")]
public class BillingTests
{
    [Fact]
    public async Task A_bill_of_two_items_is_saved_numbered_and_takes_its_goods_off_the_shelf()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        // Without this flag Shelf.Line sets every line's tax rate to zero, so oil's 18% would not
        // apply.
        db.SetFlag("tax_on_v1", true);
        var rice = Shelf.Item(db, "Rice 1kg", 50, stock: 10);
        var oil = Shelf.Item(db, "Oil 1L", 100, stock: 5, taxPct: 18);
        var sales = new SaleRepository(db, null);
        var party = new PartyRepository(db).FindOrCreate("Ravi", "9876543210");

        // Rice is 2 × 50 with no tax, and oil is 100 plus 18% tax, so the bill totals 218; 200
        // paid leaves 18 due.
        var id = await sales.CreateAsync([Shelf.Line(db, rice, 2), Shelf.Line(db, oil, 1)], PaymentMode.Cash, party,
            paidAmount: 200, storeSyncId: new StoreRepository(db).Current()?.SyncId);

        var bill = sales.ById(id)!;
        Assert.Equal(("A-0001", 218.0, 18.0, 18.0), (bill.InvoiceNo, bill.Total, bill.TaxAmount, bill.Due));
        // Saving this bill used A-0001, so the counter has moved one on.
        Assert.Equal("A-0002", sales.PeekNextInvoiceNo());
        // Stock falls by the quantities sold: rice goes from 10 to 8 and oil from 5 to 4.
        Assert.Equal((8.0, 4.0), (Shelf.Stock(db, rice), Shelf.Stock(db, oil)));
    }

    [Theory]
    [InlineData("exclusive", 16.2, 196.0, -0.2)]
    [InlineData("inclusive", 13.73, 180.0, 0.0)]
    public void A_bill_discount_is_shared_across_the_lines_before_tax_and_the_total_rounds_to_rupees(
        string taxMode, double tax, double total, double roundOff)
    {
        using var shop = new TestDb();
        var db = shop.Db;
        db.SetFlag("tax_on_v1", true);
        db.SetSetting("tax_mode_v1", taxMode);
        var rice = Shelf.Item(db, "Rice 1kg", 50, stock: 10);
        var oil = Shelf.Item(db, "Oil 1L", 100, stock: 5, taxPct: 18);
        var sales = new SaleRepository(db);

        // The subtotal of 200 is cut by 20, which is shared by value, so oil carries 10.
        // Exclusive: 90 × 18% gives 16.2 tax, and 180 + 16.2 = 196.2 rounds to 196 with -0.2
        // round-off. Inclusive: the 90 already holds its tax, 90 × 18/118 ≈ 13.73, and the total
        // stays 180.
        var bill = sales.ById(sales.Create([Shelf.Line(db, rice, 2), Shelf.Line(db, oil, 1)], PaymentMode.Cash,
            billDiscount: 20))!;

        Assert.Equal((200.0, 20.0), (bill.Subtotal, bill.DiscountAmount));
        Assert.Equal(tax, bill.TaxAmount, 2);
        // RoundOff is compared at two decimals, while Total is compared exactly.
        Assert.Equal((total, roundOff), (bill.Total, Math.Round(bill.RoundOff, 2)));
    }

    [Theory]
    [InlineData(false, 99.6)]
    [InlineData(true, 100.0)]
    public void A_bill_is_rounded_to_the_rupee_only_with_round_off_on_and_owes_nothing_when_its_total_is_paid(
        bool roundToRupee, double total)
    {
        using var shop = new TestDb();
        var db = shop.Db;
        var tea = Shelf.Item(db, "Tea 250g", 33.20, stock: 10);
        var sales = new SaleRepository(db);

        // 3 × 33.20 = 99.6, which becomes 100 only with roundToRupee on; paying exactly the total
        // leaves nothing due either way.
        var bill = sales.ById(sales.Create([Shelf.Line(db, tea, 3)], PaymentMode.Cash, paidAmount: total,
            roundToRupee: roundToRupee))!;

        Assert.Equal((total, 0.0), (bill.Total, bill.Due));
    }

    [Fact]
    public async Task Online_billing_takes_the_servers_number_and_holds_a_bill_it_cannot_number()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        db.SetSetting("billing_mode_v1", "online");
        var soap = Shelf.Item(db, "Soap", 30, stock: 5);
        // The number source takes a count and returns server numbers. This one always answers
        // S-0042, and the one below fails as if the network were down.
        var answering = new SaleRepository(db, _ => Task.FromResult<IReadOnlyList<string>>(["S-0042"]));
        var down = new SaleRepository(db, _ => throw new HttpRequestException("offline"));

        var numbered = answering.ById(await answering.CreateAsync([Shelf.Line(db, soap, 1)], PaymentMode.Cash))!;
        var held = down.ById(await down.CreateAsync([Shelf.Line(db, soap, 1)], PaymentMode.Cash))!;

        Assert.Equal(("S-0042", false), (numbered.InvoiceNo, numbered.NumberPending));
        Assert.True(held.NumberPending);
        // A bill that cannot be numbered is still saved, under a #hold- ticket, rather than
        // refused.
        Assert.StartsWith("#hold-", held.InvoiceNo);
        // In online mode neither bill moved the local counter, which still reads 1.
        Assert.Equal("1", db.GetSetting("next_invoice_no_v1"));
        // A held bill has no printable document yet.
        Assert.Null(BillDocument.Load(db, held.Id));
        // Both bills took one soap off the 5, held or not.
        Assert.Equal(3, Shelf.Stock(db, soap));
    }

    [Fact]
    public void Quick_adding_an_item_puts_it_on_the_list_and_under_its_barcode()
    {
        using var shop = new TestDb();
        var products = new ProductRepository(shop.Db);

        // The barcode is given with spaces around it, and the lookup below finds it without them.
        products.Create("Parle-G 100g", products.ListUnits().First().Id, 10, 0, 0, iconEmoji: "",
            barcode: " 8901063010031 ");

        var row = Assert.Single(products.ListAll(), p => p.Product.Name == "Parle-G 100g");
        // The first item gets item number 1, and stock tracking is on when nothing turns it off.
        Assert.Equal((1, 10.0, 0.0, true), (row.Product.ItemNo, row.Product.SalePrice, row.Stock, row.Product.TrackStock));
        Assert.Equal(row.Product.Id, products.ByBarcode("8901063010031")?.Id);
        // A blank barcode matches no item.
        Assert.Null(products.ByBarcode("  "));
    }

    [Fact]
    public void Quick_adding_a_customer_makes_one_that_their_phone_finds_again()
    {
        using var shop = new TestDb();
        var parties = new PartyRepository(shop.Db);

        // The phone is saved trimmed.
        var id = parties.Create("Meena", PartyKind.Customer, " 9811122233 ");

        var party = parties.ById(id)!;
        Assert.Equal(("Meena", "9811122233", PartyKind.Customer), (party.Name, party.Phone, party.Kind));
        Assert.Equal(id, Assert.Single(parties.WithBalances()).Party.Id);
        // The phone alone decides the match: a different name with the same number returns the
        // same party.
        Assert.Equal(id, parties.FindOrCreate("Meena ji", "9811122233"));
        // An empty phone matches no one, so a new party is made even with the same name.
        Assert.NotEqual(id, parties.FindOrCreate("Meena", ""));
    }

    [Fact]
    public void Correcting_a_bill_rewrites_its_lines_and_stock_under_the_same_number()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        var rice = Shelf.Item(db, "Rice 1kg", 50, stock: 10);
        var oil = Shelf.Item(db, "Oil 1L", 100, stock: 5);
        var sales = new SaleRepository(db);
        var products = new ProductRepository(db);
        var id = sales.Create([Shelf.Line(db, rice, 2)], PaymentMode.Cash, paidAmount: 100);
        // The item is archived before the correction, and its line still loads below.
        products.SetArchived(rice.Product.Id, true);
        // The item has moved to another unit since; the line keeps the one it was sold in.
        products.Update(rice.Product.Id, "Rice 1kg", products.ListUnits().First(u => u.Code == "kg").Id, 50, 0, null, "",
            true, null, null, null, "", "", null, 0, null, null, null);

        var line = Assert.Single(sales.DraftLinesOf(id, products))!;
        Assert.Equal("pcs", line.Unit.Code);
        line.Qty = 4;
        // Rice is now 4 × 50, and with oil at 100 the bill comes to 300, paid in full by UPI. The
        // bill keeps A-0001, and no new number is used.
        sales.Edit(id, [line, Shelf.Line(db, oil, 1)], PaymentMode.Upi, paidAmount: 300);

        var bill = sales.ById(id)!;
        Assert.Equal(("A-0001", 300.0, 300.0, PaymentMode.Upi), (bill.InvoiceNo, bill.Total, bill.PaidAmount, bill.PaymentMode));
        Assert.Equal("A-0002", sales.PeekNextInvoiceNo());
        // Stock follows the new lines: rice goes from 10 to 6 and oil from 5 to 4.
        Assert.Equal((6.0, 4.0), (Shelf.Stock(db, rice), Shelf.Stock(db, oil)));
    }

    [Fact]
    public void A_bill_is_refused_when_empty_and_a_correction_when_cancelled_or_collected_against()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        var rice = Shelf.Item(db, "Rice 1kg", 50, stock: 10);
        var sales = new SaleRepository(db);
        var parties = new PartyRepository(db);

        // An empty bill is refused before a number is taken, so A-0001 is still next.
        Assert.Throws<ArgumentException>(() => sales.Create([], PaymentMode.Cash));
        Assert.Equal("A-0001", sales.PeekNextInvoiceNo());

        var cancelled = sales.Create([Shelf.Line(db, rice, 1)], PaymentMode.Cash);
        sales.Cancel(cancelled);
        var party = parties.Create("Ravi");
        var collected = sales.Create([Shelf.Line(db, rice, 1)], PaymentMode.Credit, party);
        // A payment received from the party counts as collecting against the credit bill.
        parties.ReceivePayment(party, 20);

        // Empty lines raise ArgumentException even on a bill that cannot be corrected, so that
        // check wins over the state checks below.
        Assert.Throws<ArgumentException>(() => sales.Edit(collected, [], PaymentMode.Cash));
        Assert.Throws<InvalidOperationException>(() => sales.Edit(cancelled, [Shelf.Line(db, rice, 5)], PaymentMode.Cash));
        Assert.Throws<InvalidOperationException>(() => sales.Edit(collected, [Shelf.Line(db, rice, 5)], PaymentMode.Cash));
        // An unknown id is refused with the same exception as a locked bill.
        Assert.Throws<InvalidOperationException>(() => sales.Edit(999, [Shelf.Line(db, rice, 5)], PaymentMode.Cash));
        // Only the collected bill's unit is off the shelf. The cancelled bill gave its unit back,
        // and the refused edits changed nothing.
        Assert.Equal(9, Shelf.Stock(db, rice));
        Assert.Equal(50, sales.ById(collected)!.Total);
    }

    [Fact]
    public void Cancelling_a_bill_puts_its_stock_back_and_takes_it_off_the_customer()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        var rice = Shelf.Item(db, "Rice 1kg", 50, stock: 10);
        var sales = new SaleRepository(db);
        var parties = new PartyRepository(db);
        var id = sales.Create([Shelf.Line(db, rice, 3)], PaymentMode.Credit, parties.Create("Ravi"));

        sales.Cancel(id);

        Assert.Equal(DocStatus.Cancelled, sales.ById(id)!.Status);
        Assert.Equal(10, Shelf.Stock(db, rice));
        // The 150 on credit no longer counts toward Ravi's balance.
        Assert.Equal(0, Assert.Single(parties.WithBalances()).Balance);
        // Recent leaves cancelled bills out, while the day listing below still shows them.
        Assert.Empty(sales.Recent());
        Assert.Single(sales.Between(Shelf.Today.From, Shelf.Today.To));
    }

    [Fact]
    public void A_days_bills_are_listed_with_their_slip_text()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        db.SetFlag("tax_on_v1", true);
        new ShopRepository(db).Save(new Shop(0, "Sharma Kirana", "", "98100 00000", "", "MG Road, Pune", "27ABCDE1234F1Z5"));
        var oil = Shelf.Item(db, "Oil 1L", 100, stock: 5, taxPct: 18);
        var sales = new SaleRepository(db);
        // 2 × 100 plus 18% tax is 236, and 100 paid on credit leaves 136 owed.
        sales.Create([Shelf.Line(db, oil, 2)], PaymentMode.Credit, new PartyRepository(db).Create("Ravi"), paidAmount: 100);

        var bill = Assert.Single(sales.Between(Shelf.Today.From, Shelf.Today.To));
        // The slip is laid out for a 58 mm roll and carries the footer text given to Load.
        var slip = ThermalPrinter.Preview(BillDocument.Load(db, bill.Id, "Goods once sold")!, ThermalPrinter.Columns(58));

        foreach (var text in new[] { "SHARMA KIRANA", "GSTIN 27ABCDE1234F1Z5", "A-0001", "Ravi", "Oil 1L", "Goods once sold" })
            Assert.Contains(text, slip);
        Assert.Matches(@"2 pcs x Rs 100\.00 +Rs 236\.00", slip);
        Assert.Matches(@"Taxable value +Rs 200\.00", slip);
        // The 18% is printed as equal central and state halves of 9%, each 18 on the 200 taxable
        // value.
        Assert.Matches(@"CGST 9% +Rs 18\.00\nSGST 9% +Rs 18\.00", slip);
        Assert.Matches(@"TOTAL +Rs 236\.00", slip);
        Assert.Matches(@"ON CREDIT +Rs 136\.00", slip);
    }

    [Fact]
    public void The_slips_tax_lines_follow_the_bill_discount()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        db.SetFlag("tax_on_v1", true);
        var oil = Shelf.Item(db, "Oil 1L", 1000, stock: 5, taxPct: 18);
        var sales = new SaleRepository(db);

        // The discount of 100 on 1000 leaves 900 taxable. 18% of that is 162, so the total is
        // 1062, and the single tax slab also follows the discount.
        var doc = BillDocument.Load(db, sales.Create([Shelf.Line(db, oil, 1)], PaymentMode.Cash, billDiscount: 100))!;

        Assert.Equal((162.0, 1062.0), (doc.Tax, doc.Total));
        Assert.Equal(900, doc.Taxable, 2);
        Assert.Equal(162, Assert.Single(doc.TaxSlabs).Tax, 2);
    }

    [Fact]
    public void A_bill_made_under_a_chosen_firm_is_listed_and_printed_under_it()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        var rice = Shelf.Item(db, "Rice 1kg", 50, stock: 10);
        var stores = new StoreRepository(db);
        stores.Upsert(new Store(0, "main", "Sharma Traders", StoreKind.Pakka, "27AAAAA0000A1Z5", "", true, false, 0));
        stores.Upsert(new Store(0, "side", "Sharma Kaccha", StoreKind.Kachha, null, "", false, false, 1));
        var sales = new SaleRepository(db);
        // This bill is made with no firm passed, and the listing below puts it under the first
        // store.
        var before = sales.Create([Shelf.Line(db, rice, 1)], PaymentMode.Cash);

        Assert.Equal("main", stores.Current()!.SyncId);
        // Once chosen, the kachha firm is current; a bill made under it charges no tax and loads
        // without a GSTIN.
        stores.Choose("side");
        var firm = stores.Current()!;
        var id = sales.Create([Shelf.Line(db, rice, 1)], PaymentMode.Cash, storeSyncId: firm.SyncId);

        var (from, to) = Shelf.Today;
        Assert.Equal((StoreKind.Kachha, false), (firm.Kind, firm.ChargesTax));
        Assert.Equal([id], sales.Between(from, to, firm).Select(s => s.Id));
        Assert.Equal([before], sales.Between(from, to, stores.All()[0]).Select(s => s.Id));
        var doc = BillDocument.Load(db, id)!;
        Assert.Equal(("Sharma Kaccha", null), (doc.ShopName, doc.Gstin));
    }
}
