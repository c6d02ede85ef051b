/*
 * Wraps a product and unit as an editable purchase line for WPF binding. Its setters clamp input
 * and raise change notifications, including for the computed total, and ToLine converts the line
 * into a PurchaseLine. SupplierMatch holds display strings alongside the matched Party.
 */
using System;
using System.ComponentModel;
using IxroVio.Data;
using IxroVio.Models;

namespace IxroVio.Views
{
    /// <summary>Observable purchase line for WPF binding (qty/rate changes refresh the total).</summary>
    public sealed class StockInLine : INotifyPropertyChanged
    {
        double _qty;
        double _rate;
        double _taxRatePct;
        string _batchNo = "";

        /// <summary>A new line comes in at what was paid last time and at the product's GST.</summary>
        public StockInLine(Product product, Unit unit)
        {
            Product = product;
            Unit = unit;
            _rate = product.PurchasePrice;
            _taxRatePct = product.TaxRatePct;
        }

        public Product Product { get; }
        public Unit Unit { get; }
        public string Name => Product.Name;
        public string Icon => Glyphs.Drawable(Product.IconEmoji);
        public string UnitCode => Unit.Code.ToUpperInvariant();

        public double Qty
        {
            get => _qty;
            // A zero or negative quantity becomes 1, so a line never has zero quantity. LineTotal
            // is also notified because it is computed, not stored.
            set { _qty = value <= 0 ? 1 : value; Changed(nameof(Qty)); Changed(nameof(LineTotal)); }
        }

        public double Rate
        {
            get => _rate;
            // A negative rate is clamped to 0.
            set { _rate = value < 0 ? 0 : value; Changed(nameof(Rate)); Changed(nameof(LineTotal)); }
        }

        /// <summary>
        /// For example, a quantity of 2.5 at a rate of 10.333 gives 25.8325, which rounds to 25.83;
        /// tax is not included.
        /// </summary>
        public double LineTotal => Math.Round(Qty * Rate, 2);

        public double TaxRatePct
        {
            get => _taxRatePct;
            // The rate is clamped to the range 0 to 100, so 120 becomes 100; LineTotal is not
            // notified because the total excludes tax.
            set { _taxRatePct = value < 0 ? 0 : value > 100 ? 100 : value; Changed(nameof(TaxRatePct)); }
        }

        DateTime? _expiry;
        // batch expiry (nullable); an import that sets it redraws the cell
        public DateTime? Expiry { get => _expiry; set { _expiry = value; Changed(nameof(ExpiryText)); } }
        public string ExpiryText
        {
            get => Expiry == null ? "" : Expiry.Value.ToString("dd/MM/yyyy");
            set
            {
                var s = (value ?? "").Trim();
                // Blank text clears the expiry.
                if (s.Length == 0) { Expiry = null; Changed(nameof(ExpiryText)); return; }
                string[] fmts = { "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy", "dd/MM/yy", "d/M/yy", "yyyy-MM-dd", "MM/yyyy", "MMM yyyy" };
                // A month-and-year entry parses to day 1 of that month. Text that does not parse
                // leaves Expiry unchanged, and the notification below redraws the cell with the
                // old value.
                if (DateTime.TryParseExact(s, fmts, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                    Expiry = d;
                Changed(nameof(ExpiryText));
            }
        }

        public string BatchNo
        {
            get => _batchNo;
            // Null becomes an empty string.
            set { _batchNo = (value ?? "").Trim(); Changed(nameof(BatchNo)); }
        }

        /// <summary>
        /// Tax settings are read from App.Db when the line is converted, and the tax rate is sent
        /// as 0 when the tax_on_v1 flag reads false.
        /// </summary>
        public PurchaseLine ToLine() => new()
        {
            Product = Product, Unit = Unit, Qty = Qty, Rate = Rate,
            BatchNo = BatchNo, ExpiryDate = Expiry,
            TaxRatePct = App.Db.GetFlag("tax_on_v1", false) ? TaxRatePct : 0,
            TaxMode = TaxModeExtensions.FromName(App.Db.GetSetting("tax_mode_v1")),
        };

        public event PropertyChangedEventHandler PropertyChanged;
        void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public sealed record SupplierMatch(string Tick, string Name, string Sub, string DueText, Party Party, string NewName);
}
