/*
 * Lists the godowns, starts on the preselected one or else the first, and on OK hands back
 * whichever one is selected.
 */
using System.Windows;
using IxroVio.Models;

namespace IxroVio.Views;

// Ask which godown to take stock from.
public partial class PickGodownWindow : Window
{
    public Godown? Chosen { get; private set; }

    public PickGodownWindow(IReadOnlyList<Godown> godowns, Godown? preselected)
    {
        InitializeComponent();
        GodownBox.ItemsSource   = godowns;
        GodownBox.SelectedItem  = preselected ?? godowns.FirstOrDefault();
    }

    private void Ok(object sender, RoutedEventArgs e)
    {
        // With an empty list nothing is selected, so Chosen stays null even though the dialog
        // still returns true.
        Chosen = GodownBox.SelectedItem as Godown;
        DialogResult = true;
        Close();
    }

    private void Cancel(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
