using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using IxroVio.Models;

namespace IxroVio.Views;

// Move some of a product's stock from one place to another.
// Shows what's here and where you can put it — the two lists stay in step.
public partial class MoveStockWindow : Window
{
    // A place you can move stock to or from.
    private sealed record Choice(int? GodownId, string Name, double Qty)
    {
        // What shows in the list — the place, and how much is sitting there.
        public string Label => Qty == 0
            ? Name
            : $"{Name}  ·  {Qty.ToString("0.##", CultureInfo.InvariantCulture)}";
    }

    private readonly List<Choice> _destinations;  // every place this can go

    // Where to take it from and put it. A null GodownId means "not in any godown".
    public int? FromGodownId { get; private set; }
    public int? ToGodownId   { get; private set; }
    public string ToName     { get; private set; } = string.Empty;
    public double Qty        { get; private set; }

    public MoveStockWindow(Product product,
                           IReadOnlyList<GodownStock> standing,
                           IReadOnlyList<Godown> godowns)
    {
        InitializeComponent();

        Heading.Text = "Move " + product.Name;

        // From: only places that actually hold some.
        var sources = standing.Where(s => s.Qty > 0)
                           .Select(s => new Choice(s.GodownId, s.GodownName, s.Qty))
                           .ToList();

        // To: every godown, plus the "not in any godown" place when the stock lists one.
        var destinations = godowns.Select(g => new Choice(g.Id, g.Name,
                                standing.FirstOrDefault(s => s.GodownId == g.Id)?.Qty ?? 0)).ToList();
        // A not-in-any-godown row keeps its quantity, so its label shows what is sitting there,
        // like a godown's.
        destinations.AddRange(standing.Where(s => s.IsUnplaced).Select(s => new Choice(null, s.GodownName, s.Qty)));

        _destinations   = destinations;
        FromBox.ItemsSource = sources;
        // If no place holds any stock the From list is empty, nothing is selected, and Move only
        // says to pick both places.
        FromBox.SelectedIndex = 0;

        DrawDestinations();
    }

    // Where-to list: everything except the chosen "from".
    private void DrawDestinations()
    {
        // InitializeComponent raises FromChanged while ToBox is still null, so this guard has to
        // come before anything touches ToBox.
        if (ToBox == null) return;                      // fires before it's built
        if (FromBox.SelectedItem is not Choice from) return;

        // Read the old destination before ItemsSource is replaced, since replacing it clears the
        // selection.
        var wasGoingTo = (ToBox.SelectedItem as Choice)?.GodownId;

        // From and To never offer the same place, and the not-in-any-godown place is compared by
        // its null id the same way.
        var choices = _destinations.Where(p => p.GodownId != from.GodownId).ToList();
        ToBox.ItemsSource = choices;
        // Keep the same destination while they re-pick "from" — it wasn't meant
        // to be asked about again.
        ToBox.SelectedItem = choices.FirstOrDefault(p => p.GodownId == wasGoingTo)
                             ?? choices.FirstOrDefault(p => p.GodownId != null)
                             ?? choices.FirstOrDefault();
    }

    private void FromChanged(object sender, SelectionChangedEventArgs e) => DrawDestinations();

    private void Ok(object sender, RoutedEventArgs e)
    {
        SaidText.Text = string.Empty;

        if (FromBox.SelectedItem is not Choice from ||
            ToBox.SelectedItem is not Choice to)
        { SaidText.Text = "Pick both places first."; return; }

        // The amount is read in invariant culture, so a comma decimal does not parse as one.
        if (!double.TryParse(QtyBox.Text.Trim(), NumberStyles.Any,
                             CultureInfo.InvariantCulture, out var qty) || qty <= 0)
        { SaidText.Text = "Type how much to move."; QtyBox.Focus(); return; }

        // A move can take everything the place holds but no more; the amount checked is the one
        // read when the window opened.
        if (qty > from.Qty)
        { SaidText.Text = $"{from.Name} only has {from.Qty.ToString("0.##", CultureInfo.InvariantCulture)}."; QtyBox.Focus(); return; }

        // These are set only on Move; after Cancel they keep their defaults.
        FromGodownId = from.GodownId;
        ToGodownId   = to.GodownId;
        ToName       = to.Name;
        Qty          = qty;
        DialogResult = true;
        Close();
    }

    private void Cancel(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
