/*
 * Tests the item catalogue. It covers adding, editing, archiving and restoring items, opening
 * stock and item numbers, count corrections, moves between godowns, and bulk import from the
 * generated Excel template or a CSV. ProductRepository does the writes, Shelf.Item makes test
 * items, and ProductImportService reads files into rows with a line number and any problem before
 * Save writes them. Stock is read back through ListAll and Shelf.Stock.
 */
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services;

namespace IxroVio.Tests;

/// <summary>
/// Classes in the same xUnit collection run one after another, not in parallel.
/// </summary>
[Collection("db")]
public class ProductTests
{
    [Fact]
    public void An_item_is_added_edited_archived_and_restored()
    {
        using var shop = new TestDb();
        var products = new ProductRepository(shop.Db);
        var kg = products.ListUnits().Single(u => u.Code == "kg");
        var grocery = products.CreateCategory("Grocery");
        // The item starts with 10 in stock, which the edit below keeps because Update has no stock
        // value.
        var id = products.Create("Atta", kg.Id, 285, 10, 250, grocery, "", true, "8901030865278", 300, "1101",
            "5kg", "A1", null, 5, 2, null, null);

        // The name is stored trimmed. Of the two dates, the first ends up as the item's expiry
        // date.
        products.Update(id, " Aashirvaad Atta ", kg.Id, 290, 255, grocery, "", true, "8901030865278", 300, "1101",
            "5kg", "A2", null, 5, 2, new DateTime(2027, 1, 31), new DateTime(2026, 1, 31));

        var row = Assert.Single(products.ListAll());
        Assert.Equal(("Aashirvaad Atta", 290.0, 255.0, "A2", 10.0, "kg"),
            (row.Product.Name, row.Product.SalePrice, row.Product.PurchasePrice, row.Product.Rack, row.Stock, row.Unit.Code));
        Assert.Equal((grocery, new DateTime(2027, 1, 31)), (row.Product.CategoryId, row.Product.ExpiryDate));
        // An archived item drops out of ListAll and barcode lookup. It is listed only with
        // includeArchived, and restoring it makes the barcode find it again.
        products.SetArchived(id, true);
        Assert.Empty(products.ListAll());
        Assert.Null(products.ByBarcode("8901030865278"));
        Assert.True(Assert.Single(products.ListAll(includeArchived: true)).Product.IsArchived);
        products.SetArchived(id, false);
        Assert.Equal(id, products.ByBarcode("8901030865278")?.Id);
    }

    [Fact]
    public void Opening_stock_goes_through_the_ledger_only_for_counted_items_and_item_numbers_count_on()
    {
        using var shop = new TestDb();
        // Item numbers go up from 1 whether or not stock is tracked. The untracked item ignores
        // its 12 opening stock and shows 0, and the next number, 3, is stored in next_item_no_v1.
        var counted = Shelf.Item(shop.Db, "Soap", 30, stock: 12);
        var service = Shelf.Item(shop.Db, "Gift wrap", 20, stock: 12, track: false);

        Assert.Equal((1, 12.0), (counted.Product.ItemNo, counted.Stock));
        Assert.Equal((2, 0.0), (service.Product.ItemNo, service.Stock));
        Assert.Equal("3", shop.Db.GetSetting("next_item_no_v1"));
    }

    [Fact]
    public void Correcting_a_count_moves_the_stock_by_the_difference()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        var products = new ProductRepository(db);
        var soap = Shelf.Item(db, "Soap", 30, stock: 10);

        // Each pass adjusts by counted minus current: 10→7 is -3, 7→12 is +5, and 12→12 is 0. Two
        // adjustment moves are expected, so the zero difference writes no move.
        foreach (var counted in new[] { 7.0, 12.0, 12.0 })
            products.AdjustStock(soap.Product.Id, counted - Shelf.Stock(db, soap), "Counted at the shelf");

        Assert.Equal(12, Shelf.Stock(db, soap));
        using var moves = db.Command("SELECT COUNT(*) FROM stock_moves WHERE kind = 'adjustment'");
        Assert.Equal(2L, moves.ExecuteScalar());
    }

    [Fact]
    public void Stock_moves_between_godowns_without_changing_the_total()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        var godowns = new GodownRepository(db);
        var front = godowns.Create("Front shop");
        var back = godowns.Create("Back room");
        var soap = Shelf.Item(db, "Soap", 30, stock: 10);

        // A null source takes stock that is in no godown: 6 of the 10 go to the back room, leaving
        // 4 unplaced. Then 2 go from the back room to the front shop.
        godowns.Transfer(soap.Product.Id, null, back, 6);
        godowns.Transfer(soap.Product.Id, back, front, 2);

        Assert.Equal([("Back room", 4.0), ("Front shop", 2.0), (GodownRepository.Unplaced, 4.0)],
            godowns.StockOf(soap.Product.Id).Select(s => (s.GodownName, s.Qty)));
        Assert.Equal(10, Shelf.Stock(db, soap));
        // Moving to the same godown and moving zero both throw.
        Assert.Throws<ArgumentException>(() => godowns.Transfer(soap.Product.Id, back, back, 1));
        Assert.Throws<ArgumentException>(() => godowns.Transfer(soap.Product.Id, back, front, 0));
    }

    [Fact]
    public void Items_come_in_from_the_filled_template_and_from_a_csv_file()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        var pcs = new ProductRepository(db).ListUnits().First().Id;
        var xlsx = Path.Combine(shop.Folder, "template.xlsx");
        var csv = Path.Combine(shop.Folder, "items.csv");
        // One CSV row with a header that names its columns.
        File.WriteAllLines(csv, ["Name,Price,Stock,Barcode", "Maggi 70g,14,48,8901058851298"]);

        // The generated template is expected to read back as two good rows, Aashirvaad Atta and
        // Tata Salt. Save returns how many items it added: 2+1=3. The template's salt row has no
        // barcode and is stored with none.
        Assert.Null(ProductImportService.WriteTemplate(xlsx));
        var fromExcel = ProductImportService.Read(xlsx);
        var fromCsv = ProductImportService.Read(csv);

        Assert.Equal((2, 0, 1, 0), (fromExcel.Good, fromExcel.Bad, fromCsv.Good, fromCsv.Bad));
        var service = new ProductImportService(db);
        Assert.Equal(3, service.Save(fromExcel.Rows, pcs) + service.Save(fromCsv.Rows, pcs));
        Assert.Equal([("Aashirvaad Atta 5kg", 285.0, 10.0, "8901030865278"), ("Tata Salt 1kg", 28.0, 40.0, null),
                      ("Maggi 70g", 14.0, 48.0, "8901058851298")],
            new ProductRepository(db).ListAll().Select(p => (p.Product.Name, p.Product.SalePrice, p.Stock, (string?)p.Product.Barcode)));
    }

    [Fact]
    public void An_import_marks_rows_without_a_name_or_price_and_never_repeats_a_barcode()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        Shelf.Item(db, "Old stock", 5);
        // This relies on "Old stock" getting id 1 in the fresh database.
        new ProductRepository(db).SetBarcode(1, "111");
        var csv = Path.Combine(shop.Folder, "items.csv");
        File.WriteAllLines(csv, ["Item Name,Sale Price inc GST,Opening Stock,Bar code", "\"Sugar, refined\",\"₹1,250.50\",12,222",
            ",45,,", "Tea,,3,", "Salt,20,,222", "Dal,90,,111"]);
        var headless = Path.Combine(shop.Folder, "prices.csv");
        // This file has no name column it can use, so the whole read fails, as does a file that
        // does not exist.
        File.WriteAllLines(headless, ["Rate,Qty", "10,2"]);

        var read = ProductImportService.Read(csv);
        new ProductImportService(db).Save(read.Rows, new ProductRepository(db).ListUnits().First().Id);

        Assert.Equal([(2, null), (3, "No name"), (4, "No price we could read"), (5, null), (6, null)],
            read.Rows.Select(r => (r.Line, r.Problem)));
        Assert.Equal([("Old stock", "111", 0.0), ("Sugar, refined", "222", 12.0), ("Salt", null, 0.0), ("Dal", null, 0.0)],
            new ProductRepository(db).ListAll().Select(p => (p.Product.Name, (string?)p.Product.Barcode, p.Stock)));
        Assert.Equal(1250.5, read.Rows[0].Price);
        Assert.NotNull(ProductImportService.Read(headless).Failure);
        Assert.NotNull(ProductImportService.Read(Path.Combine(shop.Folder, "missing.xlsx")).Failure);
    }

    [Fact]
    public void An_import_takes_each_fields_preferred_column_and_reads_a_price_written_after_rs()
    {
        using var shop = new TestDb();
        var csv = Path.Combine(shop.Folder, "items.csv");
        // From the columns, "Product name" is taken over "Product code" and "Sale price" over
        // "Cost price", and "Rs.560" reads as 560.
        File.WriteAllLines(csv, ["Product code,Product name,Cost price,Sale price,Stock", "P-7,Ghee 1L,520,Rs.560,4"]);

        Assert.Equal(("Ghee 1L", 560.0, 4.0), ProductImportService.Read(csv).Rows.Select(r => (r.Name, r.Price, r.Stock)).Single());
    }

    [Fact]
    public void Several_items_at_once_top_up_the_known_ones_and_add_the_new_ones()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        var products = new ProductRepository(db);
        var soap = Shelf.Item(db, "Soap", 30, stock: 5);

        // Topping up a known item adds 7 to its 5, making 12. An empty barcode is stored as null.
        products.AdjustStock(soap.Product.Id, 7, "Added via Add several items");
        products.Create("Maggi 70g", soap.Unit.Id, 14, 24, 0, null, "", true, "8901058851298");
        products.Create("Dal 1kg", soap.Unit.Id, 90, 0, 0, null, "", true, "");

        Assert.Equal([("Soap", 12.0, 30.0), ("Maggi 70g", 24.0, 14.0), ("Dal 1kg", 0.0, 90.0)],
            products.ListAll().Select(p => (p.Product.Name, p.Stock, p.Product.SalePrice)));
        Assert.Null(products.ListAll()[2].Product.Barcode);
    }
}
