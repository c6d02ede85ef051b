using System;
using System.ComponentModel;
using IxroVio.Data;

namespace IxroVio.Views;

/// <summary>
/// The words a returns screen is made of. The sales return and the purchase
/// return are the same screen with different words.
/// </summary>
/// <param name="Placeholder">The box's prompt when nothing is picked.</param>
/// <param name="Pick">What the pick column is called.</param>
/// <param name="Went">What the quantity column is called.</param>
/// <param name="LinesHeader">What the lines are called.</param>
/// <param name="ValueLabel">What the total is counted in.</param>
/// <param name="Save">The save button's text.</param>
/// <param name="RestockColumn">What the restock column is called.</param>
/// <param name="Reasons">The offered reasons.</param>
/// <param name="ScrapReasons">The reasons that mean the goods are not going back.</param>
/// <param name="SettleLabel">The label for the settlement method pickers.</param>
/// <param name="Settlements">The settlement methods and the words each gets.</param>
/// <param name="UnpaidNote">What a still-unpaid invoice leaves to settle.</param>
/// <param name="Footer">Whose return this is.</param>
internal sealed record ReturnWords(
    string Title, string Placeholder, string Pick, string Went,
    string LinesHeader, string ValueLabel, string Save, string RestockColumn,
    string[] Reasons, string[] ScrapReasons,
    string SettleLabel, (ReturnSettlement Settlement, string Label, string Note)[] Settlements,
    string UnpaidNote, string Footer);

/// <summary>
/// One line of an invoice that can come back on a return.
/// </summary>
internal sealed class ReturnDraft : INotifyPropertyChanged
{
    /// <summary>The product the line is for.</summary>
    public required int? ProductId { get; init; }

    public required string Name { get; init; }
    /// <summary>
    /// The tax share divides by Went; when Went is zero or less, Tax is zero instead of a division
    /// by zero.
    /// </summary>
    public required double Went { get; init; }
    public required double Rate { get; init; }

    /// <summary>Already returned, off an earlier return.</summary>
    public required double AlreadyBack { get; init; }

    /// <summary>The original line's tax, for the share that comes back.</summary>
    public required double TaxAmount { get; init; }

    /// <summary>The batch and godown to put it back in.</summary>
    public required int? BatchId { get; init; }

    /// <summary>
    /// Kept with BatchId so a restocked line goes back to the same place it came from.
    /// </summary>
    public required int? GodownId { get; init; }

    /// <summary>What could still come back, off the invoice's books.</summary>
    public double Available => Math.Max(0, Went - AlreadyBack);

    private double _coming;

    /// <summary>Coming back — clamped between nothing and what is left to
    /// return.</summary>
    public double Coming
    {
        get => _coming;
        set
        {
            // Clamped against Available on every set, so a line never returns more than was sold
            // less what earlier returns took back; negative entries become nothing. Example: Went
            // 10, AlreadyBack 4, an entry of 9 becomes 6.
            var v = Math.Clamp(value, 0, Available);
            // Changes under a ten-thousandth are dropped, so a value bound back from the screen
            // does not raise another change for the same quantity.
            if (Math.Abs(v - _coming) < 0.0001) return;
            _coming = v;
            Changed(nameof(Coming));
        }
    }

    private string _reason = string.Empty;

    /// <summary>Why this line comes back.</summary>
    public string Reason
    {
        get => _reason;
        set
        {
            if (_reason == value) return;
            // A null reason is stored as empty; the check above compares before this, so a null
            // set on an empty reason still raises a change.
            _reason = value ?? string.Empty;
            Changed(nameof(Reason));
        }
    }

    /// <summary>Whether the goods go back on the shelf. On by default.</summary>
    private bool _restock = true;
    public bool Restock
    {
        get => _restock;
        set
        {
            if (_restock == value) return;
            _restock = value;
            Changed(nameof(Restock));
        }
    }

    /// <summary>This line, coming back, counted at the rate it was sold.</summary>
    public double Total => Coming * Rate;

    /// <summary>The share of the invoice's own tax that comes back with it.</summary>
    public double Tax => Went <= 0 ? 0 : TaxAmount * (Coming / Went);

    public string WentText => $"{Went:0.###}";
    /// <summary>
    /// Shows a dash rather than zero when nothing has come back earlier.
    /// </summary>
    public string BackText => AlreadyBack > 0 ? $"{AlreadyBack:0.###}" : "—";
    public string RateText => $"₹{Rate:N2}";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Only the changed property is raised, so Total, Tax and Available are not announced when
    /// Coming changes.
    /// </summary>
    private void Changed(string what)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(what));
}
