using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxroVio.Data;
using IxroVio.Models;

namespace IxroVio.Views;

/// <summary>One line on a bill — a product, a unit it is measured in, how much,
/// at what price, less what discount.</summary>
public sealed class BillLine : INotifyPropertyChanged
{
    /// <summary>
    /// Shared by every line, so switching it changes the tax on all lines turned into drafts
    /// afterwards.
    /// </summary>
    public static bool ChargesTax { get; set; } = true;

    private double _qty = 1, _rate, _discount;

    public BillLine(Product product, Unit unit)
    {
        Product = product;
        Unit = unit;
        // A new line starts at the product's sale price and a quantity of one.
        _rate = product.SalePrice;
    }

    public Product Product { get; }
    public Unit Unit { get; }
    public string Name => Product.Name;
    public string Icon => Glyphs.Drawable(Product.IconEmoji);
    public string UnitCode => Unit.Code.ToUpperInvariant();

    public double Qty
    {
        get => _qty;
        set
        {
            // Zero or negative quantities become 1, never 0, so a line always sells something.
            _qty = value <= 0 ? 1 : value;
            // Lowering the quantity shrinks the subtotal, so a discount set earlier may now be too
            // large and has to be clamped again.
            DiscountAmount = _discount;               // re-clamp against the new total
            Changed(nameof(Qty));
            Changed(nameof(LineTotal));
            Changed(nameof(QtyText));
            Changed(nameof(LineTotalText));
        }
    }

    public double Rate
    {
        get => _rate;
        set
        {
            _rate = value < 0 ? 0 : value;
            DiscountAmount = _discount;               // re-clamp against the new total
            Changed(nameof(Rate));
            Changed(nameof(LineTotal));
            Changed(nameof(LineTotalText));
        }
    }

    public double DiscountAmount
    {
        get => _discount;
        set
        {
            // The clamp uses the current quantity and rate: 2 × 50 gives a cap of 100, so a
            // discount of 150 is stored as 100.
            var sub = Qty * Rate;
            _discount = value < 0 ? 0 : value > sub ? sub : value;    // between zero and the line's subtotal
            Changed(nameof(DiscountAmount));
            Changed(nameof(LineTotal));
            Changed(nameof(LineTotalText));
        }
    }

    public double LineTotal => Math.Round(Qty * Rate - DiscountAmount, 2);
    public string QtyText => $"{Qty:0.##} {Unit.Code}";
    public string LineTotalText => $"₹{LineTotal:0.##}";

    /// Which batch this line takes from — stays on the row, not on the bill.
    private int? _batchId;
    public int? BatchId { get => _batchId; set { _batchId = value; Changed(nameof(BatchId)); Changed(nameof(BatchText)); } }

    private string _batchLabel = "";
    public string BatchLabel { get => _batchLabel; set { _batchLabel = value; Changed(nameof(BatchText)); } }
    /// <summary>
    /// With no batch chosen, the line takes from the oldest batch first.
    /// </summary>
    public string BatchText => BatchId is not null ? (_batchLabel.Length > 0 ? _batchLabel : "Chosen") : "Oldest first";

    /// The price the line is going for, without the rupee sign. Settable, so a
    /// price can be typed into it; everything but digits and dots is dropped, and
    /// text with no digits at all sets the price to zero.
    public string RateText
    {
        get => $"{Rate:0.##}";
        set
        {
            // "1,234.50" is kept as "1234.50" and parses. "12.3.4" still has digits but fails to
            // parse, so the price stays as it was.
            var digits = new string((value ?? "").Where(c => char.IsDigit(c) || c == '.').ToArray());
            if (double.TryParse(digits, NumberStyles.Any, CultureInfo.InvariantCulture, out var r))
                Rate = r;
            else if (digits.Length == 0)
                Rate = 0;
            // This is raised even when nothing changed, so a rejected entry still refreshes the
            // total on screen.
            Changed(nameof(LineTotalText));
        }
    }
    private bool _rateCanChange = true;
    public bool RateCanChange { get => _rateCanChange; set { _rateCanChange = value; Changed(nameof(RateCanChange)); Changed(nameof(RateHint)); Changed(nameof(RatePencil)); } }
    public string RateHint => RateCanChange ? "Change what this one is going for" : "This shop sells at the item's own price. Settings can change that.";
    public Visibility RatePencil => RateCanChange ? Visibility.Visible : Visibility.Collapsed;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>A tax rate the line was billed at. Null means the rate is taken
    /// from the shop's tax setting and the product's own rate.</summary>
    public double? TaxRatePctAsBilled { get; init; }

    public IxroVio.Models.DraftLine ToDraft()
    {
        var d = new DraftLine { Product = Product, Unit = Unit, Qty = Qty, Rate = Rate,
            DiscountAmount = DiscountAmount, BatchId = BatchId, BatchLabel = BatchLabel };
        // A rate fixed at billing time wins. Otherwise tax applies only when the shop flag and
        // ChargesTax are both on, and then uses the product's rate.
        d.TaxRatePct = TaxRatePctAsBilled
            ?? ((App.Db.GetFlag("tax_on_v1", false) && ChargesTax) ? Product.TaxRatePct : 0);
        d.TaxMode = TaxModeExtensions.FromName(App.Db.GetSetting("tax_mode_v1"));
        return d;
    }

    /// Whether the counter shows a batch row at all.
    private bool _batchTrackingOn;
    public bool BatchTrackingOn { get => _batchTrackingOn; set { _batchTrackingOn = value; Changed(nameof(BatchTrackingOn)); Changed(nameof(BatchVisibility)); } }
    public Visibility BatchVisibility => BatchTrackingOn ? Visibility.Visible : Visibility.Collapsed;

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
