/*
 * Checks batch tracking for one item. Purchases are grouped by trimmed batch number and listed
 * soonest expiry first, with stock that has no batch after them. The batches due within a given
 * number of days are reported, including ones that have already expired.
 */
using IxroVio.Data;

namespace IxroVio.Tests;

public class BatchTests
{
    [Fact]
    public void Purchased_batches_show_in_draw_order_and_the_ones_near_expiry_are_listed()
    {
        using var shop = new TestDb();
        shop.Db.SetFlag("batch_tracking_v1", true);
        var today = DateTime.Today;
        var syrup = Shelf.Item(shop.Db, "Cough syrup", 90, 4, cost: 50);
        // The trailing space and the 15 hours don't split this purchase from the B12 bought below,
        // so the list shows one B12 batch of 15.
        Books.Buy(shop.Db, syrup, 10, 55, batch: "B12 ", expiry: today.AddDays(10).AddHours(15));
        Books.Buy(shop.Db, syrup, 6, 50, batch: "A7", expiry: today.AddDays(-2));
        Books.Buy(shop.Db, syrup, 5, 60, batch: "B12", expiry: today.AddDays(10));
        Books.Buy(shop.Db, syrup, 8, 65, batch: "C3", expiry: today.AddDays(60));
        Books.Buy(shop.Db, syrup, 2, 65, batch: "", expiry: today.AddDays(20));

        var batches = new BatchRepository(shop.Db).Of(syrup.Product.Id);
        Assert.Equal(["A7:6:True", "B12:15:False", "No batch no.:2:False", "C3:8:False", "Earlier stock:4:False"],
            batches.Select(b => $"{b.Label}:{b.Qty}:{b.ExpiredOn(today)}"));
        Assert.Equal(batches[0].BatchId, new BatchRepository(shop.Db).SoonestToExpire(syrup.Product.Id));
        // C3, due in 60 days, and the 4 opening units are left out of the 30-day list.
        Assert.Equal(["Cough syrup|A7|6|-2|True", "Cough syrup|B12|15|10|False", "Cough syrup||2|20|False"],
            new BatchRepository(shop.Db).ExpiringSoon(30).Select(e => $"{e.ProductName}|{e.BatchNo}|{e.Qty}|{e.DaysLeft}|{e.Gone}"));
    }
}
