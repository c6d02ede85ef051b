/*
 * Checks what opening a shop file sets up: the device id survives closing and reopening, basic
 * units, categories and the invoice counter are seeded only once, and a starter pack adds its
 * items with their stock and category.
 */
using IxroVio.Data;

namespace IxroVio.Tests;

[Collection("db")]
public class StartupTests
{
    private static long Count(AppDatabase db, string sql) =>
        Convert.ToInt64(db.Command(sql).ExecuteScalar());

    [Fact]
    public void Opening_the_books_twice_seeds_units_and_categories_once()
    {
        using var shop = new TestDb();
        // TestDb loaded this id; reopening the file must load the same one.
        var device = DeviceIdentity.Current.DeviceId;
        shop.Db.Dispose();

        using var again = AppDatabase.Open(shop.Path);
        Assert.Equal(device, DeviceIdentity.Load(again).DeviceId);
        // Seeds a second time, on top of the seeding TestDb already ran.
        Seed.EnsureBasics(again);

        Assert.Equal(8, Count(again, "SELECT COUNT(*) FROM units"));
        Assert.Equal(8, Count(again, "SELECT COUNT(*) FROM categories WHERE direction = 'moneyOut'"));
        Assert.Equal(6, Count(again, "SELECT COUNT(*) FROM categories WHERE direction = 'moneyIn'"));
        Assert.Equal("1", again.GetSetting("next_invoice_no_v1"));
        // Seeded rows are not counted as records.
        Assert.Equal(0, again.RecordCount());
    }

    [Fact]
    public void A_starter_pack_gives_its_items_with_their_stock()
    {
        using var shop = new TestDb();
        var pack = StarterPacks.All.First();

        // Seed returns the number of items it added.
        Assert.Equal(pack.Items.Count, StarterPacks.Seed(shop.Db, pack));

        var products = new ProductRepository(shop.Db).ListAll();
        foreach (var item in pack.Items)
        {
            var row = Assert.Single(products, p => p.Product.Name == item.Name);
            Assert.Equal(item.Stock, row.Stock);
            Assert.Equal(item.Category, new ProductRepository(shop.Db).ListCategories()
                .Single(c => c.Id == row.Product.CategoryId).Name);
        }
    }
}
