using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services.Printing;
using IxroVio.Services.Scanning;
using static IxroVio.Views.VisualTree;

namespace IxroVio.Views;

/// <summary>
/// Billing screen. Search by name, number, or scan, then save, print or send the bill.
/// </summary>
public partial class BillingView : UserControl, IRefreshable
{
    readonly ProductRepository _products = new(App.Db);
    /// <summary>
    /// Invoice numbers come from the cloud service.
    /// </summary>
    readonly SaleRepository _sales = new(App.Db, n => App.Cloud.TakeInvoiceNumbersAsync(n));
    readonly PartyRepository _parties = new(App.Db);
    readonly ObservableCollection<BillLine> _lines = new();

    List<ProductWithStock> _all = new();
    Dictionary<int, double> _receivables = new();
    Party? _customer;
    bool _paidEditedByHand;
    Sale? _correcting;                 // set while editing an old bill instead of making one
    readonly ScanCatcher _scanner = new();
    bool _ready;
    bool _tilesFolded;
    PricingMode _pricing = PricingMode.Fixed;
    BillLine? _typeTheRateFor;     // the line the shopkeeper just added and must now sell at
    int? _lastSaleId;              // the bill they just made, for Print / WhatsApp
    string? _lastBillSummary;

    public BillingView()
    {
        InitializeComponent();
        PreviewList.ItemsSource = _lines;
        _lines.CollectionChanged += (_, e) =>
        {
            // Handlers are moved with the lines, so a removed line no longer recalculates and a
            // new one does.
            foreach (var l in e.OldItems?.OfType<BillLine>() ?? Array.Empty<BillLine>())
                l.PropertyChanged -= LineChanged;
            foreach (var l in e.NewItems?.OfType<BillLine>() ?? Array.Empty<BillLine>())
                l.PropertyChanged += LineChanged;
            Recalculate();
        };

        Refresh();
        Loaded += (_, _) => SearchBox.Focus();

        _scanner.Scanned += Scanned;
        _scanner.Watch(this);

        // Round-off is stored on the device and kept from one bill to the next.
        RoundOffBox.IsChecked = App.Db.GetFlag("desktop_round_off_v1", false);
        CustomerSearchBox.GotFocus += (_, _) => RefreshCustomerDropdown();

        _ready = true;
        Recalculate();
    }

    void Scanned(object? sender, ScanEventArgs e)
    {
        var product = _products.ByBarcode(e.Code);
        if (product is null)
        {
            // While the search box has focus, the scanned code is also typed there, and the search
            // handles the message on Enter.
            if (Keyboard.FocusedElement != SearchBox)
                Say($"No item has the barcode {e.Code}. Add it on Products & stock.");
            return;
        }

        var row = _all.FirstOrDefault(p => p.Product.Id == product.Id);
        // The scan matched a product missing from the cached list, so nothing is added until the
        // next Refresh.
        if (row is null) return; // archived since the list was drawn

        Add(row);
        e.Handled = true;
    }

    public void Refresh()
    {
        _pricing = PricingModes.Read(App.Db.GetSetting("pricing_mode_v1"));
        // Rates can be edited only when the pricing mode allows it and this login has
        // bill.editprice.
        var priceMayChange = PricingModes.AllowsEditing(_pricing) && App.Can("bill.editprice");
        foreach (var l in _lines) l.RateCanChange = priceMayChange;

        var batchTracking = App.Db.GetFlag("batch_tracking_v1", false);
        foreach (var l in _lines) l.BatchTrackingOn = batchTracking;

        if (SaveButton is not null)
        {
            var canBill = App.CanBill && App.Can("bill.create");
            SaveButton.IsEnabled = canBill;
            SaveButton.Content = canBill ? "Save bill  (F2)"
                : App.CanBill ? "Not your login" : "Billing paused";
        }

        if (BillDiscountBox is not null)
        {
            var canDiscount = App.Can("bill.discount");
            BillDiscountBox.IsEnabled = canDiscount;
            DiscountKind.IsEnabled = canDiscount;
        }

        if (NewItemButton is not null)
            NewItemButton.Visibility = App.Db.GetFlag("desktop_quick_add_item_enabled_v1", true)
                                       && App.Can("product.manage")
                ? Visibility.Visible : Visibility.Collapsed;

        if (NewCustomerButton is not null)
            NewCustomerButton.Visibility = App.Db.GetFlag("desktop_quick_add_customer_enabled_v1", true)
                                           && App.Can("party.manage")
                ? Visibility.Visible : Visibility.Collapsed;

        if (SaveMenuButton is not null)
            SaveMenuButton.Visibility = App.Db.GetFlag("desktop_save_options_menu_enabled_v1", true)
                ? Visibility.Visible : Visibility.Collapsed;

        if (QuickPicksCard is not null)
        {
            var show = App.Db.GetFlag("desktop_quick_picks_enabled_v1", true);
            QuickPicksCard.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            TilesSplitter.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            TilesSplitterRow.Height = show ? new GridLength(12) : new GridLength(0);
            TilesRow.Height = !show ? new GridLength(0)
                : _tilesFolded ? GridLength.Auto : new GridLength(1.1, GridUnitType.Star);
        }

        _all = _products.ListAll();
        // Balances are cached here, so a customer's "due" figure is only as fresh as the last
        // Refresh.
        _receivables = _parties.WithBalances().ToDictionary(p => p.Party.Id, p => p.Balance);

        // Preview the number the next bill gets, without taking it.
        // A bill being corrected keeps its own number.
        if (BillNoBadge is not null) BillNoBadge.Text = "#" + (_correcting?.DisplayNo ?? _sales.NextNumberLabel());

        ShowStore();

        // Once a bill has been saved in this session, its summary stays in the header instead of
        // the latest stored bill.
        if (LastBillText is not null && _lastBillSummary is null)
        {
            // Today's last bill keeps the header useful when returning to billing mid-day.
            var recent = _sales.Recent(1).FirstOrDefault();
            LastBillText.Text = recent is null ? "" :
                $"Last bill: {recent.InvoiceNo} · ₹{recent.Total:N2} · {recent.OccurredAt:h:mm tt}";
        }

        var choice = (CategoryBox.SelectedItem as Category)?.Id;
        var categories = _products.ListCategories()
            .Prepend(new Category(0, "", "All items", CategoryKind.Product, "", false, -1, MoneyDirection.MoneyOut))
            .ToList();
        CategoryBox.ItemsSource = categories;
        // The chosen category is kept across refreshes. If it no longer exists, the selection
        // falls back to "All items", which has id 0.
        CategoryBox.SelectedItem = categories.FirstOrDefault(c => c.Id == choice) ?? categories[0];

        DrawTiles();
        Recalculate();
    }

    // -- Quick-pick tiles -------------------------------------------------------

    /// <summary>Fill the array above the bill: the items for the chosen category.</summary>
    void DrawTiles()
    {
        if (TileList is null) return;
        var category = (CategoryBox.SelectedItem as Category)?.Id ?? 0;

        // Category id 0 stands for every category. Archived items never show.
        var tiles = _all.Where(p => !p.Product.IsArchived)
                        .Where(p => category == 0 || p.Product.CategoryId == category)
                        .Select(p => new Tile(
                            p.Product.ItemNo.ToString("00"),
                            Glyphs.Drawable(p.Product.IconEmoji),
                            p.Product.Name,
                            $"₹{p.Product.SalePrice:0.##}",
                            p.Product.TrackStock ? $"{p.Stock:0.##} {p.Unit.Code}" : "",
                            p.Product.Id))
                        .ToList();

        TileList.ItemsSource = tiles;
        TilesEmpty.Visibility = !_tilesFolded && tiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void CategoryChanged(object sender, SelectionChangedEventArgs e) => DrawTiles();

    void TileTapped(object sender, RoutedEventArgs e)
    {
        if (((Button)sender).Tag is not int id) return;
        Add(_all.FirstOrDefault(p => p.Product.Id == id));
    }

    void ToggleTilesFold(object sender, RoutedEventArgs e)
    {
        _tilesFolded = !_tilesFolded;
        TileScroller.Visibility = _tilesFolded ? Visibility.Collapsed : Visibility.Visible;
        TilesEmpty.Visibility = !_tilesFolded && TileList.Items.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
        TilesRow.Height = _tilesFolded ? GridLength.Auto : new GridLength(1.1, GridUnitType.Star);
        FoldTilesButton.Content = _tilesFolded ? "Show" : "Hide";
    }

    // -- Finding an item -------------------------------------------------------

    void SearchChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder hides while the box has anything in it, even a single character.
        var text = SearchBox.Text.Trim();
        if (SearchHint is not null)
            SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (text.Length == 0) { MatchBox.Visibility = Visibility.Collapsed; return; }

        // Exact code or barcode first.
        var exact = _all.Where(p => !p.Product.IsArchived)
                        .Where(p => p.Product.ItemNo.ToString() == text || (p.Product.Barcode ?? "") == text)
                        .ToList();

        var byName = _all.Where(p => !p.Product.IsArchived)
                          .Where(p => p.Product.Name.Contains(text, StringComparison.OrdinalIgnoreCase))
                          .Where(p => !exact.Any(d => d.Product.Id == p.Product.Id))
                          .OrderBy(p => p.Product.Name.StartsWith(text, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                          .ThenBy(p => p.Product.Name);

        // Exact code or barcode hits always come first. The list holds at most 12 rows.
        var matches = exact.Concat(byName).Take(12)
            .Select(p => new Match(p.Product.ItemNo.ToString("00"),
                                   Glyphs.Drawable(p.Product.IconEmoji),
                                   p.Product.Name,
                                   p.Product.TrackStock
                                       ? $"{p.Stock:0.##} {p.Unit.Code} IN STOCK"
                                       : "PER " + p.Unit.Code.ToUpperInvariant(),
                                   $"₹{p.Product.SalePrice:0.##}",
                                   p))
            .ToList();

        MatchList.ItemsSource = matches;
        MatchBox.Visibility = matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (matches.Count > 0) MatchList.SelectedIndex = 0;
    }

    void SearchKeyDown(object sender, KeyEventArgs e)
    {
        // Down arrow moves from the box to the list, so the mouse is never needed.
        if (e.Key == Key.Down && MatchList.Items.Count > 0)
        {
            MatchList.Focus();
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter) return;

        var text = SearchBox.Text.Trim();
        if (text.Length == 0) return;

        // Enter adds the highlighted match. With nothing to add, say so
        // rather than leaving the shopkeeper to guess.
        var picked = (MatchList.SelectedItem as Match)?.Row;
        if (picked is null)
        {
            Say($"Nothing called \"{text}\". Check the name, or add it under Products & stock.");
            SearchBox.Clear();
            MatchBox.Visibility = Visibility.Collapsed;
            e.Handled = true;
            return;
        }
        Add(picked);
        e.Handled = true;
    }

    void MatchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        AddSelected(sender, e);
        e.Handled = true;
    }

    void AddSelected(object sender, RoutedEventArgs e)
    {
        // Only a click on an actual list row adds it, not a click elsewhere in the list.
        if (e is MouseButtonEventArgs m && FindAncestor<ListBoxItem>(m.OriginalSource as DependencyObject) is null)
            return;

        if (MatchList.SelectedItem is Match match) Add(match.Row);
    }

    void Add(ProductWithStock? row)
    {
        if (row is null) return;

        // Adding the same product again only raises the quantity. The line keeps any rate already
        // typed on it.
        var existing = _lines.FirstOrDefault(l => l.Product.Id == row.Product.Id);
        if (existing is not null)
            existing.Qty += 1; // the tally goes up, not a second line
        else
        {
            var line = new BillLine(row.Product, row.Unit)
            {
                Rate = row.Product.SalePrice, // the stored price; the shop changes it after, on this bill only
                RateCanChange = PricingModes.AllowsEditing(_pricing) && App.Can("bill.editprice"),
                BatchTrackingOn = App.Db.GetFlag("batch_tracking_v1", false),
            };
            _lines.Add(line);

            // Against prices not fixed, the rate box takes the cursor the moment the
            // item lands. Queued, because the row does not exist until the layout pass.
            if (PricingModes.AsksOnAdd(_pricing)) _typeTheRateFor = line;
        }

        SearchBox.Clear();
        MatchBox.Visibility = Visibility.Collapsed;
        SearchBox.Focus();
        Hide();
        Recalculate();
    }

    // -- Item quick add -------------------------------------------------------

    void OpenItemQuickAdd(object sender, RoutedEventArgs e)
    {
        var text = SearchBox.Text.Trim();
        // Eight or more digits with nothing else is taken as a scanned code and goes into the
        // barcode box. Anything else is taken as the item's name.
        var isCode = text.Length >= 8 && text.All(char.IsDigit); // a barcode, not a name
        ItemQuickAdd.Visibility = Visibility.Visible;
        MatchBox.Visibility = Visibility.Collapsed;
        ItemNameBox.Text = isCode ? "" : text;
        ItemBarcodeBox.Text = isCode ? text : "";
        ItemPriceBox.Text = "";
        ItemQuickAddWhy.Text = isCode
            ? "That barcode is not in your list — name it and it is saved forever"
            : "Name and price is enough — it goes on the bill straight away";
        SearchBox.Clear();
        CheckItemDupe();
        (isCode ? ItemNameBox : ItemPriceBox).Focus();
    }

    void CloseItemQuickAdd(object sender, RoutedEventArgs e) => CloseItemQuickAdd();

    void CloseItemQuickAdd()
    {
        ItemQuickAdd.Visibility = Visibility.Collapsed;
        ItemQuickAddWarn.Visibility = Visibility.Collapsed;
        SearchBox.Focus();
    }

    /// <summary>The product this box would duplicate, by barcode first, then by the name typed.</summary>
    ProductWithStock? FindItemDupe()
    {
        var barcode = new string(ItemBarcodeBox.Text.Where(char.IsDigit).ToArray());
        // Barcodes shorter than 8 digits are not compared, so a partly typed code does not warn
        // against an unrelated item.
        if (barcode.Length >= 8)
        {
            var hit = _all.FirstOrDefault(p => (p.Product.Barcode ?? "") == barcode);
            if (hit is not null) return hit;
        }
        var name = ItemNameBox.Text.Trim();
        // Names under 3 characters are not compared, so the warning does not fire while the first
        // letters are typed.
        if (name.Length >= 3)
        {
            var hit = _all.FirstOrDefault(p => string.Equals(p.Product.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
            if (hit is not null) return hit;
        }
        return null;
    }

    void ItemQuickAddChanged(object sender, TextChangedEventArgs e) => CheckItemDupe();

    void CheckItemDupe()
    {
        var dupe = FindItemDupe();
        if (dupe is null) { ItemQuickAddWarn.Visibility = Visibility.Collapsed; return; }
        ItemQuickAddWarn.Visibility = Visibility.Visible;
        ItemQuickAddWarnText.Text = $"{dupe.Product.Name} already exists at ₹{dupe.Product.SalePrice:0.##}. " +
                                    "Save again to put that one on the bill instead.";
    }

    void SaveItemQuickAdd(object sender, RoutedEventArgs e)
    {
        var name = ItemNameBox.Text.Trim();
        if (name.Length == 0) { Say("Give the item a name."); ItemNameBox.Focus(); return; }
        if (!double.TryParse(ItemPriceBox.Text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var price) || price < 0)
        { Say("Enter what you are selling it for."); ItemPriceBox.Focus(); return; }

        var dupe = FindItemDupe();
        // Pressing Save a second time after the duplicate warning puts the existing item on the
        // bill and creates nothing.
        if (dupe is not null) // already exists - put that one on the bill instead
        {
            CloseItemQuickAdd();
            Add(dupe);
            return;
        }

        // The first unit listed is used, because the quick add has no unit box. The price goes to
        // the sale price, with purchase price and opening stock left at 0.
        var unit = _products.ListUnits().FirstOrDefault();
        if (unit is null) { Say("No units are set up yet — add one under Products & stock."); return; }

        var barcode = ItemBarcodeBox.Text.Trim();
        _products.Create(name, unit.Id, price, 0, 0, iconEmoji: "", barcode: barcode.Length > 0 ? barcode : null);

        CloseItemQuickAdd();
        Refresh();

        // The new item is found by name in the reloaded list, because Create's return value is not
        // used here.
        var created = _all.FirstOrDefault(p => string.Equals(p.Product.Name, name, StringComparison.OrdinalIgnoreCase));
        Add(created);
    }

    static string Initials(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Initials come from the first two words, for example "new bharat stores" gives "NB". A
        // blank name gives "?".
        var letters = string.Concat(parts.Take(2).Select(p => char.ToUpperInvariant(p[0])));
        return letters.Length > 0 ? letters : "?";
    }

    /// <summary>The names, phones and existing balances already on the device.</summary>
    List<CustomerMatch> CustomerMatches(string text)
    {
        var query = text.Trim();
        if (query.Length == 0) return new();

        var found = _parties.WithBalances()
            .Where(p => !p.Party.IsArchived && p.Party.Kind == PartyKind.Customer)
            .Where(p => (p.Party.Name + " " + p.Party.Phone).Contains(query, StringComparison.OrdinalIgnoreCase))
            .Take(8).ToList();

        // Balances within 0.004 of zero count as nothing due, so rounding dust never reads as ₹0
        // due.
        var rows = found.Select(p => new CustomerMatch(
            Initials(p.Party.Name), p.Party.Name,
            p.Party.Phone.Length > 0 ? p.Party.Phone : "No phone on file",
            p.Balance > 0.004 ? $"₹{p.Balance:N0} due" : "Nothing due",
            p.Party, null)).ToList();

        // The "Add" row goes first unless a customer already has exactly this name, ignoring case.
        // Phone-only matches still get the offer.
        var isNew = !found.Any(p => string.Equals(p.Party.Name, query, StringComparison.OrdinalIgnoreCase));
        if (isNew) rows.Insert(0, new CustomerMatch("+", $"Add \"{query}\" as a new customer", "Not in your list — add them now", "", null, query));

        return rows;
    }

    void CustomerSearchChanged(object sender, TextChangedEventArgs e) => RefreshCustomerDropdown();

    void RefreshCustomerDropdown()
    {
        CustomerSearchHint.Visibility = CustomerSearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var matches = CustomerMatches(CustomerSearchBox.Text);
        CustList.ItemsSource = matches;
        CustDropBox.Visibility = matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (matches.Count > 0) CustList.SelectedIndex = 0;
    }

    void CustomerSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down && CustList.Items.Count > 0)
        {
            CustList.Focus(); CustList.SelectedIndex = 0; e.Handled = true;
            return;
        }
        if (e.Key != Key.Enter) return;
        if (CustDropBox.Visibility != Visibility.Visible) RefreshCustomerDropdown();
        if (CustList.SelectedItem is CustomerMatch m) PickCustomer(m);
        e.Handled = true;
    }

    void CustomerListKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (CustList.SelectedItem is CustomerMatch m) PickCustomer(m);
        e.Handled = true;
    }

    void CustomerPickClicked(object sender, MouseButtonEventArgs e)
    {
        if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) is null) return;
        if (CustList.SelectedItem is CustomerMatch m) PickCustomer(m);
    }

    void PickCustomer(CustomerMatch m)
    {
        CustDropBox.Visibility = Visibility.Collapsed;
        // A row with NewName set is the "Add as new customer" entry. Picking it opens the quick
        // add form instead of choosing a party.
        if (m.NewName is { } newName) { OpenCustomerQuickAddCore(newName); return; }

        _customer = m.Party;
        CustomerName.Text = m.Party?.Name ?? "";
        CustomerPhone.Text = m.Party?.Phone ?? "";
        DrawCustomer();
    }

    void DrawCustomer()
    {
        if (_customer is null)
        {
            CustomerChosen.Visibility = Visibility.Collapsed;
            CustomerSearchWrap.Visibility = CustomerQuickAdd.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
            CustomerHelpText.Text = "LEAVE EMPTY FOR A WALK-IN CASH SALE.";
            return;
        }

        CustomerSearchWrap.Visibility = Visibility.Collapsed;
        CustDropBox.Visibility = Visibility.Collapsed;
        CustomerChosen.Visibility = Visibility.Visible;
        CustomerAvatar.Text = Initials(_customer.Name);
        CustomerChosenName.Text = _customer.Name;
        var due = _receivables.TryGetValue(_customer.Id, out var d) ? d : 0;
        CustomerChosenSub.Text = (_customer.Phone.Length > 0 ? _customer.Phone + " · " : "")
                                 + (due > 0.004 ? $"₹{due:N0} already due" : "Nothing due");
        CustomerHelpText.Text = _customer.Phone.Length > 0
            ? "YOU CAN SEND THIS BILL ON WHATSAPP AFTER SAVING."
            : "ADD A PHONE NUMBER TO SEND THIS BILL ON WHATSAPP.";
    }

    void ClearCustomerPicked(object sender, RoutedEventArgs e)
    {
        _customer = null;
        CustomerName.Clear(); CustomerPhone.Clear(); CustomerSearchBox.Clear();
        DrawCustomer();
        CustomerSearchBox.Focus();
    }

    void OpenCustomerQuickAdd(object sender, RoutedEventArgs e)
        => OpenCustomerQuickAddCore(CustomerSearchBox.Text.Trim());

    void OpenCustomerQuickAddCore(string seed)
    {
        // Six or more digits anywhere in the seed makes it a phone number, so "98765" goes to the
        // name box and "987654" goes to the phone box.
        var isPhone = seed.Count(char.IsDigit) >= 6;
        CustomerQuickAdd.Visibility = Visibility.Visible;
        CustomerSearchWrap.Visibility = Visibility.Collapsed;
        CustDropBox.Visibility = Visibility.Collapsed;
        QuickAddCustomerName.Text = isPhone ? "" : seed;
        QuickAddCustomerPhone.Text = isPhone ? seed : "";
        CheckCustomerDupe();
        QuickAddCustomerName.Focus();
    }

    void CloseCustomerQuickAdd(object sender, RoutedEventArgs e) => CloseCustomerQuickAdd();

    void CloseCustomerQuickAdd()
    {
        CustomerQuickAdd.Visibility = Visibility.Collapsed;
        CustomerQuickAddWarn.Visibility = Visibility.Collapsed;
        if (_customer is null) CustomerSearchWrap.Visibility = Visibility.Visible;
    }

    /// <summary>The saved customer this box would duplicate, matched by phone.</summary>
    PartyWithBalance? FindCustomerDupe()
    {
        var digits = new string(QuickAddCustomerPhone.Text.Where(char.IsDigit).ToArray());
        // Phones are compared as digits only, so "98765-43210" matches "9876543210". Fewer than 10
        // digits gives no match, so a partly typed number does not warn.
        if (digits.Length < 10) return null;
        return _parties.WithBalances().FirstOrDefault(p =>
            new string(p.Party.Phone.Where(char.IsDigit).ToArray()) == digits);
    }

    void CustomerQuickAddChanged(object sender, TextChangedEventArgs e) => CheckCustomerDupe();

    void CheckCustomerDupe()
    {
        var dupe = FindCustomerDupe();
        if (dupe is null) { CustomerQuickAddWarn.Visibility = Visibility.Collapsed; return; }
        CustomerQuickAddWarn.Visibility = Visibility.Visible;
        CustomerQuickAddWarnText.Text = dupe.Balance > 0.004
            ? $"{dupe.Party.Name} already has this number · ₹{dupe.Balance:N2} due. " +
              $"Save again to use them."
            : $"{dupe.Party.Name} already has this number. Save again to use them.";
    }

    void SaveCustomerQuickAdd(object sender, RoutedEventArgs e)
    {
        var name = QuickAddCustomerName.Text.Trim();
        var phone = QuickAddCustomerPhone.Text.Trim();
        if (name.Length == 0) { Say("Give the customer a name."); QuickAddCustomerName.Focus(); return; }

        var dupe = FindCustomerDupe();
        if (dupe is not null) // already exists - use them so nothing is doubled
        {
            _customer = dupe.Party;
            CustomerName.Text = dupe.Party.Name;
            CustomerPhone.Text = dupe.Party.Phone;
            CloseCustomerQuickAdd();
            DrawCustomer();
            Say($"Using the existing customer {dupe.Party.Name}.");
            return;
        }

        var id = _parties.Create(name, PartyKind.Customer, phone);
        _customer = _parties.ById(id);
        CustomerName.Text = name;
        CustomerPhone.Text = phone;
        CloseCustomerQuickAdd();
        DrawCustomer();
    }

    void RemoveLine(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is BillLine line) _lines.Remove(line);
        SearchBox.Focus();
    }

    void PickBatch(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not BillLine line) return;

        // Only lots with a batch id and stock left are offered. Fewer than two leaves nothing to
        // choose between.
        var lots = new BatchRepository(App.Db).Of(line.Product.Id).Where(b => b.BatchId is not null && b.Qty > 0).ToList();
        if (lots.Count < 2) { Say("This item is on the shelf as one lot — there is nothing to choose between."); return; }

        var menu = new ContextMenu();

        var oldest = new MenuItem
        {
            Header = "Oldest first",
            IsChecked = line.BatchId is null,
            IsCheckable = true,
        };
        // A null BatchId means no lot is pinned, which the menu shows as "Oldest first".
        oldest.Click += (_, _) => { line.BatchId = null; line.BatchLabel = ""; };
        menu.Items.Add(oldest);
        menu.Items.Add(new Separator());

        var today = DateTime.Today;
        foreach (var lot in lots)
        {
            var label = BatchLabelFor(lot);
            var item = new MenuItem
            {
                Header = lot.ExpiredOn(today) ? label + "   (gone off)" : label,
                IsChecked = line.BatchId == lot.BatchId,
                IsCheckable = true,
            };
            // Each menu item keeps its own lot's id and label for its click.
            var id = lot.BatchId;
            item.Click += (_, _) => { line.BatchId = id; line.BatchLabel = label; };
            menu.Items.Add(item);
        }

        menu.PlacementTarget = (UIElement)sender;
        menu.IsOpen = true;
    }

    static string BatchLabelFor(BatchStock b)
    {
        var no = b.BatchNo.Trim();
        var expiry = b.ExpiryDate;
        // The label falls back in order: number and expiry, then number only, then expiry only,
        // then the quantity left.
        if (no.Length > 0 && expiry is not null) return $"{no} · {expiry:MMM yy}";
        if (no.Length > 0) return no;
        if (expiry is not null) return $"Expires {expiry:d MMM yy}";
        return UnitConversion.Format(b.Qty) + " left";
    }

    // -- Totals ----------------------------------------------------------------

    /// <summary>The discount on the whole bill, clamped to the subtotal so it can never go negative.</summary>
    double BillDiscount
    {
        get
        {
            var amount = Money(BillDiscountBox.Text) ?? 0;
            if (amount <= 0) return 0;
            // The subtotal is rounded before the percent is taken, so the discount agrees with the
            // Subtotal row.
            var subtotal = Math.Round(_lines.Sum(l => l.LineTotal), 2);
            var percent = DiscountKind.SelectedIndex == 1;
            // A percent discount scales the rounded subtotal, and either kind is capped at it. For
            // example, 10 on a 250.00 subtotal gives 25.00, while a flat 300 on 250.00 gives
            // 250.00, so the total bottoms out at zero.
            return Math.Round(Math.Min(percent ? subtotal * amount / 100 : amount, subtotal), 2);
        }
    }

    /// <summary>
    /// The bill as the save writes it: the same drafts and bill discount, with GST added on top
    /// when the tax mode says so, rounded to the whole rupee only when round-off is on.
    /// </summary>
    BillTotals Totals => BillTotals.Of(_lines.Select(l => l.ToDraft()).ToList(), BillDiscount,
                                       RoundOffBox.IsChecked == true);

    /// <summary>What the customer actually pays.</summary>
    double Total => Totals.Total;

    /// <summary>GST charged on top of the prices, when the tax mode adds it: what the total holds
    /// beyond the discounted subtotal and the round-off.</summary>
    double GstOnTop(BillTotals totals) =>
        Math.Round(totals.Total - totals.RoundOff - Math.Max(0, _lines.Sum(l => l.LineTotal) - BillDiscount), 2);

    void Recalculate()
    {
        // Handlers fire during InitializeComponent, before the constructor finishes. Until _ready
        // is set they must not touch the totals.
        if (!_ready) return; // the fields below do not exist until the form has been built

        var totals = Totals;
        var total = totals.Total;
        TotalText.Text = $"₹{total:N2}";

        var qty = _lines.Sum(l => l.Qty);
        BreakdownText.Text = _lines.Count == 0 ? "NOTHING ON THE BILL YET"
            : $"{_lines.Count} LINE{(_lines.Count > 1 ? "S" : "")} · {qty:0.##} ITEM{(qty > 1 ? "S" : "")}";

        // The tally. Only the lines that apply are shown, so every number adds up.
        var lineSum = Math.Round(_lines.Sum(l => l.LineTotal), 2);
        var discount = BillDiscount;
        // Round-off is what rounding added to the bill. With lines of 319.60 and no discount, the
        // total rounds to 320, so this row shows +₹0.40. With rounding off it is 0 and the row hides.
        var roundOff = Math.Round(totals.RoundOff, 2);
        var gstOnTop = GstOnTop(totals);

        TotLinesPanel.Visibility = _lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        LnSubText.Text = $"₹{lineSum:N2}";
        RowDisc.Visibility = discount > 0.004 ? Visibility.Visible : Visibility.Collapsed;
        LnDiscText.Text = $"−₹{discount:N2}";
        RowTax.Visibility = gstOnTop > 0.004 ? Visibility.Visible : Visibility.Collapsed;
        LnTaxText.Text = $"+₹{gstOnTop:N2}";
        RowRnd.Visibility = Math.Abs(roundOff) > 0.004 ? Visibility.Visible : Visibility.Collapsed;
        LnRndText.Text = $"{(roundOff >= 0 ? "+₹" : "−₹")}{Math.Abs(roundOff):N2}";
        DiscountNote.Text = DiscountKind.SelectedIndex == 1 && discount > 0.004
            ? $"₹{discount:N2} OFF" : "";

        // Keep Paid tracking the total until the shopkeeper types a different number.
        if (!_paidEditedByHand && !IsCredit)
        {
            // The handler is detached so that filling Paid from the total does not set
            // _paidEditedByHand. Otherwise the box would stop following the total after its first
            // update.
            PaidBox.TextChanged -= PaidChanged;
            PaidBox.Text = total.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            PaidBox.TextChanged += PaidChanged;
        }

        ShowDue();
        ShowPreview();
        DrawTender();
    }

    /// <summary>
    /// Offer the notes a customer will actually hand over for this total.
    /// A ₹320 bill taken on a ₹500 note means ₹180 back; the quick pick is the common
    /// case. "Exact" is always there for when they did give the right money.
    /// </summary>
    void DrawTender()
    {
        if (TenderPanel is null) return;
        TenderPanel.Children.Clear();

        if (IsCredit) { TenderPanel.Visibility = Visibility.Collapsed; return; }
        TenderPanel.Visibility = Visibility.Visible;

        var total = Total;
        // Nothing is offered for a zero bill, for example when the discount cancels it out.
        if (total <= 0.004) return;

        // Worked example for a total of 320: exact is 320, round is 400, and the notes above 320
        // are 500 and 2000. The picks are Exact, 400, 500 and 2000. For 1450.50 they are 1451
        // (Exact), 1500 and 2000.
        var exact = Math.Ceiling(total);
        var round = Math.Ceiling(total / 100) * 100; // the next hundred up

        // Notes not above the total are dropped, because handing over that note would leave a
        // balance. At most four buttons are shown, lowest first. Distinct stops the same button
        // appearing twice when the next hundred is also a note.
        var picks = new double[] { 100, 200, 500, 2000 }   // the notes people actually reach for
            .Where(n => n > total)
            .Concat(new[] { exact, round })
            .Where(v => v >= total)
            .Distinct()
            .OrderBy(v => v)
            .Take(4);

        foreach (var amount in picks)
        {
            var pick = new Button
            {
                Content = Math.Abs(amount - exact) < 0.005 ? "Exact" : $"₹{amount:0.##}",
                Padding = new Thickness(11, 6, 11, 6),
                Margin = new Thickness(0, 0, 6, 0),
                FontSize = 12.5,
                Style = (Style)FindResource("QuietButton"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("Line"),
                BorderThickness = new Thickness(1),
            };
            pick.Click += (_, _) =>
            {
                _paidEditedByHand = true; // they have chosen the money - stop overriding it
                PaidBox.Text = amount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                ShowDue();
            };
            TenderPanel.Children.Add(pick);
        }
    }

    void ShowPreview()
    {
        var empty = _lines.Count == 0;
        PreviewEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        PreviewList.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        PreviewCount.Text = _lines.Count == 1 ? "1 LINE" : $"{_lines.Count} LINES";

        // A line with a rate of zero or less blocks saving. This box names the first such line.
        var unpriced = _lines.FirstOrDefault(l => l.Rate <= 0);
        NeedsPriceBox.Visibility = unpriced is null ? Visibility.Collapsed : Visibility.Visible;
        if (unpriced is not null) NeedsPriceText.Text = $"Add a price for {unpriced.Name}";

        // The line the new item needs its rate typed against — now rendered, so the box
        // exists to focus.
        if (_typeTheRateFor is null) return;
        var wanted = _typeTheRateFor;
        _typeTheRateFor = null;

        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            PreviewList.UpdateLayout();
            // The row may have no container, for example if it was removed before the queued call
            // ran. Then nothing is focused.
            if (PreviewList.ItemContainerGenerator.ContainerFromItem(wanted) is not DependencyObject row) return;
            if (RateBoxIn(row) is not { } box) return;

            box.Focus();
            box.SelectAll(); // typing replaces the seeded rate
        });
    }

    /// <summary>
    /// The search is depth-first and returns the first TextBox it meets. It relies on the rate box
    /// being the only TextBox in a bill row.
    /// </summary>
    static TextBox? RateBoxIn(DependencyObject root)
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is TextBox tb) return tb;
            if (RateBoxIn(child) is { } inner) return inner;
        }
        return null;
    }

    bool IsCredit => PayCredit.IsChecked == true;

    double Paid => double.TryParse(PaidBox.Text, System.Globalization.NumberStyles.Any,
                       System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

    void ShowDue()
    {
        // Credit is not received, so the whole bill sits in Due Amount until paid.
        var due = Math.Round(Total - Paid, 2);
        DueBox.Visibility = _lines.Count > 0 && due > 0.004 ? Visibility.Visible : Visibility.Collapsed;
        DueValueText.Text = $"₹{due:N2}";

        var change = Math.Round(Paid - Total, 2);
        var isCash = PayCash.IsChecked == true;
        ChangeBox.Visibility = isCash && change > 0.004 ? Visibility.Visible : Visibility.Collapsed;
        ChangeText.Text = $"₹{change:N2}";
    }

    // -- Editing lines ---------------------------------------------------------

    static BillLine? LineOf(object sender) => (sender as FrameworkElement)?.Tag as BillLine;

    void More(object sender, RoutedEventArgs e)
    {
        if (LineOf(sender) is not { } line) return;
        line.Qty += 1;
        _paidEditedByHand = false;
        Recalculate();
    }

    void Fewer(object sender, RoutedEventArgs e)
    {
        if (LineOf(sender) is not { } line) return;
        // Going below one removes the line. The quantity never reaches 0.
        if (line.Qty <= 1) _lines.Remove(line);
        else line.Qty -= 1;
        _paidEditedByHand = false;
        Recalculate();
    }

    void Drop(object sender, RoutedEventArgs e)
    {
        if (LineOf(sender) is not { } line) return;
        _lines.Remove(line);
        _paidEditedByHand = false;
        Recalculate();
    }

    void LineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only changes that alter money recalculate. Label and batch changes do not reset Paid.
        if (e.PropertyName is not ("Qty" or "Rate" or "DiscountAmount")) return;
        _paidEditedByHand = false;
        Recalculate();
    }

    void RateTyped(object sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        _paidEditedByHand = false;
        Recalculate();
    }

    /// <summary>Click-to-select: type over the box instead of deleting it first.</summary>
    void RateFocused(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox t) t.SelectAll();
    }

    void RateClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not TextBox t || t.IsKeyboardFocusWithin) return;
        t.Focus();
        t.SelectAll();
        e.Handled = true;
    }

    void RoundOffChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        App.Db.SetFlag("desktop_round_off_v1", RoundOffBox.IsChecked == true);
        _paidEditedByHand = false;
        Recalculate();
    }

    void DiscountChanged(object sender, TextChangedEventArgs e) { _paidEditedByHand = false; Recalculate(); }
    void DiscountKindChanged(object sender, SelectionChangedEventArgs e)
    { if (!_ready) return; _paidEditedByHand = false; Recalculate(); }

    static double? Money(string text)
    {
        // Everything except digits and '.' is dropped. "₹1,250" reads as 1250, and "-50" reads as
        // 50, so a discount is never negative. Text such as "1.2.3" fails to parse and gives null,
        // which callers treat as 0.
        var digits = new string(text.Where(c => char.IsDigit(c) || c == '.').ToArray());
        return double.TryParse(digits, System.Globalization.NumberStyles.Any,
                   System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v : null;
    }

    void PaidChanged(object sender, TextChangedEventArgs e)
    {
        _paidEditedByHand = true; // never clobber what was typed
        ShowDue();
    }

    void ModeChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Switching to credit sets Paid to 0 unless an amount was typed, so the whole bill shows
        // as due. Writing the 0 is not typing, so Paid still follows the total on a paid mode.
        if (IsCredit && !_paidEditedByHand) { PaidBox.Text = "0"; _paidEditedByHand = false; }
        else if (!IsCredit && !_paidEditedByHand) Recalculate();
        ShowDue();
        DrawTender();
    }

    // -- Stores ----------------------------------------------------------------

    void ShowStore()
    {
        if (StoreChip is null) return;
        var stores = new StoreRepository(App.Db);
        var current = stores.Current();

        if (current is null || !stores.HasMoreThanOne())
        {
            StoreChip.Visibility = Visibility.Collapsed;
            // With no store, or only one, tax is charged unless that store explicitly has
            // ChargesTax set to false.
            BillLine.ChargesTax = current?.ChargesTax != false;
            return;
        }

        StoreChip.Visibility = Visibility.Visible;
        StoreChipText.Text = current.ChargesTax
            ? $"● {current.Name} · GST   (F6)"
            : $"● {current.Name} · NO TAX   (F6)";
        StoreChipText.Foreground = current.ChargesTax
            ? (System.Windows.Media.Brush)FindResource("Good")
            : (System.Windows.Media.Brush)FindResource("Amber");
        BillLine.ChargesTax = current.ChargesTax;
    }

    public void SwitchStoreShortcut() => SwitchStore(this, new RoutedEventArgs());

    void SwitchStore(object sender, RoutedEventArgs e)
    {
        var stores = new StoreRepository(App.Db);
        var all = stores.All();
        if (all.Count < 2) return;

        var current = stores.Current();
        var i = all.FindIndex(f => f.SyncId == current?.SyncId);
        // If the current store is not in the list, FindIndex gives -1 and the switch goes to the
        // first store. From the last store it wraps round to the first.
        var next = all[(i + 1) % all.Count];

        // The bill in progress carries its rates from the firm it was started against.
        // Carrying them across would price one firm's bill by another's tax setting,
        // so a switch with a bill open asks first.
        if (_lines.Count > 0)
        {
            var ok = System.Windows.MessageBox.Show(
                $"Switch to {next.Name}?{Environment.NewLine}{Environment.NewLine}" +
                $"What is on the bill now was priced for {current?.Name ?? "this firm"}, so it will be cleared. " +
                "Nothing already saved is affected.",
                "Switch firm", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question);
            if (ok != System.Windows.MessageBoxResult.OK) return;
        }

        stores.Choose(next.SyncId);
        Clear();
        Refresh();
    }

    // -- Saving ----------------------------------------------------------------

    public void SaveFromShortcut() => SaveBill(this, new RoutedEventArgs());

    /// <summary>Save without printing, whatever the setting says.</summary>
    public async void SaveOnlyShortcut() => await SaveBillCore(print: false);

    /// <summary>The bill is usually taken before the customer's name is known, so the
    /// shopkeeper reaches for the keyboard rather than the pointer.</summary>
    public void FocusCustomerShortcut()
    {
        if (_customer is not null) return;
        CloseCustomerQuickAdd();
        CustomerSearchBox.Focus();
    }

    /// <summary>A discount is applied mid-sale, after the items are in.</summary>
    public void FocusDiscountShortcut()
    {
        BillDiscountBox.Focus();
        BillDiscountBox.SelectAll();
    }

    /// <summary>One last look before money changes hands.</summary>
    public void PreviewShortcut()
    {
        if (_lines.Count > 0) PreviewReceipt();
    }

    /// <summary>Put the cursor back where billing lives.</summary>
    public void FocusSearchShortcut()
    {
        SearchBox.Focus();
    }

    // -- Changing a bill that has already been saved ---------------------------

    /// <summary>
    /// Load a saved bill back into the form for correction — no number is taken,
    /// Save rewrites the bill that was already saved. Returns null on success, or
    /// the reason it cannot be corrected.
    /// </summary>
    public string? LoadForEdit(int saleId)
    {
        var sale = _sales.ById(saleId);
        if (sale is null) return "That bill is no longer here.";

        if (sale.Status == DocStatus.Cancelled)
            return "A cancelled bill cannot be corrected.";

        // Money collected afterwards has been counted against this bill's total. Rewriting the
        // bill would leave that collection pointing at different numbers.
        if (_sales.LaterCollectionCount(saleId) > 0)
            return "Money has been collected against this bill since it was written, " +
                   "so it cannot be rewritten. Cancel it and make a new one instead.";

        // Rebuild the draft exactly as it was. A bill is re-priced from its own
        // numbers, and those numbers are what was billed.
        var draft = _sales.DraftLinesOf(saleId, _products);
        if (draft.Count == 0) return "That bill has no lines on it.";

        // Every line needs its product still here. If one is not, stopping is the
        // honest answer — saving anyway would silently drop it from the bill.
        if (draft.Any(d => d is null))
            return "This bill has a line that is not one of your items any more, so it " +
                   "cannot be corrected here. Cancel it and make a new one.";

        // Clear resets _correcting, so the bill being corrected is set only after it.
        Clear();
        _correcting = sale;

        var canChangePrice = PricingModes.AllowsEditing(_pricing) && App.Can("bill.editprice");
        var batchTracking = App.Db.GetFlag("batch_tracking_v1", false);

        foreach (var d in draft.Cast<DraftLine>())
            _lines.Add(new BillLine(d.Product, d.Unit)
            {
                Qty = d.Qty,
                Rate = d.Rate,                 // the rate that was billed, not today's price
                DiscountAmount = d.DiscountAmount,
                TaxRatePctAsBilled = d.TaxRatePct,
                RateCanChange = canChangePrice,
                BatchTrackingOn = batchTracking,
            });

        // The saved discount is a rupee amount, so it is loaded as flat, whatever kind it was
        // first typed as. It holds the lines' discounts too, which stay on the lines.
        DiscountKind.SelectedIndex = 0;
        var billDiscount = Math.Round(sale.DiscountAmount - draft.Cast<DraftLine>().Sum(d => d.DiscountAmount), 2);
        BillDiscountBox.Text = billDiscount > 0.004
            ? billDiscount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
            : "";

        // Payment as billed.
        (sale.PaymentMode switch
        {
            PaymentMode.Upi => PayUpi,
            PaymentMode.Card => PayCard,
            PaymentMode.Bank => PayBank,
            PaymentMode.Credit => PayCredit,
            _ => PayCash,
        }).IsChecked = true;

        // The party, so a bill that took money on credit still owes the right person.
        if (sale.PartyId is { } partyId && _parties.ById(partyId) is { } party)
        {
            _customer = party;
            CustomerName.Text = party.Name;
            CustomerPhone.Text = party.Phone;
            DrawCustomer();
        }

        // The first Recalculate sees _paidEditedByHand as false, so it writes Total into PaidBox.
        // That is why the stored paid amount is written only after it.
        Recalculate(); // totals and mode first, so...
        // The handler is detached so that loading the stored amount does not count as a hand edit
        // on its own. The flag is set on purpose just below.
        PaidBox.TextChanged -= PaidChanged;
        PaidBox.Text = sale.PaidAmount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        PaidBox.TextChanged += PaidChanged;
        _paidEditedByHand = true;  // ...the amount received is what was received, not a recomputed Paid = Total

        DrawCorrecting();
        // Because the flag is now true, this pass keeps the billed amount received and only
        // redraws due, change and tender.
        Recalculate();
        SearchBox.Focus();
        return null;
    }

    /// <summary>Drop the correction and go back to an empty bill; the saved bill is untouched.</summary>
    void StopCorrecting(object sender, RoutedEventArgs e)
    {
        Clear();
        Say("Stopped. The bill is exactly as it was.");
    }

    void DrawCorrecting()
    {
        if (_correcting is null)
        {
            CorrectingBox.Visibility = Visibility.Collapsed;
            ScreenTitle.Text = "🧾  New bill";
            SaveButton.Content = "Save bill  (F2)";
            BillNoBadge.Text = "#" + _sales.NextNumberLabel();
            return;
        }

        CorrectingBox.Visibility = Visibility.Visible;
        ScreenTitle.Text = "✎  Correcting a bill";
        SaveButton.Content = "Save the correction  (F2)";
        BillNoBadge.Text = "#" + _correcting.DisplayNo;
        CorrectingText.Text = $"Save writes over bill #{_correcting.DisplayNo} of " +
                              _correcting.OccurredAt.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) + ".";

        // The correction keeps the bill's own date. A bill from an earlier month may
        // already have been filed for GST, so say so before it is rewritten.
        var thisMonth = _correcting.OccurredAt.Year == DateTime.Now.Year
                     && _correcting.OccurredAt.Month == DateTime.Now.Month;
        CorrectingWhy.Text = thisMonth
            ? "It keeps this number and this date. The stock moves with the change."
            : "It keeps this number and this date. It is not from this month — if you have " +
              "already filed GST for that month, this will not match what you filed.";
    }

    async void SaveBill(object sender, RoutedEventArgs e) => await SaveBillCore();

    async System.Threading.Tasks.Task<bool> SaveBillCore(bool? print = null)
    {
        Hide();

        if (!App.CanBill)
        {
            Say("Your plan has ended. Renew on valvidor.com to start billing again — everything already here stays where it is.");
            return false;
        }

        if (_lines.Count == 0) { Say("Add something to the bill first."); return false; }

        var unpriced = _lines.FirstOrDefault(l => l.Rate <= 0);
        if (unpriced is not null)
        {
            Say($"Add a price for {unpriced.Name} before saving this bill.");
            return false;
        }

        var mode = PayUpi.IsChecked == true ? PaymentMode.Upi
                 : PayCard.IsChecked == true ? PaymentMode.Card
                 : PayBank.IsChecked == true ? PaymentMode.Bank
                 : PayCredit.IsChecked == true ? PaymentMode.Credit
                 : PaymentMode.Cash;
        // Under credit, Paid is normally 0, so the whole total counts as balance.
        var balance = Math.Round(Total - Paid, 2);

        // A balance left owing needs a customer to sit against; the same name or
        // phone finds the same customer again.
        int? partyId = null;
        // Any balance left owing needs a party, or the money owed would be tied to nobody. When
        // the name is empty, the phone is used as the name.
        if (balance > 0.004)
        {
            var name = CustomerName.Text.Trim();
            var phone = CustomerPhone.Text.Trim();
            if (name.Length == 0 && phone.Length == 0)
            {
                Say($"₹{balance:N2} is going on credit, so this bill needs a customer — " +
                    $"a name, and a phone number if you have one.");
                CustomerName.Focus();
                return false;
            }

            // The customer chosen on the screen; with none chosen, the same phone finds the same
            // customer again.
            partyId = _customer?.Id ?? _parties.FindOrCreate(name.Length > 0 ? name : phone, phone, PartyKind.Customer);
        }

        // Taken before the save, because once the writer has run these hold the finished document.
        var totalToShow = Total;
        var phoneToShow = CustomerPhone.Text.Trim();
        var billNoToShow = BillNoBadge.Text;
        var correcting = _correcting;

        int saleId;
        try
        {
            if (correcting is not null)
            {
                _sales.Edit(correcting.Id, _lines.Select(l => l.ToDraft()).ToList(),
                            mode, partyId, BillDiscount, Math.Min(Paid, Total), "",
                            roundToRupee: RoundOffBox.IsChecked == true);
                // A correction keeps the same sale id, so Print and WhatsApp still point at the
                // bill that was rewritten.
                saleId = correcting.Id;
            }
            else
            {
                saleId = await _sales.CreateAsync(_lines.Select(l => l.ToDraft()).ToList(),
                                                  mode, partyId, BillDiscount, Math.Min(Paid, Total),
                                                  "", storeSyncId: new StoreRepository(App.Db).Current()?.SyncId,
                                                  roundToRupee: RoundOffBox.IsChecked == true);
            }
        }
        catch (Exception ex)
        {
            Say((correcting is null ? "Could not save that bill: " : "Could not correct it: ") + ex.Message);
            return false;
        }

        _lastSaleId = saleId;
        App.Sync.Nudge();

        // A bill saved offline may still be waiting for its number until the next sync;
        // it is not printed until it has one.
        var saved = _sales.ById(saleId);
        // NumberPending comes back when the number could not yet be taken. The label then shows
        // the saved bill's DisplayNo instead of the badge preview.
        var pending = saved?.NumberPending == true;
        if (saved is not null) billNoToShow = "#" + saved.DisplayNo;

        _lastBillSummary = $"Last bill: {billNoToShow} · ₹{totalToShow:N2} · " +
                           $"{DateTime.Now.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture)}";
        LastBillText.Text = _lastBillSummary;

        // What happens to the printer once the bill is saved. The caller can overrule
        // the shop's setting for one sale, for a customer who does not want the paper.
        var shouldPrint = pending ? false
                        : print ?? (correcting is null && App.Db.GetFlag("desktop_print_after_saving_v1", true));
        if (shouldPrint) PrintSale(saleId);

        var note = pending ? "saved without a number — it gets one at the next sync, and prints then"
                 : shouldPrint ? "printed on the thermal printer"
                 : "not printed";

        Clear();
        Refresh();
        ShowDoneOverlay(totalToShow, phoneToShow, note, correcting is not null, billNoToShow);
        return true;
    }

    void PrintSale(int saleId)
    {
        var printer = App.Db.GetSetting("desktop_printer_name_v1") ?? "";
        if (printer.Length == 0)
        {
            Say("Bill saved. No printer is set up yet — choose one under Settings.");
            return;
        }

        // The shop's own words for the bill's foot. Read at print time, so a changed
        // line prints on the next bill without a restart.
        var footer = App.Db.GetSetting("bill_footer_line_v1") ?? "";

        // The printer width defaults to 58 when the setting is missing or not a number.
        var width = int.TryParse(App.Db.GetSetting("printer_width_v1"), out var w) ? w : 58;

        var doc = IxroVio.Services.Printing.BillDocument.Load(App.Db, saleId, footer);
        if (doc is null) { Say("Bill saved, but it could not be read back to print."); return; }

        var problem = ThermalPrinter.Print(printer, doc, width);
        if (problem is not null) Say("Bill saved. The printer said: " + problem);
    }

    /// <summary>Print the last saved bill again.</summary>
    void PrintLast(object sender, RoutedEventArgs e)
    {
        Hide();
        if (_lastSaleId is not { } saleId) { Say("Nothing to print yet — save a bill first."); return; }
        PrintSale(saleId);
    }

    /// <summary>
    /// Save choices are grouped under the main action, so the billing row stays calm
    /// while still covering the ways a shop hands the bill over.
    /// </summary>
    void ShowSaveMenu(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();

        var saveOnly = new MenuItem { Header = "Save only  (no printout)" };
        saveOnly.Click += async (_, _) => await SaveBillCore(print: false);
        menu.Items.Add(saveOnly);

        var send = new MenuItem { Header = "Save & send on WhatsApp" };
        send.Click += (_, _) => SaveThenWhatsApp();
        menu.Items.Add(send);

        var pdf = new MenuItem { Header = "Save & share PDF" };
        pdf.Click += (_, _) => SaveThenPdf();
        menu.Items.Add(pdf);

        menu.Items.Add(new Separator());
        var preview = new MenuItem { Header = "Preview the receipt" };
        preview.Click += (_, _) => PreviewReceipt();
        menu.Items.Add(preview);

        menu.PlacementTarget = (UIElement)sender;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        menu.IsOpen = true;
    }

    void PreviewReceipt()
    {
        if (_lines.Count == 0) { Say("Add something to the bill first."); return; }
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{BillNoBadge.Text}        {DateTime.Now:dd MMM yyyy}");
        var who = CustomerName.Text.Trim();
        var phone = CustomerPhone.Text.Trim();
        sb.AppendLine(who.Length > 0 ? who + (phone.Length > 0 ? " · " + phone : "") : "Walk-in customer");
        sb.AppendLine("----------------------------");
        foreach (var l in _lines)
        {
            sb.AppendLine(l.Name);
            sb.AppendLine($"  {l.QtyText} x {l.Rate:0.##}".PadRight(20) + l.LineTotalText.PadLeft(10));
        }
        sb.AppendLine("----------------------------");
        var subtotal = _lines.Sum(l => l.LineTotal);
        sb.AppendLine("Subtotal".PadRight(20) + $"₹{subtotal:N2}".PadLeft(10));
        if (BillDiscount > 0.004)
            sb.AppendLine("Discount".PadRight(20) + $"-₹{BillDiscount:N2}".PadLeft(10));
        // The preview shows GST added on top and round-off as the tally does, so its lines add up
        // to TOTAL.
        var totals = Totals;
        var gstOnTop = GstOnTop(totals);
        if (gstOnTop > 0.004)
            sb.AppendLine("GST".PadRight(20) + $"+₹{gstOnTop:N2}".PadLeft(10));
        var roundDiff = Math.Round(totals.RoundOff, 2);
        if (Math.Abs(roundDiff) > 0.004)
            sb.AppendLine("Round off".PadRight(20) + $"{(roundDiff >= 0 ? "+" : "-")}₹{Math.Abs(roundDiff):N2}".PadLeft(10));
        sb.AppendLine("TOTAL".PadRight(20) + $"₹{totals.Total:N2}".PadLeft(10));
        var mode = PayUpi.IsChecked == true ? "UPI" : PayCard.IsChecked == true ? "Card" :
                   PayBank.IsChecked == true ? "Bank" : PayCredit.IsChecked == true ? "Credit" : "Cash";
        sb.AppendLine(mode.PadRight(20) + $"₹{Paid:N2}".PadLeft(10));
        var changeDue = Math.Round(Paid - totals.Total, 2);
        if (changeDue > 0.004) sb.AppendLine("Returned".PadRight(20) + $"₹{changeDue:N2}".PadLeft(10));
        var onCredit = Math.Round(totals.Total - Paid, 2);
        if (onCredit > 0.004) sb.AppendLine("On credit".PadRight(20) + $"₹{onCredit:N2}".PadLeft(10));
        sb.AppendLine("----------------------------");
        sb.Append("   THANK YOU · VISIT AGAIN");
        ReceiptText.Text = sb.ToString();
        ReceiptOverlay.Visibility = Visibility.Visible;
    }

    void CloseReceiptPreview(object sender, RoutedEventArgs e) => ReceiptOverlay.Visibility = Visibility.Collapsed;

    void ReceiptBackgroundClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a click on the dim background closes the preview. Clicks on the receipt itself are
        // ignored.
        if (ReferenceEquals(e.OriginalSource, sender))
            CloseReceiptPreview(sender, e);
    }

    /// <summary>Save the bill, then open WhatsApp aimed at the customer.</summary>
    async void SaveThenWhatsApp()
    {
        var phone = CustomerPhone.Text.Trim();
        // The phone is read before saving because a successful save clears the customer fields.
        if (await SaveBillCore(print: false) is false || _lastSaleId is not { } saleId) return;

        OpenWhatsAppFor(saleId, phone, prefix: "Bill saved. ");
    }

    void OpenWhatsAppFor(int saleId, string phone, string prefix = "")
    {
        if (_sales.ById(saleId)?.NumberPending == true)
        {
            Say(prefix + "This bill has no number yet. It gets one from the server at the " +
                "next sync, and can be sent then.");
            return;
        }

        var footer = App.Db.GetSetting("bill_footer_line_v1") ?? "";
        var doc = IxroVio.Services.Printing.BillDocument.Load(App.Db, saleId, footer);
        if (doc is null) { Say(prefix + "This bill could not be read back to send."); return; }

        var digits = new string(phone.Where(char.IsDigit).ToArray());
        // A bare 10-digit number gets the 91 country code. For example, "98765 43210" is 10 digits
        // after stripping and becomes a 12-digit number.
        if (digits.Length == 10) digits = "91" + digits; // assume India for a bare 10-digit number
        var message = System.Net.WebUtility.UrlEncode(
            IxroVio.Services.Printing.PdfBillService.Message(doc));

        // No number - WhatsApp still opens with the message, ready for the customer.
        var url = digits.Length >= 11 ? $"https://wa.me/{digits}?text={message}"
                                      : $"https://wa.me/?text={message}";
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            if (digits.Length < 11) Say(prefix + "This bill has no phone number, so pick the customer in WhatsApp.");
        }
        catch (Exception ex)
        {
            App.Log("Opening WhatsApp from billing", ex);
            Say(prefix + "WhatsApp could not be opened.");
        }
    }

    /// <summary>Save the bill, then open it as a PDF.</summary>
    async void SaveThenPdf()
    {
        if (await SaveBillCore(print: false) is false || _lastSaleId is not { } saleId) return;

        if (_sales.ById(saleId)?.NumberPending == true)
        {
            Say("Bill saved. It has no number yet, so there is nothing to put on a PDF — it gets one from the server at the next sync.");
            return;
        }

        var footer = App.Db.GetSetting("bill_footer_line_v1") ?? "";
        var doc = IxroVio.Services.Printing.BillDocument.Load(App.Db, saleId, footer);
        if (doc is null) { Say("Bill saved, but it could not be read back to save as a PDF."); return; }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = IxroVio.Services.Printing.PdfBillService.SuggestedName(doc),
            Filter = "PDF (*.pdf)|*.pdf",
            Title = "Where should the bill go?",
        };
        if (dlg.ShowDialog() != true) return;

        var problem = IxroVio.Services.Printing.PdfBillService.Save(doc, dlg.FileName);
        if (problem is not null) { Say("Could not write that: " + problem); return; }

        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); }
        catch (Exception ex) { App.Log("Opening a saved bill from billing", ex); }
    }

    void ClearBill(object sender, RoutedEventArgs e)
    {
        Clear();
        SearchBox.Focus();
    }

    /// <summary>
    /// Back to an empty bill. This is also why a correction cannot be lost any other way:
    /// every screen-change gesture reaches this rather than wiping _correcting on its own.
    /// </summary>
    void Clear()
    {
        _lines.Clear();
        _correcting = null;
        DrawCorrecting();
        _customer = null;
        CustomerName.Clear();
        CustomerPhone.Clear();
        CustomerSearchBox.Clear();
        DrawCustomer();
        BillDiscountBox.Clear();
        DiscountKind.SelectedIndex = 0; // back to flat, not percent
        PayCash.IsChecked = true;
        _paidEditedByHand = false;
        Hide();
        Recalculate();
    }

    void Say(string message)
    {
        SaidText.Text = message;
        SaidBox.Visibility = Visibility.Visible;
    }

    void Hide() => SaidBox.Visibility = Visibility.Collapsed;

    // -- Bill saved confirmation -----------------------------------------------

    string _doneWhatsAppPhone = "";

    /// <summary>
    /// Show the green "Bill saved" overlay. It waits for an explicit keypress or
    /// click, so the operator can read the number back to the customer. Focus goes
    /// to the primary action so Enter is immediately usable without the mouse.
    /// </summary>
    void ShowDoneOverlay(double total, string phone, string note,
                         bool corrected = false, string billNo = "")
    {
        DoneTitle.Text = corrected
            ? billNo.Length > 0 ? $"{billNo} corrected" : "Bill corrected"
            : "Bill saved";
        DoneSub.Text = $"₹{total:N2} · {note}";
        _doneWhatsAppPhone = phone;
        DoneWhatsAppButton.IsEnabled = phone.Length > 0;
        DoneOverlay.Visibility = Visibility.Visible;
        // Focus is queued so it lands after the overlay has become visible and can accept it.
        Dispatcher.BeginInvoke(() => DoneNextBillButton.Focus());
    }

    void HideDoneOverlay() => DoneOverlay.Visibility = Visibility.Collapsed;

    void StartNextBillFromDone(object sender, RoutedEventArgs e)
    {
        HideDoneOverlay();
        SearchBox.Focus();
    }

    void PrintAgainFromDone(object sender, RoutedEventArgs e)
    {
        if (_lastSaleId is int saleId) PrintSale(saleId);
    }

    void WhatsAppFromDone(object sender, RoutedEventArgs e)
    {
        if (_lastSaleId is int saleId) OpenWhatsAppFor(saleId, _doneWhatsAppPhone);
    }
}
