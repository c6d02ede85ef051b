/*
 * Lists customers and suppliers with their balances and keeps one side form for adding, editing,
 * archiving and taking payments. Refresh reloads every party into _all and redraws the grid. Draw
 * then filters and sorts that list locally, without going back to the repository. Picking a row
 * runs Choose, which fills the form and loads that person's open bills. _editing decides whether
 * SavePerson updates an existing party or creates a new one. Every action first hides the message
 * banner, then uses Say to report the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxroVio.Data;
using IxroVio.Models;

namespace IxroVio.Views;

/// <summary>
/// Customers and Suppliers. Who owes the shop, who the shop owes, and the screen to take the
/// money.
/// </summary>
public partial class CustomersView : UserControl, IRefreshable
{
    readonly PartyRepository _parties = new(App.Db);
    /// <summary>
    /// Snapshot from the last Refresh. Draw, Choose and the duplicate-phone check all read it, so
    /// they see data only as fresh as that call.
    /// </summary>
    List<PartyWithBalance> _all = new();
    PartyWithBalance? _chosen;
    /// <summary>
    /// SavePerson updates this id. The phone clash check also uses it to skip the person's own
    /// record.
    /// </summary>
    int? _editing; // null = making a new one

    public CustomersView()
    {
        InitializeComponent();
        Refresh();
        StartNew(this, new RoutedEventArgs()); // a blank form ready to add somebody
    }

    public void Refresh()
    {
        SaveButton.IsEnabled = App.Can("party.manage");
        ArchiveButton.IsEnabled = App.Can("party.manage");

        _all = _parties.WithBalances(true);

        // Only positive balances add to the total, and the count ignores anything under half a
        // paisa. Balances 120, -50 and 0.003 give 120.003 owed across 1 person, shown as "₹120.00
        // ACROSS 1 PERSON".
        var owed = _all.Sum(p => Math.Max(0, p.Balance));
        var owing = _all.Count(p => p.Balance > 0.005);
        OwedText.Text = owing == 0 ? "NOBODY OWES ANYTHING" : $"₹{owed:N2} ACROSS {owing} {(owing == 1 ? "PERSON" : "PEOPLE")}";

        Draw();
        // Re-reads the person from the fresh list, so the form shows the updated balance and
        // bills.
        if (_chosen != null) Choose(_chosen.Party.Id); // keep the person open after a save
    }

    void Draw()
    {
        var filter = FilterBox.Text.Trim();
        // ShowArchived and ShowSuppliers must be exactly true to widen the list, while OnlyOwing
        // narrows it only when true. Parties of kind Both stay visible when suppliers are hidden.
        // The name match ignores case; the phone match is a plain substring. Biggest balance comes
        // first, names break ties, and negative balances sink to the bottom.
        Grid.ItemsSource = _all
            .Where(p => ShowArchived.IsChecked == true || !p.Party.IsArchived)
            .Where(p => ShowSuppliers.IsChecked == true || p.Party.Kind != PartyKind.Supplier)
            .Where(p => OnlyOwing.IsChecked != true || p.Balance > 0.005)
            .Where(p => filter.Length == 0
                     || p.Party.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                     || p.Party.Phone.Contains(filter))
            .OrderByDescending(p => p.Balance) // whoever owes most, first in view
            .ThenBy(p => p.Party.Name)
            .Select(p => new CustomerRow(
                p.Party.IsArchived ? p.Party.Name + "  (archived)" : p.Party.Name,
                p.Party.Kind.ToString(),
                p.Party.Phone,
                p.Balance > 0.005 ? $"₹{p.Balance:N2}" : "settled",
                p.Party.Id, p.Balance))
            .ToList();
    }

    void FilterChanged(object sender, TextChangedEventArgs e) => Draw();
    /// <summary>
    /// Grid can still be null if a checkbox event fires while the XAML is loading.
    /// </summary>
    void FilterToggled(object sender, RoutedEventArgs e) { if (Grid != null) Draw(); }

    void Selected(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection, as StartNew does, yields no row and changes nothing.
        if (Grid.SelectedItem is CustomerRow row) Choose(row.Id);
    }

    void Choose(int partyId)
    {
        // Looks in _all rather than the grid, so a person hidden by the filters can still be
        // opened.
        _chosen = _all.FirstOrDefault(p => p.Party.Id == partyId);
        if (_chosen == null) return;
        var p = _chosen.Party;

        _editing = p.Id;
        FormTitle.Text = p.Name;
        BalanceText.Text = _chosen.Balance > 0.005 ? $"₹{_chosen.Balance:N2}" : "Settled";
        BalanceText.Visibility = Visibility.Visible;
        SaveButton.Content = "Save changes";
        // Archiving stays with those allowed to manage people, as Refresh left it.
        ArchiveButton.Content = p.IsArchived ? "Bring back" : "Archive";
        ArchiveButton.IsEnabled = App.Can("party.manage");

        NameBox.Text = p.Name;
        PhoneBox.Text = p.Phone;
        EmailBox.Text = p.Email;
        AddressBox.Text = p.Address;
        GstinBox.Text = p.Gstin ?? "";
        // A zero opening balance shows blank. Otherwise up to two decimals are kept, so 1250.50
        // shows as "1250.5".
        OpeningBox.Text = p.OpeningBalance != 0 ? Num(p.OpeningBalance) : "";
        // Index mapping must stay in step with the Kind property below.
        KindBox.SelectedIndex = p.Kind switch { PartyKind.Supplier => 1, PartyKind.Both => 2, _ => 0 };

        // The bills behind the balance, so a question about it can be answered on this screen.
        var bills = _parties.OpenBillsOf(partyId);
        // Each line shows what is still unpaid: a total of 1000 with 400 paid shows "₹600.00".
        BillList.ItemsSource = bills.Select(b =>
            new BillRow($"{b.InvoiceNo} · {b.OccurredAt:dd MMM}", $"₹{b.Total - b.PaidAmount:N2}")).ToList();
        BillsEmpty.Visibility = bills.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        Hide();
    }

    void StartNew(object sender, RoutedEventArgs e)
    {
        // With no id, the next save creates a new party.
        _editing = null;
        _chosen = null;
        Grid.SelectedItem = null;

        FormTitle.Text = "Add somebody";
        BalanceText.Visibility = Visibility.Collapsed;
        SaveButton.Content = "Add";
        ArchiveButton.Content = "Archive";
        ArchiveButton.IsEnabled = false;

        // The payment amount is cleared too, so a half-typed figure does not carry over to the
        // next person.
        foreach (var box in new[] { NameBox, PhoneBox, EmailBox, AddressBox, GstinBox, OpeningBox, AmountBox })
            box.Clear();
        KindBox.SelectedIndex = 0;
        BillList.ItemsSource = null;
        BillsEmpty.Visibility = Visibility.Collapsed;
        Hide();
        NameBox.Focus();
    }

    PartyKind Kind => KindBox.SelectedIndex switch { 1 => PartyKind.Supplier, 2 => PartyKind.Both, _ => PartyKind.Customer };

    void SavePerson(object sender, RoutedEventArgs e)
    {
        // Repeats the permission check because a disabled button only guards the screen.
        if (!App.Can("party.manage")) return;
        Hide();

        var name = NameBox.Text.Trim();
        if (name.Length == 0) { Say("They need a name.", ok: false); NameBox.Focus(); return; }

        // One number, one account. Without this, missing a name on a bill means typing a
        // new one and the money quietly splits across two people.
        var phone = PhoneBox.Text.Trim();
        // A blank phone never clashes. For a new person _editing is null, so every party with that
        // number counts.
        if (phone.Length > 0 && _all.FirstOrDefault(p => p.Party.Phone == phone && p.Party.Id != _editing) is { } clash)
        { Say(clash.Party.Name + " is already on that number.", ok: false); return; }

        // Unreadable opening text becomes zero rather than an error.
        var opening = Money(OpeningBox.Text) ?? 0;

        if (_editing is { } id)
        {
            _parties.Update(id, name, Kind, phone, EmailBox.Text, AddressBox.Text, GstinBox.Text, opening);
            Refresh();
            Say("Saved.", ok: true);
        }
        else
        {
            // Refresh must come before Choose so the new id is already in _all.
            var newId = _parties.Create(name, Kind, phone, EmailBox.Text, AddressBox.Text, GstinBox.Text, opening);
            Refresh();
            Choose(newId);
            Say("Added.", ok: true);
        }
    }

    void ToggleArchived(object sender, RoutedEventArgs e)
    {
        if (!App.Can("party.manage")) return;
        Hide();
        if (_chosen == null) return;
        var bringingBack = _chosen.Party.IsArchived;
        // Returns a message on failure; nothing is reloaded in that case.
        var err = _parties.SetArchived(_chosen.Party.Id, !bringingBack);
        if (err != null) { Say(err, ok: false); return; }
        Refresh();
        // After archiving or restoring, the form returns to a blank new entry.
        StartNew(sender, e);
    }

    void Receive(object sender, RoutedEventArgs e)
    {
        // Taking money needs its own permission, separate from managing people.
        if (!App.Can("khata.manage")) return;
        Hide();
        if (_chosen == null) { Say("Pick somebody on the left first.", ok: false); return; }

        var amount = Money(AmountBox.Text);
        // Unparseable, zero and negative amounts are all refused here.
        if (amount is null or <= 0) { Say("Type how much they handed over.", ok: false); AmountBox.Focus(); return; }

        // Any index other than 1 to 3 is treated as cash.
        var mode = ModeBox.SelectedIndex switch
        {
            1 => PaymentMode.Upi,
            2 => PaymentMode.Card,
            3 => PaymentMode.Bank,
            _ => PaymentMode.Cash,
        };

        // Whatever is left over is handed back, and said plainly.
        var change = _parties.ReceivePayment(_chosen.Party.Id, amount.Value, mode);
        AmountBox.Clear();
        Refresh();
        // Change above half a paisa is shown in the warning colours, since it needs action at the
        // counter.
        Say(change > 0.005 ? $"Give ₹{change:N2} back — that is more than was owed." : "Taken.",
            ok: change <= 0.005);
    }

    static double? Money(string text)
    {
        // Everything except digits, dots and a minus sign is dropped, so "₹1,250.50" reads as
        // 1250.5 and an opening balance of "-500" stays -500; a payment of "-5" is refused.
        var digits = new string(text.Where(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
        // Text with two dots or a minus in the middle, such as "12-3", fails to parse and gives
        // null, as does empty text.
        return double.TryParse(digits, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    static string Num(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    void Say(string message, bool ok = false)
    {
        // The brushes come from resources; FindResource throws if a key is missing.
        SaidBox.Background = (Brush)FindResource(ok ? "GoodSoft" : "StampSoft");
        SaidText.Foreground = (Brush)FindResource(ok ? "Good" : "Stamp");
        SaidText.Text = message;
        SaidBox.Visibility = Visibility.Visible;
    }
    void Hide() => SaidBox.Visibility = Visibility.Collapsed;
}
