/*
 * Shows the shop's items in a filtered grid, with a form beside it for adding one item or editing
 * the chosen one. Refresh reads every item from the repository into _all, applies permissions and
 * field switches, rebuilds the category, unit and tax lists while keeping their selections, and
 * then calls Draw, which filters _all in memory into grid rows. Picking a row fills the form and
 * sets _chosen and _editing. StartNew clears both, so Save creates a new item instead. Save,
 * archive and stock correction each write through the repository and then call Refresh. Status
 * messages go through Say, and Hide clears them.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services;
using IxroVio.Services.Printing;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;

namespace IxroVio.Views;

/// <summary>
/// The item list and the form beside it. Press New Item, type a name and a
/// price, press Save, and the item is listed here, where the next bill can find
/// it.
///
/// <para>
/// Archiving an item hides it; every bill that ever sold it stays as it is.
/// </para>
/// </summary>
public partial class ProductsView : UserControl, IRefreshable
{
    /// <summary>
    /// Every load and write for items goes through this single repository over App.Db.
    /// </summary>
    private readonly ProductRepository _products = new(App.Db);

    /// <summary>
    /// The full list, archived items included, as last read by Refresh. Draw filters this copy, so
    /// typing in the filter box never reads the database.
    /// </summary>
    private List<ProductWithStock> _all = new();
    /// <summary>
    /// The grid row being edited, with the stock it had when it was read. SetCount measures its
    /// correction against this Stock, so Refresh reads it again after every change.
    /// </summary>
    private ProductWithStock? _chosen;
    /// <summary>
    /// The Id that Save writes into. Null makes Save create a new item. The barcode check also uses
    /// it, so an item's own barcode does not count as a clash.
    /// </summary>
    private int? _editing;
    /// <summary>
    /// This is null whenever the godown panel is hidden, and MoveStock then does nothing.
    /// </summary>
    private Product? _placedProduct;   // the item the godown panel is about

    public ProductsView()
    {
        InitializeComponent();
        // Refresh has to run before StartNew, because StartNew's SelectTaxRate reads the tax
        // options that Refresh loads into TaxBox.
        Refresh();
        StartNew(this, new RoutedEventArgs());
    }

    // ═════════════════════════════════════════════════════════════════════
    //  LOADING
    // ═════════════════════════════════════════════════════════════════════

    public void Refresh()
    {
        // Archived items are loaded too, because the Show archived toggle is applied later, in
        // Draw.
        _all = _products.ListAll(includeArchived: true);
        // The chosen item is read again too, so a second count correction starts from the new stock.
        if (_chosen is not null) _chosen = _all.FirstOrDefault(h => h.Product.Id == _chosen.Product.Id);
        ApplyFieldSwitches();

        // Cost is a money field — only those allowed to see it get the box, and
        // only those allowed to manage items get to save or archive.
        bool canSeeCost = App.Can("product.cost");
        bool canEdit = App.Can("product.manage");
        CostField.Visibility = canSeeCost ? Visibility.Visible : Visibility.Collapsed;
        SaveButton.IsEnabled = canEdit;
        NewButton.IsEnabled = canEdit;
        ArchiveButton.IsEnabled = canEdit;

        // A blank category with Id 0 heads the list and stands for "none". SaveProduct turns 0
        // back into null, and a null CategoryId selects this entry.
        var categories = _products.ListCategories();
        // The selected Id is captured before ItemsSource is replaced, because replacing the list
        // loses the selection. A null Id falls back to 0, the "none" entry.
        var chosenCategory = (CategoryBox.SelectedItem as Category)?.Id;
        CategoryBox.ItemsSource = categories.Prepend(new Category(0, "", "— none —", CategoryKind.Product, "", false, 0)).ToList();
        CategoryBox.SelectedItem = CategoryBox.Items.Cast<Category>()
            .FirstOrDefault(c => c.Id == (chosenCategory ?? 0));

        var chosenUnit = (UnitBox.SelectedItem as Unit)?.Id;
        var units = _products.ListUnits();
        UnitBox.ItemsSource = units;
        // If there was no earlier unit, or it is gone, the first unit is picked. On the very first
        // Refresh, chosenUnit is null, nothing matches, and units[0] is selected.
        UnitBox.SelectedItem = units.FirstOrDefault(u => u.Id == chosenUnit) ?? units.FirstOrDefault();

        // The current rate is read before the options are reloaded from the setting. If one was
        // selected, it is selected again, and it is added to the list if the new options no longer
        // contain it.
        var chosenRate = TaxBox.SelectedItem as double?;
        TaxBox.ItemsSource = Gst.ParseRateOptions(App.Db.GetSetting("desktop_tax_rate_options_v1"));
        if (chosenRate is { } rate)
        {
            SelectTaxRate(rate);
        }

        Draw();
    }

    private void SelectTaxRate(double rate)
    {
        // This makes sure the rate is one of the options before selecting it. With options 0, 5,
        // 12, 18 and an item saved at 28, the list becomes 0, 5, 12, 18, 28 and 28 is selected, so
        // saving that item again keeps 28.
        var options = TaxBox.Items.Cast<double>().ToList();
        if (!options.Contains(rate))
        {
            options.Add(rate);
            options.Sort();
            TaxBox.ItemsSource = options;
        }

        TaxBox.SelectedItem = rate;
    }

    private void Draw()
    {
        // Rebuilds the grid from _all on every filter keystroke or toggle, without going to the
        // database.
        var filter = FilterBox.Text.Trim();

        // Archived items appear only with Show archived ticked. Show expiring keeps only expired
        // or soon-expiring items. Text matches part of the name ignoring case, or the exact item
        // number, or the exact barcode: "12" finds item 12 and "Pack 12" but not barcode "1234".
        // Prices use 0.##, so 45.50 shows as ₹45.5.
        var rows = _all
            .Where(p => ShowArchived.IsChecked == true || !p.Product.IsArchived)
            .Where(p => ShowExpiring.IsChecked != true || p.Product.ExpiresSoon || p.Product.HasExpired)
            .Where(p => filter.Length == 0
                || p.Product.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || p.Product.ItemNo.ToString() == filter
                || (p.Product.Barcode ?? "") == filter)
            .Select(p => new ProductRow(
                Glyphs.Drawable(p.Product.IconEmoji),
                p.Product.ItemNo,
                p.Product.IsArchived ? p.Product.Name + "  (archived)" : p.Product.Name,
                p.Product.PackSize,
                $"₹{p.Product.SalePrice:0.##}",
                p.Product.Mrp is { } mrp ? $"₹{mrp:0.##}" : "",
                p.Product.Hsn ?? "",
                p.Product.Barcode ?? "",
                p.Product.Rack,
                // A date that has gone by is the first thing to look at, and
                // says so in words — not as a colour the shop owner has to know
                // the meaning of.
                Expiry(p.Product),
                p.Product.TrackStock ? $"{p.Stock:0.##} {p.Unit.Code}" : "not counted",
                p.Product.Id))
            .ToList();

        Grid.ItemsSource = rows;
        // Column visibility is worked out from the rows actually shown, so it changes with the
        // filter.
        FitColumns(rows);
    }

    private void FilterChanged(object sender, TextChangedEventArgs e) => Draw();
    /// <summary>
    /// The null check covers a toggle event arriving before Grid has been created.
    /// </summary>
    private void FilterToggled(object sender, RoutedEventArgs e) { if (Grid is not null) Draw(); }

    /// <summary>
    /// An optional column is collapsed when none of the visible rows has a value in it. Filtering
    /// down to items with no MRP, for example, hides the MRP column.
    /// </summary>
    private void FitColumns(IReadOnlyCollection<ProductRow> rows)
    {
        PackCol.Visibility = Show(rows.Select(r => r.PackSize));
        MrpCol.Visibility = Show(rows.Select(r => r.Mrp));
        HsnCol.Visibility = Show(rows.Select(r => r.Hsn));
        BarcodeCol.Visibility = Show(rows.Select(r => r.Barcode));
        RackCol.Visibility = Show(rows.Select(r => r.Rack));
        ExpiryCol.Visibility = Show(rows.Select(r => r.Expiry));
    }

    /// <summary>
    /// Whitespace-only values count as empty, and an empty sequence gives Collapsed.
    /// </summary>
    internal static Visibility Show(IEnumerable<string> values)
        => values.Any(v => !string.IsNullOrWhiteSpace(v)) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// With no date the cell stays empty, so the column can hide. Expired and soon-expiring dates
    /// drop the year ("EXPIRED 03 Mar", "soon · 03 Mar"). Any other date keeps a two-digit year
    /// ("03 Mar 26").
    /// </summary>
    private static string Expiry(Product product)
    {
        if (product.ExpiryDate is not { } date) return "";
        return product.HasExpired ? $"EXPIRED {date:dd MMM}"
             : product.ExpiresSoon ? $"soon · {date:dd MMM}"
             : date.ToString("dd MMM yy");
    }

    /// <summary>
    /// Which form fields this shop has switched off.
    /// </summary>
    private void ApplyFieldSwitches()
    {
        // Returns early if the form fields have not been created yet.
        if (MrpField is null) return;

        var fields = HiddenProductFields.Read(App.Db);
        // Hiding a field only collapses its panel. SaveProduct still reads the box inside it and
        // saves whatever that box holds.
        void Place(UIElement panel, ProductField field) => panel.Visibility = fields.Shows(field) ? Visibility.Visible : Visibility.Collapsed;
        Place(CategoryField, ProductField.Category);
        Place(MrpField, ProductField.Mrp); Place(PackField, ProductField.PackSize);
        Place(HsnField, ProductField.Hsn); Place(RackField, ProductField.Rack);
        Place(SkuField, ProductField.Sku); Place(IconField, ProductField.Icon);
        Place(LowField, ProductField.LowStock); Place(DatesField, ProductField.Expiry);
        // The expiry switch governs both the date pickers and the note that goes with them.
        Place(DatesNote, ProductField.Expiry);
    }

    // ═════════════════════════════════════════════════════════════════════
    //  BATCHES — WHAT IS ON THE SHELF AND WHEN IT RUNS OUT
    // ═════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Shows one line per batch with what is on the shelf and when it runs out,
    /// for shops that have batch tracking switched on.
    /// </summary>
    private void ShowBatches(Product product)
    {
        // The batch panel needs both the shop-wide batch flag and an item whose stock is counted.
        bool on = App.Db.GetFlag("batch_tracking_v1") && product.TrackStock;
        BatchPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (!on) return;

        var today = DateTime.Now;
        // One row per batch from the repository. Expired batches take the Stamp brush and the rest
        // take Ink40, both from the application resources.
        BatchList.ItemsSource = new BatchRepository(App.Db).Of(product.Id).Select(b => new BatchRow(
            b.Label,
            Note(b, today),
            Num(b.Qty),
            b.ExpiredOn(today) ? (Brush)Application.Current.Resources["Stamp"]
                               : (Brush)Application.Current.Resources["Ink40"])).ToList();
    }

    /// <summary>
    /// A batch with no expiry is either stock bought before batches were switched on or a batch
    /// entered without a date.
    /// </summary>
    private static string Note(BatchStock batch, DateTime today)
    {
        if (batch.ExpiryDate is not { } expiry)
            return batch.IsUnbatched ? "Bought before batches were switched on" : "No expiry given";
        if (batch.ExpiredOn(today)) return $"Expired · {expiry:MM/yyyy}";

        // Days are counted between calendar dates, so the time of day does not matter: expiry on
        // the 10th seen at 23:00 on the 1st gives 9. At 30 days or fewer, the count is added to
        // the note.
        int days = (int)(expiry.Date - today.Date).TotalDays;
        return days <= 30 ? $"Expires {expiry:MM/yyyy} · {days} days" : $"Expires {expiry:MM/yyyy}";
    }

    // ═════════════════════════════════════════════════════════════════════
    //  GODOWNS — DOES EACH PLACE HAVE WHAT IT SHOULD HAVE?
    // ═════════════════════════════════════════════════════════════════════

    private void ShowGodowns(Product product)
    {
        // Only for shops that actually said they keep stock in more than one
        // place. Showing a panel that says "Main 40, Unplaced 0" to someone with
        // one back room is worse than not showing it.
        bool on = App.Db.GetFlag("desktop_godown_enabled_v1") && product.TrackStock;
        GodownPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // The product is remembered only while the panel is visible, so MoveStock always acts on
        // the item the panel shows.
        _placedProduct = on ? product : null;
        if (!on) return;

        var stock = new GodownRepository(App.Db).StockOf(product.Id);
        // There is one row per place. The unplaced row is labelled, and a negative quantity is
        // drawn in the Stamp brush.
        GodownList.ItemsSource = stock.Select(r => new GodownRow(
            r.GodownName,
            r.IsUnplaced ? "Taken in without saying where" : "",
            Num(r.Qty),
            r.Qty < 0 ? (Brush)Application.Current.Resources["Stamp"]
                      : (Brush)Application.Current.Resources["Ink"])).ToList();

        // Moving needs some stock above zero and at least two places. Active godowns and the
        // unplaced row both count: one godown plus unplaced stock makes 2, which enables the
        // button.
        MoveStockButton.IsEnabled = stock.Any(r => r.Qty > 0)
            && new GodownRepository(App.Db).ListActive().Count + stock.Count(r => r.IsUnplaced) > 1;
    }

    private void MoveStock(object sender, RoutedEventArgs e)
    {
        Hide();
        if (_placedProduct is not { } product) return;

        var repo = new GodownRepository(App.Db);
        // Stock and godowns are read again instead of trusting the button state, and the same two
        // checks are repeated with a message for each.
        var stock = repo.StockOf(product.Id);
        var active = repo.ListActive();

        if (!stock.Any(r => r.Qty > 0)) { Say("There is none of this item anywhere to move."); return; }
        if (active.Count + stock.Count(r => r.IsUnplaced) < 2)
        { Say("There is only one place to keep stock, so there is nothing to move it to."); return; }

        var window = new MoveStockWindow(product, stock, active) { Owner = Window.GetWindow(this) };
        // Cancelling the dialog changes nothing. FromGodownId, ToGodownId and Qty are read from
        // the window only after OK.
        if (window.ShowDialog() != true) return;

        try
        {
            // Transfer reports a refused move as an ArgumentException, whose message is shown as
            // it stands. Any other exception is not caught here.
            repo.Transfer(product.Id, window.FromGodownId, window.ToGodownId, window.Qty);
        }
        catch (ArgumentException ex)
        {
            Say(ex.Message);
            return;
        }

        // Draw reuses _all as it was loaded. ShowGodowns reads the per-place figures again.
        Draw();
        ShowGodowns(product);
        Say($"{Num(window.Qty)} moved to {window.ToName}.");
    }

    // ═════════════════════════════════════════════════════════════════════
    //  CHOOSING
    // ═════════════════════════════════════════════════════════════════════

    private void Selected(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection, such as the one StartNew makes, leaves the form as it is.
        if (Grid.SelectedItem is not ProductRow row)
        {
            return;
        }

        // Grid rows are display copies, so the real item is looked up by Id in _all.
        _chosen = _all.FirstOrDefault(h => h.Product.Id == row.Id);
        if (_chosen is null) return;

        var p = _chosen.Product;
        _editing = p.Id;

        FormTitle.Text = "Edit this item";
        FormNote.Text = $"ITEM {p.ItemNo}. PRESS NEW ITEM TO ADD ANOTHER INSTEAD.";
        SaveButton.Content = "Save changes";
        // The caption follows the archived state, so the same button archives an item or restores
        // it.
        ArchiveButton.Content = p.IsArchived ? "Bring it back" : "Archive";
        ArchiveButton.IsEnabled = true;

        NameBox.Text = p.Name;
        PriceBox.Text = Num(p.SalePrice);
        // A cost of 0 shows as an empty box, and saving an empty box gives 0 again.
        CostBox.Text = p.PurchasePrice > 0 ? Num(p.PurchasePrice) : "";
        MrpBox.Text = p.Mrp is { } mrp ? Num(mrp) : "";
        BarcodeBox.Text = p.Barcode ?? "";
        PackBox.Text = p.PackSize;
        HsnBox.Text = p.Hsn ?? "";
        ShowTaxField();
        // If the item's rate is no longer among the configured options, SelectTaxRate adds it back
        // to the list.
        SelectTaxRate(p.TaxRatePct);
        RackBox.Text = p.Rack;
        SkuBox.Text = p.Sku ?? "";
        IconBox.Text = p.IconEmoji;
        LowBox.Text = p.LowStockAlert is { } low ? Num(low) : "";
        TrackBox.IsChecked = p.TrackStock;
        MfgPicker.SelectedDate = p.MfgDate;
        ExpiryPicker.SelectedDate = p.ExpiryDate;
        ShowBatches(p);
        ShowGodowns(p);

        UnitBox.SelectedItem = UnitBox.Items.Cast<Unit>().FirstOrDefault(u => u.Id == p.UnitId);
        // A null CategoryId matches the "none" entry, whose Id is 0.
        CategoryBox.SelectedItem = CategoryBox.Items.Cast<Category>().FirstOrDefault(c => c.Id == (p.CategoryId ?? 0));

        // Stock is changed here, not in this form. Saving a product must not be
        // able to wipe out a months-long count, and a box that shows the real
        // number belongs in the correction row below, not where it gets saved.
        StockLabel.Text = "OPENING STOCK — SET WHEN ADDED";
        StockBox.Text = Num(_chosen.Stock);
        StockBox.IsEnabled = false;

        ChosenText.Text = p.TrackStock ? p.Name.ToUpperInvariant() : p.Name.ToUpperInvariant() + " — NOT COUNTED";
        // The count box starts at the current stock, so a correction only needs the number on the
        // shelf typed over it.
        CountBox.Text = Num(_chosen.Stock);

        Hide();
    }

    private void StartNew(object sender, RoutedEventArgs e)
    {
        _editing = null;
        _chosen = null;
        // Clearing _editing makes the next Save a create. Setting SelectedItem to null raises
        // Selected, which returns early.
        Grid.SelectedItem = null;

        FormTitle.Text = "Add an item";
        FormNote.Text = "PICK A ROW ON THE LEFT TO CHANGE ONE INSTEAD.";
        SaveButton.Content = "Add item";
        ArchiveButton.Content = "Archive";
        ArchiveButton.IsEnabled = false;

        // CountBox is cleared as well, because with no item chosen there is nothing to correct.
        foreach (var box in new[] { NameBox, PriceBox, CostBox, MrpBox, BarcodeBox, PackBox, HsnBox, RackBox, SkuBox, IconBox, LowBox, CountBox })
        {
            box.Clear();
        }

        TrackBox.IsChecked = true;
        MfgPicker.SelectedDate = null;
        ExpiryPicker.SelectedDate = null;
        // The panels about the earlier item go with it, so Move stock cannot act on that item.
        BatchPanel.Visibility = Visibility.Collapsed;
        GodownPanel.Visibility = Visibility.Collapsed;
        _placedProduct = null;
        ShowTaxField();
        // The default rate comes from the settings, or 0 when that setting is missing or not a
        // number.
        SelectTaxRate(double.TryParse(App.Db.GetSetting("tax_default_rate_pct_v1"), out var rate) ? rate : 0);
        StockLabel.Text = "OPENING STOCK";
        StockBox.Text = "0";
        // Opening stock can be typed only for a new item. Create is the only call that receives
        // it.
        StockBox.IsEnabled = true;

        ChosenText.Text = "PICK AN ITEM ON THE LEFT";

        Hide();
        NameBox.Focus();
    }

    private void ShowTaxField()
    {
        // Hiding the tax box does not stop Save from sending the selected rate.
        TaxField.Visibility = App.Db.GetFlag("tax_on_v1") ? Visibility.Visible : Visibility.Collapsed;
    }


    // ═════════════════════════════════════════════════════════════════════
    //  COMMANDS
    // ═════════════════════════════════════════════════════════════════════

    private void SaveProduct(object sender, RoutedEventArgs e)
    {
        // The permission is checked again here, not only through the button's enabled state.
        if (!App.Can("product.manage")) return;
        Hide();

        var name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            Say("An item needs a name.");
            NameBox.Focus();
            return;
        }

        // Money strips everything except digits, minus signs and dots before parsing, so
        // "₹1,250.50" is read as 1250.5.
        if (Money(PriceBox.Text) is not { } price)
        {
            Say("Give the price it sells for.");
            PriceBox.Focus();
            return;
        }

        if (UnitBox.SelectedItem is not Unit unit)
        {
            Say("Pick a unit.");
            return;
        }

        // A barcode can only belong to one item, or scanning one is a lottery.
        var barcode = BarcodeBox.Text.Trim();
        if (barcode.Length > 0)
        {
            var holder = _products.ByBarcode(barcode);
            // The item being edited may keep its own barcode. A new item has a null _editing, so
            // any holder counts as a clash.
            if (holder is not null && holder.Id != _editing)
            {
                Say($"{holder.Name} already has that barcode.");
                return;
            }
        }

        var categoryId = (CategoryBox.SelectedItem as Category)?.Id;
        // The "none" entry's Id of 0 is stored as no category.
        if (categoryId == 0) categoryId = null;
        var mfgDate = MfgPicker.SelectedDate;
        var expiryDate = ExpiryPicker.SelectedDate;
        // The dates are checked only when both are given, and an expiry on the manufacturing day
        // itself is allowed.
        if (mfgDate is { } made && expiryDate is { } expires && expires < made)
        {
            Say("That expiry is before the manufacturing date.");
            return;
        }

        if (_editing is { } id)
        {
            // No stock is passed here, so editing can never change the count. An empty cost is
            // saved as 0, while an empty MRP or low-stock alert is saved as null.
            _products.Update(id, name, unit.Id, price, Money(CostBox.Text) ?? 0, categoryId,
                IconBox.Text, TrackBox.IsChecked == true, barcode, Money(MrpBox.Text),
                HsnBox.Text, PackBox.Text, RackBox.Text, SkuBox.Text, TaxBox.SelectedItem is double taxRate ? taxRate : 0,
                Money(LowBox.Text), expiryDate, mfgDate);
            // Refresh reads _chosen again, so the form stays on the same item.
            Refresh();
            Say("Saved.");
        }
        else
        {
            // An empty or unreadable opening stock becomes 0.
            _products.Create(name, unit.Id, price, Money(StockBox.Text) ?? 0, Money(CostBox.Text) ?? 0,
                categoryId, IconBox.Text, TrackBox.IsChecked == true, barcode, Money(MrpBox.Text),
                HsnBox.Text, PackBox.Text, RackBox.Text, SkuBox.Text, TaxBox.SelectedItem is double taxRate ? taxRate : 0,
                Money(LowBox.Text), expiryDate, mfgDate);
            Refresh();
            // Say comes after StartNew because StartNew calls Hide, which would clear the message.
            StartNew(sender, e);
            Say("Added.");
        }
    }

    private void ToggleArchived(object sender, RoutedEventArgs e)
    {
        if (!App.Can("product.manage")) return;
        Hide();

        if (_chosen is null) return;
        var archiving = !_chosen.Product.IsArchived;

        // Only archiving asks for confirmation. Bringing an item back happens at once.
        if (archiving
            && MessageBox.Show(
                   $"Take {_chosen.Product.Name} off the shelf?{Environment.NewLine}{Environment.NewLine}"
                   + "It stops appearing when you bill, and every bill that ever sold it stays exactly as it is. You can bring it back at any time.",
                   "Archive", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        _products.SetArchived(_chosen.Product.Id, archiving);
        Refresh();
        StartNew(sender, e);
    }

    private void SetCount(object sender, RoutedEventArgs e)
    {
        Hide();
        if (_chosen is null) { Say("Pick an item on the left first."); return; }
        if (!_chosen.Product.TrackStock) { Say(_chosen.Product.Name + " is not counted, so there is no number to correct."); return; }

        if (Money(CountBox.Text) is not { } counted)
        {
            Say("Type the number that is actually on the shelf.");
            return;
        }

        // The register is corrected by the difference, not overwritten — so the
        // sales file still adds up to the stock register afterwards.
        var change = Math.Round(counted - _chosen.Stock, 3);
        // A difference under half a thousandth is treated as no change.
        if (Math.Abs(change) < 0.0005) { Say("That is already the count."); return; }

        _products.AdjustStock(_chosen.Product.Id, change, "Counted at the shelf");
        // Refresh reads _chosen again, so a second correction is measured from 37, not from 40.
        Refresh();
        Say($"Corrected by {change:+0.##;-0.##}.");
    }

    /// <summary>
    /// Prints barcode stickers for the chosen item at the printer width set in
    /// the settings.
    /// </summary>
    private void PrintLabels(object sender, RoutedEventArgs e)
    {
        Hide();
        if (_chosen is null) { Say("Pick an item on the left first."); return; }

        // The count must be a whole number of at least 1. Anything over 50 asks for confirmation
        // first.
        if (!int.TryParse(LabelCount.Text.Trim(), out var count) || count < 1)
        {
            Say("How many stickers?");
            LabelCount.Focus();
            return;
        }

        if (count > 50 && MessageBox.Show($"Print {count} stickers? That is a lot of paper.", "Stickers",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        var shop = new ShopRepository(App.Db).Get();

        // An empty printer name is passed when none is set. The width falls back to 58 when the
        // setting is missing or not a number. Print returns an error text, or null when it
        // succeeds.
        var error = Services.Printing.LabelPrinter.Print(
            App.Db.GetSetting("desktop_printer_name_v1") ?? string.Empty,
            new StickerLabel(
                _chosen.Product.Name,
                _chosen.Product.Barcode ?? string.Empty,
                _chosen.Product.SalePrice,
                shop.IsSetUp ? shop.Name : string.Empty),
            count,
            int.TryParse(App.Db.GetSetting("printer_width_v1"), out var width) ? width : 58);

        Say(error ?? $"{count} on the way.");
    }

    /// <summary>
    /// Reads an item sheet — Excel or CSV — so nobody is typing a shop's stock
    /// in by hand.
    /// </summary>
    private void Import(object sender, RoutedEventArgs e)
    {
        Hide();
        // Every imported row is counted in the selected unit, so a unit is required before the
        // file dialog opens.
        if (UnitBox.SelectedItem is not Unit unit) { Say("Pick a unit above first — imported items are counted in it."); return; }

        var dialog = new OpenFileDialog
        {
            Title = "Which file?",
            Filter = "Excel or CSV (*.xlsx;*.csv)|*.xlsx;*.csv|All files (*.*)|*.*",
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Read only parses the file. Failure covers the whole file, while Good and Bad count
        // usable and unusable rows.
        var result = ProductImportService.Read(dialog.FileName);
        if (result.Failure is not null) { Say(result.Failure); return; }
        if (result.Good == 0) { Say("Nothing in that file could be used. Every row needs a name and a price."); return; }

        // At most five bad rows are named, by line and problem. With Bad = 7, five are listed
        // followed by ", and more".
        var skipped = result.Bad == 0
            ? string.Empty
            : $"{Environment.NewLine}{Environment.NewLine}{result.Bad} {(result.Bad == 1 ? "row" : "rows")} will be skipped: "
              + string.Join(", ", result.Rows.Where(r => !r.Usable).Take(5).Select(r => $"line {r.Line} ({r.Problem})"))
              + (result.Bad > 5 ? ", and more" : "");

        if (MessageBox.Show(
                $"Add {result.Good} {(result.Good == 1 ? "item" : "items")} from that file?{Environment.NewLine}{Environment.NewLine}"
                + $"They will be counted in {unit.Name.ToLowerInvariant()}s.{skipped}",
                "Import items", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        // The number reported to the user is the one Save returns, not Good.
        int added = new ProductImportService(App.Db).Save(result.Rows, unit.Id);

        Refresh();
        Say($"{added} {(added == 1 ? "item is" : "items are")} in.");
    }

    /// <summary>
    /// Adds several items in one go, for a shop that has not got them in a
    /// spreadsheet yet.
    /// </summary>
    private void BulkAdd(object sender, RoutedEventArgs e)
    {
        Hide();
        var window = new BulkAddWindow { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() != true) return;

        Refresh();
        // Added is read from the window after it closes with OK, and the list is then reloaded.
        Say($"{window.Added} {(window.Added == 1 ? "item is" : "items are")} in.");
    }

    private void BlankTemplate(object sender, RoutedEventArgs e)
    {
        Hide();
        var dialog = new SaveFileDialog
        {
            FileName = "valvidor-items-template.xlsx",
            Filter = "Excel (*.xlsx)|*.xlsx",
            Title = "Where should the template go?",
        };

        if (dialog.ShowDialog() != true) return;

        // WriteTemplate returns an error text, or null when the file was written.
        var error = ProductImportService.WriteTemplate(dialog.FileName);
        Say(error ?? "Saved. Fill it in, then use Import from a file.");
    }

    // ═════════════════════════════════════════════════════════════════════
    //  HELPERS
    // ═════════════════════════════════════════════════════════════════════

    private static double? Money(string text)
    {
        // Commas are dropped, so "1,5" reads as 15. Text with a second dot or a minus sign in the
        // middle fails to parse, as does empty text, and gives null.
        var cleaned = new string(text.Where(c => char.IsDigit(c) || c is '-' or '.').ToArray());
        return double.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Numbers are shown with up to two decimals and no trailing zeros: 12.345 gives "12.35" and 40
    /// gives "40".
    /// </summary>
    private static string Num(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Each handler calls Hide first, so only the latest message is shown.
    /// </summary>
    private void Say(string message)
    {
        SaidText.Text = message;
        SaidBox.Visibility = Visibility.Visible;
    }

    private void Hide() => SaidBox.Visibility = Visibility.Collapsed;

    /// <summary>
    /// These rows feed the batch and godown lists. The brush colours the note or the quantity
    /// according to the expired or negative checks above.
    /// </summary>
    private sealed record BatchRow(string Title, string Note, string QtyText, Brush NoteBrush);

    private sealed record GodownRow(string Title, string Note, string QtyText, Brush QtyBrush);
}
