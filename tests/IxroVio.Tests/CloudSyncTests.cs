/*
 * Runs CloudClient against an in-process CloudServer on a free loopback port. Each test makes its
 * own server and temporary backup folder, removed on dispose, and joins one or two fresh shop
 * databases under a key. The tests check that products, sales, stock and returns travel between
 * tills and that errors come back as readable messages. They also check that online numbering
 * hands out server numbers, including to held bills, and that a backup uploads.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services;
using IxroVio.Services.Sync;
using ShopCloud;

namespace IxroVio.Tests;

/// <summary>Jobs 5, 13 (online numbering), 55 and 56: CloudClient against the shop cloud stand-in.</summary>
public class CloudSyncTests
{
    private const string Key = "tea-stall";

    /// <summary>The stand-in on a free loopback port: one shop, and one that numbers its bills online.</summary>
    private sealed class Cloud : IDisposable
    {
        public string Backups { get; } = Directory.CreateTempSubdirectory("shop-cloud-").FullName;
        public string Address { get; }
        private readonly CloudServer _server;

        public Cloud()
        {
            Address = FreeAddress();
            // The first key numbers its bills locally, and counter takes its numbers from the
            // server with the prefix S-.
            _server = new CloudServer(Address, Backups, [Key + "=Tea Stall", "counter=Main Counter=S-"]);
        }

        public void Dispose()
        {
            _server.Dispose();
            // Deleting the folder recursively also removes the per-key folders the uploads
            // created.
            Directory.Delete(Backups, true);
        }
    }

    /// <summary>A loopback address on a port nothing listens on.</summary>
    private static string FreeAddress()
    {
        // Port 0 lets the system pick a free port, and the probe stops at once so the server can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>Joins a shop database to the cloud the way Settings does: probe, then connect.</summary>
    private static async Task<CloudClient> Join(TestDb shop, Cloud cloud, string key)
    {
        DeviceIdentity.Load(shop.Db);
        var client = new CloudClient(shop.Db);
        // A failed probe stops the test here, so a later sync error never comes from a bad key.
        Assert.True((await client.ProbeAsync(cloud.Address, key)).Ok);
        client.Connect(cloud.Address, key);
        return client;
    }

    private static DraftLine Line(AppDatabase db, string name)
    {
        var products = new ProductRepository(db);
        var pcs = products.ListUnits().First(u => u.Code == "pcs");
        // Each product made here starts with 10 in stock and sells at 120.
        var id = products.Create(name, pcs.Id, 120, openingStock: 10);
        return new DraftLine { Product = products.ListAll().Single(p => p.Product.Id == id).Product, Unit = pcs, Rate = 120 };
    }

    [Fact]
    public async Task A_product_and_a_bill_made_in_one_shop_reach_the_other_after_both_sync()
    {
        using var cloud = new Cloud();
        using var first = new TestDb();
        using var second = new TestDb();

        using var one = await Join(first, cloud, Key);
        Assert.Equal("Tea Stall", (await one.ProbeAsync(cloud.Address, Key)).Name);
        // The sale is saved before the first sync, so that push carries the product, its stock and
        // the bill.
        await new SaleRepository(first.Db).CreateAsync([Line(first.Db, "Assam tea 250 g")], PaymentMode.Cash, paidAmount: 120);
        var sent = await one.SyncAsync();
        Assert.True(sent.Ok, sent.Error);

        using var two = await Join(second, cloud, Key);
        var got = await two.SyncAsync();
        Assert.True(got.Ok, got.Error);
        Assert.True(got.Pulled > 0);

        var tea = Assert.Single(new ProductRepository(second.Db).ListAll(), p => p.Product.Name == "Assam tea 250 g");
        // The 10 opening units less the one sold on the first till.
        Assert.Equal(9, tea.Stock);
        var sales = new SaleRepository(second.Db);
        var bill = Assert.Single(sales.Recent());
        Assert.Equal(("A-0001", 120.0), (bill.InvoiceNo, bill.Total));
        Assert.Equal(tea.Product.Id, Assert.Single(sales.DraftLinesOf(bill.Id, new ProductRepository(second.Db)))!.Product.Id);
        // The pulled bill moves this till's own run on past it.
        Assert.Equal("A-0002", sales.PeekNextInvoiceNo());
        // The watermark holds: nothing new comes down a second time.
        Assert.Equal(0, (await two.SyncAsync()).Pulled);
        // The times travel as ISO text whatever the machine's calendar.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        // th-TH defaults to the Buddhist calendar, so a date formatted by culture would not read
        // 1970.
        Assert.Equal("1970-01-01T00:00:00.000Z", SyncSerializer.Iso(0));
    }

    [Fact]
    public async Task A_return_refunded_in_cash_on_one_till_reaches_the_other_on_its_next_sync()
    {
        using var cloud = new Cloud();
        using var first = new TestDb();
        using var second = new TestDb();
        using var one = await Join(first, cloud, Key);
        await new SaleRepository(first.Db).CreateAsync([Line(first.Db, "Assam tea 250 g")], PaymentMode.Cash, paidAmount: 120);
        Assert.True((await one.SyncAsync()).Ok);
        using var two = await Join(second, cloud, Key);
        Assert.True((await two.SyncAsync()).Ok);

        // The goods come back in a later second than the bill, so the bill's new mark is past the
        // one the other till already holds.
        await Task.Delay(1100);
        // Returning one unit to stock on the first till should bring the second till's count from
        // 9 back to 10.
        var returns = new ReturnRepository(first.Db);
        var bill = Assert.Single(returns.Returnable(ReturnDirection.FromCustomer));
        var line = bill.Lines.Single();
        returns.Save(ReturnDirection.FromCustomer, bill, null,
            [new ReturnLine(line.ProductId, line.Name, 1, line.Rate, "Returned", true, line.BatchId, line.GodownId)], ReturnSettlement.Cash);
        Assert.True((await one.SyncAsync()).Ok);
        Assert.True((await two.SyncAsync()).Ok);

        Assert.Equal(10, Assert.Single(new ProductRepository(second.Db).ListAll()).Stock);
    }

    [Fact]
    public async Task A_wrong_key_no_connection_and_no_server_each_say_why()
    {
        using var cloud = new Cloud();
        using var shop = new TestDb();
        using var client = new CloudClient(shop.Db);

        // The server's 401 message reaches the caller word for word.
        Assert.Equal((false, null, "No shop has this key."), await client.ProbeAsync(cloud.Address, "stolen"));
        // A sync before Connect fails locally, without calling the server.
        Assert.Equal("This computer is not connected to the cloud yet.", (await client.SyncAsync()).Error);
        client.Connect(cloud.Address, "stolen");
        Assert.Equal("No shop has this key.", (await client.SyncAsync()).Error);
        // A port nobody listens on and a host that cannot be parsed give the same message.
        Assert.Equal("Could not reach the cloud server.", (await client.ProbeAsync(FreeAddress(), Key)).Problem);
        Assert.Equal("Could not reach the cloud server.", (await client.ProbeAsync("bad host", Key)).Problem);
    }

    [Fact]
    public async Task Online_numbering_gives_each_bill_its_own_server_number_and_numbers_a_held_one_on_sync()
    {
        using var cloud = new Cloud();
        using var shop = new TestDb();
        using var client = await Join(shop, cloud, "counter");
        // This first sync brings down the shop's online mode and S- prefix, which the label below
        // shows.
        Assert.True((await client.SyncAsync()).Ok);

        // This repository asks the server for numbers through the client, while the one used for
        // the held bill below has no number source.
        var sales = new SaleRepository(shop.Db, n => client.TakeInvoiceNumbersAsync(n));
        Assert.Equal("S-…", sales.NextNumberLabel());
        var line = Line(shop.Db, "Glucose biscuits");
        var one = sales.ById(await sales.CreateAsync([line], PaymentMode.Cash))!;
        var two = sales.ById(await sales.CreateAsync([line], PaymentMode.Cash))!;
        // The server counts from 1 for each shop.
        Assert.Equal(("S-0001", "S-0002"), (one.InvoiceNo, two.InvoiceNo));

        // Without the server the bill waits under a ticket; the next sync numbers it.
        var held = await new SaleRepository(shop.Db).CreateAsync([line], PaymentMode.Cash);
        Assert.True(sales.ById(held)!.NumberPending);
        Assert.True((await client.SyncAsync()).Ok);
        // The sync gives the held bill the next server number and leaves no bills held.
        Assert.Equal(("S-0003", 0), (sales.ById(held)!.InvoiceNo, sales.HeldBillCount()));
    }

    [Fact]
    public async Task A_cloud_backup_arrives_as_a_whole_shop_database()
    {
        using var cloud = new Cloud();
        using var shop = new TestDb();
        using var client = await Join(shop, cloud, Key);

        Assert.Equal((true, null), await client.UploadBackupAsync());
        // Exactly one file lands in the folder named after the shop's key.
        var stored = Assert.Single(Directory.GetFiles(Path.Combine(cloud.Backups, Key)));
        // Inspect reporting nothing means the stored file opens as a shop database.
        Assert.Null(BackupService.Inspect(stored));
        // The upload also records a last backup on the shop database.
        Assert.NotNull(new BackupService(shop.Db).LastBackup);
    }
}
