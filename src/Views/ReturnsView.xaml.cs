/*
 * Drives one returns screen that handles both customer returns and returns to a supplier,
 * switching all wording through two ReturnWords sets picked by the direction radio. Refresh loads
 * the returnable documents, rebuilds the settlement choices and clears any chosen bill. Picking a
 * document fills the grid with drafts for its lines that still have goods available. Cell edits
 * and settlement changes go through Retotal, which works out the totals and decides whether Save
 * is allowed. Save sends the lines with a quantity to the repository and then reloads, while the
 * _loading flag stops list changes made during a reload from being handled as user choices.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxroVio.Data;

namespace IxroVio.Views;

/// <summary>
/// Goods coming back in either direction -- a customer's return and a return
/// to a supplier -- as one piece of work, because that is how the desk sees it.
///
/// Finding the bill is the whole job. A return does not book a fresh sale at
/// a fresh rate, it comes off the bill it left on, so the rates have to be the
/// ones the customer was charged. So the screen opens on the documents that
/// still have goods outstanding, lets the owner pick one, and fills that bill's
/// own untaken lines. After that the work per line is small: how many are
/// coming back, why, and whether they are fit to sell.
/// </summary>
public partial class ReturnsView : UserControl, IRefreshable
{
    private readonly ReturnRepository _returns = new(App.Db);
    private readonly ObservableCollection<ReturnDraft> _lines = new();
    /// <summary>
    /// The bill being worked on. It is null until DocChosen sets it and is cleared by every
    /// Refresh, and both Retotal and Save check it.
    /// </summary>
    private ReturnableDoc? _doc;
    /// <summary>
    /// Holds the documents from the last load, so ShowDocs can filter them in memory as the user
    /// types without going back to the repository.
    /// </summary>
    private List<ReturnableDoc> _docs = new();
    /// <summary>
    /// Starts as the first option of the current wording and is replaced whenever a settlement
    /// radio is checked.
    /// </summary>
    private ReturnSettlement _settlement;
    /// <summary>
    /// True only inside Refresh, so that clearing the search box and replacing the list's items do
    /// not re-enter SearchChanged or DocChosen.
    /// </summary>
    private bool _loading;

    public ReturnsView()
    {
        InitializeComponent();
        // The grid is bound once to this collection, so later code clears and refills it rather
        // than replacing it.
        LineGrid.ItemsSource = _lines;
        Refresh();
    }

    /// <summary>
    /// Any state other than true, including unchecked or indeterminate, counts as a customer
    /// return.
    /// </summary>
    private ReturnDirection Direction =>
        ToSupplier.IsChecked == true ? ReturnDirection.ToSupplier : ReturnDirection.FromCustomer;

    private ReturnWords Words => Direction == ReturnDirection.ToSupplier ? Supplier : Customer;

    public void Refresh()
    {
        _loading = true;
        try
        {
            var w = Words;
            Heading.Text = w.Title;
            // The TextChanged this raises is ignored because of _loading; the list is filled below
            // with an empty filter instead.
            SearchBox.Text = string.Empty;

            PickLabel.Text = w.Pick;
            SearchHint.Text = w.Placeholder.ToUpperInvariant();
            SettleLabel.Text = w.SettleLabel;
            ValueLabel.Text = w.ValueLabel;
            SaveButton.Content = w.Save;
            WentColumn.Header = w.Went;
            RestockColumn.Header = w.RestockColumn;
            FooterHint.Text = w.Footer;

            ReasonColumn.ItemsSource = w.Reasons;

            // Settlements are rebuilt before Retotal runs, because Retotal reads _settlement.
            BuildSettlements(w);
            _docs = _returns.Returnable(Direction, 40);
            ShowDocs(string.Empty);

            // Replacing the list's items can fire DocChosen while _loading is true, which is
            // ignored, so the chosen bill and drafts are cleared here instead.
            _doc = null;
            _lines.Clear();
            LinesHeader.Text = string.Empty;
            Retotal();
        }
        finally { _loading = false; }
    }

    private void BuildSettlements(ReturnWords words)
    {
        SettlePanel.Children.Clear();
        // The first entry is the default, which is Cash for customers and OffBalance for
        // suppliers. The list must hold at least one entry.
        _settlement = words.Settlements[0].Settlement;

        foreach (var (kind, label, note) in words.Settlements)
        {
            var radio = new RadioButton
            {
                Content = label,
                IsChecked = kind == _settlement,
                Margin = new Thickness(0, 0, 0, 2),
                Foreground = (Brush)FindResource("Ink"),
                Tag = kind,
            };
            // Checked fires only for the radio being selected. Radios sharing a panel uncheck each
            // other, so the others need no handler.
            radio.Checked += (_, _) =>
            {
                _settlement = (ReturnSettlement)radio.Tag!;
                Retotal();
            };
            SettlePanel.Children.Add(radio);

            // The note is indented by 20 so it sits under its radio's label rather than under the
            // button.
            SettlePanel.Children.Add(new TextBlock
            {
                Text = note,
                FontSize = 11.5,
                Margin = new Thickness(20, 0, 0, 9),
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("Ink60"),
            });
        }
    }

    private void ShowDocs(string needle)
    {
        // Documents with nothing left to return are hidden whatever the search says. A match can
        // be on the document number, the party or any line's item name, ignoring case.
        needle = needle.Trim();
        DocList.ItemsSource = _docs
            .Where(d => d.Returnable > 0.0001)
            .Where(d => needle.Length == 0
                || d.No.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || d.Party.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || d.Lines.Any(l => l.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    private void DirectionChanged(object sender, RoutedEventArgs e)
    {
        // This one handler is wired on both radio buttons, and RadioButton.Checked
        // fires for whichever of them is checked as the layout is built -- before
        // the list, or anything else, exists.
        if (!IsLoaded && _lines.Count == 0 && DocList == null) return;
        // Once the screen exists, switching direction reloads everything and drops the chosen bill
        // along with its drafts.
        if (DocList == null) return;
        Refresh();
    }

    private void SearchChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading || DocList == null) return;
        ShowDocs(SearchBox.Text);
    }

    private void DocChosen(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // This is null when the selection is cleared, for example when the list is replaced, which
        // leaves the grid empty and the header blank.
        _doc = DocList.SelectedItem as ReturnableDoc;
        _lines.Clear();
        LinesHeader.Text = _doc == null ? string.Empty : Words.LinesHeader.ToUpperInvariant() + " — " + _doc.No;
        // Each draft copies the bill's own rate, tax, batch and godown, so the return is valued at
        // what was charged. AlreadyBack records how much earlier returns took.
        if (_doc != null)
            foreach (var l in _doc.Lines.Where(l => l.Available > 0.0001))
                _lines.Add(new ReturnDraft
                {
                    ProductId = l.ProductId,
                    Name = l.Name,
                    Went = l.Qty,
                    Rate = l.Rate,
                    AlreadyBack = l.Returned,
                    TaxAmount = l.TaxAmount,
                    BatchId = l.BatchId,
                    GodownId = l.GodownId,
                });
        Retotal();
    }

    private void LineEdited(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Commit the cell before working out the totals, or `Coming` is still
        // the old number and the figure under the button lags one keystroke.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // A scrap reason forces Restock off on every line, not just the edited one, so the box
            // cannot stay ticked for faulty or damaged goods.
            foreach (var l in _lines)
                if (Words.ScrapReasons.Contains(l.Reason)) l.Restock = false;
            Retotal();
        }));
    }

    private void Retotal()
    {
        double total = _lines.Sum(l => l.Total);
        double tax = _lines.Sum(l => l.Tax);
        double coming = _lines.Sum(l => l.Coming);

        ValueText.Text = $"₹{total:N2}";
        // The tax line appears only above 0.004, so a tax of 0.003 shows nothing.
        TaxText.Text = tax > 0.004
            ? $"INCLUDES ₹{tax:N2} OF TAX, AT WHAT THE BILL ACTUALLY CHARGED"
            : string.Empty;

        double open = _doc?.Open ?? 0;
        // Settling off the balance is blocked when the bill has nothing open. For example, with a
        // fully paid bill (Open 0) and "Off their khata" chosen, the note appears and Save stays
        // disabled.
        bool offBalance = _settlement == ReturnSettlement.OffBalance && open <= 0.004;
        OwedBox.Visibility = offBalance ? Visibility.Visible : Visibility.Collapsed;
        OwedText.Text = Words.UnpaidNote
            + " Nothing is outstanding on this one, so pick another way to settle it.";

        // Saving needs a chosen bill, a total quantity coming back above 0.0001, and no blocked
        // off-balance case.
        SaveButton.IsEnabled = _doc != null && coming > 0.0001 && !offBalance;
        // Every retotal hides the last message, so editing after a save clears the confirmation.
        SaidBox.Visibility = Visibility.Collapsed;
    }

    private void Save(object sender, RoutedEventArgs e)
    {
        if (_doc == null) return;

        // The permission checked depends on the direction and is checked only when saving, not
        // when the screen loads.
        string cap = Direction == ReturnDirection.ToSupplier ? "purchasereturn.manage" : "salereturn.manage";
        if (!App.Can(cap)) { Say("This login is not set up to take returns. The shop owner can turn it on.", false); return; }

        // Lines with no quantity are dropped, and a blank reason is saved as "Returned".
        var lines = _lines.Where(l => l.Coming > 0.0001)
            .Select(l => new ReturnLine(
                l.ProductId,
                l.Name,
                l.Coming,
                l.Rate,
                l.Reason.Length == 0 ? "Returned" : l.Reason,
                l.Restock,
                l.BatchId,
                l.GodownId))
            .ToList();
        if (lines.Count == 0)
        {
            Say("Type how many are coming back, on at least one line.", false);
            return;
        }

        try
        {
            _returns.Save(Direction, _doc, _doc.PartyId, lines, _settlement);
        }
        catch (Exception ex)
        {
            // On failure nothing is reloaded, so the drafts stay on screen for another try.
            Say("That did not save: " + ex.Message, false);
            return;
        }
        App.Sync.Nudge();

        // The total and bill number are captured here because Refresh sets _doc to null.
        var total = lines.Sum(l => l.Total);
        var billNo = _doc.No;

        // Reload before reporting, so the note just written is not offered up
        // for a second return an instant later.
        Refresh();
        // Say comes after Refresh because Refresh's Retotal hides the message box.
        Say(Direction == ReturnDirection.ToSupplier
            ? $"₹{total:N2} going back to the supplier on {billNo}."
            : $"₹{total:N2} taken back off {billNo}.", true);
    }

    private void Say(string message, bool ok)
    {
        SaidText.Text = message;
        // The "Good" and "Stamp" brush pairs must exist as resources, since FindResource is used
        // for both text and background.
        SaidText.Foreground = (Brush)FindResource(ok ? "Good" : "Stamp");
        SaidBox.Background = (Brush)FindResource(ok ? "GoodSoft" : "StampSoft");
        SaidBox.Visibility = Visibility.Visible;
    }

    // ── the two ways of saying the same thing ────────────────────────────────

    private static readonly ReturnWords Customer = new(
        Title: "↩  Customer return",
        Placeholder: "Bill number, customer or item…",
        Pick: "PICK THE BILL IT CAME OFF",
        Went: "sold",
        ValueLabel: "What is coming back",
        LinesHeader: "TO GIVE BACK",
        Save: "Save the credit note",
        RestockColumn: "Back in stock",
        Reasons: new[] { "Changed their mind", "Wrong item given", "Did not fit", "Faulty", "Damaged", "Expired" },
        ScrapReasons: new[] { "Faulty", "Damaged", "Expired" },
        SettleLabel: "HOW DOES THE CUSTOMER GET IT BACK",
        Settlements: new (ReturnSettlement, string, string)[]
        {
            (ReturnSettlement.Cash, "Cash back", "Handed over from the drawer."),
            (ReturnSettlement.Bank, "Send on UPI", "Goes out of the bank, not the drawer."),
            (ReturnSettlement.OffBalance, "Off their khata", "Nothing changes hands now."),
            (ReturnSettlement.None, "Credit note", "They spend it on a future bill."),
        },
        UnpaidNote: "Handing money over while the customer still owes you is a muddle.",
        Footer: "A RETURN GOES BACK ON THE BILL IT CAME OFF, SO THE RATE IS WHAT YOU ACTUALLY CHARGED — NOT TODAY'S PRICE.");

    /// <summary>
    /// OffBalance is listed first here, so a supplier return defaults to coming off what is owed.
    /// </summary>
    private static readonly ReturnWords Supplier = new(
        Title: "↩  Supplier return",
        Placeholder: "Supplier bill, supplier or item…",
        Pick: "PICK THE LOAD IT CAME IN ON",
        Went: "came in",
        ValueLabel: "What is going back",
        LinesHeader: "TO CLAIM BACK",
        Save: "Save the debit note",
        RestockColumn: "Comes out of stock",
        Reasons: new[] { "Damaged in transit", "Wrong item sent", "Short expiry", "Not selling", "Rate dispute" },
        ScrapReasons: new[] { "Damaged in transit", "Short expiry" },
        SettleLabel: "HOW DOES THE SUPPLIER SQUARE IT",
        Settlements: new (ReturnSettlement, string, string)[]
        {
            (ReturnSettlement.OffBalance, "Off what you owe", "Their khata comes down by this much."),
            (ReturnSettlement.Cash, "Money back", "Comes into the drawer."),
            (ReturnSettlement.Bank, "Into the bank", "Comes into the account, not the drawer."),
            (ReturnSettlement.None, "Replacement coming", "No money moves — the stock returns on a fresh load."),
        },
        UnpaidNote: "Asking for money back while you still owe them is a muddle.",
        Footer: "GOODS GOING BACK COME OFF THE SHELF. UNTICK THE LAST COLUMN IF YOU ALREADY WROTE THEM OFF WHEN THEY ARRIVED DAMAGED.");
}
