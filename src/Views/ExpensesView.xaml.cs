/*
 * Records money that moves in or out of the till without a bill, and lists what was recorded for a
 * chosen period. Refresh reloads the categories for the current direction, applies the user's
 * permissions to the direction buttons, sets the labels, then calls Draw. Draw reads the period
 * from the range buttons and rebuilds the grid and the totals. Save writes one entry and runs
 * Refresh again so the new row appears.
 */
using System.Windows;
using System.Windows.Controls;
using IxroVio.Data;
using IxroVio.Models;

namespace IxroVio.Views;

public partial class ExpensesView : UserControl, IRefreshable
{
    private readonly ExpenseRepository _expenses = new(App.Db);

    public ExpensesView()
    {
        InitializeComponent();
        // Refresh runs once here so the page opens already filled; later calls come through
        // IRefreshable and from the handlers below.
        Refresh();
    }

    /// <summary>Which side of the till this page is writing — out, unless the shopkeeper switched it.</summary>
    private MoneyDirection Direction =>
        MoneyIn?.IsChecked == true ? MoneyDirection.MoneyIn : MoneyDirection.MoneyOut;

    public void Refresh()
    {
        // The selection is kept by Id rather than by object: if the same Id is in the reloaded
        // list it stays selected, otherwise the first category is chosen, and an empty list leaves
        // nothing selected.
        int? chosen = (CategoryBox.SelectedItem as Category)?.Id;
        var categories = _expenses.CategoriesByUse(Direction);
        CategoryBox.ItemsSource = categories;
        CategoryBox.SelectedItem = categories.FirstOrDefault(c => c.Id == chosen) ?? categories.FirstOrDefault();

        // The direction buttons come from what this person has been allowed to do, never an assumption.
        MoneyIn.IsEnabled = App.Can("money.in");
        MoneyOut.IsEnabled = App.Can("money.out");
        // When exactly one direction is allowed, that button is checked, so the labels computed
        // next follow it.
        if (!App.Can("money.out") && App.Can("money.in")) MoneyIn.IsChecked = true;
        if (!App.Can("money.in") && App.Can("money.out")) MoneyOut.IsChecked = true;

        bool incoming = Direction == MoneyDirection.MoneyIn;
        ModeLabel.Text = incoming ? "RECEIVED AS" : "PAID BY";
        FooterHint.Text = incoming
            ? "FOR MONEY THAT DID NOT COME OFF A BILL — RENT, SCRAP, INTEREST. A CUSTOMER PAYING FOR GOODS IS A BILL, NOT AN ENTRY HERE."
            : "EXPENSES COME OFF THE DAY'S TAKINGS ON THE REPORTS SCREEN.";

        Draw();
    }

    private void DirectionChanged(object sender, RoutedEventArgs e)
    {
        // This handler can fire while the XAML is still loading, before CategoryBox is assigned;
        // without the check Refresh would touch a null control.
        if (CategoryBox is null) return;
        Refresh();
    }

    private (DateTime From, DateTime Until) Range()
    {
        var today = DateTime.Now;
        // Last month and this month both come from ReportRepository.Month. This year runs from the
        // first of January up to the first of January of the next year. With neither button
        // checked, the current month is used.
        if (LastMonth.IsChecked == true) return ReportRepository.Month(today.AddMonths(-1));
        if (ThisYear.IsChecked == true)
        {
            var start = new DateTime(today.Year, 1, 1);
            return (start, start.AddYears(1));
        }
        return ReportRepository.Month(today);
    }

    private void RangeChanged(object sender, RoutedEventArgs e)
    {
        // Same guard as DirectionChanged: range buttons can raise this before Grid exists.
        if (Grid is null) return;
        Draw();
    }

    private void Draw()
    {
        var (from, until) = Range();
        var rows = _expenses.Between(from, until);

        // Every column is turned into text here, so the grid only shows strings; N2 uses the
        // current culture, so 1250.5 shows as ₹1,250.50 under an English culture.
        Grid.ItemsSource = rows.Select(r =>
            new ExpenseGridRow(
                r.Expense.OccurredAt.ToString("dd MMM yyyy"),
                r.Expense.Direction == MoneyDirection.MoneyIn ? "In" : "Out",
                r.CategoryName,
                r.Expense.Note,
                $"₹{r.Expense.Amount:N2}")).ToList();

        // Example: out 500 and 200, in 300 gives spent 700, came 300, net -400, shown as ₹700.00
        // OUT · ₹300.00 IN · ₹400.00 MORE OUT ACROSS 3 ENTRIES. With nothing in, the shorter
        // out-only wording is used, and a net of exactly zero reads MORE IN.
        double spent = rows.Where(r => r.Expense.Direction == MoneyDirection.MoneyOut).Sum(r => r.Expense.Amount);
        double came = rows.Where(r => r.Expense.Direction == MoneyDirection.MoneyIn).Sum(r => r.Expense.Amount);
        double net = came - spent;

        TotalText.Text = rows.Count == 0
            ? "NOTHING WRITTEN DOWN FOR THIS PERIOD"
            : came == 0
                ? $"₹{spent:N2} OUT ACROSS {rows.Count} {(rows.Count == 1 ? "ENTRY" : "ENTRIES")}"
                : $"₹{spent:N2} OUT · ₹{came:N2} IN · ₹{Math.Abs(net):N2} {(net < 0 ? "MORE OUT" : "MORE IN")} ACROSS {rows.Count} ENTRIES";
    }

    private void Save(object sender, RoutedEventArgs e)
    {
        // Any earlier message is cleared first, so whatever shows after this click belongs to this
        // attempt.
        Hide();

        // Age-locked here too, not only at login — a user already in the app must not be able to keep writing.
        if (!App.CanBill)
        {
            Say("Your plan has ended. Renew on valvidor.com to start billing again — everything already here stays where it is.");
            return;
        }

        // Invariant culture with NumberStyles.Any takes a point as the decimal mark and commas as
        // group separators, so 1,250.50 reads as 1250.5; zero, negatives and unparsable text are
        // all turned away.
        if (!double.TryParse(AmountBox.Text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double amount) || amount <= 0)
        {
            Say("Type how much it was.");
            AmountBox.Focus();
            return;
        }

        // Index 0, no selection (-1) and any index past 3 all fall to Cash, so the order of
        // ModeBox's items must match this switch.
        var mode = ModeBox.SelectedIndex switch
        {
            1 => PaymentMode.Upi,
            2 => PaymentMode.Card,
            3 => PaymentMode.Bank,
            _ => PaymentMode.Cash,
        };

        // The category Id is null when nothing is selected, as with an empty category list; the
        // direction is read from the buttons at the moment of saving.
        _expenses.Create(amount, (CategoryBox.SelectedItem as Category)?.Id, mode, NoteBox.Text.Trim(), direction: Direction);
        // Reached only after Create returns, so an entry turned away above never triggers a sync
        // nudge.
        App.Sync.Nudge();

        AmountBox.Clear();
        NoteBox.Clear();
        AmountBox.Focus();
        // Refresh rather than Draw, so the category list and its selection are rebuilt along with
        // the grid and totals.
        Refresh();
    }

    private void Say(string message)
    {
        // A message stays visible until the next Hide, which Save calls at its start.
        SaidText.Text = message;
        SaidBox.Visibility = Visibility.Visible;
    }

    private void Hide() => SaidBox.Visibility = Visibility.Collapsed;
}

/// <summary>One expense, laid out for the grid. A record on purpose — it is only ever read back, never edited.</summary>
public sealed record ExpenseGridRow(string When, string Direction, string Category, string Note, string Amount);
