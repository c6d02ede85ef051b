/*
 * Checks ReturnRepository. It lists bills and purchases that can still take a return, with each
 * line's quantity, what already came back and what remains. Save records a return against one of
 * them, moves stock, and settles the money off the party's balance, in cash, or not at all. What
 * was returned carries into later listings, repeat returns and edits of the bill.
 */
using IxroVio.Data;
using IxroVio.Models;

namespace IxroVio.Tests;

[Collection("db")]
public class ReturnTests
{
    /// <summary>What the Returns screen saves: the chosen quantity off each line of the picked document.</summary>
    private static ReturnLine Back(ReturnableLine line, double qty, bool restock = true, string reason = "Returned") =>
        new(line.ProductId, line.Name, qty, line.Rate, reason, restock, line.BatchId, line.GodownId);

    [Theory]
    [InlineData(ReturnSettlement.OffBalance, 100.0, 0.0)]
    [InlineData(ReturnSettlement.Cash, 0.0, 100.0)]
    [InlineData(ReturnSettlement.None, 0.0, 0.0)]
    public void A_customer_return_goes_back_on_the_shelf_and_is_settled_as_chosen(
        ReturnSettlement settlement, double paidOffBill, double refunded)
    {
        using var shop = new TestDb();
        var db = shop.Db;
        var rice = Shelf.Item(db, "Rice 1kg", 100, stock: 10);
        var sales = new SaleRepository(db);
        // Three rice on credit: 300 on the customer's account and 7 left on the shelf.
        var bill = sales.Create([Shelf.Line(db, rice, 3)], PaymentMode.Credit, new PartyRepository(db).Create("Ravi"));
        var returns = new ReturnRepository(db);
        var doc = Assert.Single(returns.Returnable(ReturnDirection.FromCustomer));

        // One rice comes back at the bill's rate of 100.
        returns.Save(ReturnDirection.FromCustomer, doc, doc.PartyId, [Back(doc.Lines.Single(), 1)], settlement);

        Assert.Equal(("A-0001", "Ravi", 8.0), (doc.No, doc.Party, Shelf.Stock(db, rice)));
        // Settling off the balance shows as 100 paid on the bill; the other two ways leave it at
        // 0.
        Assert.Equal(paidOffBill, sales.ById(bill)!.PaidAmount);
        // A cash refund of 100 is booked as money out for the day.
        Assert.Equal(refunded, new ExpenseRepository(db).TotalBetween(Shelf.Today.From, Shelf.Today.To));
    }

    [Fact]
    public void Goods_go_back_to_the_supplier_off_what_is_owed_or_for_money_back()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        var rice = Shelf.Item(db, "Rice 1kg", 60);
        var supplier = new PartyRepository(db).Create("Gupta Traders", PartyKind.Supplier);
        // Ten rice at 45 puts 450 on the supplier's account and takes stock from nothing to 10.
        var id = new PurchaseRepository(db).Create(
            [new PurchaseLine { Product = rice.Product, Unit = rice.Unit, Qty = 10, Rate = 45 }], supplier);
        var returns = new ReturnRepository(db);
        var doc = Assert.Single(returns.Returnable(ReturnDirection.ToSupplier));

        // On a supplier return, restocking takes the goods off the shelf: 2 go back, stock falls
        // from 10 to 8, and 90 comes off what is owed.
        returns.Save(ReturnDirection.ToSupplier, doc, doc.PartyId, [Back(doc.Lines.Single(), 2)], ReturnSettlement.OffBalance);
        // Saves again from the same listing; one more rice goes back for cash and stock is not
        // touched.
        returns.Save(ReturnDirection.ToSupplier, doc, doc.PartyId, [Back(doc.Lines.Single(), 1, restock: false)],
            ReturnSettlement.Cash);

        Assert.Equal(("Load #1", "Gupta Traders", 8.0), (doc.No, doc.Party, Shelf.Stock(db, rice)));
        // The 90 shows as paid on the purchase.
        Assert.Equal(90, new PurchaseRepository(db).Between(Shelf.Today.From, Shelf.Today.To).Single(p => p.Id == id).Paid);
        // The cash return is 45 of money in.
        Assert.Equal(45, new ExpenseRepository(db).TotalBetween(Shelf.Today.From, Shelf.Today.To, MoneyDirection.MoneyIn));
        // Both returns count, so 3 are returned.
        Assert.Equal(3, Assert.Single(returns.Returnable(ReturnDirection.ToSupplier)).Lines.Single().Returned);
    }

    [Fact]
    public void After_one_return_only_the_rest_of_the_bill_can_come_back()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        var rice = Shelf.Item(db, "Rice 1kg", 100, stock: 10);
        var oil = Shelf.Item(db, "Oil 1L", 150, stock: 10);
        var sales = new SaleRepository(db);
        // 3 rice and 2 oil make a 600 bill, with 500 paid.
        var bill = sales.Create([Shelf.Line(db, rice, 3), Shelf.Line(db, oil, 2)], PaymentMode.Credit,
            new PartyRepository(db).Create("Ravi"), paidAmount: 500);
        var returns = new ReturnRepository(db);
        var first = Assert.Single(returns.Returnable(ReturnDirection.FromCustomer));

        // The damaged rice is not restocked; the oil is.
        returns.Save(ReturnDirection.FromCustomer, first, first.PartyId,
            [Back(first.Lines[0], 1, restock: false, reason: "Damaged"), Back(first.Lines[1], 2)], ReturnSettlement.OffBalance);

        var after = Assert.Single(returns.Returnable(ReturnDirection.FromCustomer));
        // Available is quantity less returned; the oil line has none left.
        Assert.Equal([(3.0, 1.0, 2.0), (2.0, 2.0, 0.0)], after.Lines.Select(l => (l.Qty, l.Returned, l.Available)));
        // The returns are worth 400 on top of the 500 paid, yet paid shows the 600 bill total and
        // nothing is open.
        Assert.Equal((2.0, 600.0, 0.0), (after.Returnable, after.Paid, after.Open));
        // Rice stays at 7; oil is back to 10.
        Assert.Equal((7.0, 10.0), (Shelf.Stock(db, rice), Shelf.Stock(db, oil)));
        // A save with no lines is refused.
        Assert.Throws<ArgumentException>(() => returns.Save(ReturnDirection.FromCustomer, after, null, [], ReturnSettlement.None));
    }

    [Fact]
    public void Correcting_a_bill_keeps_what_already_came_back_on_it()
    {
        using var shop = new TestDb();
        var db = shop.Db;
        var rice = Shelf.Item(db, "Rice 1kg", 100, stock: 10);
        var sales = new SaleRepository(db);
        var bill = sales.Create([Shelf.Line(db, rice, 3)], PaymentMode.Cash, paidAmount: 300);
        var returns = new ReturnRepository(db);
        var doc = Assert.Single(returns.Returnable(ReturnDirection.FromCustomer));
        // One of the three comes back for cash, taking stock from 7 to 8.
        returns.Save(ReturnDirection.FromCustomer, doc, null, [Back(doc.Lines.Single(), 1)], ReturnSettlement.Cash);

        sales.Edit(bill, [Shelf.Line(db, rice, 4)], PaymentMode.Cash, paidAmount: 400);

        // 10, less the 4 now billed, plus the 1 returned leaves 7.
        Assert.Equal(7, Shelf.Stock(db, rice));
        Assert.Equal(1, Assert.Single(returns.Returnable(ReturnDirection.FromCustomer)).Lines.Single().Returned);
    }
}
