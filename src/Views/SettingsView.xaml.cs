/*
 * Settings screen that reads each shop setting from App.Db into its controls and writes a setting
 * back when the owner saves or toggles it. Refresh fills every card in one pass. The constructor
 * runs it before setting _ready, so handlers that check _ready ignore the change events that
 * filling the boxes raises. _fillingShopCloud, _fillingProductFields and _fillingBillingAs do the
 * same job for lists that are rebuilt later. Most writes go through App.Db.SetSetting or SetFlag
 * under string keys, and most cards report their outcome through Say. Restore and reset dispose
 * App.Db before touching the database file and then shut the application down, while cloud sync
 * and cloud backup go through App.Sync.ExclusiveAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services;
using IxroVio.Services.Activation;
using IxroVio.Services.Printing;
using IxroVio.Services.Sync;
using Microsoft.Win32;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace IxroVio.Views;

public partial class SettingsView : UserControl, IRefreshable
{
    /// <summary>
    /// Built once per view on the shared App.Db and reused by every Refresh and handler below.
    /// </summary>
    private readonly ShopRepository _shop = new(App.Db);
    private readonly BackupService _backup = new(App.Db);
    private readonly GodownRepository _godowns = new(App.Db);
    private readonly CloudClient _cloud = new(App.Db);
    /// <summary>
    /// Read once when the view is constructed, so a sign-in or sign-out after that does not change
    /// the connected-as wording ShowCloud writes.
    /// </summary>
    private readonly string _shopEmail = new ActivationService(App.Db).SignedInEmail;
    /// <summary>
    /// False until the constructor's first Refresh has finished, so toggle handlers that check it
    /// ignore the events raised while the boxes are loaded. On later Refresh calls it is already
    /// true, and those handlers write back the value just read, which leaves it unchanged.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Raised for the whole item build and selection in ShowShopCloud, so ShopCloudChanged does not
    /// save a selection made by code.
    /// </summary>
    private bool _fillingShopCloud;
    /// <summary>
    /// Raised while ShowProductFields binds the rows, so ProductFieldToggled ignores any toggles
    /// the binding raises.
    /// </summary>
    private bool _fillingProductFields;

    public SettingsView()
    {
        InitializeComponent();
        // Refresh runs before _ready is set, which is what keeps loading from writing settings
        // back.
        Refresh();
        _ready = true;
    }

    /// <summary>
    /// Also the IRefreshable entry point, so it runs again on a live view. Every card is repainted
    /// from what App.Db holds now, and anything typed but not saved is replaced.
    /// </summary>
    public void Refresh()
    {
        ShowPricing();

        var shop = _shop.Get();
        ShopName.Text = shop.Name;
        OwnerName.Text = shop.OwnerName;
        Phone.Text = shop.Phone;
        Address.Text = shop.Address;
        Gstin.Text = shop.Gstin ?? string.Empty;

        LoadPrinters();

        // Index 1 is the 80 choice and index 0 the 58 choice. Any stored width of 80 or more
        // selects 80, so a stored 100 shows as 80, and a missing width falls back to 58 through
        // PaperWidth.
        WidthBox.SelectedIndex = PaperWidth() >= 80 ? 1 : 0;
        // On by default.
        AutoPrintBox.IsChecked = App.Db.GetFlag("desktop_print_after_saving_v1", true);

        UpiBox.Text = App.Db.GetSetting("upi_id_v1") ?? string.Empty;

        LoadTax();

        LoadCategories();

        GodownEnabledBox.IsChecked = App.Db.GetFlag("desktop_godown_enabled_v1", false);
        // The godown list is loaded whether or not the panel is visible, so turning godowns on
        // only has to show the panel.
        GodownManagePanel.Visibility = GodownEnabledBox.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
        LoadGodowns();
        BatchTrackingBox.IsChecked = App.Db.GetFlag("batch_tracking_v1", false);

        QuickPicksBox.IsChecked = App.Db.GetFlag("desktop_quick_picks_enabled_v1", true);
        QuickAddItemBox.IsChecked = App.Db.GetFlag("desktop_quick_add_item_enabled_v1", true);
        QuickAddCustomerBox.IsChecked = App.Db.GetFlag("desktop_quick_add_customer_enabled_v1", true);
        SaveOptionsMenuBox.IsChecked = App.Db.GetFlag("desktop_save_options_menu_enabled_v1", true);

        StaffModeBox.IsChecked = App.Db.GetFlag("staff_mode_on_v1", false);
        // The staff-mode card appears only when nobody is signed in, the reverse of ShopAdminCard
        // below.
        StaffModeCard.Visibility = App.Session == null ? Visibility.Visible : Visibility.Collapsed;

        // A missing mode counts as accountWithInventory, and any stored value other than
        // accountOnly ticks the box.
        CountStockBox.IsChecked = (App.Db.GetSetting("mode_v1") ?? "accountWithInventory") != "accountOnly";

        ShowLastBackup();
        ShowProductFields();
        ShowCloud();

        // The cloud and the shop key are an owner's.
        bool owner = App.Can("sync.manage");
        CloudCard.Visibility = owner ? Visibility.Visible : Visibility.Collapsed;
        CloudCardRule.Visibility = owner ? Visibility.Visible : Visibility.Collapsed;

        // The shop's own details are shown only when someone is signed in.
        ShopAdminCard.Visibility = App.Session != null ? Visibility.Visible : Visibility.Collapsed;

        // One account, many firms. With only one, there is nothing to switch to.
        var stores = new StoreRepository(App.Db);
        // Archived firms are left out of both the count and the choices.
        var myStores = stores.All().Where(f => !f.IsArchived).ToList();
        BillingAsCard.Visibility = myStores.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (myStores.Count > 1)
        {
            var current = stores.Current();
            // BillingAsChanged returns while this is set, so filling and preselecting the box
            // cannot switch firms.
            _fillingBillingAs = true;
            BillingAsBox.ItemsSource = myStores;
            BillingAsBox.DisplayMemberPath = "Name";
            // Matched by SyncId because the current firm comes from a separate query. With no
            // match, nothing is selected.
            BillingAsBox.SelectedItem = myStores.FirstOrDefault(f => f.SyncId == current?.SyncId);
            _fillingBillingAs = false;
        }
        // Open a new firm, and the firm's staff: an owner, or one the owner let do it.
        FirmsButton.Visibility = App.Can("settings.manage") ? Visibility.Visible : Visibility.Collapsed;
        StaffButton.Visibility = App.Can("staff.manage") ? Visibility.Visible : Visibility.Collapsed;

        // Where the bill numbers come from, in plain words.
        var stamper = new SaleRepository(App.Db);
        bool online = stamper.NumbersComeFromTheServer();
        // The pattern binds the count only when it is above zero. A count of 1 gives " · 1 BILL
        // WAITING FOR A NUMBER", 3 gives "BILLS", and 0 adds nothing.
        string held = stamper.HeldBillCount() is > 0 and var n
            ? $" · {n} BILL{(n == 1 ? "" : "S")} WAITING FOR A NUMBER" : string.Empty;
        // The online wording upper-cases NextNumberLabel, while the local wording shows it as
        // returned. Both end with the machine name and the held-bill note.
        DeviceText.Text = online
            ? $"BILLS ARE NUMBERED ONLINE, {stamper.NextNumberLabel().ToUpperInvariant()} · " +
              $"ONE RUN FOR THE WHOLE FIRM · {Environment.MachineName.ToUpperInvariant()}{held}"
            : $"THE NEXT BILL FROM THIS COMPUTER IS {stamper.NextNumberLabel()} · " +
              $"{Environment.MachineName.ToUpperInvariant()}{held}";
    }

    /// <summary>
    /// Lists the installed printers and selects the one whose name was saved. Refresh and the
    /// reload button both call it.
    /// </summary>
    private void LoadPrinters()
    {
        var saved = App.Db.GetSetting("desktop_printer_name_v1") ?? string.Empty;

        // The saved name has to match an installed printer exactly.
        var installed = ThermalPrinter.InstalledPrinters();
        PrinterBox.ItemsSource = installed;
        // The == comparison is ordinal and case-sensitive, so a name that differs only in case
        // counts as missing.
        PrinterBox.SelectedItem = installed.FirstOrDefault(p => p == saved);

        // An empty saved name means none was ever chosen and gets no warning. Only a saved name
        // that is not installed gets one.
        if (saved.Length > 0 && PrinterBox.SelectedItem == null)
            Say(PrintSaidBox, PrintSaidText,
                $"\"{saved}\" is not on this computer any more. Pick another one.", ok: false);
    }

    /// <summary>
    /// A missing or non-numeric stored width reads as 58.
    /// </summary>
    private int PaperWidth()
        => int.TryParse(App.Db.GetSetting("printer_width_v1"), out var w) ? w : 58;

    // ── Pricing ──────────────────────────────────────────────────────
    private void PricingChanged(object sender, RoutedEventArgs e)
    {
        // Ignored until construction ends, so ShowPricing setting the radios during the first
        // Refresh neither stores a mode nor shows a message.
        if (!_ready) return;
        // Typed wins over Changeable, and Fixed is used when neither is checked.
        var mode = PriceTyped.IsChecked == true ? PricingMode.Typed
            : PriceChangeable.IsChecked == true ? PricingMode.Changeable
            : PricingMode.Fixed;
        App.Db.SetSetting("pricing_mode_v1", PricingModes.Store(mode));
        Say(ShopSaidBox, ShopSaidText, PricingModes.Summary(mode), ok: true);
    }

    private void ShowPricing()
    {
        // The stored string, possibly null, is turned into one mode, and exactly one radio is
        // checked to match it.
        var mode = PricingModes.Read(App.Db.GetSetting("pricing_mode_v1"));
        PriceFixed.IsChecked = mode == PricingMode.Fixed;
        PriceChangeable.IsChecked = mode == PricingMode.Changeable;
        PriceTyped.IsChecked = mode == PricingMode.Typed;
    }

    // ── Shop ─────────────────────────────────────────────────────────
    private void SaveShop(object sender, RoutedEventArgs e)
    {
        var name = ShopName.Text.Trim();
        // The name is trimmed for both the check and the save, while the other fields are saved
        // exactly as typed.
        if (name.Length == 0)
        {
            Say(ShopSaidBox, ShopSaidText, "Your shop needs a name — it prints on every bill.", ok: false);
            ShopName.Focus();
            return;
        }

        _shop.Save(new Shop(0, name, OwnerName.Text, Phone.Text, string.Empty, Address.Text, Gstin.Text));
        Say(ShopSaidBox, ShopSaidText, "Saved. New bills will print this.", ok: true);
    }

    // ── Printing ─────────────────────────────────────────────────────
    private void SavePrinter(object sender, RoutedEventArgs e)
    {
        // The printer, width and auto-print flag are written before the UPI check, so a bad UPI
        // address blocks only the UPI write. With no printer selected, an empty name is stored.
        App.Db.SetSetting("desktop_printer_name_v1", PrinterBox.SelectedItem as string ?? "");
        // Only 80 or 58 is ever written, following the box index.
        App.Db.SetSetting("printer_width_v1", WidthBox.SelectedIndex == 1 ? "80" : "58");
        App.Db.SetFlag("desktop_print_after_saving_v1", AutoPrintBox.IsChecked == true);

        var upi = UpiBox.Text.Trim();
        // Refuse anything that does not look like a UPI address.
        if (upi.Length > 0 && !UpiLink.LooksValid(upi))
        {
            Say(PrintSaidBox, PrintSaidText,
                "That does not look like a UPI address. It should read something like " +
                "yourshop@okhdfcbank.", ok: false);
            return;
        }
        App.Db.SetSetting("upi_id_v1", upi);

        Say(PrintSaidBox, PrintSaidText, "Saved.", ok: true);
    }

    // ── Tax ──────────────────────────────────────────────────────────
    private void LoadTax()
    {
        bool on = App.Db.GetFlag("tax_on_v1", false);
        TaxOnBox.IsChecked = on;
        // Anything FromName does not read as Inclusive, a missing setting included, selects
        // Exclusive.
        if (TaxModeExtensions.FromName(App.Db.GetSetting("tax_mode_v1")) == TaxMode.Inclusive)
            TaxInclusive.IsChecked = true;
        else
            TaxExclusive.IsChecked = true;
        var optionsRaw = App.Db.GetSetting("desktop_tax_rate_options_v1");
        // One stored list fills both the editable text and the dropdown choices, each rate
        // formatted by Pct, so a stored 5,12,18 shows as "5, 12, 18".
        TaxRateOptionsBox.Text = string.Join(", ", Gst.ParseRateOptions(optionsRaw).Select(Pct));
        TaxRateBox.Items.Clear();
        foreach (var option in Gst.ParseRateOptions(optionsRaw)) TaxRateBox.Items.Add(Pct(option));
        // The default rate is shown even when it is not among the dropdown choices.
        TaxRateBox.Text = Pct(TaxRate());
        TaxPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        ShowTaxExample();
    }

    /// <summary>
    /// A missing or unreadable default rate reads as 0.
    /// </summary>
    private double TaxRate() => double.TryParse(App.Db.GetSetting("tax_default_rate_pct_v1"), out var r) ? r : 0;

    /// <summary>
    /// Values within 1e-9 of a whole number print with no decimals, and others print with up to
    /// two. For example, 18.0 gives 18, 12.5 gives 12.5 and 0.125 gives 0.13.
    /// </summary>
    private static string Pct(double v) => Math.Abs(v - Math.Round(v)) < 1e-9 ? Math.Round(v).ToString("0") : v.ToString("0.##");

    /// <summary>
    /// One worked example under the radios, so the difference between exclusive and inclusive
    /// tax is a number the owner can see.
    /// </summary>
    private void ShowTaxExample()
    {
        // Returns quietly when either example text block is not set.
        if (TaxExampleHead == null || TaxExampleBody == null) return;

        var mode = TaxInclusive.IsChecked == true ? TaxMode.Inclusive : TaxMode.Exclusive;
        // The rate typed in the box, with any trailing % removed, takes precedence over the saved
        // one, so the example follows the box. An unparsable box falls back to TaxRate.
        var rate = double.TryParse(TaxRateBox.Text?.TrimEnd('%'), out var typed) ? typed : TaxRate();
        // A zero or negative rate would show no tax, so the example uses 18 instead. Nothing is
        // saved here.
        if (rate <= 0) rate = 18;

        // The sticker price, chosen so the two modes show what they actually do: exclusive adds the
        // tax on top of a round figure, inclusive splits a figure that already carries it.
        var price = mode == TaxMode.Exclusive ? 100.0 : 100.0 + rate;
        var tax = LineTax.Of(price, rate, mode);
        TaxExampleHead.Text = $"AN ITEM PRICED ₹{price:F2} AT {Pct(rate)}%";
        TaxExampleBody.Text = $"Goods ₹{tax.Taxable:F2}   ·   Tax ₹{tax.Tax:F2}   ·   Customer pays ₹{tax.Total:F2}";
    }

    private void TaxOnChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Only shows or hides the rate panel. SaveTax writes the flag.
        TaxPanel.Visibility = TaxOnBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void TaxModeChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        ShowTaxExample();
    }

    private void SaveTax(object sender, RoutedEventArgs e)
    {
        var on = TaxOnBox.IsChecked == true;
        App.Db.SetFlag("tax_on_v1", on);
        // With tax off, only the flag is written, and the stored mode, rate options and default
        // rate stay as they were.
        if (!on)
        {
            // Everything written before this stays as it was.
            Say(TaxSaidBox, TaxSaidText, "Tax off. Bills already written keep the figures they were written with.", ok: true);
            return;
        }

        var mode = TaxInclusive.IsChecked == true ? TaxMode.Inclusive : TaxMode.Exclusive;
        App.Db.SetSetting("tax_mode_v1", mode.ToName());

        // The rates the tax dropdown on an item offers.
        var options = (TaxRateOptionsBox.Text ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.TrimEnd('%').Trim()).ToList();
        // Entries are split on commas, trimmed and stripped of %, so "5%, 12 , ,18" becomes 5, 12
        // and 18 with the empty entry dropped. A box holding only commas leaves nothing.
        if (options.Count == 0)
        {
            Say(TaxSaidBox, TaxSaidText, "Give at least one GST rate — that's what the dropdown on an item offers.", ok: false);
            return;
        }
        // Each entry must parse and lie between 0 and 100 inclusive, and the first one that fails
        // is quoted back.
        var badOption = options.FirstOrDefault(s => !double.TryParse(s, out var v) || v < 0 || v > 100);
        if (badOption != null)
        {
            Say(TaxSaidBox, TaxSaidText, $"\"{badOption}\" doesn't look like a GST rate. Use figures between 0 and 100, comma-separated.", ok: false);
            return;
        }
        // The options are saved before the default rate is checked, so a bad default rate below
        // still leaves the new options stored.
        App.Db.SetSetting("desktop_tax_rate_options_v1", string.Join(",", options));

        // Trimmed the same way as the options, so "18%" and "18" both read as 18.
        var raw = (TaxRateBox.Text ?? string.Empty).Trim().TrimEnd('%').Trim();
        if (!double.TryParse(raw, out var rate) || rate < 0 || rate > 100)
        {
            Say(TaxSaidBox, TaxSaidText, "That rate does not look right. Type a figure between 0 and 100, like 18.", ok: false);
            return;
        }
        // Written with at most two decimals, so 18 is stored as 18 and 12.5 as 12.5.
        App.Db.SetSetting("tax_default_rate_pct_v1", rate.ToString("0.##"));

        // Redraws the example from the mode and rate just saved.
        ShowTaxExample();
        Say(TaxSaidBox, TaxSaidText,
            mode == TaxMode.Inclusive
                ? "Saved. Prices you type already include tax."
                : "Saved. Tax is added on top of the prices you type.",
            ok: true);
    }

    /// <summary>
    /// Prints with the printer and width on screen, which need not be saved yet.
    /// </summary>
    private void TestPrint(object sender, RoutedEventArgs e)
    {
        var printer = PrinterBox.SelectedItem as string;
        if (printer == null)
        {
            Say(PrintSaidBox, PrintSaidText, "Pick a printer first.", ok: false);
            return;
        }

        var paper = WidthBox.SelectedIndex == 1 ? 80 : 58;

        // A null return is read as sent. Any other value is shown as the error.
        var error = ThermalPrinter.TestPrint(printer, paper);
        Say(PrintSaidBox, PrintSaidText,
            error ?? "Sent. If the row of numbers wraps onto a second line, the paper width is set wrong.",
            ok: error == null);
    }

    private void ReloadPrinters(object sender, RoutedEventArgs e) => LoadPrinters();

    // ── Automatic backups ───────────────────────────────────────────────
    private void ShowAutoBackup()
    {
        // Defaults to on when the flag has never been written.
        bool on = App.Db.GetFlag("auto_backup_v1", true);
        // Detached while IsChecked is set, so loading the flag does not run AutoBackupToggled,
        // which would write it back and call this method again.
        AutoBackupBox.Checked -= AutoBackupToggled;
        AutoBackupBox.Unchecked -= AutoBackupToggled;
        AutoBackupBox.IsChecked = on;
        AutoBackupBox.Checked += AutoBackupToggled;
        AutoBackupBox.Unchecked += AutoBackupToggled;

        // The number of copies found picks the wording and enables the open-folder button only
        // when there is at least one.
        int count = BackupService.BackupsIn(BackupService.AutoBackupFolder).Count;
        OpenBackupsButton.IsEnabled = count > 0;
        AutoBackupText.Text = on
            ? (count == 0
                ? "ON. A COPY IS TAKEN THE FIRST TIME YOU OPEN VALVIDOR EACH DAY, AND THE " +
                  "LAST 3 ARE KEPT. NONE YET."
                : $"ON. {count} {(count == 1 ? "COPY" : "COPIES")} ON THIS COMPUTER — WHICH IS " +
                  "THE SAME DISK AS YOUR BOOKS, SO STILL PUT ONE ON A PEN DRIVE.")
            : "OFF. NOTHING IS DELETED, BUT NO NEW COPIES ARE TAKEN.";
    }

    private void AutoBackupToggled(object sender, RoutedEventArgs e)
    {
        // Writes the flag, then repaints the card from what was stored.
        App.Db.SetFlag("auto_backup_v1", AutoBackupBox.IsChecked == true);
        ShowAutoBackup();
    }

    private void OpenBackupFolder(object sender, RoutedEventArgs e)
    {
        var folder = BackupService.AutoBackupFolder;
        // Checked before the shell is asked to open it, so a missing folder gets a message
        // instead.
        if (!Directory.Exists(folder))
        {
            Say(BackupSaidBox, BackupSaidText, "There are no copies yet. The first is taken next time you open Valvidor.", ok: false);
            return;
        }
        // UseShellExecute hands the folder path to the shell, which opens it in the file browser.
        Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
    }

    /// <summary>
    /// Repaints the off-computer backup card: the target choice, the panel for that target, the
    /// Drive status and when a copy was last sent.
    /// </summary>
    private void ShowShopCloud()
    {
        var cloud = new ShopCloudBackup(App.Db);
        var target = cloud.Target;

        // The ComboBoxItems are put in once, with their target as the Tag.
        //
        // The flag covers the whole build and select, not each step: SelectionChanged runs the
        // moment SelectedItem is set, so the item chosen here would otherwise be written back
        // over the owner's choice.
        _fillingShopCloud = true;
        try
        {
            // Items are added only on the first call. Later calls reuse them and only change the
            // selection.
            if (ShopCloudBox.Items.Count == 0)
            {
                // Only None and Drive get an item, so a stored Firebase target matches nothing.
                // The fallback below then selects the first item, None, while the Firebase panel
                // is still shown from the stored target.
                foreach (var choice in new[] {ShopCloudTarget.None, ShopCloudTarget.Drive})
                    ShopCloudBox.Items.Add(new ComboBoxItem
                    {
                        Content = ShopCloudTargets.Label(choice),
                        Tag = choice
                    });
            }
            ShopCloudBox.SelectedItem = ShopCloudBox.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(i => (ShopCloudTarget)i.Tag == target)
                ?? ShopCloudBox.Items.Cast<ComboBoxItem>().First();
        }
        finally
        {
            _fillingShopCloud = false;
        }

        // The panels follow the stored target, not the box, and the send button is hidden when the
        // target is None.
        FirebasePanel.Visibility = target == ShopCloudTarget.Firebase ? Visibility.Visible : Visibility.Collapsed;
        DrivePanel.Visibility = target == ShopCloudTarget.Drive ? Visibility.Visible : Visibility.Collapsed;
        SendCopyButton.Visibility = target == ShopCloudTarget.None ? Visibility.Collapsed : Visibility.Visible;

        FirebaseKeyBox.Text = App.Db.GetSetting("firebase_api_key_v1") ?? string.Empty;
        FirebaseBucketBox.Text = App.Db.GetSetting("firebase_bucket_v1") ?? string.Empty;

        var drive = new GoogleDriveAuth(App.Db);
        // IsConfigured is static, so the button and the first wording depend on the build rather
        // than on any stored account.
        DriveConnectButton.IsEnabled = GoogleDriveAuth.IsConfigured;
        DriveDisconnectButton.Visibility = drive.IsConnected ? Visibility.Visible : Visibility.Collapsed;
        // Three wordings: not configured, connected with the account name when there is one, or
        // not yet connected.
        DriveText.Text = !GoogleDriveAuth.IsConfigured
            ? "GOOGLE DRIVE IS NOT AVAILABLE IN THIS BUILD YET."
            : drive.IsConnected
                ? "CONNECTED" + (drive.Account.Length > 0 ? $" AS {drive.Account.ToUpperInvariant()}" : string.Empty) +
                  ". VALVIDOR CAN ONLY SEE THE FILES IT PUT THERE ITSELF."
                : "OPENS YOUR BROWSER TO CHOOSE A GOOGLE ACCOUNT. VALVIDOR ASKS FOR NOTHING " +
                  "BEYOND PUTTING ITS OWN FILES IN YOUR DRIVE.";

        // A null last upload shows "nothing sent yet" when a target is set. Otherwise it gives
        // day, month and 12-hour time.
        var last = cloud.LastUpload;
        ShopCloudText.Text = target == ShopCloudTarget.None
            ? "A COPY ON THIS COMPUTER IS NO HELP IF THE COMPUTER GOES. SEND ONE TO YOUR OWN " +
              "ACCOUNT — ONLY THE BACKUP FILE GOES, AND WE CANNOT READ IT."
            : last == null
                ? "NOTHING HAS BEEN SENT YET."
                : $"LAST SENT {last:dd MMM, h:mm tt}.";
    }

    private void ShopCloudChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while ShowShopCloud fills the box, or when the selection is not a ComboBoxItem.
        if (_fillingShopCloud || ShopCloudBox.SelectedItem is not ComboBoxItem item) return;
        new ShopCloudBackup(App.Db).SetTarget((ShopCloudTarget)item.Tag);
        // Repaints so the panels follow the new target.
        ShowShopCloud();
    }

    private void SaveFirebase(object sender, RoutedEventArgs e)
    {
        // The key and bucket are saved trimmed, and saved even when empty.
        App.Db.SetSetting("firebase_api_key_v1", FirebaseKeyBox.Text.Trim());
        App.Db.SetSetting("firebase_bucket_v1", FirebaseBucketBox.Text.Trim());
        ShowShopCloud();
        Say(BackupSaidBox, BackupSaidText, "Saved. Try \"Send a copy now\".", ok: true);
    }

    private async void SendShopCloud(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole upload so a second click cannot start another, and re-enabled
        // before the card is repainted.
        SendCopyButton.IsEnabled = false;
        Say(BackupSaidBox, BackupSaidText, "Sending a copy…", ok: true);
        // UploadAsync returns success and a message, and the message is shown either way.
        var (ok, message) = await new ShopCloudBackup(App.Db).UploadAsync();
        SendCopyButton.IsEnabled = true;
        ShowShopCloud();
        Say(BackupSaidBox, BackupSaidText, message, ok: ok);
    }

    /// <summary>
    /// Google uses OAuth, so connecting is a browser sign-in; the code that comes back is then
    /// exchanged for access to that account's Drive.
    /// </summary>
    private async void ConnectDrive(object sender, RoutedEventArgs e)
    {
        // The same static check ShowShopCloud uses, so an unconfigured build only gets a message
        // here.
        if (!GoogleDriveAuth.IsConfigured)
        {
            Say(BackupSaidBox, BackupSaidText, "Google Drive is not available in this build yet.", ok: false);
            return;
        }

        // Disabled during the browser round trip. The finally block re-enables it and repaints the
        // card on every way out of the try, the early return included.
        DriveConnectButton.IsEnabled = false;
        Say(BackupSaidBox, BackupSaidText,
            "Your browser is opening. Choose the account the copies should go to.", ok: true);
        try
        {
            // Null means no consent code came back, and nothing is stored.
            var consent = await GoogleLoopback.AskAsync();
            if (consent == null)
            {
                Say(BackupSaidBox, BackupSaidText, "Nothing came back from Google. Nothing was changed.", ok: false);
                return;
            }
            // The code is passed together with the redirect address it came back on, and the
            // exchange result decides the message.
            var connected = await new GoogleDriveAuth(App.Db).ExchangeAsync(consent.Value.Code, consent.Value.RedirectUri);
            Say(BackupSaidBox, BackupSaidText,
                connected ? "Connected. Try \"Send a copy now\"." : "Google would not finish connecting. Try again.",
                ok: connected);
        }
        catch (Exception ex)
        {
            // Any failure is logged and shown with its message instead of escaping this async void
            // handler.
            App.Log("Connecting Google Drive", ex);
            Say(BackupSaidBox, BackupSaidText, $"Could not connect: {ex.Message}", ok: false);
        }
        finally
        {
            DriveConnectButton.IsEnabled = true;
            ShowShopCloud();
        }
    }

    private void DisconnectDrive(object sender, RoutedEventArgs e)
    {
        // Drops the stored connection only. Files already uploaded are not touched.
        new GoogleDriveAuth(App.Db).Disconnect();
        ShowShopCloud();
        Say(BackupSaidBox, BackupSaidText,
            "Disconnected. The copies already in your Drive are still there.", ok: true);
    }

    // ── Product fields ─────────────────────────────────────────────────
    /// <summary>Which product fields are shown.</summary>
    private void ShowProductFields()
    {
        // Returns quietly when the list element is not set.
        if (ProductFieldList == null) return;
        var hidden = HiddenProductFields.Read(App.Db);
        _fillingProductFields = true;
        try
        {
            // One row per known field, ticked when the stored hidden-field set shows that field.
            ProductFieldList.ItemsSource = ProductField.All
                .Select(f => new ProductFieldRow(f.Key, f.Label, f.Blurb, hidden.Shows(f))).ToList();
        }
        finally
        {
            _fillingProductFields = false;
        }
    }

    /// <summary>
    /// One row of the field list: key, label and blurb are fixed, and Shown is the only settable
    /// property.
    /// </summary>
    private sealed class ProductFieldRow(string key, string label, string blurb, bool shown)
    {
        public string Key { get; } = key;
        public string Label { get; } = label;
        public string Blurb { get; } = blurb;
        public bool Shown { get; set; } = shown;
    }

    private void ProductFieldToggled(object sender, RoutedEventArgs e)
    {
        // Ignored while the rows are being bound, or when the sender is not a CheckBox.
        if (_fillingProductFields || sender is not CheckBox box) return;
        // The checkbox Tag must carry the field key, and a key FromKey does not know is ignored.
        if (box.Tag is not string key || ProductField.FromKey(key) is not {} field) return;
        // Read fresh, so the fields this click did not touch keep what is saved.
        HiddenProductFields.Read(App.Db).WithField(field, box.IsChecked == true).Save(App.Db);
    }

    // ── Backup ──────────────────────────────────────────────────────────
    private void ShowLastBackup()
    {
        // Also repaints the automatic-backup and off-computer cards, so every caller gets the
        // whole backup section redrawn.
        ShowAutoBackup();
        ShowShopCloud();
        var last = _backup.LastBackup;
        if (last == null)
        {
            LastBackupText.Text = "You have never taken a backup.";
            return;
        }
        // Counts whole calendar days between the dates and ignores the times. A backup at 23:00
        // yesterday read at 00:10 today gives 1, and one from earlier today gives 0.
        var days = (DateTime.Now.Date - last.Value.Date).TotalDays;
        // Both dates are midnights, so the double count matches 0 and 1 exactly. Anything else,
        // for example 5, reads as "5 days ago" with its date.
        LastBackupText.Text = days switch
        {
            0 => $"Last backup: today, {last.Value:h:mm tt}.",
            1 => "Last backup: yesterday.",
            _ => $"Last backup: {(int)days} days ago, on {last.Value:dd MMM}."
        };
    }

    private void SaveBackup(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Where should the backup go?",
            FileName = _backup.SuggestedName,
            Filter = "Valvidor backup (*.db)|*.db"
        };
        // A cancelled dialog changes nothing.
        if (dialog.ShowDialog() != true) return;

        // The dialog has already asked before replacing a file; Export will not write over one.
        if (File.Exists(dialog.FileName)) File.Delete(dialog.FileName);
        // A null error means the export worked. The last-backup line is repainted in both cases
        // before the outcome is shown.
        var error = _backup.Export(dialog.FileName, true);
        ShowLastBackup();
        Say(BackupSaidBox, BackupSaidText,
            error ?? "Saved. Keep it somewhere that is not this computer.", ok: error == null);
    }

    private void RestoreBackup(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Which backup?",
            Filter = "Valvidor backup (*.db)|*.db|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true) return;

        // The file is checked before any confirmation, so an unusable file is turned away with its
        // reason and the database is never closed.
        var problem = BackupService.Inspect(dialog.FileName);
        if (problem != null)
        {
            Say(BackupSaidBox, BackupSaidText, problem, ok: false);
            return;
        }

        var sure = MessageBox.Show(
            "Replace everything on this computer with that backup?" +
            Environment.NewLine + Environment.NewLine +
            "Every bill, item and credit entry made since that backup was taken will be gone. " +
            "The current records are set aside as a file next to the database, so this can be " +
            "walked back — but not from inside the app." +
            Environment.NewLine + Environment.NewLine +
            "Valvidor will close and you will need to open it again.",
            "Restore from backup",
            MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        // Anything but OK, closing the box included, cancels before the database is closed.
        if (sure != MessageBoxResult.OK) return;

        // Everything holding the database has to let go first.
        App.Db.Dispose();
        // App.Db is disposed just above, so from here the app shuts down whether or not the
        // restore worked. The view cannot go on using the closed database.
        var error = BackupService.Restore(dialog.FileName, AppDatabase.DefaultPath);
        if (error != null)
        {
            MessageBox.Show("The restore did not finish: " + error +
                Environment.NewLine + Environment.NewLine +
                "Please open Valvidor again and check your records before billing.",
                "Restore", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // Reached on both outcomes, after the error box when there is one.
        Application.Current.Shutdown();
    }

    // ── Staff ──────────────────────────────────────────────────────────
    private void StaffModeChanged(object sender, RoutedEventArgs e)
        => App.Db.SetFlag("staff_mode_on_v1", StaffModeBox.IsChecked == true);

    // ── Stock ──────────────────────────────────────────────────────────
    private void StockModeChanged(object sender, RoutedEventArgs e)
    {
        // This handler has no _ready guard. If the box raises events while Refresh fills it, the
        // mode just read is written back, which stores accountWithInventory where none was set.
        App.Db.SetSetting("mode_v1",
            CountStockBox.IsChecked == true ? "accountWithInventory" : "accountOnly");
    }

    // ── Categories ────────────────────────────────────────────────────
    private void LoadCategories()
    {
        // Shows the empty note when no categories come back.
        var categories = new ProductRepository(App.Db).ListCategories();
        CategoryList.ItemsSource = categories;
        NoCategoriesText.Visibility = categories.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddCategory(object sender, RoutedEventArgs e)
    {
        // An empty name after trimming is refused before the repository is called.
        var name = NewCategoryBox.Text.Trim();
        if (name.Length == 0)
        {
            Say(CategorySaidBox, CategorySaidText, "Type a name first.", ok: false);
            return;
        }
        // The box is cleared and the list reloaded after the create.
        new ProductRepository(App.Db).CreateCategory(name);
        NewCategoryBox.Clear();
        LoadCategories();
        Say(CategorySaidBox, CategorySaidText, $"Added {name}.", ok: true);
    }

    private void ShowPasteBox(object sender, RoutedEventArgs e)
    {
        // HidePasteBox clears the text when the panel is closed without adding.
        PastePanel.Visibility = Visibility.Visible;
        PasteBox.Focus();
    }

    private void HidePasteBox(object sender, RoutedEventArgs e)
    {
        PasteBox.Clear();
        PastePanel.Visibility = Visibility.Collapsed;
    }

    private void AddManyCategories(object sender, RoutedEventArgs e)
    {
        // One category a line.
        var lines = PasteBox.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // Blank lines are dropped by the split, and the rest are trimmed and de-duplicated in
        // CreateCategories.
        CreateCategories(lines, "pasted");
        // The box is cleared and the panel closed whatever CreateCategories reported.
        PasteBox.Clear();
        PastePanel.Visibility = Visibility.Collapsed;
    }

    private void ImportCategories(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Pick a list of categories",
            Filter = "Spreadsheets and CSV|*.csv;*.txt;*.xlsx|All files|*.*"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Only .csv and .txt go to the CSV reader. Every other extension, not just .xlsx, goes
            // to the Excel reader.
            var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
            var rows = extension is ".csv" or ".txt"
                ? ProductImportService.ReadCsv(dialog.FileName)
                : ProductImportService.ReadExcel(dialog.FileName);
            // Compared lower-cased against the first row's first cell only.
            var headings = new[] { "category", "categories", "name", "shelf" };
            var names = new List<string>();
            // Only the first cell of each row is used, and empty rows and blank first cells are
            // skipped.
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row.Length == 0) continue;
                var first = row[0].Trim();
                if (first.Length == 0) continue;
                // A heading on the first row is not a category.
                if (i == 0 && headings.Contains(first.ToLowerInvariant())) continue;
                names.Add(first);
            }
            // The summary quotes the file name, not the full path.
            CreateCategories(names, Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex)
        {
            // A failure in either reader or in CreateCategories lands here and is shown with its
            // message.
            Say(CategorySaidBox, CategorySaidText, "Could not read that file. " + ex.Message, ok: false);
        }
    }

    /// <summary>
    /// Creates each distinct non-blank name once, then works out how many were new from the
    /// category count before and after.
    /// </summary>
    private void CreateCategories(IEnumerable<string> names, string source)
    {
        var products = new ProductRepository(App.Db);
        int before = products.ListCategories().Count;
        // Case-insensitive, so "Rice" and "rice" in one batch create only one category.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int tried = 0;
        foreach (var raw in names)
        {
            var name = raw.Trim();
            // Blank names and repeats within this batch are skipped before any repository call.
            if (name.Length == 0 || !seen.Add(name)) continue;
            products.CreateCategory(name);
            tried++;
        }
        LoadCategories();

        if (tried == 0)
        {
            Say(CategorySaidBox, CategorySaidText, "Nothing to add.", ok: false);
            return;
        }

        // Names tried minus the growth in the list gives the already-there count. For example, 5
        // tried and the list growing by 3 reads "3 added, 2 already there".
        int added = products.ListCategories().Count - before;
        int already = tried - added;
        var message = $"{added} added from {source}";
        if (already > 0) message += $", {already} already there";
        Say(CategorySaidBox, CategorySaidText, message + ".", ok: true);
    }

    private void ArchiveCategory(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be an int id, and otherwise nothing happens.
        if (sender is not Button { Tag: int id }) return;
        // Archiving, not deleting — a product already filed under it keeps it.
        new ProductRepository(App.Db).ArchiveCategory(id, true);
        LoadCategories();
        Say(CategorySaidBox, CategorySaidText, "Archived. Products already filed under it keep it.", ok: true);
    }

    // ── Features ────────────────────────────────────────────────────────
    private void QuickPicksToggled(object sender, RoutedEventArgs e)
    {
        // Each of these four toggles writes its own flag and ignores events raised during
        // construction.
        if (!_ready) return;
        App.Db.SetFlag("desktop_quick_picks_enabled_v1", QuickPicksBox.IsChecked == true);
    }

    private void QuickAddItemToggled(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        App.Db.SetFlag("desktop_quick_add_item_enabled_v1", QuickAddItemBox.IsChecked == true);
    }

    private void QuickAddCustomerToggled(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        App.Db.SetFlag("desktop_quick_add_customer_enabled_v1", QuickAddCustomerBox.IsChecked == true);
    }

    private void SaveOptionsMenuToggled(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        App.Db.SetFlag("desktop_save_options_menu_enabled_v1", SaveOptionsMenuBox.IsChecked == true);
    }

    // ── Godowns ─────────────────────────────────────────────────────────
    /// <summary>The godowns still in use.</summary>
    private void LoadGodowns()
    {
        var godowns = _godowns.ListActive();
        GodownList.ItemsSource = godowns;
        NoGodownsText.Visibility = godowns.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void GodownToggled(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Shows or hides the management panel along with writing the flag. Refresh has already
        // loaded the list.
        var on = GodownEnabledBox.IsChecked == true;
        App.Db.SetFlag("desktop_godown_enabled_v1", on);
        GodownManagePanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BatchTrackingToggled(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        App.Db.SetFlag("batch_tracking_v1", BatchTrackingBox.IsChecked == true);
    }

    private void AddGodown(object sender, RoutedEventArgs e)
    {
        // An empty name after trimming is refused before anything is created.
        var name = NewGodownBox.Text.Trim();
        if (name.Length == 0)
        {
            Say(GodownSaidBox, GodownSaidText, "Type a name first.", ok: false);
            return;
        }
        _godowns.Create(name);
        NewGodownBox.Clear();
        LoadGodowns();
        Say(GodownSaidBox, GodownSaidText, $"Added {name}.", ok: true);
    }

    private void ArchiveGodown(object sender, RoutedEventArgs e)
    {
        // Same int-Tag rule as ArchiveCategory. The reload uses ListActive, so the archived godown
        // drops out of the list.
        if (sender is not Button { Tag: int id }) return;
        _godowns.Archive(id, true);
        LoadGodowns();
        // Archiving, not deleting.
        Say(GodownSaidBox, GodownSaidText, "Archived. Purchases already put against it keep it.", ok: true);
    }

    // ── Dangerous ───────────────────────────────────────────────────────
    private const string ResetPassword = "RESET_PASSWORD_PLACEHOLDER";

    /// <summary>
    /// Settings ← "Start a fresh shop". Password-gated: it signs this computer out, sets the live
    /// database aside rather than overwriting it, and restarts on the sign-in screen.
    /// </summary>
    private void StartReset(object sender, RoutedEventArgs e)
    {
        // Clears any earlier attempt and its message before showing the password box.
        ResetPasswordBox.Clear();
        ResetSaidText.Visibility = Visibility.Collapsed;
        ResetBox.Visibility = Visibility.Visible;
        ResetStartButton.Visibility = Visibility.Collapsed;
        ResetPasswordBox.Focus();
    }

    private void CancelReset(object sender, RoutedEventArgs e)
    {
        ResetPasswordBox.Clear();
        ResetBox.Visibility = Visibility.Collapsed;
        ResetStartButton.Visibility = Visibility.Visible;
    }

    private void ConfirmReset(object sender, RoutedEventArgs e)
    {
        // A wrong password keeps the box open and selects the text for retyping, and nothing else
        // changes.
        if (ResetPasswordBox.Password != ResetPassword)
        {
            ResetSaidText.Text = "That is not the reset password.";
            ResetSaidText.Visibility = Visibility.Visible;
            ResetPasswordBox.SelectAll();
            ResetPasswordBox.Focus();
            return;
        }

        // Read before anything changes so the warning can quote it, with "record" or "records" to
        // match.
        var count = App.Db.RecordCount();
        var sure = MessageBox.Show(
            $"This erases {count} {(count == 1 ? "record" : "records")} — every bill, product, " +
            $"customer and expense on this computer.\n\n" +
            $"There is no other copy unless you made a backup.\n\nErase everything?",
            "Start again", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        // No, which is also the default button, closes the password box the same way Cancel does.
        if (sure != MessageBoxResult.Yes)
        {
            CancelReset(sender, e);
            return;
        }

        // SignOut works through App.Db, so it has to come before the database is disposed.
        new ActivationService(App.Db).SignOut();
        App.Db.Dispose();

        // When SetAside reports failure, the app shuts down without relaunching, since App.Db is
        // already disposed.
        if (!BackupService.SetAside(AppDatabase.DefaultPath))
        {
            MessageBox.Show(
                "Valvidor could not clear this computer — something else is holding the file open.\n\n" +
                "Nothing has been erased. Close Valvidor, open it again, and try once more.",
                "Could not reset", MessageBoxButton.OK, MessageBoxImage.Warning);
            Application.Current?.Shutdown();
            return;
        }

        MessageBox.Show(
            "Everything on this computer has been erased.\n\n" +
            "Valvidor will open again on the sign-in screen. Sign in and it will start setting " +
            "the shop up from scratch.\n\n" +
            "The old records are kept beside the live file, under today's date, in case this " +
            "was a mistake.",
            "Ready for a fresh start", MessageBoxButton.OK, MessageBoxImage.Information);

        // Relaunch rather than just closing, so it opens on the sign-in screen.
        var exe = Environment.ProcessPath;
        // ProcessPath can be null. Then the app only shuts down and has to be opened by hand.
        if (exe != null)
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        Application.Current?.Shutdown();
    }

    /// <summary>
    /// The cloud card, in whichever of its three states fits: nothing entered, signed in but not
    /// yet connected, or a connection that is live.
    /// </summary>
    private void ShowCloud()
    {
        // The client's connection state and App.Session together pick one of the three states.
        var connected = _cloud.IsConnected;
        var session = App.Session;

        CloudSetupPanel.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        CloudLivePanel.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;

        // When not connected, the setup panel set just above is overridden by the session. It
        // shows only with nobody signed in, and the signed-in panel takes its place otherwise.
        if (!connected)
        {
            // Signed in but not connected: say that, and do not offer the address box.
            CloudSetupPanel.Visibility = session == null ? Visibility.Visible : Visibility.Collapsed;
            CloudSignedInPanel.Visibility = session == null ? Visibility.Collapsed : Visibility.Visible;
            // An address already in the box survives a repaint, and only an empty box gets the
            // default.
            if (string.IsNullOrWhiteSpace(CloudUrlBox.Text))
                CloudUrlBox.Text = "https://shopcloud.example";
            return;
        }

        CloudSignedInPanel.Visibility = Visibility.Collapsed;
        // Three wordings: with no session, the server address. With a session and no stored email,
        // role and shop. With an email, the email leads.
        CloudShopText.Text = session == null
            ? $"Connected to {_cloud.BaseUrl}"
            : string.IsNullOrWhiteSpace(_shopEmail)
                ? $"Connected as {session.Role} at {session.ShopName}"
                : $"Connected as {_shopEmail} · {session.Role} at {session.ShopName}";
        // The disconnect button is offered only when nobody is signed in.
        CloudDisconnectButton.Visibility = session == null ? Visibility.Visible : Visibility.Collapsed;

        // Stored as text. A missing or unparsable value reads as not synced, and a parsed one is
        // converted to local time before formatting.
        var last = App.Db.GetSetting("last_pushed_at_v1");
        CloudLastText.Text = DateTime.TryParse(last, out var at)
            ? $"Last synced {at.ToLocalTime():d MMM yyyy, h:mm tt}."
            : "Not synced yet.";
    }

    private async void ConnectCloud(object sender, RoutedEventArgs e)
    {
        var url = CloudUrlBox.Text.Trim();
        var key = CloudKeyBox.Text.Trim();
        // Both fields are required before any network call.
        if (url.Length == 0 || key.Length == 0)
        {
            Say(CloudSaidBox, CloudSaidText, "Type the server address and your shop key.", ok: false);
            return;
        }

        // Probe first. Saving a wrong key would leave the till signed into a shop it cannot reach,
        // and nothing on screen would say why every sync was failing.
        var (ok, shopName, error) = await _cloud.ProbeAsync(url, key);
        if (!ok)
        {
            Say(CloudSaidBox, CloudSaidText, error ?? "That did not work.", ok: false);
            return;
        }

        // Saved only after the probe succeeds, and the card then repaints to its live state before
        // the first sync.
        _cloud.Connect(url, key);
        ShowCloud();
        // A probe that returns no shop name falls back to "your shop".
        Say(CloudSaidBox, CloudSaidText, $"Connected to {shopName ?? "your shop"}. Syncing from now on.", ok: true);
        await RunSync();
        // Started after the first sync, which it would otherwise hold as busy; the timer was
        // left off at launch while nothing was connected.
        App.Sync.Start();
    }

    private void DisconnectCloud(object sender, RoutedEventArgs e)
    {
        // Clearing the key and repainting returns the card to its setup state, and local records
        // are not touched.
        _cloud.Disconnect();
        CloudKeyBox.Text = string.Empty;
        ShowCloud();
        Say(CloudSaidBox, CloudSaidText, "Disconnected. Everything billed on this computer is still here.", ok: true);
    }

    /// <summary>
    /// Uses the same RunSync as the connect flow, so the same busy handling applies.
    /// </summary>
    private async void SyncCloud(object sender, RoutedEventArgs e) => await RunSync();

    // ── Phones ─────────────────────────────────────────────────────────
    /// <summary>Opens the LAN hub's 5-minute pairing window and tells what to type on the phone.</summary>
    private void PairPhone(object sender, RoutedEventArgs e)
    {
        // Pairing needs a running LAN hub; a null or stopped App.Lan gets the message that this
        // machine is not the one.
        if (App.Lan is not { IsRunning: true } hub)
        {
            Say(PairSaidBox, PairSaidText, "Phones pair with the shop's main computer, not this one.", ok: false);
            return;
        }
        // Each click calls OpenPairing for the code quoted, and the address falls back to words
        // when LocalAddress is null. When NeedsUrlAcl is set, the netsh step is added and the
        // message is shown as a failure, though the code is still given.
        Say(PairSaidBox, PairSaidText,
            $"On the phone, on this Wi-Fi, enter {LanHost.LocalAddress() ?? "this computer's address"}:{LanHost.Port} " +
            $"and the code {hub.OpenPairing()}. The code works for 5 minutes." +
            (hub.NeedsUrlAcl
                ? " Windows does not yet let phones reach this computer: once, as administrator, run " +
                  $"netsh http add urlacl url=http://+:{LanHost.Port}/ user=Everyone and open Valvidor again."
                : ""),
            ok: !hub.NeedsUrlAcl);
    }

    /// <summary>
    /// Runs through App.Sync, so this button cannot start a second sync alongside one that is
    /// already running.
    /// </summary>
    private async Task RunSync()
    {
        // The button is disabled and relabelled for the whole run, then restored before the card
        // is repainted.
        CloudSyncButton.IsEnabled = false;
        CloudSyncButton.Content = "Syncing…";
        // A null outcome is taken to mean App.Sync was already busy and no sync ran for this call.
        var outcome = await App.Sync.ExclusiveAsync(c => c.SyncAsync());
        CloudSyncButton.IsEnabled = true;
        CloudSyncButton.Content = "Sync now";
        ShowCloud();

        if (outcome == null)
        {
            Say(CloudSaidBox, CloudSaidText, "A sync is already running. It will be done in a moment.", ok: true);
            return;
        }
        // On success it reports how many records were pushed and pulled. Otherwise it shows the
        // error, or a plain failure line when there is none.
        Say(CloudSaidBox, CloudSaidText,
            outcome.Ok ? $"Synced. {outcome.Pushed} sent, {outcome.Pulled} received." : (outcome.Error ?? "Sync failed."),
            ok: outcome.Ok);
    }

    private async void BackupToCloud(object sender, RoutedEventArgs e)
    {
        // The fallback (false, null) is passed as the busy result, so a failure with no error text
        // is read as busy rather than failed.
        var (ok, err) = await App.Sync.ExclusiveAsync(c => c.UploadBackupAsync(), (false, (string?)null));
        // Repaints the backup cards whatever the result.
        ShowLastBackup();
        if (!ok && err == null)
        {
            Say(CloudSaidBox, CloudSaidText, "A sync is running. Try the backup again in a moment.", ok: true);
            return;
        }
        Say(CloudSaidBox, CloudSaidText,
            ok ? "A copy of the whole shop is now on our servers." : (err ?? "That backup did not go up."),
            ok: ok);
    }

    // ── More than one firm, one account ────────────────────────────────

    /// <summary>Set while Refresh() is writing the firm list into the box, so opening Settings
    /// cannot itself switch the firm the PC is working in.</summary>
    private bool _fillingBillingAs;

    /// <summary>
    /// Switch the firm this PC is working in, and rebuild every screen on the firm just chosen.
    /// </summary>
    private void BillingAsChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while Refresh fills the box, or when the selection is not a Store.
        if (_fillingBillingAs || BillingAsBox.SelectedItem is not Store chosen) return;
        // The choice is stored first, then the main window, if this view sits in one, rebuilds its
        // screens.
        new StoreRepository(App.Db).Choose(chosen.SyncId);
        (Window.GetWindow(this) as MainWindow)?.RefreshAll();
    }

    /// <summary>The account's firms.</summary>
    private void OpenFirms(object sender, RoutedEventArgs e)
        => new FirmsWindow { Owner = Window.GetWindow(this) }.ShowDialog();

    /// <summary>The staff of the firm on this PC.</summary>
    private void OpenStaff(object sender, RoutedEventArgs e)
        => new StaffWindow { Owner = Window.GetWindow(this) }.ShowDialog();

    /// <summary>
    /// Paints a card's message strip: the GoodSoft background with Good text on success, StampSoft
    /// with Stamp otherwise, then makes the strip visible. FindResource throws when a key cannot be
    /// found.
    /// </summary>
    private void Say(Border box, TextBlock text, string message, bool ok)
    {
        box.Background = (Brush)FindResource(ok ? "GoodSoft" : "StampSoft");
        text.Foreground = (Brush)FindResource(ok ? "Good" : "Stamp");
        text.Text = message;
        box.Visibility = Visibility.Visible;
    }
}
