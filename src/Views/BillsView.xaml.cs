/*
 * Shows the bills of the chosen period in a list and a preview of the picked one, and runs
 * reprint, PDF, WhatsApp, correct and cancel actions on it. Refresh loads the period into _bills
 * and then calls Show, which sets _chosen and the slip and turns the buttons on or off through
 * Allow. Every action reads _chosen or _bills as the last Refresh or Show left them. Say and Hide
 * share one message box, and most actions hide it first so an old message does not stay on screen.
 */
using System.Windows;
using System.Windows.Controls;
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services.Printing;
using Brushes = System.Windows.Media.Brushes;

namespace IxroVio.Views;

/// <summary>
/// Past bills. Pick one and print it again, save it, or send it. The bill
/// prints on a roll of paper the width of the till's printer.
/// </summary>
public partial class BillsView : UserControl, IRefreshable
{
    /// <summary>
    /// _bills holds the whole period as last loaded and is what both Show and the save-all action
    /// work from. _chosen is the bill in the preview, or null.
    /// </summary>
    readonly SaleRepository _sales = new(App.Db, null);
    readonly PartyRepository _parties = new(App.Db);
    List<Sale> _bills = new();
    Sale? _chosen;

    public BillsView()
    {
        InitializeComponent();
        // Fills the list as soon as the controls exist, so the view never opens empty.
        Refresh();
    }

    public void Refresh()
    {
        if (Grid is null)
            return;  // called while the window is still being built

        var (from, to) = Range();
        var stores = new StoreRepository(App.Db);
        // With only one store, null goes in place of the current store.
        _bills = _sales.Between(from, to,
            stores.HasMoreThanOne() ? stores.Current() : null);
        var names = _parties.All(true).ToDictionary(p => p.Id, p => p.Name);

        // Only confirmed bills count toward the total. Anything else is reported as cancelled, by
        // difference: 5 bills with 4 confirmed worth 800 read "4 BILLS · ₹800.00 · 1 CANCELLED".
        var confirmed = _bills.Where(b => b.Status == DocStatus.Confirmed).ToList();
        AllPdfButton.IsEnabled = confirmed.Count > 0;
        SummaryText.Text = confirmed.Count == 0
            ? "NO BILLS IN THIS PERIOD"
            : $"{confirmed.Count} {(confirmed.Count == 1 ? "BILL" : "BILLS")} · " +
              $"₹{confirmed.Sum(b => b.Total):N2}" +
              (_bills.Count > confirmed.Count ? $" · {_bills.Count - confirmed.Count} CANCELLED" : "");

        Grid.ItemsSource = _bills.Select(b => new PastBillRow(
            InvoiceNo: b.DisplayNo,
            When: b.OccurredAt.ToString("dd MMM, h:mm tt"),
            Customer: b.PartyId is int party && names.TryGetValue(party, out var name) ? name : "—",
            Total: $"₹{b.Total:N2}",
            Standing: Standing(b),
            Id: b.Id)).ToList();

        // Picks the same bill again in the new list, so the preview survives a reload or a cancel.
        // If that bill has fallen out of the period, the panel goes back to its empty prompt.
        Show(_chosen?.Id);
    }

    /// <summary>
    /// Cancelled is checked first, so a cancelled bill never shows as owing. A due amount at or
    /// below 0.004 counts as paid, so a rounding remainder of 0.003 reads "Paid", while 12.5 reads
    /// "₹12.50 on credit".
    /// </summary>
    static string Standing(Sale bill) =>
        bill.Status == DocStatus.Cancelled ? "Cancelled"
        : bill.Due > 0.004 ? $"₹{bill.Due:N2} on credit"
        : "Paid";

    (DateTime From, DateTime To) Range()
    {
        var now = DateTime.Now;
        // The week runs from midnight six days back up to the coming midnight. On 10 Mar at 3 pm
        // that is 4 Mar 00:00 up to 11 Mar 00:00, seven whole days including today.
        return Week.IsChecked == true ? (now.Date.AddDays(-6), now.Date.AddDays(1))
            : Month.IsChecked == true ? ReportRepository.Month(now)
            : ReportRepository.Day(now);
    }

    void RangeChanged(object sender, RoutedEventArgs e) => Refresh();

    void Selected(object sender, SelectionChangedEventArgs e)
    {
        if (Grid.SelectedItem is PastBillRow row)
            Show(row.Id);
    }

    void Show(int? saleId)
    {
        Hide();
        // A null id, or one not in the current list, leaves _chosen null.
        _chosen = _bills.FirstOrDefault(b => b.Id == saleId);
        if (_chosen is null)
        {
            ChosenText.Text = "PICK A BILL ON THE LEFT";
            SlipText.Text = string.Empty;
            Allow(false);
            return;
        }

        var cancelled = _chosen.Status == DocStatus.Cancelled;
        var pending = _chosen.NumberPending;
        ChosenText.Text = cancelled ? $"{_chosen.DisplayNo} — CANCELLED" : _chosen.DisplayNo;
        // Falls back to 58 mm when the width setting is missing or not a number.
        var paperWidth = int.TryParse(App.Db.GetSetting("printer_width_v1"), out var w) ? w : 58;

        // A bill with no number cannot be printed or sent yet — nothing has
        // handed it one, and it must not wear a placeholder on paper. The
        // desk is told why, not shown an empty slip.
        var document = pending ? null
            : BillDocument.Load(App.Db, _chosen.Id,
                App.Db.GetSetting("bill_footer_line_v1") ?? string.Empty);
        SlipText.Text = pending
            ? "This bill has no number yet.\r\n\r\nIt gets one from the server at the next sync, and can be printed or sent then."
            : document is null ? string.Empty
            : ThermalPrinter.Preview(document, ThermalPrinter.Columns(paperWidth));
        // Printing, saving and sending need a bill that is neither cancelled nor waiting for its
        // number. Cancel and correct only need it not to be cancelled, so a bill still waiting for
        // its number can still be undone.
        Allow(!cancelled && !pending, !cancelled);
    }

    /// <summary>
    /// cancellable defaults to false, so Allow(false) turns every button off. Cancel and correct
    /// also need the bill.cancel permission.
    /// </summary>
    void Allow(bool on, bool cancellable = false)
    {
        PrintButton.IsEnabled = on;
        CancelButton.IsEnabled = cancellable && App.Can("bill.cancel");
        CorrectButton.IsEnabled = cancellable && App.Can("bill.cancel");
        PdfButton.IsEnabled = on;
        WhatsAppButton.IsEnabled = on;
    }

    void Reprint(object sender, RoutedEventArgs e)
    {
        Hide();
        if (_chosen is null)
            return;
        // Settings are read on each click, so a printer chosen in Settings counts without
        // reopening this view.
        var printer = App.Db.GetSetting("desktop_printer_name_v1") ?? string.Empty;
        if (printer.Length == 0)
        {
            Say("No printer is set up yet — choose one under Settings.");
            return;
        }
        var paperWidth = int.TryParse(App.Db.GetSetting("printer_width_v1"), out var w) ? w : 58;
        var document = BillDocument.Load(App.Db, _chosen.Id,
            App.Db.GetSetting("bill_footer_line_v1") ?? string.Empty);
        if (document is null)
        {
            Say("That bill could not be read back.");
            return;
        }
        // Print hands back an error text, or null when it worked.
        if (ThermalPrinter.Print(printer, document, paperWidth) is { } error)
            Say("The printer said: " + error);
    }

    /// <summary>
    /// Reloads the bill from the database on every call, so the current footer setting is always
    /// used.
    /// </summary>
    BillDocument? Document() => _chosen is null ? null : BillDocument.Load(App.Db, _chosen.Id,
        App.Db.GetSetting("bill_footer_line_v1") ?? string.Empty);

    void SavePdf(object sender, RoutedEventArgs e)
    {
        Hide();
        var document = Document();
        if (document is null)
            return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = IxroVio.Services.Printing.PdfBillService.SuggestedName(document),
            Filter = "PDF (*.pdf)|*.pdf",
            Title = "Where should the bill go?",
        };
        if (dialog.ShowDialog() != true)
            return;
        if (IxroVio.Services.Printing.PdfBillService.Save(document, dialog.FileName) is { } error)
        {
            Say("Could not write that: " + error);
            return;
        }
        // Opens the new file in whatever the system uses for PDFs. If that fails, the path is
        // shown instead, because the file was already written.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true }); }
        catch (Exception ex) { App.Log("Opening a saved bill", ex); Say("Saved to " + dialog.FileName); }
    }

    void SaveAllPdf(object sender, RoutedEventArgs e)
    {
        Hide();
        // Bills still waiting for a number are left out, and the rest are sorted oldest first.
        // That order sets the file's page order and the first-to-last dates in the suggested name.
        var confirmed = _bills.Where(b => b.Status == DocStatus.Confirmed && !b.NumberPending)
                              .OrderBy(b => b.OccurredAt).ToList();
        var waiting = _bills.Count(b => b.Status == DocStatus.Confirmed && b.NumberPending);
        if (confirmed.Count == 0)
        {
            Say(waiting > 0 ? "Every bill in this period is still waiting for its number."
                            : "There are no bills in this period.");
            return;
        }
        var footer = App.Db.GetSetting("bill_footer_line_v1") ?? string.Empty;
        // Bills that fail to load drop out here. The file still gets written if at least one bill
        // loads.
        var documents = confirmed.Select(b => BillDocument.Load(App.Db, b.Id, footer)!)
                                 .Where(d => d is not null).ToList();
        if (documents.Count == 0)
        {
            Say("Those bills could not be read back.");
            return;
        }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"valvidor-bills-{confirmed[0].OccurredAt:yyyy-MM-dd}-to-{confirmed[^1].OccurredAt:yyyy-MM-dd}.pdf",
            Filter = "PDF (*.pdf)|*.pdf",
            Title = $"Where should these {documents.Count} bills go?",
        };
        if (dialog.ShowDialog() != true)
            return;
        if (IxroVio.Services.Printing.PdfBillService.Save(documents, dialog.FileName) is { } error)
        {
            Say("Could not write that: " + error);
            return;
        }
        // This note comes only after a successful save, so it reports what the finished file
        // leaves out.
        if (waiting > 0)
            Say($"{waiting} {(waiting == 1 ? "bill has" : "bills have")} no number yet and " +
                "were left out.");
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true }); }
        catch (Exception ex) { App.Log("Opening a saved run of bills", ex); Say("Saved to " + dialog.FileName); }
    }

    void SendOnWhatsApp(object sender, RoutedEventArgs e)
    {
        Hide();
        var document = Document();
        if (document is null)
            return;
        // WhatsApp takes the number the bill was saved to the customer with;
        // without one, its own picker opens for the person to choose.
        var phone = _chosen?.PartyId is int party ? _parties.ById(party)?.Phone ?? "" : "";
        // Only the digits are kept, so "98765 43210" becomes 9876543210. A ten-digit result gets
        // 91 in front, giving 919876543210.
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        // A bare 10-digit number is an Indian mobile.
        if (digits.Length == 10)
            digits = "91" + digits;
        var text = System.Web.HttpUtility.UrlEncode(IxroVio.Services.Printing.PdfBillService.Message(document));
        // Eleven or more digits go straight into the link. Anything shorter opens WhatsApp with
        // the message but no chat, so the person picks the customer there.
        var url = digits.Length >= 11 ? "https://wa.me/" + digits + "?text=" + text
                                      : "https://wa.me/?text=" + text;
        try
        {
            // The note about the missing number comes only after WhatsApp has been asked to open,
            // so a failed start shows its own message instead.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            if (digits.Length < 11)
                Say("This bill has no phone number, so pick the customer in WhatsApp.");
        }
        catch (Exception ex) { App.Log("Opening WhatsApp", ex); Say("Could not open WhatsApp."); }
    }

    void CorrectBill(object sender, RoutedEventArgs e)
    {
        Hide();
        if (_chosen is null)
            return;
        // With no clearance the click does nothing, with no message shown.
        if (!App.Can("bill.cancel"))
        {
            // Correcting a bill is a fix to a sale that has gone wrong, so it
            // carries the same clearance as cancelling it outright.
            return;
        }
        if (MessageBox.Show(
            $"Correct bill {_chosen.DisplayNo} for ₹{_chosen.Total:N2}?{System.Environment.NewLine}{System.Environment.NewLine}" +
            $"It opens on the counter with its lines already on it. The bill keeps this number and this date; " +
            $"the items, the discount, the customer and how it was paid can all be changed, and the stock moves with them.{System.Environment.NewLine}{System.Environment.NewLine}" +
            "Nothing is written over until you press Save there.",
            "Correct this bill", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        // The correction itself lives on the counter screen, which holds the
        // cart.
        if (Window.GetWindow(this) is MainWindow main
            && main.CorrectBill(_chosen.Id) is { } error)
            MessageBox.Show(error, "Correct this bill", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    void CancelBill(object sender, RoutedEventArgs e)
    {
        // Unlike the other actions, this one does not hide an earlier message first.
        if (_chosen is null)
            return;
        if (!App.Can("bill.cancel"))
        {
            // Cancelling a bill unwinds the sale and puts the stock it took
            // back on the shelf, so it needs that clearance.
            return;
        }
        if (MessageBox.Show(
            $"Cancel bill {_chosen.DisplayNo} for ₹{_chosen.Total:N2}?{System.Environment.NewLine}{System.Environment.NewLine}" +
            "The bill stays in the books marked cancelled, and the stock it took goes back on the shelf. Anything owed on it comes off the customer's credit.",
            "Cancel this bill", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;
        _sales.Cancel(_chosen.Id);
        // The refresh reloads the period and picks the same bill again, now cancelled, so Show
        // turns off every action on it.
        Refresh();
    }

    void Say(string message)
    {
        SaidText.Text = message;
        // The message stays up until the next action that calls Hide, or the next Say.
        SaidBox.Visibility = Visibility.Visible;
    }

    void Hide() => SaidBox.Visibility = Visibility.Collapsed;
}

/// <summary>One line in the list of past bills.</summary>
public sealed record PastBillRow(string InvoiceNo, string When, string Customer, string Total, string Standing, int Id);
