/*
 * Runs a three-step stock-in screen for goods bought in: pick the supplier or mark a cash
 * purchase, build the load by search, scan or file import, then set the payment and save. The load
 * lives in an observable collection bound to the grid. Any change to it, to the supplier or to the
 * payment fields goes through Recalculate, which redraws the totals, the folded step summaries and
 * the checklist, and decides whether saving is allowed. Product and balance data are cached by
 * Refresh and must be reloaded after anything is created, so that the new row can be found.
 * Suppliers and items that are not on file yet are created inline from side panels, each of which
 * warns about a likely duplicate first.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services;
using IxroVio.Services.Scanning;
using Microsoft.Win32;
using static IxroVio.Views.VisualTree;

namespace IxroVio.Views;

public partial class PurchasesView : UserControl, IRefreshable
{
    /// <summary>
    /// The repositories all share App.Db. Each is created once per view and reused by every handler
    /// below.
    /// </summary>
    private readonly ProductRepository _products = new(App.Db);
    private readonly PurchaseRepository _purchases = new(App.Db);
    private readonly PartyRepository _parties = new(App.Db);
    private readonly GodownRepository _godowns = new(App.Db);
    /// <summary>
    /// The lines of the load being entered. The grid binds to this collection directly, and every
    /// add, remove or clear raises CollectionChanged, which the constructor wires to Recalculate.
    /// </summary>
    private readonly ObservableCollection<StockInLine> _lines = new();
    /// <summary>
    /// Watches keystrokes under this view and raises Scanned with a finished code. Handlers set
    /// Handled once they have used the code.
    /// </summary>
    private readonly ScanCatcher _scanner = new();

    /// <summary>
    /// Cache of every product with its stock, filled by Refresh and CreateFromImportRow. Search,
    /// scan, duplicate checks and import matching all read from it, so a product created without
    /// reloading it cannot be found.
    /// </summary>
    private List<ProductWithStock> _all = new();
    /// <summary>
    /// Amount owed to each party, keyed by party id. It is read with TryGetValue, so a party
    /// missing from it shows as owing 0.
    /// </summary>
    private Dictionary<int, double> _payables = new();

    // Supplier chosen for this load.
    private Party? _supplier;
    /// <summary>
    /// Kept exclusive with _supplier: every place that sets one clears the other, so at most one of
    /// the two is set and Recalculate can treat either as having a supplier.
    /// </summary>
    private bool _cashPurchase;

    // 1 = supplier, 2 = items, 3 = payment.
    private int _step = 1;

    public PurchasesView()
    {
        // Named elements are only assigned by InitializeComponent, so every line below that
        // touches the grid, columns or boxes has to come after it.
        InitializeComponent();

        LineGrid.ItemsSource = _lines;

        // Batch and expiry columns share one flag, so they are shown or hidden together.
        bool batches = App.Db.GetFlag("batch_tracking_v1");
        BatchColumn.Visibility = batches ? Visibility.Visible : Visibility.Collapsed;
        ExpiryColumn.Visibility = batches ? Visibility.Visible : Visibility.Collapsed;
        TaxColumn.Visibility = App.Db.GetFlag("tax_on_v1") ? Visibility.Visible : Visibility.Collapsed;

        // Written in the same dd/MM/yyyy shape that ParseBillDate tries first, so an untouched
        // date box parses back to today.
        BillDateBox.Text = DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

        // Changing Qty or Rate on an existing line does not raise this event, which is why Add,
        // LineEdited and Import also call Recalculate or SetStep themselves.
        _lines.CollectionChanged += (_, _) => Recalculate();
        SupplierBox.GotFocus += (_, _) => RefreshSupplierDropdown();

        LoadGodowns();
        // Refresh fills _all and _payables before SetStep runs Recalculate, so the first drawing
        // already has product and balance data.
        Refresh();
        SetStep(1);

        // Opening the screen starts the supplier search — the order of the steps follows the
        // order the work happens in. Deferred to Loaded so every bound element exists.
        Loaded += (_, _) => SupplierBox.Focus();

        // A code that is not on the shelf is not necessarily bad input — a supplier's load is
        // the one place a code can arrive before the item does. So it opens the add-item panel
        // with the code filled in.
        _scanner.Scanned += (_, e) =>
        {
            // The lookup goes through the repository rather than _all, so a code is judged unknown
            // only when no stored product carries it.
            var existing = _products.ByBarcode(e.Code);
            if (existing == null)
            {
                OpenNewItemPanel(e.Code, looksLikeBarcode: true);
                e.Handled = true;
                return;
            }
            var row = _all.FirstOrDefault(p => p.Product.Id == existing.Id);
            // A product the repository knows but that is missing from the cached list is passed
            // over, and the event is left unhandled.
            if (row == null) return;
            Add(row);
            e.Handled = true;
        };
        // Wiring the handler before Watch means no scan can arrive with nobody listening.
        _scanner.Watch(this);
    }

    public void Refresh()
    {
        // Reloaded on every refresh so stock figures and newly created products show up in search.
        _all = _products.ListAll();
        _payables = _parties.PayableBalances().ToDictionary(pb => pb.Party.Id, pb => pb.Balance);
        LoadGodowns();
        Recalculate();
        ShowRecent();
    }

    private void LoadGodowns()
    {
        // With the godown flag off the list is empty, the selection becomes null and the purchase
        // is saved with no godown id.
        var godowns = App.Db.GetFlag("desktop_godown_enabled_v1") ? _godowns.ListActive() : new List<Godown>();
        // The previous choice is remembered by id, because ListActive returns new objects that
        // would never compare equal to the old ones.
        int? chosen = (GodownBox.SelectedItem as Godown)?.Id;
        GodownBox.ItemsSource = godowns;
        GodownBox.SelectedItem = godowns.FirstOrDefault(g => g.Id == chosen) ?? godowns.FirstOrDefault();
        // With exactly one active godown, that godown is selected but the picker stays hidden, so
        // the choice is made silently.
        GodownPanel.Visibility = godowns.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowRecent()
    {
        // The last few bills of the past month.
        DateTime from = DateTime.Now.Date.AddDays(-30);
        // The upper bound is midnight tomorrow, so bills from today are included. Example: on the
        // 15th the window runs from midnight on the 15th of the previous month up to midnight on
        // the 16th.
        DateTime to = DateTime.Now.Date.AddDays(1);
        // The six kept are the first six in the order Between returns them.
        List<PurchaseRow> bills = _purchases.Between(from, to).Take(6).ToList();

        RecentList.ItemsSource = bills.Select(p => new BillRow(
            $"{p.OccurredAt:dd MMM} · {(p.Supplier.Length > 0 ? p.Supplier : "No supplier")}"
            + (p.BillNo.Length > 0 ? " · " + p.BillNo : ""),
            $"₹{p.Total:N2}" + (p.Due > 0.004 ? $"  ({p.Due:N0} due)" : ""))).ToList();
        // The 0.004 threshold treats a due amount below half a paisa as settled rather than
        // showing "0 due".
        RecentEmpty.Visibility = bills.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ----- Steps -----

    private void SetStep(int n)
    {
        // Recalculate reads _step to decide which cards fold into pills, so the field is set
        // before anything is redrawn.
        _step = n;

        Body1.Visibility = n == 1 ? Visibility.Visible : Visibility.Collapsed;
        Body2.Visibility = n == 2 ? Visibility.Visible : Visibility.Collapsed;
        Body3.Visibility = n == 3 ? Visibility.Visible : Visibility.Collapsed;

        // Each indicator compares its own number with the current step. Going back to step 1
        // therefore draws steps 2 and 3 as not reached, even when items are already on the load.
        SetStepVisual(Step1Circle, Step1Num, Step1Label, 1, n);
        SetStepVisual(Step2Circle, Step2Num, Step2Label, 2, n);
        SetStepVisual(Step3Circle, Step3Num, Step3Label, 3, n);

        NowHint.Text = n switch
        {
            1 => "Start by telling us who you bought from.",
            2 => "Now scan or type each item that came in the load.",
            _ => "Last bit — tell us how you paid them.",
        };

        // Focus is deferred to a dispatcher tick because the body has only just been made visible
        // and is not focusable until layout has run.
        if (n == 2)
            Dispatcher.BeginInvoke(() => SearchBox.Focus());
        if (n == 1)
            Dispatcher.BeginInvoke(() => SupplierBox.Focus());

        // Runs last so the pills reflect the step just entered: the card now open shows its full
        // body instead of a summary.
        Recalculate();
    }

    private void SetStepVisual(Border circle, TextBlock num, TextBlock label, int i, int current)
    {
        // Current step: filled circle with its number. Earlier step: green tick. Later step:
        // outlined circle with muted text.
        if (i == current)
        {
            circle.Background = (Brush)FindResource("Ledger");
            circle.BorderBrush = (Brush)FindResource("Ledger");
            num.Text = i.ToString();
            num.Foreground = Brushes.White;
            label.Foreground = (Brush)FindResource("Ink");
        }
        else if (i < current)
        {
            circle.Background = (Brush)FindResource("GoodSoft");
            circle.BorderBrush = (Brush)FindResource("Good");
            num.Text = "✓";
            num.Foreground = (Brush)FindResource("Good");
            label.Foreground = (Brush)FindResource("Good");
        }
        else
        {
            circle.Background = Brushes.Transparent;
            circle.BorderBrush = (Brush)FindResource("Line");
            num.Text = i.ToString();
            num.Foreground = (Brush)FindResource("Ink40");
            label.Foreground = (Brush)FindResource("Ink40");
        }
    }

    // Called by the shell's ctrl+F. Jumps back to the items step — wherever the user
    // currently is in the flow, they want to find an item to put on the load — then focuses
    // the search box. Deferred to a dispatcher tick so the step actually becomes visible
    // (and therefore focusable) first.
    public void FocusSearchShortcut()
    {
        // SetStep already queues a focus for step 2; the extra queued focus lands on the same box.
        SetStep(2);
        Dispatcher.BeginInvoke(() => SearchBox.Focus());
    }

    // Clicking a card's header, or the little "Edit" link, jumps back — so correcting the
    // supplier later never means remembering which button to press.
    private void JumpStep(object sender, RoutedEventArgs e)
    {
        // The Tag holds the step number as a string. A missing or non-numeric tag does nothing,
        // and any number the tag names is used without the item check that GoStep3 makes.
        if (sender is FrameworkElement el && el.Tag is string tag && int.TryParse(tag, out int n))
            SetStep(n);
    }

    private void HeaderClicked(object sender, MouseButtonEventArgs e)
    {
        // Same Tag rule as JumpStep, for clicks on a card header.
        if (sender is FrameworkElement el && el.Tag is string tag && int.TryParse(tag, out int n))
            SetStep(n);
    }

    // ----- Step 1: the supplier -----

    private void GoStep2(object sender, RoutedEventArgs e) => SetStep(2);
    /// <summary>
    /// Only step 3 is guarded here. Step 2 can always be entered, even with no supplier, because
    /// the checklist in Recalculate reports what is still missing.
    /// </summary>
    private void GoStep3(object sender, RoutedEventArgs e)
    {
        // An empty load cannot reach payment from this button; the message tells the user why
        // nothing happened.
        if (_lines.Count == 0) { Say("Add at least one item first."); return; }
        SetStep(3);
    }
    private void BackStep1(object sender, RoutedEventArgs e) => SetStep(1);
    private void BackStep2(object sender, RoutedEventArgs e) => SetStep(2);

    /// <summary>
    /// What the dropdown offers for what has been typed: parties who are not customers, their
    /// owing figure, and a first row with the same text pre-filled as a new one.
    /// </summary>
    private List<SupplierMatch> SupplierMatches(string text)
    {
        // A blank or whitespace-only entry gives no rows, which hides the dropdown in
        // RefreshSupplierDropdown.
        string q = text.Trim();
        if (q.Length == 0) return new();

        // Matching runs against name and phone joined by a space, so typing part of a phone number
        // also finds the party. Any kind other than Customer is offered. At most 8 parties are
        // kept.
        var suppliers = _parties.All()
            .Where(p => !p.IsArchived && p.Kind != PartyKind.Customer)
            .Where(p => (p.Name + " " + p.Phone).Contains(q, StringComparison.OrdinalIgnoreCase))
            .Take(8).ToList();

        var rows = suppliers.Select(p =>
        {
            // A party with no entry in _payables keeps owed at 0 and shows no owing text.
            _payables.TryGetValue(p.Id, out double owed);
            return new SupplierMatch(
                Initials(p.Name),
                p.Name,
                p.Phone.Length > 0 ? p.Phone : "No phone on file",
                owed > 0.004 ? $"₹{owed:N0} owed" : "",
                p,
                null);
        }).ToList();

        // The add-new row goes first unless a listed party has exactly the typed name, ignoring
        // case. Example: typing "Fresh" while "Fresh Farms" exists lists the add row above "Fresh
        // Farms", so Enter creates "Fresh" instead of picking the existing party.
        if (!suppliers.Any(p => string.Equals(p.Name, q, StringComparison.OrdinalIgnoreCase)))
            rows.Insert(0, new SupplierMatch("+", $"Add \"{q}\" as a new supplier",
                "Not in your list — create it now", "", null, q));

        return rows;
    }

    /// <summary>
    /// Takes the first letter of up to two words, upper-cased. Example: "green valley traders"
    /// gives "GV". A name with no words, such as an empty one, gives "?".
    /// </summary>
    private static string Initials(string name)
    {
        var letters = name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                          .Take(2).Select(p => char.ToUpperInvariant(p[0]));
        string s = string.Concat(letters);
        return s.Length == 0 ? "?" : s;
    }

    private void SupplierChanged(object sender, TextChangedEventArgs e) => RefreshSupplierDropdown();

    private void RefreshSupplierDropdown()
    {
        // The placeholder hint is visible only while the box is truly empty; spaces alone hide it.
        SupplierHint.Visibility = SupplierBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var rows = SupplierMatches(SupplierBox.Text);
        SupplierList.ItemsSource = rows;
        SupplierDropBox.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Pre-selecting the first row lets Enter in the text box pick it without touching the
        // list.
        if (rows.Count > 0) SupplierList.SelectedIndex = 0;
    }

    private void SupplierKeyDown(object sender, KeyEventArgs e)
    {
        // Down hands keyboard focus to the list so the arrow keys move through the matches.
        if (e.Key == Key.Down && SupplierList.Items.Count > 0)
        {
            SupplierList.Focus();
            SupplierList.SelectedIndex = 0;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // The dropdown is collapsed after a pick, so it is rebuilt first; otherwise Enter
            // would act on a stale selection.
            if (SupplierDropBox.Visibility != Visibility.Visible) RefreshSupplierDropdown();
            if (SupplierList.SelectedItem is SupplierMatch m) PickSupplier(m);
            // Enter is swallowed even when nothing is selected, so it never reaches other key
            // handlers further up.
            e.Handled = true;
        }
    }

    private void SupplierListKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter from inside the list behaves the same as Enter in the text box.
        if (SupplierList.SelectedItem is SupplierMatch m) PickSupplier(m);
        e.Handled = true;
    }

    private void SupplierPickClicked(object sender, MouseButtonEventArgs e)
    {
        // Clicks that land on the list but not on a row, such as blank space or the scrollbar, are
        // ignored so they cannot pick whatever row was selected before.
        if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) == null) return;
        if (SupplierList.SelectedItem is SupplierMatch m) PickSupplier(m);
    }

    private void PickSupplier(SupplierMatch m)
    {
        SupplierDropBox.Visibility = Visibility.Collapsed;
        // A non-null NewName marks the add-new row; that row has no party, and the typed text goes
        // to the add panel instead.
        if (m.NewName != null)
        {
            OpenSupplierAdd(m.NewName);
            return;
        }
        _supplier = m.Party;
        // Choosing a real supplier cancels any earlier cash-purchase choice.
        _cashPurchase = false;
        DrawSupplier();
        Recalculate();
    }

    private void DrawSupplier()
    {
        // Either a supplier or the cash flag counts as chosen, and both lead to the chosen card.
        bool chosen = _supplier != null || _cashPurchase;
        if (!chosen)
        {
            SupplierChosen.Visibility = Visibility.Collapsed;
            // With nothing chosen, the search row stays hidden while the add panel is open, so the
            // two are never shown together.
            SupplierSearchRow.Visibility = SupplierAddPanel.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
            return;
        }

        SupplierSearchRow.Visibility = Visibility.Collapsed;
        SupplierChosen.Visibility = Visibility.Visible;

        if (_cashPurchase)
        {
            SupplierAvatar.Text = "₹";
            SupplierChosenName.Text = "Cash purchase";
            SupplierChosenSub.Text = "No supplier account — nothing will be owed";
            return;
        }

        // The bang is safe here because the early returns above leave this point only when
        // _supplier is set.
        var s = _supplier!;
        SupplierAvatar.Text = Initials(s.Name);
        SupplierChosenName.Text = s.Name;
        // The owed figure comes from _payables as it was at the last Refresh.
        _payables.TryGetValue(s.Id, out double owed);
        SupplierChosenSub.Text = (s.Phone.Length > 0 ? s.Phone + " · " : "")
            + (owed > 0.004 ? $"₹{owed:N0} still owed" : "Nothing owed");
    }

    private void ClearSupplier(object sender, RoutedEventArgs e)
    {
        _supplier = null;
        _cashPurchase = false;
        // Clearing the text raises SupplierChanged, which rebuilds the dropdown; an empty query
        // gives no rows, so it closes.
        SupplierBox.Clear();
        DrawSupplier();
        Recalculate();
        SupplierBox.Focus();
    }

    private void MarkCash(object sender, RoutedEventArgs e)
    {
        _cashPurchase = true;
        _supplier = null;
        // Closing the add panel here keeps a cash purchase from leaving a half-filled new-supplier
        // form on screen.
        CloseSupplierAddCore();
        DrawSupplier();
        Recalculate();
    }

    // ----- Step 1b: a supplier who is not in the list yet -----

    private void NewSupplierClicked(object sender, RoutedEventArgs e)
        => OpenSupplierAdd(SupplierBox.Text.Trim());

    private void OpenSupplierAdd(string seed)
    {
        // Six or more digits anywhere in the text count as a phone number. Example: "98765 43210"
        // has 10 digits, so it goes into the phone box and the cursor goes to the name; "Fresh
        // Farms" goes into the name box and the cursor goes to the phone.
        bool looksLikePhone = seed.Count(char.IsDigit) >= 6;
        SupplierAddPanel.Visibility = Visibility.Visible;
        SupplierSearchRow.Visibility = Visibility.Collapsed;
        SupplierDropBox.Visibility = Visibility.Collapsed;
        SaName.Text = looksLikePhone ? "" : seed;
        SaPhone.Text = looksLikePhone ? seed : "";
        // Checked at once because the seed may already be a phone number that is on file.
        CheckSupplierDupe();
        Dispatcher.BeginInvoke(() => (looksLikePhone ? SaName : SaPhone).Focus());
    }

    private void CloseSupplierAdd(object sender, RoutedEventArgs e) => CloseSupplierAddCore();

    private void CloseSupplierAddCore()
    {
        SupplierAddPanel.Visibility = Visibility.Collapsed;
        SaWarnBox.Visibility = Visibility.Collapsed;
        // The search row comes back only when nothing is chosen; otherwise the chosen card stays
        // alone.
        if (_supplier == null && !_cashPurchase)
            SupplierSearchRow.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Drops every character that is not a digit. Example: "+91 98765-43210" gives "919876543210".
    /// </summary>
    private static string Digits(string text) => new(text.Where(char.IsDigit).ToArray());

    private Party? FindSupplierDupe()
    {
        // Phones are compared as bare digits, so spacing and dashes do not matter, but a country
        // prefix does: "919876543210" does not equal "9876543210".
        string phone = Digits(SaPhone.Text);
        // Fewer than 10 digits is treated as incomplete, so no warning appears while the number is
        // still being typed.
        if (phone.Length < 10) return null;
        // Every party that is not archived is checked, customers included, so a customer's number
        // is also reported.
        return _parties.All().FirstOrDefault(p => !p.IsArchived && Digits(p.Phone) == phone);
    }

    private void SaPhoneChanged(object sender, TextChangedEventArgs e) => CheckSupplierDupe();

    private void CheckSupplierDupe()
    {
        var hit = FindSupplierDupe();
        if (hit == null) { SaWarnBox.Visibility = Visibility.Collapsed; return; }
        SaWarnBox.Visibility = Visibility.Visible;
        _payables.TryGetValue(hit.Id, out double owed);
        SaWarnText.Text = hit.Name + " already has this number"
            + (owed > 0.004 ? $" · ₹{owed:N0} still owed" : "") + ".";
        SaUseDupeButton.Visibility = Visibility.Visible;
        // The matched party rides on the button's Tag for UseSupplierDupe to pick up.
        SaUseDupeButton.Tag = hit;
    }

    private void UseSupplierDupe(object sender, RoutedEventArgs e)
    {
        // A Tag left from an earlier warning can still hold a party; only a Party value is acted
        // on.
        if (SaUseDupeButton.Tag is not Party hit) return;
        _supplier = hit;
        _cashPurchase = false;
        CloseSupplierAddCore();
        DrawSupplier();
        Recalculate();
    }

    private void SaNameKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Handled is set before moving focus so Enter is not also treated as a default-button
        // press.
        e.Handled = true;
        SaPhone.Focus();
    }

    private void SaPhoneKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Enter in the phone box saves the panel, so a supplier can be added without the mouse.
        SaveSupplierAdd(sender, e);
    }

    private void SaveSupplierAdd(object sender, RoutedEventArgs e)
    {
        string name = SaName.Text.Trim();
        string phone = SaPhone.Text.Trim();
        // The phone is optional, but if one is given it must carry at least 10 digits.
        if (name.Length == 0) { WarnSupplier("Give the supplier a name."); SaName.Focus(); return; }
        if (phone.Length > 0 && Digits(phone).Length < 10)
        {
            WarnSupplier("That mobile number looks short — 10 digits expected."); SaPhone.Focus(); return;
        }
        // A phone already on file wins: the existing party is used even when the typed name
        // differs, and no new party is created.
        var hit = FindSupplierDupe();
        if (hit != null)
        {
            _supplier = hit;
        }
        else
        {
            int id = _parties.Create(name, PartyKind.Supplier, phone, "", "", null, 0d);
            // The new party is read back by id so _supplier holds the stored record rather than a
            // locally built object.
            _supplier = _parties.ById(id);
        }
        _cashPurchase = false;
        CloseSupplierAddCore();
        DrawSupplier();
        Recalculate();
        // The message tells the user which of the two outcomes happened.
        Say(hit != null
            ? "Using the existing supplier " + hit.Name + "."
            : name + " added — GST number and address later in Suppliers.");
    }

    // Shows a problem inside the add-supplier panel, without the "use this one" button.
    private void WarnSupplier(string message)
    {
        SaWarnBox.Visibility = Visibility.Visible;
        SaWarnText.Text = message;
        SaUseDupeButton.Visibility = Visibility.Collapsed;
    }

    // ----- Step 2: the items -----

    // A run of digits with nothing else is what a barcode scanner types.
    private static bool LooksLikeBarcode(string text) =>
        text.Length >= 6 && text.All(char.IsDigit);

    private void SearchChanged(object sender, TextChangedEventArgs e)
    {
        // The null check covers TextChanged firing while InitializeComponent is still building the
        // tree, before the hint element has been assigned.
        if (SearchHint != null)
            SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        string text = SearchBox.Text.Trim();
        if (text.Length == 0)
        {
            MatchBox.Visibility = Visibility.Collapsed;
            return;
        }

        // Archived products are left out of the list. A product matches by name fragment, ignoring
        // case, or by exact item number or barcode. At most 12 rows are shown, and the item number
        // is padded to two digits, so item 7 shows as "07".
        var matches = _all
            .Where(p => !p.Product.IsArchived)
            .Where(p => p.Product.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                        || p.Product.ItemNo.ToString() == text
                        || (p.Product.Barcode ?? string.Empty) == text)
            .Take(12)
            .Select(p => new Match(
                p.Product.ItemNo.ToString("00"),
                Glyphs.Drawable(p.Product.IconEmoji),
                p.Product.Name,
                p.Product.TrackStock ? $"{p.Stock:0.##} {p.Unit.Code} IN STOCK" : "PER " + p.Unit.Code.ToUpperInvariant(),
                p.Product.PurchasePrice > 0 ? $"₹{p.Product.PurchasePrice:0.##}" : "",
                p))
            .ToList();

        MatchList.ItemsSource = matches;
        MatchBox.Visibility = matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Pre-selecting the first match lets Enter in the search box add it.
        if (matches.Count > 0) MatchList.SelectedIndex = 0;
    }

    private void SearchKeyDown(object sender, KeyEventArgs e)
    {
        // Down moves focus into the match list so the arrow keys browse it.
        if (e.Key == Key.Down && MatchList.Items.Count > 0)
        {
            MatchList.Focus();
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Enter) return;

        string text = SearchBox.Text.Trim();
        // Enter on an empty box does nothing and is not marked handled.
        if (text.Length == 0) return;

        // An exact item number or barcode wins over whatever the list has highlighted.
        var row = _all.FirstOrDefault(p => p.Product.ItemNo.ToString() == text || (p.Product.Barcode ?? "") == text)
                  ?? (MatchList.SelectedItem as Match)?.Row;
        // When neither an exact code nor a highlighted match exists, the typed text becomes the
        // starting point for a new item, placed in the barcode box if it looks like one.
        if (row == null)
        {
            SearchBox.Clear();
            MatchBox.Visibility = Visibility.Collapsed;
            e.Handled = true;
            OpenNewItemPanel(text, LooksLikeBarcode(text));
            return;
        }
        // Add clears the box and refocuses it, ready for the next scan.
        Add(row);
        e.Handled = true;
    }

    private void MatchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Passes the key event, which is not a mouse event, so AddSelected skips its
        // click-position check.
        AddSelected(sender, e);
        e.Handled = true;
    }

    private void AddSelected(object sender, RoutedEventArgs e)
    {
        // Only mouse events are filtered: a click that is not on a row is ignored, while keyboard
        // calls always add the selected match.
        if (e is MouseButtonEventArgs mouse && FindAncestor<ListBoxItem>(mouse.OriginalSource as DependencyObject) == null)
            return;
        if (MatchList.SelectedItem is Match m) Add(m.Row);
    }

    private void Add(ProductWithStock? row, double qty = 1)
    {
        // Accepts null so callers can pass a lookup result straight through without checking it.
        if (row == null) return;
        // One line per product. Example: scanning the same barcode twice gives one line with Qty
        // 2, not two lines.
        var line = _lines.FirstOrDefault(l => l.Product.Id == row.Product.Id);
        if (line != null)
            line.Qty += qty;
        else
            _lines.Add(new StockInLine(row.Product, row.Unit) { Qty = qty });

        SearchBox.Clear();
        MatchBox.Visibility = Visibility.Collapsed;
        SearchBox.Focus();
        // Called explicitly because raising Qty on an existing line does not raise
        // CollectionChanged.
        Recalculate();
    }

    // ----- Step 2b: an item that is not in the catalogue yet -----

    private void NewItemClicked(object sender, RoutedEventArgs e)
        => OpenNewItemPanel(SearchBox.Text.Trim(), LooksLikeBarcode(SearchBox.Text.Trim()));

    private void OpenNewItemPanel(string text, bool looksLikeBarcode)
    {
        // The fields are filled from scratch each time, so values from an earlier attempt never
        // carry over.
        NewItemPanel.Visibility = Visibility.Visible;
        NiName.Text = looksLikeBarcode ? "" : text;
        NiBarcode.Text = looksLikeBarcode ? text : "";
        NiWhy.Text = looksLikeBarcode
            ? "That barcode is not in your catalogue — name it and it is saved forever."
            : "Name and cost is enough — it goes on the load straight away.";
        NiCost.Text = "";
        NiSalePrice.Text = "";
        NiMargin.Text = "";
        // Runs at once because a scanned barcode may already belong to a product that is not in
        // the shown list.
        CheckItemDupe();
        SearchBox.Clear();
        MatchBox.Visibility = Visibility.Collapsed;
        NewItemPanel.BringIntoView();
        // A barcode seed still needs a name, so the cursor goes there; a name seed goes straight
        // to the cost.
        Dispatcher.BeginInvoke(() => (looksLikeBarcode ? NiName : NiCost).Focus());
    }

    private void CloseNewItem(object sender, RoutedEventArgs e)
    {
        // The duplicate warning is hidden too, so it does not reappear stale the next time the
        // panel opens.
        NewItemPanel.Visibility = Visibility.Collapsed;
        NiWarnBox.Visibility = Visibility.Collapsed;
        SearchBox.Focus();
    }

    private void NiMarginChanged(object sender, TextChangedEventArgs e) => UpdateNiMargin();

    private void UpdateNiMargin()
    {
        // Guards against the TextChanged handlers firing during InitializeComponent, before the
        // margin text has been assigned.
        if (NiMargin == null) return;
        double? cost = Money(NiCost.Text);
        double? sale = Money(NiSalePrice.Text);
        // Both prices must parse and be above 0; otherwise the margin line is blanked.
        if (!(cost > 0) || !(sale > 0))
        {
            NiMargin.Text = "";
            return;
        }
        double profit = sale.Value - cost.Value;
        // The margin is profit over cost, rounded to a whole percent. Example: cost 80 and sale
        // 100 give profit 20 and "You make ₹20 per unit · 25% margin". Sale 70 gives "₹10 loss per
        // unit" in the warning colour.
        double pct = cost.Value == 0 ? 0 : Math.Round(profit / cost.Value * 100);
        NiMargin.Text = profit > 0
            ? $"You make ₹{profit:N0} per unit · {pct}% margin"
            : $"₹{Math.Abs(profit):N0} loss per unit";
        NiMargin.Foreground = (Brush)FindResource(profit > 0 ? "Ink60" : "Stamp");
    }

    private ProductWithStock? FindItemDupe()
    {
        // Barcode is checked first because it identifies a product exactly; the name is a
        // fallback.
        string barcode = NiBarcode.Text.Trim();
        if (barcode.Length > 0)
        {
            var byCode = _all.FirstOrDefault(p => (p.Product.Barcode ?? "") == barcode);
            if (byCode != null) return byCode;
        }
        string name = NiName.Text.Trim();
        if (name.Length == 0) return null;
        // The name has to equal a product name exactly, apart from case, so "Rice" does not flag
        // "Rice 5kg".
        return _all.FirstOrDefault(p => string.Equals(p.Product.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private void NiDupeChanged(object sender, TextChangedEventArgs e) => CheckItemDupe();

    private void CheckItemDupe()
    {
        var hit = FindItemDupe();
        if (hit == null) { NiWarnBox.Visibility = Visibility.Collapsed; return; }
        NiWarnBox.Visibility = Visibility.Visible;
        NiWarnText.Text = $"{hit.Product.Name} already exists · last cost ₹{hit.Product.PurchasePrice:0.##}.";
        NiUseDupeButton.Visibility = Visibility.Visible;
        // The matched product travels on the Tag for UseItemDupe.
        NiUseDupeButton.Tag = hit;
    }

    private void UseItemDupe(object sender, RoutedEventArgs e)
    {
        if (NiUseDupeButton.Tag is not ProductWithStock hit) return;
        // The panel is closed before adding, so Add's focus on the search box is not undone.
        CloseNewItem(sender, e);
        Add(hit);
    }

    private void SaveNewItem(object sender, RoutedEventArgs e)
    {
        string name = NiName.Text.Trim();
        if (name.Length == 0) { Say("Give the item a name first."); NiName.Focus(); return; }

        double? cost = Money(NiCost.Text);
        // Money gives null for a blank or unreadable entry, and a null makes this test fail, so
        // both prompt for a cost. A cost of 0 passes here.
        if (!(cost >= 0)) { Say("Enter what one unit cost you."); NiCost.Focus(); return; }

        // Rechecked at save time because the name or barcode may have been edited since the
        // warning was last shown.
        var hit = FindItemDupe();
        if (hit != null)
        {
            CloseNewItem(sender, e);
            Add(hit);
            Say("Added the existing " + hit.Product.Name + ".");
            return;
        }

        // A missing or unreadable sale price falls back to the cost, giving a zero margin.
        double sale = Money(NiSalePrice.Text) ?? cost.Value;
        string barcode = NiBarcode.Text.Trim();
        var unit = DefaultUnit();
        if (unit == null)
        {
            Say("No unit is set up yet — add one on Products & stock first.");
            return;
        }

        int id = _products.Create(name, unit.Id, sale, 0, cost.Value, null, "", true,
                                  barcode.Length > 0 ? barcode : null, null, null, "", "", null,
                                  0, null, null, null);
        // Refresh reloads _all so the new product can be found by id and put on the load.
        Refresh();
        Add(_all.FirstOrDefault(p => p.Product.Id == id));
        NewItemPanel.Visibility = Visibility.Collapsed;
        Say(name + " added — set unit and GST later in Products & stock.");
    }

    // The shop's chosen default unit, or the first one there is.
    private Unit? DefaultUnit()
    {
        var units = _products.ListUnits();
        // The stored setting is compared as text with each unit id. With no setting, the empty
        // string matches nothing, so the first unit is used. With no units at all the result is
        // null.
        return units.FirstOrDefault(u => u.Id.ToString() == (App.Db.GetSetting("default_unit_id_v1") ?? ""))
               ?? units.FirstOrDefault();
    }

    /// <summary>
    /// Keeps only digits and dots, so currency signs, commas and spaces are dropped. Example:
    /// "₹1,234.50" gives 1234.5. A minus sign is dropped too, so "-5" gives 5. A blank entry or one
    /// with two dots, such as "1.2.3", gives null.
    /// </summary>
    private static double? Money(string text)
    {
        string cleaned = new(text.Where(c => char.IsDigit(c) || c == '.').ToArray());
        return double.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out double v) ? v : null;
    }

    // ----- Step 2c: a load from the supplier's own file -----

    private void Import(object sender, RoutedEventArgs e)
    {
        // Clears any earlier message so the import summary is not shown next to an unrelated one.
        Hide();
        var dialog = new OpenFileDialog
        {
            Filter = "Excel or CSV (*.xlsx;*.csv)|*.xlsx;*.csv|All files (*.*)|*.*",
            Title = "Which file did the supplier send?",
        };
        if (dialog.ShowDialog() != true) return;

        // The godown is asked for before the file is read, because the loaded lines go to the
        // godown selected in the picker. Cancelling the picker ends the import.
        if (App.Db.GetFlag("desktop_godown_enabled_v1"))
        {
            var godowns = _godowns.ListActive();
            if (godowns.Count > 1)
            {
                var pick = new PickGodownWindow(godowns, GodownBox.SelectedItem as Godown) { Owner = Window.GetWindow(this) };
                if (pick.ShowDialog() != true) return;
                GodownBox.SelectedItem = pick.Chosen;
            }
        }

        // The file is matched against the cached product list, so _all must be current at this
        // point.
        var result = StockInImportService.Read(dialog.FileName, _all);
        if (result.Failure != null)
        {
            Say(result.Failure);
            return;
        }
        // Good counts the rows that can go on the load. With none, the message tells apart an
        // empty file from one where every row was rejected.
        if (result.Good == 0)
        {
            Say(result.Bad == 0
                ? "There were no lines in that file."
                : "No line in that file matched anything on your shelf, and none had a barcode to make a new item from.");
            return;
        }

        int matched = result.Rows.Count(r => r.IsMatch);
        int fresh = result.Rows.Count(r => r.IsNewProduct);

        // Up to five rejected rows are named with their line number, what was given and the
        // problem; past five, the list ends with "and more".
        string leftOut = result.Bad == 0 ? string.Empty
            : Environment.NewLine + Environment.NewLine
              + $"{result.Bad} {(result.Bad == 1 ? "line" : "lines")} will be left out: "
              + string.Join(", ", result.Rows.Where(r => !r.Usable).Take(5)
                    .Select(r => $"line {r.Line} — {r.Given} ({r.Problem})"))
              + (result.Bad > 5 ? ", and more" : "");

        // Usable rows without a positive rate are counted so the user is told to check them before
        // saving.
        int noCost = result.Rows.Count(r => r.Usable && !(r.Rate > 0));
        string noCostNote = noCost == 0 ? string.Empty
            : Environment.NewLine + Environment.NewLine
              + $"{noCost} of them have no cost in the file and will come in at what you paid "
              + "last time. Check them before saving.";

        string freshNote = fresh == 0 ? string.Empty
            : Environment.NewLine + Environment.NewLine
              + $"{fresh} {(fresh == 1 ? "line has" : "lines have")} a barcode nothing here "
              + "matches — " + (fresh == 1 ? "it" : "they") + " will be added as new "
              + (fresh == 1 ? "product" : "products")
              + ". Check the sale price before saving if the file did not carry one.";

        // The split wording is used only when the file has both matched and new rows; otherwise a
        // single count is asked about.
        string question = matched <= 0 || fresh <= 0
            ? $"Put {result.Good} {(result.Good == 1 ? "line" : "lines")} on this load?"
            : $"{matched} {(matched == 1 ? "line matches" : "lines match")} what you already "
              + $"have, {fresh} {(fresh == 1 ? "is" : "are")} new.";

        if (MessageBox.Show(question + Environment.NewLine + Environment.NewLine
                + "Nothing goes into stock until you press Take it into stock."
                + freshNote + noCostNote + leftOut,
                "Bring a load in", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        int placed = 0;
        // Only usable rows are placed. The loop runs after the confirmation, so cancelling creates
        // no products.
        foreach (var row in result.Rows.Where(r => r.Usable))
        {
            // A row with no match creates its product now. If no unit is set up, the product
            // cannot be made and the row is skipped, and not counted as put on the load.
            var product = row.IsMatch ? row.Product : CreateFromImportRow(row);
            if (product == null) continue;
            // Counted only after a product exists, so the final message reports lines actually
            // placed.
            placed++;

            var line = _lines.FirstOrDefault(l => l.Product.Id == product.Product.Id);
            if (line == null)
            {
                // The new line is added before its Qty is set; the later Qty, Rate and Expiry
                // changes do not raise CollectionChanged, which is why SetStep below runs
                // Recalculate.
                line = new StockInLine(product.Product, product.Unit);
                _lines.Add(line);
                line.Qty = row.Qty;
            }
            else
            {
                // Rows for a product already on the load add to its quantity. Example: rows of 3
                // and 2 for the same product give one line of 5.
                line.Qty += row.Qty;
            }
            // A rate is overwritten only by a positive one, so a row without a cost keeps whatever
            // the line already had, and across several rows the last positive rate wins.
            if (row.Rate > 0) line.Rate = row.Rate.Value;
            if (row.Expiry.HasValue) line.Expiry = row.Expiry.Value;
        }

        // Switching to step 2 shows the lines just placed and triggers Recalculate.
        SetStep(2);
        Say($"{placed} {(placed == 1 ? "line is" : "lines are")} on the load. "
            + "Check them, then take it into stock.");
    }

    private ProductWithStock? CreateFromImportRow(StockInImportRow row)
    {
        var unit = DefaultUnit();
        // Without a unit no product can be made; Import then skips the row.
        if (unit == null) return null;

        // A missing rate stores cost 0, and the sale price falls back to the cost.
        double cost = row.Rate > 0 ? row.Rate.Value : 0;
        double sale = row.SalePrice > 0 ? row.SalePrice.Value : cost;
        // With tax off the rate is 0. With tax on, the file's GST percentage is used, then the
        // shop's default setting if it parses, then 0.
        double taxPct = !App.Db.GetFlag("tax_on_v1")
            ? 0
            : row.GstPct ?? (double.TryParse(App.Db.GetSetting("tax_default_rate_pct_v1"), out double d) ? d : 0);

        int id = _products.Create(row.NewName, unit.Id, sale, 0, cost, null, "", true,
                                  row.NewBarcode, null, null, "", "", null,
                                  taxPct, null, null, null);
        // The cache is reloaded after each created product so the new one can be looked up and
        // later rows see it.
        _all = _products.ListAll();
        return _all.FirstOrDefault(p => p.Product.Id == id);
    }

    private void RemoveLine(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the grid row's line, so the remove acts on the clicked row.
        if (((Button)sender).DataContext is StockInLine line)
            _lines.Remove(line);
        SearchBox.Focus();
    }

    /// <summary>
    /// CellEditEnding fires before the edited value is written to the line, so the recalculation is
    /// queued to run after the commit.
    /// </summary>
    private void LineEdited(object sender, DataGridCellEditEndingEventArgs e)
        => Dispatcher.BeginInvoke(new Action(Recalculate));

    // ----- Step 3: the payment -----

    private PaymentMode CurrentPayMode()
    {
        // Checked in a fixed order; if none of these buttons is checked, the mode falls back to
        // Cash.
        if (PayUpi.IsChecked == true) return PaymentMode.Upi;
        if (PayCard.IsChecked == true) return PaymentMode.Card;
        if (PayBank.IsChecked == true) return PaymentMode.Bank;
        if (PayCheque.IsChecked == true) return PaymentMode.Cheque;
        if (PayCredit.IsChecked == true) return PaymentMode.Credit;
        return PaymentMode.Cash;
    }

    private void PayModeChanged(object sender, RoutedEventArgs e)
    {
        // The guard covers checked events raised during InitializeComponent, before these elements
        // have been assigned.
        if (PayCredit == null || PaidBox == null) return;
        // Credit means nothing paid now, so the paid amount is reset to 0.
        if (PayCredit.IsChecked == true) PaidBox.Text = "0";
        Recalculate();
    }

    private void PaidChanged(object sender, TextChangedEventArgs e) => Recalculate();

    /// <summary>
    /// Invariant "0.##" writes a dot decimal, which Money can read back; a comma decimal would be
    /// stripped and misread.
    /// </summary>
    private void PayFull(object sender, RoutedEventArgs e)
        => PaidBox.Text = Totals().Total.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Example: a total of 1234.50 gives 617.25 in the paid box.
    /// </summary>
    private void PayHalf(object sender, RoutedEventArgs e)
        => PaidBox.Text = Math.Round(Totals().Total / 2, 2).ToString("0.##", CultureInfo.InvariantCulture);

    private void PayZero(object sender, RoutedEventArgs e) => PaidBox.Text = "0";

    /// <summary>
    /// Each line's Total already includes its tax, so goods are total minus tax. Example: total
    /// 1180 with tax 180 gives goods 1000. Every figure is rounded to 2 places.
    /// </summary>
    private (double Goods, double Gst, double Total) Totals()
    {
        if (_lines.Count == 0) return (0, 0, 0);
        var lines = _lines.Select(l => l.ToLine()).ToList();
        double total = Math.Round(lines.Sum(l => l.Total), 2);
        double gst = Math.Round(lines.Sum(l => l.Tax), 2);
        return (Math.Round(total - gst, 2), gst, total);
    }

    // ----- The rail -----

    private Border MakePill(string text) => new()
    {
        Background = (Brush)FindResource("Sunk"),
        BorderBrush = (Brush)FindResource("Line"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(999),
        Padding = new Thickness(9, 3, 9, 3),
        Margin = new Thickness(0, 0, 6, 0),
        Child = new TextBlock { Text = text, FontSize = 11.5, Foreground = (Brush)FindResource("Ink60") },
    };

    /// <summary>
    /// A done step always shows a white tick on green, whatever now says. An open step shows its
    /// number, with a stamp-coloured border and bold text only when it is the one to do next.
    /// </summary>
    private void SetCheck(Border circle, TextBlock mark, TextBlock text, string number, bool done, bool now)
    {
        if (done)
        {
            circle.Background = (Brush)FindResource("Good");
            circle.BorderBrush = (Brush)FindResource("Good");
            mark.Text = "✓";
            mark.Foreground = Brushes.White;
            text.Foreground = (Brush)FindResource("Ink");
            text.FontWeight = FontWeights.Normal;
            return;
        }
        circle.Background = Brushes.Transparent;
        circle.BorderBrush = (Brush)FindResource(now ? "Stamp" : "Line");
        mark.Text = number;
        mark.Foreground = (Brush)FindResource("Ink40");
        text.Foreground = (Brush)FindResource(now ? "Ink" : "Ink60");
        text.FontWeight = now ? FontWeights.SemiBold : FontWeights.Normal;
    }

    /// <summary>
    /// The guard covers events that fire during InitializeComponent, before the rail elements have
    /// been assigned.
    /// </summary>
    private void Recalculate()
    {
        if (TotalText == null) return;

        var (goods, gst, total) = Totals();
        double paid = Money(PaidBox.Text) ?? 0;
        // Paying more than the total gives a due of 0, never a negative. Example: total 1000 and
        // paid 400 give due 600, and the help text says ₹600 will be recorded as owed.
        double due = Math.Max(0, total - paid);
        int count = _lines.Count;

        TotalText.Text = $"₹{total:N2}";
        // "item" counts lines while "units" sums quantities. Example: two lines of 3 and 2 read "2
        // items · 5 units".
        BreakdownText.Text = count != 0
            ? $"{count} item{(count > 1 ? "s" : "")} · {_lines.Sum(l => l.Qty):0.##} units"
            : "Nothing on this load yet";
        RailLines.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        LnGoods.Text = $"₹{goods:N2}";
        LnGst.Text = $"₹{gst:N2}";
        LnPaid.Text = $"₹{paid:N2}";
        LnDue.Text = $"₹{due:N2}";
        ItemsBox.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyItemsBox.Visibility = count > 0 ? Visibility.Collapsed : Visibility.Visible;

        string? supplierName = _cashPurchase ? "Cash purchase" : _supplier?.Name;

        // A finished card folds into pills that say what was chosen.
        if (supplierName != null && _step != 1)
        {
            Step1Pills.Visibility = Visibility.Visible;
            Step1Sub.Visibility = Visibility.Collapsed;
            Step1Edit.Visibility = Visibility.Visible;
            Step1Pills.Children.Clear();
            Step1Pills.Children.Add(MakePill(supplierName));
            if (BillNo.Text.Trim().Length > 0)
                Step1Pills.Children.Add(MakePill("Bill " + BillNo.Text.Trim()));
            if (GodownPanel.Visibility == Visibility.Visible && GodownBox.SelectedItem is Godown godown)
                Step1Pills.Children.Add(MakePill(godown.Name));
        }
        else
        {
            Step1Pills.Visibility = Visibility.Collapsed;
            Step1Sub.Visibility = Visibility.Visible;
            Step1Edit.Visibility = Visibility.Collapsed;
        }

        // The items card folds into a count and a total only when items exist and step 2 is not
        // open.
        if (count > 0 && _step != 2)
        {
            Step2Pills.Visibility = Visibility.Visible;
            Step2Sub.Visibility = Visibility.Collapsed;
            Step2Edit.Visibility = Visibility.Visible;
            Step2Pills.Children.Clear();
            Step2Pills.Children.Add(MakePill($"{count} item{(count > 1 ? "s" : "")}"));
            Step2Pills.Children.Add(MakePill($"₹{total:N0}"));
        }
        else
        {
            Step2Pills.Visibility = Visibility.Collapsed;
            Step2Sub.Visibility = Visibility.Visible;
            Step2Edit.Visibility = Visibility.Collapsed;
        }

        // The payment summary shows the mode and paid amount whenever step 3 is not open and items
        // exist, even if step 3 was never visited.
        if (_step != 3 && count > 0)
        {
            Step3Pills.Visibility = Visibility.Visible;
            Step3Pills.Children.Clear();
            Step3Pills.Children.Add(MakePill(CurrentPayMode().ToString()));
            Step3Pills.Children.Add(MakePill($"Paid ₹{paid:N0}"));
        }
        else
        {
            Step3Pills.Visibility = Visibility.Collapsed;
        }

        // Dues under 0.004 count as settled, matching the thresholds used elsewhere on this
        // screen.
        PaidHelp.Text = due > 0.004
            ? $"₹{due:N0} will be recorded as owed to {supplierName ?? "the supplier"}."
            : count > 0 ? "Fully settled — nothing will be owed." : "Leave at zero if you are paying the supplier later.";

        // A line with rate 0 or less counts as uncosted and blocks saving.
        bool missingCost = _lines.Any(l => l.Rate <= 0);
        bool hasSupplier = supplierName != null;
        bool hasItems = count > 0;
        bool costed = count > 0 && !missingCost;

        // The checks run in order: supplier, then items, then costs. Each is marked as the next
        // one to do only once the ones before it are met.
        SetCheck(ChkSupCircle, ChkSupMark, ChkSupText, "1", hasSupplier, !hasSupplier);
        SetCheck(ChkItemsCircle, ChkItemsMark, ChkItemsText, "2", hasItems, hasSupplier && !hasItems);
        SetCheck(ChkCostCircle, ChkCostMark, ChkCostText, "3", costed, hasSupplier && hasItems && !costed);
        // The payment check is always drawn as done, because any paid amount, including 0, is
        // acceptable.
        SetCheck(ChkPayCircle, ChkPayMark, ChkPayText, "4", true, false);

        // Save repeats these same checks, so the button state and Save cannot disagree.
        bool ready = hasSupplier && hasItems && costed;
        TakeButton.IsEnabled = ready;
        BlockerText.Text = ready ? ""
            : !hasSupplier ? "⚠ Pick a supplier, or mark it a cash purchase"
            : !hasItems ? "⚠ Add at least one item first"
            : "⚠ Some items have no cost filled in";
    }

    // ----- Saving -----

    private static DateTime? ParseBillDate(string text)
    {
        // A blank box gives null, and Save then uses the current time.
        string s = text.Trim();
        if (s.Length == 0) return null;
        // Day-first formats are tried along with ISO, so 05/03/2024 reads as 5 March, and so do
        // 05-03-2024 and 05.03.2024.
        string[] formats = { "dd/MM/yyyy", "d/M/yyyy", "d-M-yyyy", "d.M.yyyy", "yyyy-MM-dd" };
        // Exact matching with four-digit years only: "5/3/24" fails and also falls back to now.
        return DateTime.TryParseExact(s, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : null;
    }

    private void Save(object sender, RoutedEventArgs e)
    {
        // Without the permission the click does nothing and shows no message.
        if (!App.Can("purchase.manage")) return;
        Hide();
        if (!App.CanBill)
        {
            Say("Your plan has ended. Renew on billing.example to start billing again — everything already here stays where it is.");
            return;
        }
        if (_lines.Count == 0)
        {
            Say("Add what came in first.");
            SetStep(2);
            return;
        }
        // Checked before the supplier so the user is sent to step 2 first when both are missing.
        if (_lines.Any(l => l.Rate <= 0))
        {
            Say("Every line needs what you paid for it.");
            SetStep(2);
            return;
        }
        if (_supplier == null && !_cashPurchase)
        {
            Say("Pick a supplier, or mark it a cash purchase.");
            SetStep(1);
            return;
        }

        double paid = Money(PaidBox.Text) ?? 0;
        // Null for a cash purchase, so the purchase is stored without a supplier.
        int? supplierId = _supplier?.Id;
        int? godownId = (GodownBox.SelectedItem as Godown)?.Id;
        // An unreadable date silently becomes the current time rather than blocking the save.
        DateTime date = ParseBillDate(BillDateBox.Text) ?? DateTime.Now;

        try
        {
            _purchases.Create(_lines.Select(l => l.ToLine()).ToList(), supplierId, BillNo.Text, paid,
                              CurrentPayMode(), date, godownId, ReferenceBox.Text.Trim(),
                              new StoreRepository(App.Db).Current()?.SyncId);
            // Only lines whose expiry differs from the product's stored one are written back.
            foreach (var line in _lines.Where(l => l.Expiry != l.Product.ExpiryDate))
                _products.SetExpiry(line.Product.Id, line.Expiry);
        }
        catch (Exception ex)
        {
            // On failure the form is kept as entered, so the user can correct it and press save
            // again.
            Say("Could not save that: " + ex.Message);
            return;
        }

        App.Sync.Nudge();
        Clear();
        // Reloads stock and supplier balances so the recent list and owed figures include the new
        // purchase.
        Refresh();
        SetStep(1);
    }

    private void ClearAll(object sender, RoutedEventArgs e)
    {
        // Only the lines, the supplier and the cash flag are checked; a bill number or reference
        // alone counts as nothing to clear.
        if (_lines.Count == 0 && _supplier == null && !_cashPurchase)
        {
            Say("Nothing to clear.");
            return;
        }
        if (MessageBox.Show("Clear this load? Everything you have entered will be lost.", "Clear this load",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;
        Clear();
        SetStep(1);
        SupplierBox.Focus();
    }

    private void Clear()
    {
        // Clearing the lines raises CollectionChanged, so Recalculate runs once here and again at
        // the end, after every field has been reset.
        _lines.Clear();
        _supplier = null;
        _cashPurchase = false;
        SupplierBox.Clear();
        CloseSupplierAddCore();
        DrawSupplier();
        BillNo.Clear();
        // The date is reset to today in the same format the constructor writes.
        BillDateBox.Text = DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        ReferenceBox.Clear();
        PaidBox.Text = "0";
        // Cash is checked again so the next load starts from the default pay mode. The godown
        // selection is left as it was.
        PayCash.IsChecked = true;
        NewItemPanel.Visibility = Visibility.Collapsed;
        Hide();
        Recalculate();
    }

    private void Say(string message)
    {
        // One message area serves the whole screen; each new message replaces the last.
        SaidText.Text = message;
        SaidBox.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Called at the start of Import, Save and Clear so a stale message does not linger.
    /// </summary>
    private void Hide() => SaidBox.Visibility = Visibility.Collapsed;
}
