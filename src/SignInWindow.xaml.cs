using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using IxroVio.Data;
using IxroVio.Services;
using IxroVio.Services.Activation;

namespace IxroVio;

public partial class SignInWindow : Window
{
    private readonly ActivationService _activation;
    public bool SignedIn { get; private set; }

    public SignInWindow()
    {
        InitializeComponent();
        _activation = new ActivationService(App.Db);
        EmailBox.Text = _activation.SignedInEmail;   // remembered after the first time
        // If an email is remembered, focus goes to the password box.
        Loaded += (_, _) => (EmailBox.Text.Length > 0 ? (UIElement)PasswordBox : EmailBox).Focus();
    }

    private async void SignIn(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        if (email.Length == 0 || password.Length == 0)
        {
            Say("Please fill in both boxes.");
            return;
        }

        // Disabled during the await so repeated clicks or Enter cannot start overlapping sign-ins.
        SignInButton.IsEnabled = false;
        SignInButton.Content = "Signing in…";
        Hide(SaidBox);

        var result = await _activation.SignInAsync(email, password);

        SignInButton.IsEnabled = true;
        SignInButton.Content = "Sign in";

        if (result.Ok)
        {
            // The copy of the books in this file belongs to whoever last signed
            // in here. Opening them for somebody else would show one shop with
            // another's cashier in it. So: if these books are not theirs, saying
            // yes wipes them, and saying no signs them back out as before.
            if (!OpenSomebodyElsesBooks(email, result.Shop))
                return;

            // The books are claimed only after the ownership check has passed or the user agreed
            // to start fresh.
            _activation.ClaimBooks(email);

            // Write this shop's name, login and permissions down before the window
            // opens, so Billing never greets by an email or prints the wrong name.
            if (result.Shop is not null)
            {
                ShopSessionStore.Apply(App.Db, result.Shop);
                App.Session = ShopSessionStore.Read(App.Db);
            }

            var next = App.FirstScreen();
            Application.Current.MainWindow = next;
            next.Show();
            // Set before Close, because the caller of ShowDialog reads it to choose between
            // closing and shutting down.
            SignedIn = true;
            Close();
        }
        else
        {
            Say(result.Message ?? "Could not sign in. Please try again.");
        }
    }

    /// <summary>
    /// True when these books belong to this login and it is safe to carry on.
    /// Otherwise asks what should happen, and may decline — in which case the
    /// sign-in is undone so the next attempt starts from nothing.
    /// </summary>
    private bool OpenSomebodyElsesBooks(string email, ShopSession? session)
    {
        if (_activation.BooksBelongTo(email, session)) return true;

        // Nothing on the file is the normal case — nobody has ever signed in
        // here before, and there is nothing to wipe.
        var records = App.Db.RecordCount();
        if (records == 0) return true;

        // Shows the shop name when both the session and a books owner key exist, otherwise the
        // recorded owner, otherwise a generic phrase.
        var who = session is null || _activation.BooksOwnerKey is null
            ? (_activation.BooksOwner ?? "another account")
            : session.ShopName;

        // No is the default, so pressing Enter does not erase anything.
        var answer = MessageBox.Show(
            $"This computer holds {records} {(records == 1 ? "record" : "records")} for {who}.\n\n" +
            $"Sign in as them to get back to it. Or start fresh for {email} — which erases " +
            $"everything already on this computer, and there is no other copy.\n\n" +
            $"Start fresh?",
            "These books belong to someone else",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);

        if (answer != MessageBoxResult.Yes)
        {
            // Back out cleanly, so signing in a second time does not quietly
            // carry the first attempt's answer with it.
            _activation.SignOut();
            Say($"Signed out again. These books belong to {who}.");
            return false;
        }

        // Signed out before anything is wiped, so a failure below never leaves this login holding
        // the books.
        _activation.SignOut();
        // The database is closed to release the file before it is set aside. From here App.Db
        // cannot be used, which is why every path below shuts down.
        App.Db.Dispose();

        if (!BackupService.SetAside(AppDatabase.DefaultPath))
        {
            // Nothing has been erased, and this sign-in has been backed out, so
            // nothing is claimed or overwritten. Closing the app and trying
            // again, as the wording says, is the way out.
            MessageBox.Show(
                "Valvidor could not clear this computer — something else is holding the file open.\n\n" +
                "Nothing has been erased and nothing has been signed in. Close Valvidor, open it " +
                "again, and try once more.",
                "Could not start fresh", MessageBoxButton.OK, MessageBoxImage.Warning);
            Application.Current?.Shutdown();
            return false;
        }

        MessageBox.Show(
            "Everything on this computer has been erased. Close Valvidor and open it again — it will start setting up your shop.",
            "Ready for a fresh start", MessageBoxButton.OK, MessageBoxImage.Information);
        // Returns false so SignIn stops and never opens a window over the closed database.
        Application.Current?.Shutdown();
        return false;
    }

    private void OpenAccountSite(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://valvidor.com/account.html?reset") { UseShellExecute = true });
    }

    private void Say(string message)
    {
        SaidText.Text = message;
        SaidBox.Visibility = Visibility.Visible;
    }

    private static void Hide(UIElement element) => element.Visibility = Visibility.Collapsed;
}
