/*
 * Reads the sales, purchases, expenses, parties and stock tables to build the shop's reports:
 * period totals, best sellers, spending by category, a daily sales series, a balance sheet, stock
 * value, who owes money and what is running low. Period methods take a half-open range, with from
 * included and to excluded, which Day and Month produce. Every sales and purchase query here
 * counts confirmed documents only. Summary draws on ExpenseRepository, BalanceSheetOn draws on
 * PartyRepository and on Summary, and the stock reports combine ProductRepository's product list
 * with its per-product stock map.
 */
using Microsoft.Data.Sqlite;
using IxroVio.Models;

namespace IxroVio.Data;

public sealed class ReportRepository
{
    private readonly AppDatabase _db;
    public ReportRepository(AppDatabase db) => _db = db;

    /// <summary>
    /// Gives the half-open range for the calendar day of on: 14 Mar 15:30 gives 14 Mar 00:00 to 15
    /// Mar 00:00, and the queries' &lt; to test excludes the second midnight.
    /// </summary>
    public static (DateTime from, DateTime to) Day(DateTime on)
    {
        var d = on.Date;
        return (d, d.AddDays(1));
    }

    /// <summary>
    /// Works the same way for a month: any time on 15 Mar gives 1 Mar to 1 Apr, and AddMonths
    /// carries December into January of the next year.
    /// </summary>
    public static (DateTime from, DateTime to) Month(DateTime on)
    {
        var start = new DateTime(on.Year, on.Month, 1);
        return (start, start.AddMonths(1));
    }

    /// <summary>
    /// COALESCE makes the aggregate row hold zeros when no sale falls in the range, so all three
    /// values are always read. The third value passed on is billed minus received, e.g. 1200 billed
    /// and 900 received gives 300. Money in and money out come from the expenses table for the same
    /// range.
    /// </summary>
    public PeriodSummary Summary(DateTime from, DateTime to)
    {
        double revenue = 0, received = 0; int count = 0;
        using (var cmd = _db.Command(
            "SELECT COALESCE(SUM(total), 0), COALESCE(SUM(paid_amount), 0), COUNT(*) " +
            "FROM sales WHERE status = $status AND occurred_at >= $from AND occurred_at < $to"))
        {
            cmd.Parameters.AddWithValue("$status", EnumText.Name(DocStatus.Confirmed));
            cmd.Parameters.AddWithValue("$from", Clock.From(from));
            cmd.Parameters.AddWithValue("$to", Clock.From(to));
            using var r = cmd.ExecuteReader();
            if (r.Read()) { revenue = r.GetDouble(0); received = r.GetDouble(1); count = r.GetInt32(2); }
        }
        var money = new ExpenseRepository(_db);
        var moneyOut = money.TotalBetween(from, to, MoneyDirection.MoneyOut);
        var moneyIn = money.IncomeBetween(from, to);
        // "Expenses" here is what the shop paid out.
        return new PeriodSummary(revenue, received, revenue - received, moneyOut, count, moneyIn);
    }

    /// <summary>
    /// Ranks products by revenue, grouped on the line description, so one product sold under two
    /// descriptions shows as two rows.
    /// </summary>
    public List<ReportLine> TopProducts(DateTime from, DateTime to, int limit = 20)
    {
        var rows = new List<ReportLine>();
        using var cmd = _db.Command(
            "SELECT i.description, COALESCE(SUM(i.qty), 0), COALESCE(SUM(i.line_total), 0) " +
            "FROM sale_items i JOIN sales s ON s.id = i.sale_id " +
            "WHERE s.status = $status AND s.occurred_at >= $from AND s.occurred_at < $to " +
            "GROUP BY i.description ORDER BY SUM(i.line_total) DESC LIMIT $limit");
        cmd.Parameters.AddWithValue("$status", EnumText.Name(DocStatus.Confirmed));
        cmd.Parameters.AddWithValue("$from", Clock.From(from));
        cmd.Parameters.AddWithValue("$to", Clock.From(to));
        cmd.Parameters.AddWithValue("$limit", limit);
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(new ReportLine(r.GetString(0), r.GetDouble(1), r.GetDouble(2)));
        return rows;
    }

    /// <summary>
    /// The LEFT JOIN keeps expenses with no category, and they collect under a single
    /// 'Uncategorised' row. Grouping is on the category name, so categories that share a name
    /// merge. Passing MoneyIn lists income instead.
    /// </summary>
    public List<ReportLine> ExpensesByCategory(DateTime from, DateTime to,
        MoneyDirection direction = MoneyDirection.MoneyOut)
    {
        var rows = new List<ReportLine>();
        using var cmd = _db.Command(
            "SELECT COALESCE(c.name, 'Uncategorised'), COUNT(*), COALESCE(SUM(e.amount), 0) " +
            "FROM expenses e LEFT JOIN categories c ON c.id = e.category_id " +
            "WHERE e.occurred_at >= $from AND e.occurred_at < $to " +
            "  AND e.direction = $direction " +
            "GROUP BY c.name ORDER BY SUM(e.amount) DESC");
        cmd.Parameters.AddWithValue("$from", Clock.From(from));
        cmd.Parameters.AddWithValue("$to", Clock.From(to));
        cmd.Parameters.AddWithValue("$direction", EnumText.Name(direction));
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(new ReportLine(r.GetString(0), r.GetInt32(1), r.GetDouble(2)));
        return rows;
    }

    /// <summary>
    /// Day-by-day sales across the range, in shop-local days. One row per day
    /// is returned even when nothing was sold, so the chart's axis is a real
    /// range and a fortnight of silence reads as silence, not as missing data.
    /// </summary>
    public List<ReportLine> DailySales(DateTime from, DateTime to)
    {
        // Group in shop-local days by reading the timestamps and bucketing
        // them in code.
        var byDay = new Dictionary<DateTime, (double total, int count)>();
        using (var cmd = _db.Command(
            "SELECT occurred_at, total FROM sales " +
            "WHERE status = $status AND occurred_at >= $from AND occurred_at < $to"))
        {
            cmd.Parameters.AddWithValue("$status", EnumText.Name(DocStatus.Confirmed));
            cmd.Parameters.AddWithValue("$from", Clock.From(from));
            cmd.Parameters.AddWithValue("$to", Clock.From(to));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var day = Clock.ToLocal(r.GetInt64(0)).Date;
                // The first sale of a day starts from zero, and each later sale adds its total and
                // one to the count.
                var (total, count) = byDay.TryGetValue(day, out var cur) ? cur : (0.0, 0);
                byDay[day] = (total + r.GetDouble(1), count + 1);
            }
        }

        var rows = new List<ReportLine>();
        // Emits one row per date from from.Date up to but not including to.Date, and a day with no
        // bucket gets zeros. A Day range yields exactly one row, and a Month range for March
        // yields 31.
        for (var day = from.Date; day < to.Date; day = day.AddDays(1))
        {
            var (total, count) = byDay.TryGetValue(day, out var v) ? v : (0.0, 0);
            rows.Add(new ReportLine(day.ToString("dd MMM"), count, total));
        }
        return rows;
    }

    /// <summary>
    /// Nets each party's balance by sign: amounts owed on sales add and amounts owed on purchases
    /// subtract. A party owing 500 on sales while the shop owes them 200 on purchases counts as 300
    /// owed to the shop. from and to feed only PeriodNet.
    /// </summary>
    public BalanceSheet BalanceSheetOn(DateTime from, DateTime to, bool countsStock)
    {
        // What people owe us and we owe them. Confirmed documents only: a
        // draft is a thought, the books show what actually happened.
        var net = new Dictionary<int, double>();
        double owedWithoutParty = 0;       // owed on purchases recorded against no party

        using (var cmd = _db.Command(
            "SELECT party_id, SUM(total - paid_amount) FROM sales WHERE status = $confirmed " +
            "AND party_id IS NOT NULL GROUP BY party_id"))
        {
            cmd.Parameters.AddWithValue("$confirmed", EnumText.Name(DocStatus.Confirmed));
            using var r = cmd.ExecuteReader();
            while (r.Read()) net[r.GetInt32(0)] = net.GetValueOrDefault(r.GetInt32(0)) + (r.IsDBNull(1) ? 0 : r.GetDouble(1));
        }
        using (var cmd = _db.Command(
            "SELECT party_id, SUM(total - paid_amount) FROM purchases WHERE status = $confirmed GROUP BY party_id"))
        {
            cmd.Parameters.AddWithValue("$confirmed", EnumText.Name(DocStatus.Confirmed));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var owed = r.IsDBNull(1) ? 0.0 : r.GetDouble(1);
                // A purchase with no party cannot be netted against anyone, so its balance goes
                // straight into what the shop owes.
                if (r.IsDBNull(0)) owedWithoutParty += owed;
                else net[r.GetInt32(0)] = net.GetValueOrDefault(r.GetInt32(0)) - owed;
            }
        }

        // Opening balances: what people owed before the books started here.
        foreach (var party in new PartyRepository(_db).All(true))
            if (party.OpeningBalance != 0) net[party.Id] = net.GetValueOrDefault(party.Id) + party.OpeningBalance;

        // Positive nets count as owed to the shop and negative ones as owed by it; a net of
        // exactly zero adds to neither.
        double owedToYou = 0, youOwe = owedWithoutParty;
        foreach (var v in net.Values)
            if (v > 0) owedToYou += v; else youOwe += -v;

        return new BalanceSheet(
            StockAtCost: countsStock ? StockValue() : 0,
            CountsStock: countsStock,
            OwedToShop: owedToYou,
            OwedByShop: youOwe,
            PeriodNet: Summary(from, to).Net);
    }

    /// <summary>
    /// Values tracked stock at purchase price. Untracked products, and products with no stock
    /// entry, contribute nothing.
    /// </summary>
    public double StockValue()
    {
        var products = new ProductRepository(_db);
        var stock = products.StockByProduct();
        return products.ListAll(false).Where(p => p.Product.TrackStock)
            .Sum(p =>
            {
                var qty = stock.GetValueOrDefault(p.Product.Id);
                return qty > 0 ? qty * p.Product.PurchasePrice : 0;  // never report negative stock
            });
    }

    /// <summary>
    /// Lists parties with a positive balance, largest first. The 0.005 cut drops balances that
    /// would show as 0.00 at two decimals.
    /// </summary>
    public List<ReportLine> Outstanding() =>
        new PartyRepository(_db).WithBalances(false)
            .Where(p => p.Balance > 0.005)
            .OrderByDescending(p => p.Balance)
            .Select(p => new ReportLine(p.Party.Name, 0, p.Balance))
            .ToList();

    /// <summary>
    /// Lists tracked products at or below the threshold, lowest first. With the default of 0 these
    /// are items out of stock or below zero, and a product with no stock entry counts as 0.
    /// </summary>
    public List<ReportLine> LowStock(double at = 0)
    {
        var products = new ProductRepository(_db);
        var stock = products.StockByProduct();
        return products.ListAll(false)
            .Where(p => p.Product.TrackStock)
            .Select(p => new ReportLine(p.Product.Name,
                stock.TryGetValue(p.Product.Id, out var q) ? q : 0, 0))
            .Where(l => l.Qty <= at)
            .OrderBy(l => l.Qty)
            .ToList();
    }
}
