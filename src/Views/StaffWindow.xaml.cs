/*
 * Shows the shop's logins as fetched from the server, and lets the owner add a login in two steps.
 * AddStaff posts the new login and keeps the returned id and the email in two fields. It then
 * reloads the list and opens the code panel. ConfirmCode and ResendCode act on that kept id, and
 * confirming clears it. Every outcome is reported through Say.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using IxroVio.Services.Activation;
using System.Text.Json.Nodes;
using IxroVio.Services;

namespace IxroVio.Views;

/// <summary>
/// The owner's list of logins for the shop.
/// </summary>
public partial class StaffWindow : Window
{
    private readonly ShopApiClient _api = new(App.Db);
    private readonly ObservableCollection<StaffRow> _staff = new();
    /// <summary>
    /// Set only after a successful add; ConfirmCode and ResendCode do nothing while it is null, and
    /// a confirmed code clears it.
    /// </summary>
    private string? _awaitingId;
    private string? _awaitingEmail;

    public StaffWindow()
    {
        InitializeComponent();
        StaffGrid.ItemsSource = _staff;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        Say("Loading your logins…", ok: true);

        var r = await _api.GetAsync("/api/web/staff");
        if (!r.Ok)
        {
            // Add is switched off on a failed load, so no login can be added against a list that
            // never arrived.
            Say(r.Error, ok: false);
            AddButton.IsEnabled = false;
            return;
        }

        // The rows are cleared only after a successful response, so a failed reload leaves the
        // previous list on screen.
        _staff.Clear();
        // A missing or non-array "staff" gives an empty list, non-object entries are skipped, and
        // missing fields become empty strings.
        foreach (var node in (r.Body?["staff"] as JsonArray) ?? [])
        {
            if (node is not JsonObject s) continue;
            _staff.Add(new StaffRow(
                s["id"]?.GetValue<string>() ?? "",
                s["name"]?.GetValue<string>() ?? "",
                s["email"]?.GetValue<string>() ?? "",
                s["role"]?.GetValue<string>() ?? "",
                s["prefix"]?.GetValue<string>() ?? "",
                s["status"]?.GetValue<string>() ?? ""));
        }

        // Offer the next free prefix to whoever is adding one.
        if (PrefixBox.Text.Trim().Length == 0)
        {
            // The suggestion only fills an empty box, so a prefix the owner has typed is never
            // overwritten.
            PrefixBox.Text = r.Body?["suggestedPrefix"]?.GetValue<string>() ?? "";
        }

        AddButton.IsEnabled = true;
        // A successful load hides whatever message was showing, which is why callers put their own
        // message after awaiting this.
        SaidBox.Visibility = Visibility.Collapsed;
    }

    private async void AddStaff(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Text;
        // Upper-cased so " ab" becomes "AB"; the password alone is taken untrimmed.
        var prefix = PrefixBox.Text.Trim().ToUpperInvariant();

        if (name.Length == 0 || email.Length == 0 || password.Length == 0 || prefix.Length == 0)
        {
            Say("Fill in all four: their name, the email they will sign in with, a password to start them off, and what their bills should start with.", ok: false);
            return;
        }

        // Switched off during the request so a second click cannot post the same login twice.
        AddButton.IsEnabled = false;
        AddButton.Content = "Checking…";

        // Index 1 in the role box means Manager; any other selection is sent as Biller.
        var r = await _api.PostAsync("/api/web/staff", new
        {
            name, email, password, prefix,
            role = RoleBox.SelectedIndex == 1 ? "Manager" : "Biller",
            deviceCodes = Array.Empty<string>(),
        });

        AddButton.IsEnabled = true;
        AddButton.Content = "Make this login";

        if (!r.Ok)
        {
            Say(r.Error, ok: false);
            return;
        }

        // If the response carries no id, this stays null and the code buttons then do nothing.
        _awaitingId = r.Body?["id"]?.GetValue<string>();
        _awaitingEmail = email;

        // Clearing the prefix box lets the reload below fill it with the server's next suggestion.
        NameBox.Clear(); EmailBox.Clear(); PasswordBox.Clear(); PrefixBox.Clear();
        await LoadAsync();

        CodeHeading.Text = "Type the code we emailed to " + email;
        CodePanel.Visibility = Visibility.Visible;
        CodeBox.Clear();
        CodeBox.Focus();
        // Said after the reload, since a successful load collapses the message box.
        Say(name + "'s login is made but cannot sign in anywhere yet. Type the code below to finish it.", ok: true);
    }

    private async void ConfirmCode(object sender, RoutedEventArgs e)
    {
        if (_awaitingId == null) return;
        var code = CodeBox.Text.Trim();
        if (code.Length == 0)
        {
            Say("Type the six digits we emailed.", ok: false);
            return;
        }

        var r = await _api.PostAsync("/api/web/staff/" + _awaitingId + "/confirm", new { code });
        if (!r.Ok)
        {
            Say(r.Error, ok: false);
            return;
        }

        CodePanel.Visibility = Visibility.Collapsed;
        // The email is copied before the fields are cleared so the closing message can still name
        // it.
        var who = _awaitingEmail;
        _awaitingId = null; _awaitingEmail = null;
        await LoadAsync();
        Say("Done. " + who + " can sign in on their own device now, and their bills will carry their own numbers.", ok: true);
    }

    private async void ResendCode(object sender, RoutedEventArgs e)
    {
        if (_awaitingId == null) return;
        var r = await _api.PostAsync("/api/web/staff/" + _awaitingId + "/resend", new { });
        Say(r.Ok ? "Sent again to " + _awaitingEmail + "." : r.Error, ok: r.Ok);
    }

    private void CloseWindow(object sender, RoutedEventArgs e) => Close();

    private void Say(string message, bool ok)
    {
        SaidText.Text = message;
        // Both resource keys must be findable from this window, or FindResource throws.
        SaidText.Foreground = (Brush)FindResource(ok ? "Good" : "Stamp");
        SaidBox.Background = (Brush)FindResource(ok ? "GoodSoft" : "StampSoft");
        SaidBox.Visibility = Visibility.Visible;
    }
}

/// <summary>One login for the shop as the list shows it.</summary>
public sealed record StaffRow(string Id, string Name, string Email, string Role, string Prefix, string Status)
{
    /// <summary>What the status means, in our own words.</summary>
    public string StatusLabel => Status switch
    {
        "PendingOtp" => "Waiting for the code",
        "Disabled" => "Switched off",
        _ => "Can bill",
    };
}
