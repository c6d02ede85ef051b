/*
 * Tests ExpenseRepository for money going out and coming in. Entries are written with a category,
 * mode and time, then listed and totalled for one month from ReportRepository.Month. Categories
 * are ordered by how often they are used, with separate lists for each direction. A zero entry
 * must be rejected before anything is written.
 */
using IxroVio.Data;
using IxroVio.Models;

namespace IxroVio.Tests;

public class MoneyTests
{
    [Fact]
    public void Money_out_and_in_is_written_and_listed_for_the_month_with_used_categories_first()
    {
        using var shop = new TestDb();
        var money = new ExpenseRepository(shop.Db);
        var outs = money.CategoriesByUse(MoneyDirection.MoneyOut);
        // outs[^1] is the least used out category here. After one entry it is expected to move to
        // the front.
        var last = outs[^1];
        var scrap = money.CategoriesByUse(MoneyDirection.MoneyIn)[0];
        // from is the month's start. The 99 entry a second earlier falls outside the range and is
        // left out of every list and total.
        var (from, until) = ReportRepository.Month(DateTime.Now);

        money.Create(1200, last.Id, PaymentMode.Upi, " rent ", occurredAt: from);
        money.Create(300, scrap.Id, note: "scrap", direction: MoneyDirection.MoneyIn, occurredAt: from.AddHours(1));
        money.Create(99, last.Id, occurredAt: from.AddSeconds(-1));
        money.Create(45, null, occurredAt: from.AddHours(2));

        var rows = money.Between(from, until);
        // Rows come newest first: the 45 entry at +2h, the 300 entry at +1h, then the 1200 entry.
        // An entry with no category is listed as "Uncategorised".
        Assert.Equal(["Uncategorised:45:MoneyOut", $"{scrap.Name}:300:MoneyIn", $"{last.Name}:1200:MoneyOut"],
            rows.Select(r => $"{r.CategoryName}:{r.Expense.Amount}:{r.Expense.Direction}"));
        // The note " rent " is stored trimmed.
        Assert.Equal("rent", rows[2].Expense.Note);
        Assert.Equal(PaymentMode.Upi, rows[2].Expense.PaymentMode);
        Assert.Single(money.Between(from, until, MoneyDirection.MoneyIn));
        // TotalBetween adds only money out (1200+45=1245). IncomeBetween adds only money in (300).
        Assert.Equal((1245.0, 300.0), (money.TotalBetween(from, until), money.IncomeBetween(from, until)));
        Assert.Equal(last.Id, money.CategoriesByUse(MoneyDirection.MoneyOut)[0].Id);
        // The in and out category lists share no category.
        Assert.DoesNotContain(money.CategoriesByUse(MoneyDirection.MoneyIn), c => outs.Any(o => o.Id == c.Id));
    }

    [Fact]
    public void An_entry_needs_an_amount()
    {
        using var shop = new TestDb();
        // A zero amount throws, and RecordCount stays 0, so nothing was half written.
        Assert.Throws<ArgumentException>(() => new ExpenseRepository(shop.Db).Create(0));
        Assert.Equal(0, shop.Db.RecordCount());
    }
}
