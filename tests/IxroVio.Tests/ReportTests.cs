/*
 * Checks the reports and exports against small shops built in a fresh database through the Shelf
 * and Books helpers: day summaries and rankings from ReportRepository, the balance sheet,
 * TaxRepository's GST totals, GstFilingRepository's monthly filing frame, and the two spreadsheet
 * exports. Each test builds its own TestDb, so every figure starts from zero. Most tests take
 * their window from ReportRepository.Day or TaxRepository.LastMonth, and a window ends at the
 * start of the next period. Each expected number is worked from the prices and quantities set up
 * in the same test.
 */
using ClosedXML.Excel;
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services;

namespace IxroVio.Tests;

public class ReportTests
{
    /// <summary>Two bills today (one partly on credit to Ravi), money out and in, and an item out of stock.</summary>
    private static (TestDb Shop, int Ravi) ADay()
    {
        var shop = new TestDb();
        var ravi = new PartyRepository(shop.Db).Create("Ravi");
        // Rice sells at 100 with 5 in stock; its cost of 60 feeds the stock-at-cost figures the
        // export test reads.
        var rice = Shelf.Item(shop.Db, "Rice", 100, 5, cost: 60);
        Shelf.Item(shop.Db, "Dal", 80);
        Books.Bill(shop.Db, rice, 2, paid: 200);
        // The two bills sell 3 rice for 300 in all; 250 is collected and 50 stays on the
        // customer's account.
        Books.Bill(shop.Db, rice, 1, ravi, paid: 50);
        var money = new ExpenseRepository(shop.Db);
        // Uses the first money-out category offered, so the 40 comes back as one categorised line.
        money.Create(40, money.CategoriesByUse()[0].Id);
        // Money in with no category, which the report lists under "Uncategorised".
        money.Create(30, direction: MoneyDirection.MoneyIn);
        return (shop, ravi);
    }

    [Fact]
    public void The_days_figures_add_up_bills_money_stock_and_who_owes()
    {
        var (shop, _) = ADay();
        // Takes the database into a using so it is disposed even if an assert fails, since a
        // deconstructing declaration cannot carry using itself.
        using var _shop = shop;
        var reports = new ReportRepository(shop.Db);
        // Day turns any moment into the span from its midnight to the next midnight; the end is
        // left out, as the second test shows.
        var (from, to) = ReportRepository.Day(DateTime.Now);

        var day = reports.Summary(from, to);
        // Net 240 equals the 250 collected plus 30 other income less 40 expenses, not the 300
        // billed; the average bill is 300 over 2 bills.
        Assert.Equal((300.0, 250.0, 50.0, 40.0, 2, 30.0, 240.0, 150.0),
            (day.Sales, day.Collected, day.Outstanding, day.Expenses, day.Bills, day.OtherIncome, day.Net, day.AverageBill));
        // The three rice from both bills make one line: quantity 3, amount 300.
        Assert.Equal(new ReportLine("Rice", 3, 300), Assert.Single(reports.TopProducts(from, to)));
        Assert.Equal(40, Assert.Single(reports.ExpensesByCategory(from, to)).Amount);
        Assert.Equal("Uncategorised", Assert.Single(reports.ExpensesByCategory(from, to, MoneyDirection.MoneyIn)).Name);
        // Rice still has 2 of its 5, and only the Dal is reported as low.
        Assert.Equal("Dal", Assert.Single(reports.LowStock()).Name);
        // The customer's line carries 0 as quantity and the 50 still owed as amount.
        Assert.Equal(new ReportLine("Ravi", 0, 50), Assert.Single(reports.Outstanding()));
    }

    [Fact]
    public void Cancelled_bills_and_the_next_midnight_stay_out_of_a_day()
    {
        using var shop = new TestDb();
        var rice = Shelf.Item(shop.Db, "Rice", 100);
        // Mid-afternoon on 10 March gives the span from 10 March midnight to 11 March midnight.
        var (from, to) = ReportRepository.Day(new DateTime(2026, 3, 10, 15, 0, 0));
        Books.Bill(shop.Db, rice, 1, at: from);
        // Stamped exactly at the window's end, so it belongs to the next day.
        Books.Bill(shop.Db, rice, 2, at: to);
        // A cancelled bill inside the window, which no figure below may count.
        new SaleRepository(shop.Db).Cancel(Books.Bill(shop.Db, rice, 4, at: from.AddHours(1)));
        var reports = new ReportRepository(shop.Db);

        // Only the first bill counts: 100 in one bill.
        Assert.Equal((100.0, 1), (reports.Summary(from, to).Sales, reports.Summary(from, to).Bills));
        Assert.Equal(1, Assert.Single(reports.TopProducts(from, to)).Qty);
        // Three days give three lines: the bill at the window's end shows under 11 March, and 12
        // March with no bills still appears, as 0 and 0.
        Assert.Equal(["10 Mar:1:100", "11 Mar:1:200", "12 Mar:0:0"],
            reports.DailySales(from, to.AddDays(2)).Select(l => $"{l.Name}:{l.Qty}:{l.Amount}"));
        // The month of the last day of December runs up to 1 January of the next year.
        Assert.Equal((new DateTime(2026, 12, 1), new DateTime(2027, 1, 1)), ReportRepository.Month(new DateTime(2026, 12, 31)));
    }

    [Fact]
    public void The_balance_sheet_holds_stock_at_cost_and_nets_each_party()
    {
        using var shop = new TestDb();
        var parties = new PartyRepository(shop.Db);
        // A customer opening with 25 owed, a supplier, and a party of kind Both who is both sold
        // to and bought from.
        var (customer, supplier, both) = (parties.Create("Ravi", openingBalance: 25), parties.Create("Mill", PartyKind.Supplier),
            parties.Create("Kiran", PartyKind.Both));
        var rice = Shelf.Item(shop.Db, "Rice", 100, 10, cost: 60);
        // Salt starts at minus 3 in stock, to show how negative stock is valued.
        Shelf.Item(shop.Db, "Salt", 20, -3, cost: 10);
        // Five rice from the supplier for 300 with 100 paid leaves 200 owed to them.
        Books.Buy(shop.Db, rice, 5, 60, supplier, paid: 100);
        Books.Buy(shop.Db, rice, 1, 60, paid: 0);
        Books.Bill(shop.Db, rice, 2, customer, paid: 50);
        // Buying 60 from the Both party and billing them 100 nets their account to 40 owed to the
        // shop.
        Books.Buy(shop.Db, rice, 1, 60, both);
        Books.Bill(shop.Db, rice, 1, both);
        var reports = new ReportRepository(shop.Db);
        var (from, to) = ReportRepository.Day(DateTime.Now);

        var sheet = reports.BalanceSheetOn(from, to, countsStock: true);
        // Stock at cost is 14 rice (10 + 5 + 1 + 1 - 2 - 1) at 60, which is 840; the salt's
        // negative stock takes nothing off, or it would be 810. Owed to the shop is 175 from the
        // customer (25 opening plus 150 unpaid) plus 40 from the netted party. 260 matches the
        // supplier's 200 plus the unpaid 60 buy. Net is 840 + 215 - 260.
        Assert.Equal((840.0, 215.0, 260.0, 795.0), (sheet.StockAtCost, sheet.OwedToShop, sheet.OwedByShop, sheet.Net));
        // The sheet's period net is the same figure as the summary's net.
        Assert.Equal(reports.Summary(from, to).Net, sheet.PeriodNet);
        var noStock = reports.BalanceSheetOn(from, to, countsStock: false);
        // Without stock counted, what the shop owns is just the 215 owed to it.
        Assert.Equal((0.0, 215.0), (noStock.StockAtCost, noStock.Owns));
    }

    [Fact]
    public void The_gst_report_sets_tax_collected_against_tax_paid_for_the_whole_shop_or_one_party()
    {
        using var shop = new TestDb();
        var parties = new PartyRepository(shop.Db);
        var (asha, mill) = (parties.Create("Asha"), parties.Create("Mill", PartyKind.Supplier));
        // Oil sells at 100 with 18 percent tax; the taxable amounts below equal the selling price,
        // so tax is reckoned on top of it.
        var oil = Shelf.Item(shop.Db, "Oil", 100, 50, taxPct: 18);
        var (from, to) = TaxRepository.LastMonth(DateTime.Now);
        Books.Bill(shop.Db, oil, 1, asha, at: from.AddDays(1));
        Books.Bill(shop.Db, oil, 2, at: from.AddDays(2));
        // A rice item with no tax rate, sold to the same customer inside the window.
        Books.Bill(shop.Db, Shelf.Item(shop.Db, "Rice", 40, 5), 1, asha, at: from.AddDays(3));
        new SaleRepository(shop.Db).Cancel(Books.Bill(shop.Db, oil, 5, at: from.AddDays(4)));
        // Ten oil bought at 40 with 5 percent tax: 400 taxable and 20 tax paid.
        Books.Buy(shop.Db, oil, 10, 40, mill, taxPct: 5, at: from.AddDays(5));
        // Stamped at the window's end, so it falls outside.
        Books.Bill(shop.Db, oil, 1, at: to);
        var tax = new TaxRepository(shop.Db);

        var all = tax.Of(from, to);
        // The 54 collected is 18 percent of the 300 taxable on the 1 + 2 oil sold; payable is 54
        // less the 20 paid.
        Assert.Equal((54.0, 20.0, 34.0), (all.CollectedTax, all.PaidTax, all.Payable));
        // A single slab: the untaxed rice bill adds no slab.
        Assert.Equal(new TaxSlab(18, 300, 54), Assert.Single(all.Collected));
        Assert.Equal(("18", "0.25"), (TaxRepository.RateLabel(all.Collected[0].RatePct), TaxRepository.RateLabel(0.25)));
        // Entries run latest first: the purchase, then the 2-oil bill, then the 1-oil bill; the
        // rice bill and the cancelled bill do not appear.
        Assert.Equal([("paid", 400.0), ("collected", 200.0), ("collected", 100.0)],
            all.Entries.Select(e => (e.Direction, e.Taxable)));
        Assert.Equal(["Asha", "Mill"], all.Parties.Values.Order());

        var hers = tax.Of(from, to, asha);
        // For one party, only her 1-oil bill counts: 18 tax, nothing paid.
        Assert.Equal((18.0, 0.0, 18.0), (hers.CollectedTax, hers.PaidTax, hers.Payable));
        // The window a year earlier holds nothing, so IsEmpty is true.
        Assert.True(tax.Of(from.AddYears(-1), from).IsEmpty);
    }

    [Theory]
    [InlineData("2025-01-14", "2025-01-01", "2024-12-01", "2025-01-01")]
    [InlineData("2025-05-31", "2025-04-01", "2025-04-01", "2025-05-01")]
    public void The_tax_windows_are_the_financial_quarter_and_the_month_before(string on, string quarter, string lastFrom, string lastTo)
    {
        var day = DateTime.Parse(on);
        // Quarters follow a year starting in April: 14 January falls in January–March, and 31 May
        // falls in April–June.
        Assert.Equal((DateTime.Parse(quarter), DateTime.Parse(quarter).AddMonths(3)), TaxRepository.Quarter(day));
        // The month before mid-January is December of the year before, ending at 1 January.
        Assert.Equal((DateTime.Parse(lastFrom), DateTime.Parse(lastTo)), TaxRepository.LastMonth(day));
    }

    [Fact]
    public void The_filing_check_splits_registered_buyers_from_the_counter_by_state()
    {
        using var shop = new TestDb();
        // The GSTIN is saved with spaces around it; the frame reads it back trimmed, with state
        // code 27.
        new ShopRepository(shop.Db).Save(new Shop(0, "Lakshmi Stores", "", "", "", "", " 27AAAPL1234C1Z5 "));
        var parties = new PartyRepository(shop.Db);
        // A registered buyer from another state.
        var blr = parties.Create("Blr Traders", gstin: "29AABCT1332L1ZT");
        // A registered buyer in the shop's own state.
        var pune = parties.Create("Pune Mart", gstin: "27AABCP9999M1Z1");
        var oil = Shelf.Item(shop.Db, "Oil", 100, 90, taxPct: 18, hsn: "1508");
        var salt = Shelf.Item(shop.Db, "Salt", 20, 90, taxPct: 5);
        var month = new DateTime(2026, 4, 1);
        Books.Bill(shop.Db, oil, 2, blr, at: month.AddDays(1));
        Books.Bill(shop.Db, oil, 1, pune, at: month.AddDays(2));
        Books.Bill(shop.Db, salt, 3, at: month.AddDays(3));
        // A pending bill; the count of 3 invoices shows it is left out.
        Books.Bill(shop.Db, oil, 1, at: month.AddDays(4), pending: true);
        // A counter of kind Kachha; its bill on the next line is left out of the invoices too.
        new StoreRepository(shop.Db).Upsert(new Store(0, "kachha-1", "Back counter", StoreKind.Kachha, null, "K-", false, false, 1));
        Books.Bill(shop.Db, oil, 1, at: month.AddDays(5), store: "kachha-1");
        new SaleRepository(shop.Db).Cancel(Books.Bill(shop.Db, oil, 1, at: month.AddDays(6)));
        // A purchase from the registered buyer, which appears only under purchases.
        Books.Buy(shop.Db, oil, 10, 50, blr, taxPct: 18, at: month.AddDays(7));

        var frame = new GstFilingRepository(shop.Db).Of(month, month.AddMonths(1));
        // Three invoices remain: the two registered bills and the salt counter sale.
        Assert.Equal(("27AAAPL1234C1Z5", "27", 3), (frame.ShopGstin, frame.ShopStateCode, frame.Invoices.Count));
        var (outOfState, inState) = (frame.B2B.First(), frame.B2B.Last());
        // The out-of-state bill of 2 oil is 200 taxable and carries all 36 tax as integrated tax,
        // with nothing in the two halves.
        Assert.Equal(("29-Karnataka", true, new GstRateSplit(18, 200, 0, 0, 36)),
            (outOfState.PlaceOfSupply, outOfState.InterState, Assert.Single(outOfState.Rates)));
        // The in-state buyer's 100 taxable splits its 18 tax into 9 and 9.
        Assert.Equal(("27-Maharashtra", new GstRateSplit(18, 100, 9, 9, 0)), (inState.PlaceOfSupply, Assert.Single(inState.Rates)));
        var counter = Assert.Single(frame.B2CSmall);
        // The unregistered counter sale of 3 salt is 60 taxable plus 3 tax at 5 percent, split 1.5
        // and 1.5, for an invoice value of 63.
        Assert.Equal(("27-Maharashtra", 63.0, new GstRateSplit(5, 60, 1.5, 1.5, 0)),
            (counter.PlaceOfSupply, counter.InvoiceValue, Assert.Single(counter.Rates)));
        // Taxable is 200 + 100 + 60 and tax is 36 + 18 + 3.
        Assert.Equal((360.0, 57.0, 417.0), (frame.TotalTaxable, frame.TotalTax, frame.TotalValue));
        // HSN lines are kept apart by code, rate and whether the buyer was registered; the salt
        // has no code, so its line starts with the separator and comes first.
        Assert.Equal(["|5|False|60", "1508|18|True|300"], frame.Hsn.Select(h => $"{h.Hsn}|{h.RatePct}|{h.B2B}|{h.Taxable}"));
        // The 90 purchase tax is 18 percent of 10 oil at 50.
        Assert.Equal((1, 90.0), (frame.Purchases.Count, frame.PurchaseTax));
        Assert.True(new GstFilingRepository(shop.Db).Of(month.AddMonths(1), month.AddMonths(2)).IsEmpty);
    }

    [Fact]
    public void The_period_export_writes_a_sheet_for_each_report_naming_customers_since_archived()
    {
        var (shop, ravi) = ADay();
        using var _shop = shop;
        var parties = new PartyRepository(shop.Db);
        parties.ReceivePayment(ravi, 50);
        // Archiving after the 50 is paid returns null, meaning no objection.
        Assert.Null(parties.SetArchived(ravi, true));
        var (from, to) = ReportRepository.Day(DateTime.Now);
        // SuggestedName gives only a file name, so it is joined to the test folder.
        var path = Path.Combine(shop.Folder, ReportExportService.SuggestedName(from, to));

        // Export returns null once the workbook is written; passing a folder, as at the end,
        // returns a message instead.
        Assert.Null(new ReportExportService(shop.Db).Export(path, from, to));
        using var book = new XLWorkbook(path);
        Assert.Equal(["Summary", "Bills", "What sold", "Expenses", "Money in", "Day by day", "Who owes us"],
            book.Worksheets.Select(w => w.Name));
        // Row 3 of the summary sheet holds the billed total of 300.
        Assert.Equal(("Billed", 300.0), (book.Worksheet("Summary").Cell(3, 1).GetString(), book.Worksheet("Summary").Cell(3, 2).GetDouble()));
        // The bills sheet still names the archived customer and leaves the name blank on the
        // walk-in bill.
        Assert.Equal(("Ravi", ""), (book.Worksheet("Bills").Cell(2, 3).GetString(), book.Worksheet("Bills").Cell(3, 3).GetString()));
        // The 50 was paid off, so nobody is listed as owing.
        Assert.True(book.Worksheet("Who owes us").Cell(2, 1).IsEmpty());
        Assert.NotNull(new ReportExportService(shop.Db).Export(shop.Folder, from, to));
    }

    [Fact]
    public void The_export_of_everything_counts_and_writes_every_record()
    {
        using var empty = new TestDb();
        // A database that has only been seeded reports zero for every count.
        Assert.All(new DataExportService(empty.Db).Counts().Values, n => Assert.Equal(0, n));
        var (shop, ravi) = ADay();
        using var _shop = shop;
        // Receiving 20 leaves 30 of the 50 owed.
        new PartyRepository(shop.Db).ReceivePayment(ravi, 20);
        var data = new DataExportService(shop.Db);
        var path = Path.Combine(shop.Folder, DataExportService.SuggestedName());

        Assert.Equal([2, 1, 2, 2, 0, 0, 2, 1, 3], data.Counts().Values);
        Assert.Null(data.Export(path));
        using var book = new XLWorkbook(path);
        Assert.Equal(10, book.Worksheets.Count);
        var rice = book.Worksheet("Products").Row(2);
        // Rice has 2 of its 5 left, and 120 is those 2 at the cost of 60.
        Assert.Equal(("Rice", 2.0, 120.0, "Yes"), (rice.Cell(3).GetString(), rice.Cell(15).GetDouble(), rice.Cell(16).GetDouble(), rice.Cell(20).GetString()));
        // The party's balance shows 30, the 50 owed less the 20 received.
        Assert.Equal(("Ravi", 30.0), (book.Worksheet("Customers & suppliers").Cell(2, 2).GetString(), book.Worksheet("Customers & suppliers").Cell(2, 9).GetDouble()));
        // The last money row is the money-in entry, marked "In".
        Assert.Equal("In", book.Worksheet("Money in & out").Column(3).CellsUsed().Last().GetString());
    }
}
