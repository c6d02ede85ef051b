/*
 * Tests stock coming in through PurchaseRepository. A purchase adds stock by lot (batch and
 * expiry), sets the item's cost to the new rate and records what is still owed the supplier.
 * StockInImportService reads a supplier's file against the current item list, matching each line
 * to a known item or offering it as a new one, and the test then saves the matched lines as a
 * purchase.
 */
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services;

namespace IxroVio.Tests;

[Collection("db")]
public class PurchaseTests
{
    [Fact]
    public void A_purchase_brings_stock_in_and_sets_the_new_cost()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        var products = new ProductRepository(db);
        // The item starts with 2 in stock at cost 40.
        var rice = Shelf.Item(db, "Rice 1kg", 60, stock: 2, cost: 40);
        var supplier = new PartyRepository(db).Create("Gupta Traders", PartyKind.Supplier, "9811100000");
        var line = new PurchaseLine { Product = rice.Product, Unit = rice.Unit, Qty = 10, Rate = 45, BatchNo = "B7",
            ExpiryDate = new DateTime(2027, 3, 1) };

        // The bill number " INV-9 " is stored trimmed. The total is 10×45=450 with no tax, so
        // paying 300 leaves 150 due.
        new PurchaseRepository(db).Create([line], supplier, " INV-9 ", 300, PaymentMode.Cash, DateTime.Now, null, "",
            new StoreRepository(db).Current()?.SyncId);
        // The expiry reaches the item only because the test calls SetExpiry here.
        products.SetExpiry(rice.Product.Id, line.ExpiryDate);

        var row = Assert.Single(products.ListAll());
        Assert.Equal((12.0, 45.0, new DateTime(2027, 3, 1)), (row.Stock, row.Product.PurchasePrice, row.Product.ExpiryDate));
        var bill = Assert.Single(new PurchaseRepository(db).Between(Shelf.Today.From, Shelf.Today.To));
        Assert.Equal(("INV-9", "Gupta Traders", 450.0, 150.0), (bill.BillNo, bill.Supplier, bill.Total, bill.Due));
        // The purchase makes lot B7 with 10. The opening 2 sit in a lot with an empty batch
        // number.
        Assert.Equal([("B7", 10.0), ("", 2.0)], new BatchRepository(db).Of(rice.Product.Id).Select(b => (b.BatchNo, b.Qty)));
    }

    [Fact]
    public void A_known_lot_is_topped_up_a_new_expiry_is_a_new_lot_and_uncounted_items_only_take_the_cost()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        var purchases = new PurchaseRepository(db);
        var syrup = Shelf.Item(db, "Cough syrup", 90);
        var bag = Shelf.Item(db, "Carry bag", 2, track: false);
        // The batch "X1 " has a trailing space, and the rate is 50 with 12% tax.
        PurchaseLine Lot(DateTime expiry, double qty) => new()
        {
            Product = syrup.Product, Unit = syrup.Unit, Qty = qty, Rate = 50, BatchNo = "X1 ", ExpiryDate = expiry,
            TaxRatePct = 12,
        };

        // A lot expiring at 09:00 on 1 Jan 2027, then one expiring at midnight on the same day,
        // are expected to merge into one lot of 4+6=10. The June 2026 expiry makes a new lot of 3,
        // and lots list by earliest expiry.
        purchases.Create([Lot(new DateTime(2027, 1, 1, 9, 0, 0), 4)]);
        var id = purchases.Create([Lot(new DateTime(2027, 1, 1), 6), Lot(new DateTime(2026, 6, 1), 3),
            new PurchaseLine { Product = bag.Product, Unit = bag.Unit, Qty = 100, Rate = 0.5 }]);

        Assert.Equal([(new DateTime(2026, 6, 1), 3.0), (new DateTime(2027, 1, 1), 10.0)],
            new BatchRepository(db).Of(syrup.Product.Id).Select(b => (b.ExpiryDate!.Value, b.Qty)));
        // The carry bag is untracked: its stock stays 0, but its cost still becomes 0.5.
        Assert.Equal(0, Shelf.Stock(db, bag));
        Assert.Equal(0.5, new ProductRepository(db).ListAll().Single(p => p.Product.Id == bag.Product.Id).Product.PurchasePrice);
        // Tax is added on the rate: syrup 9×50=450 plus 12% is 504, and the bag 100×0.5=50, giving
        // 554.
        Assert.Equal(554.0, new PurchaseRepository(db).Between(Shelf.Today.From, Shelf.Today.To).Single(p => p.Id == id).Total);
        // A purchase with no lines throws.
        Assert.Throws<ArgumentException>(() => purchases.Create([]));
    }

    [Fact]
    public void A_suppliers_stock_in_file_is_read_against_the_shelf_and_taken_into_stock()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        var products = new ProductRepository(db);
        var rice = Shelf.Item(db, "Rice 1kg", 60, stock: 2);
        products.SetBarcode(rice.Product.Id, "8901000000011");
        var file = Path.Combine(shop.Folder, "load.csv");
        // The first line matches the rice by barcode. The second is unknown, so it carries a name,
        // sale price 140 and GST 5 for a new item.
        File.WriteAllLines(file, ["Barcode,Item name,Quantity,Cost,Expiry,Sale price,GST",
            "8901000000011,Rice,10,42,31/12/2026,,", "8901000000028,Tea 250g,5,110,,140,5"]);

        // Read matches against the item list passed in, so the new tea item is created from the
        // unmatched row before the purchase is saved.
        var result = StockInImportService.Read(file, products.ListAll());
        var fresh = result.Rows[1];
        var newId = products.Create(fresh.NewName!, rice.Unit.Id, fresh.SalePrice!.Value, 0, fresh.Rate!.Value,
            barcode: fresh.NewBarcode, taxRatePct: fresh.GstPct!.Value);
        var all = products.ListAll();
        new PurchaseRepository(db).Create(result.Rows.Select(r => new PurchaseLine
        {
            Product = (r.Product ?? all.Single(p => p.Product.Id == newId)).Product, Unit = rice.Unit, Qty = r.Qty,
            Rate = r.Rate!.Value, ExpiryDate = r.Expiry,
        }).ToList());

        Assert.Null(result.Failure);
        Assert.Equal((2, true, true), (result.Good, result.Rows[0].IsMatch, fresh.IsNewProduct));
        // "31/12/2026" reads day first.
        Assert.Equal(new DateTime(2026, 12, 31), result.Rows[0].Expiry);
        // Rice goes 2+10=12 at the new cost of 42, and tea comes in at 5 with cost 110.
        Assert.Equal([("Rice 1kg", 12.0, 42.0), ("Tea 250g", 5.0, 110.0)],
            products.ListAll().Select(p => (p.Product.Name, p.Stock, p.Product.PurchasePrice)));
    }

    [Fact]
    public void A_stock_in_line_is_matched_by_barcode_item_number_exact_name_or_one_unique_phrase()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        var products = new ProductRepository(db);
        Shelf.Item(db, "Extrazo 6 piece", 10);
        Shelf.Item(db, "Extrazo 60 piece", 10);
        Shelf.Item(db, "Kaju 250g", 10);
        products.SetBarcode(3, "555");
        var file = Path.Combine(shop.Folder, "load.csv");
        // Item code 2 matches Extrazo 60 piece. An exact name matches regardless of case, and
        // "kaju" matches because only one item contains it. "Extrazo" is in two items, so it
        // matches none. Barcode 555 matches Kaju even though the name is wrong. A zero quantity
        // still matches but is not usable. "Mar 2027" reads as 1 March 2027.
        File.WriteAllLines(file, ["Item code,Particulars,Bar code,Qty,Exp", "2,,,1,Mar 2027", ",extrazo 6 piece,,1,",
            ",kaju,,1,", ",Extrazo,,1,", ",Anything,555,1,", ",Nowhere,,1,", ",Kaju,,0,"]);
        var noQty = Path.Combine(shop.Folder, "names.csv");
        File.WriteAllLines(noQty, ["Item name,Cost", "Kaju,10"]);
        var numbered = Path.Combine(shop.Folder, "numbered.csv");
        File.WriteAllLines(numbered, ["Sr no,Item name,Qty", "1,Kaju 250g,2"]);

        var rows = StockInImportService.Read(file, products.ListAll()).Rows;

        Assert.Equal([2, 1, 3, null, 3, null, 3], rows.Select(r => r.Product?.Product.Id));
        Assert.Equal([true, true, true, false, true, false, false], rows.Select(r => r.Usable));
        Assert.Equal(new DateTime(2027, 3, 1), rows[0].Expiry);
        // A file with no quantity column fails as a whole.
        Assert.NotNull(StockInImportService.Read(noQty, products.ListAll()).Failure);
        // A serial number counts the file's lines; it is not an item number.
        Assert.Equal(3, Assert.Single(StockInImportService.Read(numbered, products.ListAll()).Rows).Product?.Product.Id);
    }
}
