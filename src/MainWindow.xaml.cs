using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxroVio.Services.Activation;
using IxroVio.Views;

namespace IxroVio;

public partial class MainWindow : Window
{
    private const string Billing = "billing";
    private const string Bills = "bills";
    private const string Products = "products";
    private const string Purchases = "purchases";
    private const string Returns = "returns";
    private const string Customers = "customers";
    private const string Expenses = "expenses";
    private const string Reports = "reports";
    private const string Settings = "settings";

    private readonly Dictionary<string, UserControl> _views = new();
    private readonly ActivationService _activation = new ActivationService(App.Db);
    /// <summary>
    /// Stops the nav Checked handler from navigating while code checks the Billing button itself.
    /// Without it, setting NavBilling.IsChecked would run Navigate and Show a second time.
    /// </summary>
    private bool _bouncing;

    public MainWindow()
    {
        InitializeComponent();
        // Runs before the Loaded handler has reread the session, so the first screen and the nav
        // buttons follow whatever App.Session held at startup.
        Show(Billing);
        ShowPlan();
        ApplyPermissions();

        // Quietly check the plan as the app opens — and if a payment has gone
        // through since, unlock on the spot.
        Loaded += async (_, _) =>
        {
            // Order matters. Recheck the plan first, then reread the session it may have changed,
            // then redraw the plan and the nav. Drawing first would show the old rights.
            await _activation.RecheckAsync();
            App.Session = ShopSessionStore.Read(App.Db);
            ShowPlan();
            ApplyPermissions();

            // The phone and this computer keep the shop in step while open.
            App.Sync.Start();
        };

        // Quick keys the shop runs the day with. They watch the whole window,
        // so the function keys work whether the cursor is in the search box, a
        // quantity, or nowhere near them. The slash key jumps to search only
        // when nothing is being typed.
        PreviewKeyDown += (_, e) =>
        {
            // Function keys are taken only while the billing screen is showing. On other screens
            // they pass through to the focused control untouched.
            if (Host.Content is BillingView billing)
                switch (e.Key)
                {
                    case Key.F2: billing.SaveFromShortcut();            e.Handled = true; return;
                    case Key.F3: billing.FocusCustomerShortcut();       e.Handled = true; return;
                    case Key.F4: billing.FocusDiscountShortcut();       e.Handled = true; return;
                    case Key.F8: billing.PreviewShortcut();             e.Handled = true; return;
                    case Key.F9: billing.SaveOnlyShortcut();            e.Handled = true; return;
                    case Key.F6: billing.SwitchStoreShortcut();         e.Handled = true; return;
                    // Slash is left alone while a text box, combo box or password box has focus,
                    // so a "/" can still be typed into them.
                    case Key.OemQuestion when !IsTypingSomewhere():
                        billing.FocusSearchShortcut();                  e.Handled = true; return;
                }
            else if (Host.Content is PurchasesView purchases
                && e.Key == Key.OemQuestion && !IsTypingSomewhere())
            {
                purchases.FocusSearchShortcut();
                e.Handled = true;
            }
        };
    }

    private static bool IsTypingSomewhere() =>
        Keyboard.FocusedElement is TextBox or ComboBox or PasswordBox;

    private void Navigate(object sender, RoutedEventArgs e)
    {
        // InitializeComponent fires Checked during construction
        if (Host is null || _bouncing) return;
        // The Tag in the XAML must equal one of the screen name constants. Any other text reaches
        // Show and falls to its default branch.
        Show((string)((RadioButton)sender).Tag);
    }

    /// <summary>
    /// Opens a screen, building it the first time and refreshing it after.
    /// A screen this login may not open sends it back to billing.
    /// </summary>
    private void Show(string which)
    {
        // Billing is skipped here so a refused billing screen cannot bounce back to billing in an
        // endless loop.
        if (!MayOpen(which))
        {
            if (which != Billing) Bounce();
            return;
        }

        // Each screen is built once and kept for the life of the window, so its state survives
        // switching away and back.
        if (!_views.TryGetValue(which, out var view))
        {
            view = which switch
            {
                Billing => new BillingView(),
                Bills => new BillsView(),
                Products => new ProductsView(),
                Purchases => new PurchasesView(),
                Returns => new ReturnsView(),
                Customers => new CustomersView(),
                Expenses => new ExpensesView(),
                Reports => new ReportsView(),
                Settings => new SettingsView(),
                _ => new BillingView()
            };
            _views[which] = view;
        }

        // Refreshed before it is shown, so a screen left earlier never comes back with stale data.
        if (view is IRefreshable refreshable) refreshable.Refresh();
        Host.Content = view;
        // Rechecks visibility after every switch, since a switch may follow a change of session or
        // mode.
        ApplyPermissions();
    }

    /// <summary>
    /// Opens a bill for changing, from the Bills screen.
    /// </summary>
    public string? CorrectBill(int saleId)
    {
        // The flag makes the Checked event a no-op here. Show below then does the navigation once,
        // and it also runs when Billing was already checked and Checked never fires.
        _bouncing = true;
        try { NavBilling.IsChecked = true; }
        finally { _bouncing = false; }
        Show(Billing);

        // Passes back whatever LoadForEdit returns. The fixed message is used only when the
        // counter did not end up on screen, for example after a refusal.
        return Host.Content is BillingView b
            ? b.LoadForEdit(saleId)
            : "The counter could not be opened.";
    }

    private void Bounce()
    {
        // Someone without the right for a screen lands back on billing.
        if (_bouncing) return;
        _bouncing = true;
        try { NavBilling.IsChecked = true; }
        finally { _bouncing = false; }
        Show(Billing);
    }

    /// <summary>
    /// True when this login may open the screen. In counter mode, with nobody
    /// signed in, only billing, bills, products and customers open.
    /// </summary>
    private static bool MayOpen(string which)
    {
        // Counter mode applies only when nobody is signed in and the flag is set. It then
        // overrides every permission check below.
        if (App.Session is null && App.Db.GetFlag("staff_mode_on_v1", false))
            return which is Billing or Bills or Products or Customers;

        return which switch
        {
            Billing => true,
            Bills => App.Can("bill.create") || App.Can("bill.viewall"),
            Products => App.Can("product.view"),
            Purchases => App.Can("purchase.manage"),
            Returns => App.Can("salereturn.manage") || App.Can("purchasereturn.manage"),
            Customers => App.Can("party.view"),
            Expenses => App.Can("money.in") || App.Can("money.out"),
            Reports => App.Can("reports.view"),
            Settings => App.Can("settings.manage"),
            _ => true
        };
    }

    /// <summary>Hides what this login cannot use, and points out who it was.</summary>
    private void ApplyPermissions()
    {
        // Any value other than "accountOnly", including no setting at all, counts as working with
        // stock and shows Purchases.
        var withStock = App.Db.GetSetting("mode_v1") != "accountOnly";
        var session = App.Session;

        foreach (var (button, open) in new[]
        {
            (NavBilling, true),
            (NavBills, MayOpen(Bills)),
            (NavProducts, MayOpen(Products)),
            (NavPurchases, MayOpen(Purchases) && withStock),
            (NavReturns, MayOpen(Returns)),
            (NavCustomers, MayOpen(Customers)),
            (NavExpenses, MayOpen(Expenses)),
            (NavReports, MayOpen(Reports)),
            (NavSettings, MayOpen(Settings))
        })
            button.Visibility = open ? Visibility.Visible : Visibility.Collapsed;

        ShowStaffBadge(session);

        // A screen this login can no longer open goes back to billing.
        if (Host.Content is not null && !MayOpen(WhichIsShowing()))
            Bounce();
    }

    private string WhichIsShowing()
    {
        // Matched by reference against the cached views. If the content is not one of them, it is
        // treated as billing, which is always allowed.
        foreach (var (key, view) in _views)
            if (ReferenceEquals(view, Host.Content)) return key;
        return Billing;
    }

    private void ShowStaffBadge(StoredSession? session)
    {
        // The badge shows on a computer used under a staff login.
        if (session is not null && !session.IsOwner)
        {
            StaffBadge.Visibility = Visibility.Visible;
            StaffBadgeTitle.Text = session.Role.ToUpperInvariant();
            var email = _activation.SignedInEmail;
            StaffBadgeText.Text = string.IsNullOrWhiteSpace(email)
                ? $"Signed in at {session.ShopName}. The owner sets what this login can open."
                : $"Signed in as {email}. The owner sets what this login can open.";
            return;
        }

        // Nobody signed in, but takings are being left out. Say so, so the
        // person at the till does not wonder why the numbers have gone.
        if (session is null && App.Db.GetFlag("staff_mode_on_v1", false))
        {
            StaffBadge.Visibility = Visibility.Visible;
            StaffBadgeTitle.Text = "COUNTER MODE";
            StaffBadgeText.Text = "Takings and costs are hidden. Turn it off in Settings.";
            return;
        }

        StaffBadge.Visibility = Visibility.Collapsed;
    }

    private void ShowPlan()
    {
        var entitlement = _activation.Current();
        PlanText.Text = entitlement.Summary;
        EmailText.Text = _activation.SignedInEmail;

        if (LockStrip is null) return;

        var warning = entitlement.Warning;
        LockStrip.Visibility = warning is null ? Visibility.Collapsed : Visibility.Visible;
        if (warning is not null) LockText.Text = warning;

        // The billing screen reads this flag, so it is set before the refresh below.
        App.CanBill = entitlement.CanBill;

        // Every built screen is redrawn so it reflects the plan just read.
        RefreshAll();
    }

    /// <summary>
    /// Puts every screen's data back on the page.
    /// </summary>
    internal void RefreshAll()
    {
        foreach (var view in _views.Values)
            if (view is IRefreshable refreshable) refreshable.Refresh();
    }

    private void HowToRenew(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            "Renew on valvidor.com, signed in with the same email.\n\n" +
            "Once the payment is recorded, this app picks it up on its next check — " +
            "or open Settings and sign in again to make it check now.\n\n" +
            "Your bills, stock and credit are on this computer and are not affected.",
            "Renewing", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void SignOut(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
                "Sign out of Valvidor on this computer?\n\n" +
                "Your bills, stock and credit stay on this machine. Signing out frees the seat, " +
                "so you can sign in on a phone or another computer.",
                "Sign out", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            BackToSignIn(signOutFirst: true);
    }

    private void BackToSignIn(bool signOutFirst)
    {
        if (signOutFirst) _activation.SignOut();
        var login = new SignInWindow();
        login.ShowDialog();
        // On success the sign-in window has already opened the next main window, so only this one
        // closes. Closing the dialog without signing in ends the app.
        if (login.SignedIn) Close();
        else Application.Current?.Shutdown();
    }
}
