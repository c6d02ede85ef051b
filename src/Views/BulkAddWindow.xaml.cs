using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services.Scanning;
using static IxroVio.Views.VisualTree;

namespace IxroVio.Views;

// What the find box is drawing. Built once per change
public sealed record FindMatch(string Number, string Name, string Right, ProductWithStock Row);

/// <summary>
/// Many items typed at once into a grid. A product already on the shelf is found by name, item
/// number or barcode and only gets its incoming count; an unknown barcode is named in the line
/// being typed. Nothing is saved until Save.
/// </summary>
public partial class BulkAddWindow {
    /// <summary>
    /// The number of lines that actually changed the shelf: new items plus counts added to existing
    /// ones.
    /// </summary>
    public int Added { get; private set; }

    readonly ProductRepository _products = new(App.Db);
    readonly ObservableCollection<BulkRow> _rows = [];
    readonly ScanCatcher _scanner = new();

    public BulkAddWindow() {
        InitializeComponent();
        Grid.ItemsSource = _rows;
        _all = _products.ListAll(includeArchived: false);
        Fill();
        // Added after the first Fill, so ShowReady runs once, below, instead of once per line
        // added.
        _rows.CollectionChanged += (_, _) => ShowReady();

        var units = _products.ListUnits();
        UnitBox.ItemsSource = units;
        UnitBox.SelectedItem = units.FirstOrDefault();
        // The count is shown once here because the lines from Fill were added before the handler
        // existed.
        ShowReady();

        // Scans are caught for the whole window and handled in Scanned
        _scanner.Scanned += Scanned;
        _scanner.Watch(this);

        // The grid takes the keyboard when the window opens, so the owner can start typing at once
        Loaded += (_, _) => {
            Grid.Focus();
            if (_rows.Count == 0) {
                return;
            }

            // The first row is current and open for typing
            Grid.CurrentCell = new DataGridCellInfo(_rows[0], Grid.Columns[0]);
            Grid.SelectedIndex = 0;
            Grid.BeginEdit();
        };
    }

    List<ProductWithStock> _all = [];

    List<FindMatch> FindMatches(string text) {
        var q = text.Trim();
        if (q.Length == 0) {
            return [];
        }

        // Names that start with the text come first, then the rest alphabetically. At most eight
        // are shown.
        return [
        .. _all
            .Where(p => !p.Product.IsArchived
                        && (p.Product.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                            || p.Product.ItemNo.ToString() == q
                            || (p.Product.Barcode ?? "") == q))
            .OrderBy(p => p.Product.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(p => p.Product.Name)
            .Take(8)
            .Select(p => new FindMatch(p.Product.ItemNo.ToString("00"),
                                       p.Product.Name,
                                       $"₹{p.Product.SalePrice:0.##}",
                                       p))
        ];
    }

    void FindChanged(object sender, TextChangedEventArgs e) {
        // The hint shows only on truly empty text. Spaces hide it even though they find nothing.
        FindHint.Visibility = FindBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var matches = FindMatches(FindBox.Text);
        FindList.ItemsSource = matches;
        FindDropBox.Visibility = matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (matches.Count > 0) {
            FindList.SelectedIndex = 0;
        }
    }

    void FindKeyDown(object sender, KeyEventArgs e) {
        // Down in the box steps to the first match
        if (e.Key == Key.Down && FindList.Items.Count > 0) {
            FindList.Focus();
            FindList.SelectedIndex = 0;
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter) {
            return;
        }

        // Enter takes the highlighted match
        if (FindList.SelectedItem is FindMatch { Row: var row }) {
            PickExisting(row);
        }

        // Enter is swallowed even with nothing highlighted, so it does not reach the window's
        // buttons.
        e.Handled = true;
    }

    void FindListKeyDown(object sender, KeyEventArgs e) {
        if (e.Key != Key.Enter) {
            return;
        }

        if (FindList.SelectedItem is FindMatch { Row: var row }) {
            PickExisting(row);
        }

        e.Handled = true;
    }

    void FindPickClicked(object sender, MouseButtonEventArgs e) {
        // A press on the find box's own scrollbar or empty list padding is not a pick
        if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) == null) {
            return;
        }

        if (FindList.SelectedItem is FindMatch { Row: var row }) {
            PickExisting(row);
        }
    }

    // Ends any edit in progress before the rows change under the grid, then redraws it
    void RefreshGridSafely() {
        // The cell is committed before the row, so a half-typed value reaches BulkRow before the
        // grid is refreshed.
        Grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        Grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        Grid.Items.Refresh();
    }

    void PickExisting(ProductWithStock row) {
        FindDropBox.Visibility = Visibility.Collapsed;
        FindBox.Clear();

        // A product already on the list is not added twice
        if (_rows.Any(r => r.ExistingProductId == row.Product.Id)) {
            Say(row.Product.Name + " is already on this list.");
            return;
        }

        // A blank line is reused, so a picked item does not leave an empty row behind it. A cell
        // still being typed in is committed first, so it is not blank and not written over.
        RefreshGridSafely();
        var line = _rows.FirstOrDefault(r => r.Blank) ?? new BulkRow();
        if (!_rows.Contains(line)) {
            _rows.Add(line);
        }

        line.Name = row.Product.Name;
        // Invariant culture matches how Money reads it back. For example, 12.50 shows as "12.5"
        // and 40 as "40".
        line.Price = row.Product.SalePrice.ToString("0.##", CultureInfo.InvariantCulture);
        line.Barcode = row.Product.Barcode ?? "";
        line.ExistingProductId = row.Product.Id;

        RefreshGridSafely();
        Fill();
        ShowReady();
        // Layout first, so the row container exists before it is made current and opened for
        // editing.
        Grid.UpdateLayout();
        Grid.CurrentCell = new DataGridCellInfo(line, Grid.Columns[2]);
        Grid.SelectedItem = line;
        Grid.ScrollIntoView(line, Grid.Columns[2]);
        Grid.BeginEdit();
        Say(row.Product.Name + " is already on your shelf — just say how many came in.");
    }

    void Scanned(object? sender, ScanEventArgs e) {
        var code = e.Code;

        // The same code twice on one list is a mistagged box, not two boxes
        if (_rows.Any(r => r.Barcode.Trim() == code)) {
            Say("That barcode is already on this list.");
            e.Handled = true;
            return;
        }

        // Known to the shelf: pick the existing product instead of inventing a new line
        var existing = _products.ByBarcode(code);
        if (existing != null) {
            // _all leaves out archived products. An archived barcode is therefore taken as handled
            // without adding a line.
            var known = _all.FirstOrDefault(p => p.Product.Id == existing.Id);
            if (known != null) {
                PickExisting(known);
            }

            e.Handled = true;
            return;
        }

        // Unknown: it is named here, in the line being typed. The barcode goes on a blank line, or on a
        // new one, and the name cell takes the keyboard so the name goes in next. A cell still
        // being typed in is committed first, as in PickExisting.
        RefreshGridSafely();
        var line = _rows.FirstOrDefault(r => r.Blank) ?? new BulkRow();
        if (!_rows.Contains(line)) {
            _rows.Add(line);
        }

        line.Barcode = code;
        RefreshGridSafely();
        Fill();
        ShowReady();

        Grid.UpdateLayout();
        Grid.CurrentCell = new DataGridCellInfo(line, Grid.Columns[0]);
        Grid.SelectedItem = line;
        Grid.ScrollIntoView(line, Grid.Columns[0]);
        Grid.BeginEdit();

        Say("New barcode — give it a name and price and it is saved.");
        e.Handled = true;
    }

    void Fill() {
        // Always six blank lines, so there is somewhere to type
        while (_rows.Count(r => r.Blank) < 6) {
            _rows.Add(new BulkRow());
        }
    }

    // Ten more lines, with the first of them open for typing
    void MoreRows(object sender, RoutedEventArgs e) {
        // Index of the first of the new lines, which are appended after every line already there.
        var top = _rows.Count;
        for (var i = 0; i < 10; i++) {
            _rows.Add(new BulkRow());
        }

        ShowReady();
        Grid.UpdateLayout();
        Grid.CurrentCell = new DataGridCellInfo(_rows[top], Grid.Columns[0]);
        Grid.SelectedIndex = top;
        Grid.ScrollIntoView(_rows[top], Grid.Columns[0]);
        Grid.BeginEdit();
    }

    void CellMoved(object sender, EventArgs e) {
        Fill();
        ShowReady();
    }

    void ShowReady() {
        var ready = _rows.Count(Usable);
        ReadyText.Text = ready switch { 0 => "nothing to add yet", 1 => "1 item ready", _ => ready + " items ready" };
        RowCountText.Text = _rows.Count == 1 ? "1 ROW" : _rows.Count + " ROWS";
    }

    // Name and a price: the two things the shelf cannot be without
    static bool Usable(BulkRow row) => row.Name.Trim().Length > 0 && Money(row.Price) is > 0;

    void Save(object sender, RoutedEventArgs e) {
        // Clears the last message, so only the result of this save shows.
        Hide();
        if (UnitBox.SelectedItem is not Models.Unit unit) {
            Say("Pick what these are counted in.");
            return;
        }

        var ready = _rows.Where(Usable).ToList();
        if (ready.Count == 0) {
            Say("Every item needs a name and a price.");
            return;
        }

        // Lines never typed in are not counted. Only lines with some text and no name or price are
        // left out.
        var skipped = _rows.Count(r => !r.Blank && !Usable(r));
        if (skipped > 0 && MessageBox.Show($"Add {ready.Count} " + (ready.Count == 1 ? "item" : "items") + "?" + Environment.NewLine + Environment.NewLine +
                                           skipped + " " + (skipped == 1 ? "row is" : "rows are") + " missing a name or a price and will be left out.",
                                           "Add items",
                                           MessageBoxButton.YesNo,
                                           MessageBoxImage.Question) != MessageBoxResult.Yes) {
            return;
        }

        // Barcodes already on the shelf, archived items included
        var taken = _products.ListAll(includeArchived: true)
            .Select(p => p.Product.Barcode ?? "")
            .Where(b => b.Length > 0)
            .ToHashSet();

        foreach (var row in ready) {
            if (row.ExistingProductId is { } productId) {
                // Already on the shelf: the typed count goes in, and the price is NOT touched
                if (Money(row.Stock) is > 0 and var incoming) {
                    _products.AdjustStock(productId, incoming, "Added via Add several items");
                    Added++;
                }

                continue;
            }

            var barcode = row.Barcode.Trim();
            // Add fails both for a barcode already on the shelf and for one an earlier line in
            // this same save took. The first line keeps it.
            if (barcode.Length > 0 && !taken.Add(barcode)) {
                // The shelf's own barcodes are unique: a line that repeats one goes in with no barcode
                // rather than taking it away from the product that has it
                barcode = "";
            }

            _products.Create(row.Name.Trim(),
                             unit.Id,
                             Money(row.Price) ?? 0,
                             Money(row.Stock) ?? 0,
                             0,
                             null,
                             "",
                             TrackBox.IsChecked == true,
                             barcode);
            Added++;
        }

        // Reached only after every ready line has gone through.
        DialogResult = true;
        Close();
    }

    void Cancel(object sender, RoutedEventArgs e) {
        // Asks only when some line has text. An untouched list closes at once.
        if (_rows.Any(r => !r.Blank) && MessageBox.Show("Throw away what you have typed?", "Cancel", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) {
            return;
        }

        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Keeps only digits and dots before parsing, so "₹1,200" reads as 1200 and "-5" as 5. Blank
    /// text or text with two dots does not parse and gives null.
    /// </summary>
    static double? Money(string text) =>
        double.TryParse(new string(text.Where(c => char.IsDigit(c) || c == '.').ToArray()),
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out var number)
            ? number
            : null;

    // What the app just heard, where the owner is looking
    void Say(string message) {
        SaidText.Text = message;
        SaidBox.Visibility = Visibility.Visible;
    }

    void Hide() {
        SaidBox.Visibility = Visibility.Collapsed;
    }
}
