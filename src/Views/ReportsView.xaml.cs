using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services;
using Microsoft.Win32;

namespace IxroVio.Views;

/// <summary>
/// The numbers. Still a screen of figures, because figures are what
/// this is for — they are just not all sales any more.
/// </summary>
public partial class ReportsView : UserControl, IRefreshable
{
    private readonly ReportRepository _reports = new(App.Db);
    private readonly TaxRepository _tax = new(App.Db);
    private readonly bool _ready;

    public ReportsView()
    {
        InitializeComponent();
        FillFilingMonths();
        // Set only after the filing months are filled. Checking "Last month" in the markup raises
        // TaxRangeChanged inside InitializeComponent, and this flag keeps that early call from
        // drawing tax before the view is ready.
        _ready = true;
        // Draws once directly, because the Today button fired its Checked handler during
        // InitializeComponent, when SalesText was still null and Refresh returned early.
        Refresh();
    }

    public void Refresh()
    {
        // The range buttons fire while the layout is still loading.
        if (SalesText is null) return;

        var (from, to) = Range();
        var summary = _reports.Summary(from, to);

        SalesText.Text = $"₹{summary.Sales:N0}";
        // Zero and one bill get their own wording. The average is shown only from two bills up.
        BillsText.Text = summary.Bills switch
        {
            0 => "NO BILLS YET",
            1 => "1 BILL",
            _ => $"{summary.Bills} BILLS · ₹{summary.AverageBill:N0} EACH",
        };
        CollectedText.Text = $"₹{summary.Collected:N0}";
        OutstandingText.Text = $"₹{summary.Outstanding:N0}";
        NetText.Text = $"₹{summary.Net:N0}";
        // The other-income part appears only when there is some.
        ExpensesText.Text = summary.OtherIncome == 0
            ? $"AFTER ₹{summary.Expenses:N0} OF EXPENSES"
            : $"AFTER ₹{summary.Expenses:N0} EXPENSES · " +
              $"₹{summary.OtherIncome:N0} OTHER INCOME";

        var top = _reports.TopProducts(from, to, 20)
            .Select(l => new { l.Name, Qty = $"{l.Qty:0.##}", Amount = $"₹{l.Amount:N2}" })
            .ToList();
        TopGrid.ItemsSource = top;
        ShowRowsOrEmpty(TopGrid, TopEmpty, top.Count);

        ExpenseGrid.ItemsSource = _reports.ExpensesByCategory(from, to, MoneyDirection.MoneyOut)
            .Select(l => new { l.Name, Amount = $"₹{l.Amount:N2}" })
            .ToList();

        var income = _reports.ExpensesByCategory(from, to, MoneyDirection.MoneyIn)
            .Select(l => new { l.Name, Amount = $"₹{l.Amount:N2}" })
            .ToList();
        IncomeGrid.ItemsSource = income;
        // This card simply disappears when empty, unlike the others, which show an empty-state
        // sentence.
        IncomeCard.Visibility = income.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        DrawWorth(from, to);

        var low = _reports.LowStock(0)
            .Select(l => new { l.Name, Qty = $"{l.Qty:0.##}" })
            .ToList();
        StockGrid.ItemsSource = low;
        ShowRowsOrEmpty(StockGrid, StockEmpty, low.Count);

        var owed = _reports.Outstanding()
            .Select(l => new { l.Name, Amount = $"₹{l.Amount:N2}" })
            .ToList();
        OwedGrid.ItemsSource = owed;
        ShowRowsOrEmpty(OwedGrid, OwedEmpty, owed.Count);

        RefreshExpiry();
        RefreshTax();
    }

    // ── expiry ─────────────────────────────────────────────

    /// <summary>
    /// Batches running out in the next thirty days. Only when batches
    /// are tracked at all; otherwise there is nothing to say.
    /// </summary>
    private void RefreshExpiry()
    {
        // Refresh runs from the Range buttons during layout loading, before this card exists.
        if (ExpiryCard is null) return;

        // The card stays hidden unless the flag is set. A missing flag counts as off.
        if (!App.Db.GetFlag("batch_tracking_v1", false))
        {
            ExpiryCard.Visibility = Visibility.Collapsed;
            return;
        }

        ExpiryCard.Visibility = Visibility.Visible;
        var rows = new BatchRepository(App.Db).ExpiringSoon(30)
            .Select(r => new
            {
                Product = r.ProductName,
                Batch = r.BatchNo.Length > 0 ? r.BatchNo : "—",
                Qty = UnitConversion.Format(r.Qty),
                When = r.Gone ? $"gone {-r.DaysLeft}d ago"
                     : r.DaysLeft == 0 ? "today"
                     : $"in {r.DaysLeft}d",
            })
            .ToList();
        ExpiryGrid.ItemsSource = rows;
        ShowRowsOrEmpty(ExpiryGrid, ExpiryEmpty, rows.Count);
    }

    // ── tax ────────────────────────────────────────────────

    private void RefreshTax()
    {
        // Same early-load guard as for the expiry card.
        if (TaxCard is null) return;

        if (!App.Db.GetFlag("tax_on_v1", false))
        {
            TaxCard.Visibility = Visibility.Collapsed;
            return;
        }

        TaxCard.Visibility = Visibility.Visible;
        var (from, to) = TaxRange();

        // The whole period first, for the list of parties; then one
        // party's share of it if one is picked.
        var all = _tax.Of(from, to, null);
        DrawTaxParties(all.Parties);
        // Asks again only when a party is picked. Otherwise the whole-period report is reused, so
        // the party list and the figures come from the same query.
        var report = _taxPartyId is null ? all : _tax.Of(from, to, _taxPartyId);

        // A negative payable means more tax was paid on purchases than was collected on sales. It
        // shows as a credit with the sign dropped, so -1200 reads "CREDIT TO CARRY FORWARD
        // ₹1,200.00".
        var credit = report.Payable < 0;
        PayableLabel.Text = credit ? "CREDIT TO CARRY FORWARD" : "TO PAY";
        PayableText.Text = $"₹{Math.Abs(report.Payable):N2}";
        TaxOutText.Text = $"₹{report.CollectedTax:N2}";
        TaxInText.Text = $"₹{report.PaidTax:N2}";

        var slabs = report.Collected
            .Select(slab => new
            {
                Rate = TaxRepository.RateLabel(slab.RatePct) + "%",
                Taxable = $"₹{slab.Taxable:N2}",
                Half = $"₹{slab.Half:N2}",
            })
            .ToList();
        TaxSlabGrid.ItemsSource = slabs;
        ShowRowsOrEmpty(TaxSlabGrid, TaxSlabEmpty, slabs.Count);

        TaxEntryGrid.ItemsSource = report.Entries
            .Select(e => new
            {
                e.Number,
                Date = e.Date.ToString("d MMM"),
                Taxable = $"₹{e.Taxable:N2}",
                Tax = $"₹{e.Tax:N2}",
                e.Direction,
            })
            .ToList();
    }

    private (DateTime From, DateTime To) TaxRange()
    {
        var now = DateTime.Now;
        if (TaxThisMonth.IsChecked == true) return ReportRepository.Month(now);
        if (TaxQuarter.IsChecked == true) return TaxRepository.Quarter(now);
        // "Last month" is the fallback, and it matches the button that the markup checks by
        // default.
        return TaxRepository.LastMonth(now);
    }

    private void TaxRangeChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        RefreshTax();
    }

    // ── range ──────────────────────────────────────────────

    private (DateTime From, DateTime To) Range()
    {
        var now = DateTime.Now;
        // The last 7 days are today and the six days before it, with an exclusive end at
        // tomorrow's midnight. Run on the 15th at 10:00, this gives the 9th 00:00 up to the 16th
        // 00:00.
        if (LastSevenDays.IsChecked == true) return (now.Date.AddDays(-6), now.Date.AddDays(1));
        if (ThisMonth.IsChecked == true) return ReportRepository.Month(now);
        return ReportRepository.Day(now);
    }

    // ── worth ──────────────────────────────────────────────

    /// <summary>
    /// What the shop holds against what it owes. Stock counts only when
    /// the shop keeps stock at all.
    /// </summary>
    private void DrawWorth(DateTime from, DateTime to)
    {
        // A missing setting counts as keeping stock. Only an explicit "accountOnly" leaves stock
        // out of the sheet.
        var withStock = (App.Db.GetSetting("mode_v1") ?? "accountWithInventory") != "accountOnly";
        // Nothing is queried or drawn while the card is not visible.
        if (WorthCard.Visibility != Visibility.Visible) return;

        var sheet = _reports.BalanceSheetOn(from, to, withStock);
        // Same treatment as payable: a net of -5000 shows "OWED MORE THAN HELD ₹5,000".
        var underwater = sheet.Net < 0;
        WorthLabel.Text = underwater ? "OWED MORE THAN HELD" : "WORTH";
        WorthText.Text = $"₹{Math.Abs(sheet.Net):N0}";
        OwnsText.Text = $"₹{sheet.Owns:N0}";
        OwesText.Text = $"₹{sheet.Owes:N0}";

        var lines = new List<(string Name, double Amount)>();
        if (withStock)
            lines.Add(("Stock on the shelves, at cost", sheet.StockAtCost));
        lines.Add(("Money customers owe", sheet.OwedToShop));
        lines.Add(("Money owed to suppliers", sheet.OwedByShop));
        lines.Add(("Left after expenses — " + PeriodWord(), sheet.PeriodNet));

        WorthGrid.ItemsSource = lines
            .Select(l => new { l.Name, Amount = $"₹{l.Amount:N2}" })
            .ToList();
    }

    private string PeriodWord()
    {
        if (LastSevenDays.IsChecked == true) return "last 7 days";
        if (ThisMonth.IsChecked == true) return "this month";
        return "today";
    }

    // ── Done by whom ───────────────────────────────────────

    // Null means everyone, which is the whole shop over the period.
    // A number is one party's lines only.
    private int? _taxPartyId;
    private bool _fillingTaxParties;

    private sealed record TaxParty(int? Id, string Name);

    /// <summary>
    /// The parties in the tax period, for the filter. Everyone first,
    /// then one line per party with a name against it.
    /// </summary>
    private void DrawTaxParties(IReadOnlyDictionary<int, string> parties)
    {
        // One person has no question to answer, so the box does not
        // appear. Nobody seeing a one-item dropdown wonders what the
        // other options are.
        var show = parties.Count > 1;
        TaxPartyBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        TaxPartyLabel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

        if (!show)
        {
            // With the box hidden there is no way to see or undo a filter. Clearing it means the
            // figures are always the whole period's.
            _taxPartyId = null;
            TaxPartyNote.Visibility = Visibility.Collapsed;
            return;
        }

        // A party picked in one period may have no lines in the next. Falling back to Everyone
        // keeps the First lookup below from finding no match, and keeps the name lookup from
        // missing its key.
        if (_taxPartyId is { } picked && !parties.ContainsKey(picked))
            _taxPartyId = null;

        // Setting ItemsSource and SelectedItem both raise SelectionChanged. While this flag is up,
        // TaxPartyChanged ignores those events, so refilling the list never re-enters RefreshTax.
        _fillingTaxParties = true;
        try
        {
            TaxPartyBox.ItemsSource = new[] { new TaxParty(null, "Everyone") }
                .Concat(parties
                    .OrderBy(p => p.Value, StringComparer.CurrentCultureIgnoreCase)
                    .Select(p => new TaxParty(p.Key, p.Value)))
                .ToList();

            // There is always exactly one match. Everyone carries a null Id, and _taxPartyId is
            // either null or a key that was checked above.
            TaxPartyBox.SelectedItem = TaxPartyBox.Items.Cast<TaxParty>()
                .First(p => p.Id == _taxPartyId);
        }
        finally { _fillingTaxParties = false; }

        // The key is known to be present here, because a missing one was reset to null above.
        var name = _taxPartyId is null ? null : parties[_taxPartyId.Value];
        TaxPartyNote.Visibility = name is null ? Visibility.Collapsed : Visibility.Visible;
        TaxPartyNoteText.Text = name is null
            ? string.Empty
            : $"Showing only {name}. The figures below are theirs, not the whole period's.";
    }

    private void TaxPartyChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem is null while the list is being replaced, so that case is ignored as well.
        if (_fillingTaxParties || TaxPartyBox.SelectedItem is not TaxParty p) return;
        _taxPartyId = p.Id;
        RefreshTax();
    }

    private void RangeChanged(object sender, RoutedEventArgs e) => Refresh();

    // ── exports ────────────────────────────────────────────

    private void Export(object sender, RoutedEventArgs e)
    {
        var (from, to) = Range();

        var dialog = new SaveFileDialog
        {
            FileName = ReportExportService.SuggestedName(from, to),
            Filter = "Excel (*.xlsx)|*.xlsx",
            Title = "Where should the spreadsheet go?",
        };
        // Cancelling leaves the previous export message as it was.
        if (dialog.ShowDialog() != true) return;

        var error = new ReportExportService(App.Db).Export(dialog.FileName, from, to);

        // Colour the outcome like every other "it worked".
        ExportSaid.Foreground = (Brush)FindResource(error is null ? "Good" : "Stamp");
        ExportSaid.Text = error ?? "Saved.";
    }

    /// <summary>
    /// Everything, for the accountant or for moving providers.
    ///
    /// Deliberately low-key — it is next to a one-month sales export and
    /// it must never read like the normal thing to do.
    ///
    /// Says, first, what it is not. People know "backup" from their
    /// phones, and export from their day job, and would reasonably
    /// confuse the two. This one is a snapshot — it cannot be read
    /// back in.
    /// </summary>
    private void ExportEverything(object sender, RoutedEventArgs e)
    {
        var data = new DataExportService(App.Db);
        var counts = data.Counts();
        var total = counts.Values.Sum();

        // Returns before the confirmation when every kind of record is zero. The dialog then never
        // opens with an empty list.
        if (total == 0)
        {
            ExportSaid.Foreground = (Brush)FindResource("Stamp");
            ExportSaid.Text = "There is nothing to export yet.";
            return;
        }

        if (MessageBox.Show(
                "One spreadsheet, a sheet for each kind of record:"
                + Environment.NewLine + Environment.NewLine
                + string.Join(Environment.NewLine, counts.Where(c => c.Value > 0)
                    .Select(c => $"{c.Key} — {c.Value}"))
                + Environment.NewLine + Environment.NewLine
                + "This is not a backup — it cannot be read back in. "
                + "Use Save a backup in Settings for that.",
                "Export everything",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Information) != MessageBoxResult.OK)
            return;

        var dialog = new SaveFileDialog
        {
            FileName = DataExportService.SuggestedName(),
            Filter = "Excel (*.xlsx)|*.xlsx",
            Title = "Where should the spreadsheet go?",
        };
        if (dialog.ShowDialog() != true) return;

        // The wait cursor is cleared in finally, so a throwing export never leaves the whole app
        // showing busy.
        Mouse.OverrideCursor = Cursors.Wait;
        string? error;
        try { error = data.Export(dialog.FileName); }
        finally { Mouse.OverrideCursor = null; }

        ExportSaid.Foreground = (Brush)FindResource(error is null ? "Good" : "Stamp");
        // The total is the count taken before the confirmation, not a count read back from the
        // written file.
        ExportSaid.Text = error ?? $"Saved — {total} rows.";
    }

    // ── GST ────────────────────────────────────────────────

    // The month is named by its first day, the way the portal thinks
    // of it. Stored as a date so the rest of the program can take it
    // as one.
    private DateTime _filingMonth = FirstOfMonth(DateTime.Now.AddMonths(-1));

    private static DateTime FirstOfMonth(DateTime d) => new(d.Year, d.Month, 1);

    /// <summary>
    /// Twelve months to choose from, most recent first, and the month
    /// before this one already chosen. That is the month most people
    /// came here to file.
    /// </summary>
    private void FillFilingMonths()
    {
        var now = DateTime.Now;
        for (var i = 1; i <= 12; i++)
        {
            var month = FirstOfMonth(now.AddMonths(-i));
            FilingMonth.Items.Add(month.ToString("MMMM yyyy"));
        }
        // Setting the index raises FilingMonthChanged, which calls Uncheck. The summary controls
        // already exist at this point, because this runs after InitializeComponent.
        FilingMonth.SelectedIndex = 0;
        // Matches the field initialiser and index 0, so the chosen month and the shown month agree
        // from the start.
        _filingMonth = FirstOfMonth(now.AddMonths(-1));
    }

    private void FilingMonthChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FilingMonth.SelectedIndex < 0) return;
        // The month is read back from the label picked, so it is the one shown even when the
        // view has stayed open into a new month.
        _filingMonth = DateTime.ParseExact((string)FilingMonth.SelectedItem, "MMMM yyyy", null);

        // Whatever was checked was checked against a different month.
        // Showing it now would put one month's answers next to another's
        // name.
        Uncheck();
    }

    /// <summary>
    /// The last completed frame, kept in full, not just the figures.
    /// </summary>
    private GstFiling? _checked;

    private void Uncheck()
    {
        _checked = null;
        FilingSummary.Visibility = Visibility.Collapsed;
        GstSaid.Text = string.Empty;
    }

    private void CheckFiling(object sender, RoutedEventArgs e)
    {
        // The end is exclusive. It is the first day of the following month, so the frame covers
        // every day of the filing month and nothing after it.
        var to = _filingMonth.AddMonths(1);
        var frame = new GstFilingRepository(App.Db).Of(_filingMonth, to);

        if (frame.IsEmpty)
        {
            Uncheck();
            GstSaid.Foreground = (Brush)FindResource("Stamp");
            GstSaid.Text = $"No bills in {_filingMonth:MMMM yyyy}, so there is " +
                           "nothing to file for that month.";
            return;
        }

        // A frame is kept only once it is known to hold bills. An empty month leaves nothing
        // checked.
        _checked = frame;

        FilingBills.Text = frame.Invoices.Count.ToString();
        FilingTaxable.Text = $"₹{GstMath.Round(frame.TotalTaxable):N2}";
        FilingTax.Text = $"₹{GstMath.Round(frame.TotalTax):N2}";
        FilingValue.Text = $"₹{GstMath.Round(frame.TotalValue):N2}";

        // The breakdown says what is in the file and what is not. The
        // counter total is one row on the portal however many bills it
        // is, and a reader could reasonably look for their till to
        // check it against.
        var registered = frame.B2B.Count();
        var counter = frame.B2CSmall.Count();
        var interstateLarge = frame.B2CLarge.Count();
        var purchases = frame.Purchases.Count;

        FilingBreakdown.Text =
            $"{registered} to registered buyers, listed one by one · " +
            $"{counter} counter {(counter == 1 ? "sale" : "sales")}, added up per rate" +
            (interstateLarge > 0
                ? $" · {interstateLarge} large out-of-state, listed one by one"
                : string.Empty) +
            $" · {frame.Hsn.Count} HSN summary " +
            $"{(frame.Hsn.Count == 1 ? "row" : "rows")}" +
            (purchases > 0
                ? $" · {purchases} supplier {(purchases == 1 ? "bill" : "bills")} " +
                  $"({GstMath.Round(frame.PurchaseTax):N2} input tax), " +
                  $"in the Tally file only"
                : string.Empty);

        // Warnings. These are not errors — the figures are right. They
        // are "worth fixing before the next month", and they are worth
        // saying out loud because a small business usually does not
        // know they apply.
        var warnings = new List<string>();

        if (string.IsNullOrWhiteSpace(frame.ShopGstin))
            warnings.Add("This shop has no GSTIN, so the portal file will not import. " +
                         "Settings, then Tax and GST.");

        var missingHsn = frame.Hsn.Count(h => string.IsNullOrWhiteSpace(h.Hsn));
        if (missingHsn > 0)
            warnings.Add($"{missingHsn} HSN {(missingHsn == 1 ? "row has" : "rows have")} " +
                         "no code, so they go under 9999.");

        FilingWarning.Text = string.Join("  ", warnings);
        FilingWarning.Visibility = warnings.Count == 0
            ? Visibility.Collapsed : Visibility.Visible;

        FilingSummary.Visibility = Visibility.Visible;

        GstSaid.Foreground = (Brush)FindResource("Good");
        GstSaid.Text = $"{_filingMonth:MMMM yyyy} is ready. These are the figures your return " +
                       "is made of. Your accountant works from the shop's Excel export.";
    }

    /// <summary>
    /// Grids read as empty by simply having no rows. A blank table under
    /// a heading says nothing; a sentence says what is missing and why.
    /// </summary>
    private static void ShowRowsOrEmpty(UIElement grid, UIElement message, int count)
    {
        // Exactly one of the pair is visible: the grid when there are rows, the sentence when
        // there are none.
        grid.Visibility = count == 0 ? Visibility.Collapsed : Visibility.Visible;
        message.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
