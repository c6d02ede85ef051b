/*
 * Lists the shop's firms from the web API and lets the user add one, up to five. The constructor
 * binds the grid to an observable collection and starts LoadAsync once the window has loaded.
 * LoadAsync fetches /api/web/stores, turns the JSON into FirmRow records through FirmsIn, and
 * enables adding only while fewer than five are listed. AddFirm checks the form, posts the new
 * firm to the same path and reloads. Both report through Say, coloured from the window's Good and
 * Stamp brushes.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxroVio.Models;
using IxroVio.Services.Activation;

namespace IxroVio.Views;

public partial class FirmsWindow : Window
{
    private readonly ShopApiClient _api = new(App.Db);
    /// <summary>
    /// LoadAsync refills this in place, so the grid bound to it updates without being rebound.
    /// </summary>
    private readonly ObservableCollection<FirmRow> _firms = new();

    public FirmsWindow()
    {
        InitializeComponent();
        FirmGrid.ItemsSource = _firms;
        KindBox.SelectionChanged += (_, _) => ShowGstinBox();
        ShowGstinBox();
        // Loading waits for Loaded, so the window is already on screen while the request runs and
        // the loading message can show.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// GSTIN only means anything on a bill the customer claims credit on, so the box turns away for a
    /// Kachha firm rather than sitting there waiting to be filled in.
    /// </summary>
    private void ShowGstinBox()
    {
        // Index 1 means Kachha, the same test AddFirm uses; every other index, including no
        // selection, keeps the GSTIN fields visible.
        var state = KindBox.SelectedIndex == 1 ? Visibility.Collapsed : Visibility.Visible;
        if (GstinLabel is not null) GstinLabel.Visibility = state;
        if (GstinBox is not null) GstinBox.Visibility = state;
    }

    /// <summary>
    /// A null or non-array body gives an empty list, non-object items are skipped and missing
    /// fields become empty strings. Kind matches Kachha case-insensitively, so kachha counts too;
    /// anything else, including a missing kind, is Pakka. GetValue&lt;string&gt; throws if a field
    /// holds a non-string JSON value.
    /// </summary>
    internal static List<FirmRow> FirmsIn(JsonNode? body)
    {
        var firms = new List<FirmRow>();
        foreach (var item in body as JsonArray ?? new JsonArray())
        {
            if (item is not JsonObject o) continue;
            firms.Add(new FirmRow(
                o["name"]?.GetValue<string>() ?? "",
                string.Equals(o["kind"]?.GetValue<string>(), nameof(StoreKind.Kachha), StringComparison.OrdinalIgnoreCase)
                    ? StoreKind.Kachha : StoreKind.Pakka,
                o["prefix"]?.GetValue<string>() ?? "",
                o["gstin"]?.GetValue<string>() ?? ""));
        }
        return firms;
    }

    private async Task LoadAsync()
    {
        Say("Loading your firms…", ok: true);
        var result = await _api.GetAsync("/api/web/stores");
        // On failure the error is shown and Add stays off, so no firm is added against a list that
        // never loaded.
        if (!result.Ok)
        {
            Say(result.Error, ok: false);
            AddButton.IsEnabled = false;
            return;
        }

        _firms.Clear();
        foreach (var f in FirmsIn(result.Body)) _firms.Add(f);
        // With 4 listed Add stays on; with 5 it goes off and the limit notice below replaces the
        // hidden loading message.
        AddButton.IsEnabled = _firms.Count < 5;
        Hide(SaidBox);

        if (_firms.Count >= 5)
            Say("Five firms is the most one shop can have. Nothing here is stopping you trading — " +
                "it is the limit the plan sells.", ok: true);
    }

    private async void AddFirm(object sender, RoutedEventArgs e)
    {
        string name = NameBox.Text.Trim();
        // The prefix goes out upper-case, so ka- becomes KA-. Only an empty name or prefix is
        // refused here; any other objection comes back from the server and is shown through Say.
        string prefix = PrefixBox.Text.Trim().ToUpperInvariant();
        bool kachha = KindBox.SelectedIndex == 1;
        if (name.Length == 0) { Say("Give the firm the name that should print at the top of its bills.", ok: false); NameBox.Focus(); return; }
        if (prefix.Length == 0) { Say("Say what its bills should start with — KA-, PK-, anything of two letters or more.", ok: false); PrefixBox.Focus(); return; }

        // The button is off while the request runs, so a second click cannot post the same firm
        // twice; it comes back on whatever the result.
        AddButton.IsEnabled = false;
        AddButton.Content = "Checking…";
        // Only meaningful for a Pakka firm — a Kachha one has no GSTIN, so the box is hidden and whatever
        // was left in it must not reach the server, where the two would otherwise contradict each other.
        string gstin = GstinBox.Text.Trim();
        // id and currency are sent as explicit nulls, and a Pakka firm with a blank box also sends
        // a null gstin rather than an empty string.
        var result = await _api.PostAsync("/api/web/stores", new
        {
            id = (string?)null,
            name,
            kind = kachha ? "Kachha" : "Pakka",
            gstin = kachha || gstin.Length == 0 ? null : gstin,
            currency = (string?)null,
            prefix,
        });
        AddButton.IsEnabled = true;
        AddButton.Content = "Add this firm";

        if (!result.Ok) { Say(result.Error, ok: false); return; }

        NameBox.Clear();
        PrefixBox.Clear();
        GstinBox.Clear();
        // Resetting to index 0 (Pakka) makes the GSTIN box visible again through the
        // SelectionChanged handler.
        KindBox.SelectedIndex = 0;
        await LoadAsync();
        // Shown after the reload, so it replaces whatever LoadAsync displayed, including the
        // five-firm notice.
        Say($"{name} is now one of your firms. It reaches this counter's billing screen on the next sync.", ok: true);
    }

    private void CloseWindow(object sender, RoutedEventArgs e) => Close();

    private void Say(string message, bool ok)
    {
        SaidText.Text = message;
        // FindResource throws if a brush key is missing from the resources in reach.
        SaidText.Foreground = (Brush)FindResource(ok ? "Good" : "Stamp");
        SaidBox.Background = (Brush)FindResource(ok ? "GoodSoft" : "StampSoft");
        SaidBox.Visibility = Visibility.Visible;
    }

    private static void Hide(UIElement box) => box.Visibility = Visibility.Collapsed;
}

public sealed record FirmRow(string Name, StoreKind Kind, string Prefix, string Gstin)
{
    /// <summary>
    /// Only Kachha reads as without GST; Pakka and any other value read as with GST.
    /// </summary>
    public string KindLabel => Kind != StoreKind.Kachha ? "Bills with GST" : "Bills without GST";
}
