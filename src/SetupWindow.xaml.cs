/*
 * The first-run form checks for a shop name and a starter choice, then writes the stock mode, the
 * shop record and any chosen starter pack to App.Db before opening MainWindow in its place. A
 * radio click sets _pack, which Done reads; if saving fails, the button comes back so the owner
 * can try again.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxroVio.Data;

namespace IxroVio;

/// <summary>
/// The first-run screen. A few questions, then the till is open.
/// </summary>
public partial class SetupWindow : Window
{
    private StarterPack? _pack;

    public SetupWindow()
    {
        InitializeComponent();
        PackList.ItemsSource = StarterPacks.All;
        Loaded += (_, _) => ShopName.Focus();
    }

    private void PackChosen(object sender, RoutedEventArgs e)
    {
        // The start-empty radio clears the pack. Any other radio looks its pack up by Tag, leaving
        // null if none matches.
        _pack = sender == NoPack
            ? null
            : StarterPacks.All.FirstOrDefault(p => p.Pack == (string)((RadioButton)sender).Tag);
    }

    private void Done(object sender, RoutedEventArgs e)
    {
        var name = ShopName.Text.Trim();
        if (name.Length == 0)
        {
            Say("Your shop needs a name — it prints on every bill.");
            ShopName.Focus();
            return;
        }
        // _pack is null both when start-empty was picked and when nothing was, so NoPack's state
        // tells the two apart.
        if (_pack is null && NoPack.IsChecked != true)
        {
            Say("Pick what you sell, or choose to start empty.");
            return;
        }

        DoneButton.IsEnabled = false;
        DoneButton.Content = "Setting up…";

        try
        {
            App.Db.SetSetting("mode_v1",
                AccountsOnly.IsChecked == true ? "accountOnly" : "accountWithInventory");

            new ShopRepository(App.Db).Save(new Shop(
                0, name, OwnerName.Text, Phone.Text, string.Empty, string.Empty, null));

            // Seeding gets the inverse of the accounts-only box.
            if (_pack is not null)
                StarterPacks.Seed(App.Db, _pack, AccountsOnly.IsChecked != true);
        }
        catch (System.Exception ex)
        {
            App.Log("Setup", ex);
            Say($"Some of that did not save: {ex.Message} You can finish under Settings and Products.");
            DoneButton.IsEnabled = true;
            DoneButton.Content = "Start billing";
            return;
        }

        // Only reached when every save above succeeded.
        var window = new MainWindow();
        Application.Current.MainWindow = window;
        window.Show();
        Close();
    }

    private void Say(string message)
    {
        SaidText.Text = message;
        SaidBox.Visibility = Visibility.Visible;
    }
}
