/*
 * Models one editable product line of the document wizard: its marking codes, GTINs, quantity,
 * price and VAT rate. It derives net, VAT and gross totals from these fields and raises change
 * notifications so that bound controls refresh. Typing a net or gross total sets the unit price
 * back from that total. Adding or removing a code keeps the quantity equal to the code count when
 * the two were equal before the change.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Net.Http;
using Microsoft.Win32;
using System;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace ChestnyZnakCli;

public partial class EdoDocumentWizardWindow
{
    public sealed class EdoProductRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public List<string> Codes { get; } = [];
        private string _gtin = "";
        public string Gtin { get => _gtin; set { _gtin = value ?? ""; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Gtin))); } }
        private string _name = "";
        public string Name { get => _name; set { _name = value ?? ""; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name))); } }
        public bool ImportedFromPdf { get; set; }
        public string Article { get; set; } = "";
        public string CountryCode { get; set; } = "";
        public string CustomsDeclaration { get; set; } = "";
        public IReadOnlyList<UnitOfMeasureOption> UnitOptions => UnitOfMeasureOption.All;
        private UnitOfMeasureOption _selectedUnit = UnitOfMeasureOption.Pieces;
        public UnitOfMeasureOption SelectedUnit
        {
            get => _selectedUnit;
            set
            {
                // Null and the unit already selected are ignored, so a binding that clears its
                // selection never leaves the row without a unit.
                if (value is null || ReferenceEquals(_selectedUnit, value)) return;
                _selectedUnit = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedUnit)));
            }
        }
        public int CodesCount => Codes.Count;
        /// <summary>
        /// The declared quantity is floored, then the codes already added are subtracted, with a
        /// floor of zero. For example, a quantity of 5.7 with 3 codes gives 2. A quantity that
        /// fails to parse gives 0.
        /// </summary>
        public int RemainingCodeCapacity => TryDecimal(Quantity, out var declared) ? Math.Max(0, (int)decimal.Floor(declared) - Codes.Count) : 0;
        /// <summary>
        /// Gtin can hold several values separated by semicolons. Each value is trimmed and compared
        /// exactly, so case matters.
        /// </summary>
        public bool HasGtin(string gtin) => Gtin.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Contains(gtin, StringComparer.Ordinal);
        public void AddGtin(string gtin)
        {
            if (string.IsNullOrWhiteSpace(gtin) || HasGtin(gtin)) return;
            // "; " is the separator that HasGtin splits on. The Gtin setter already raises a
            // notification, so listeners see Gtin change twice.
            Gtin = string.IsNullOrWhiteSpace(Gtin) ? gtin : $"{Gtin}; {gtin}";
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Gtin)));
        }
        private string _quantity = "0";
        public string Quantity { get => _quantity; set { if (_quantity == value) return; _quantity = value; NotifyCalculated(); } }
        private string _price = "0";
        public string Price { get => _price; set { if (_price == value) return; _price = value; NotifyCalculated(); } }
        private string _vatRate = "без НДС";
        public string VatRate { get => _vatRate; set { if (_vatRate == value) return; _vatRate = value; NotifyCalculated(); } }
        /// <summary>
        /// Decimal comparison ignores trailing zeros, so a quantity of "2.00" with two codes counts
        /// as a match.
        /// </summary>
        public bool HasQuantityMismatch => !TryDecimal(Quantity, out var declared) || declared != Codes.Count;
        public string MatchDisplay => $"{Name}{(string.IsNullOrWhiteSpace(Article) ? "" : " Арт. " + Article)} | Кол-во: {Quantity} | Осталось кодов: {RemainingCodeCapacity}";
        /// <summary>
        /// Setting the net total works out the price as net divided by quantity, rounded to two
        /// places: 100 for a quantity of 3 gives 33.33. Without a valid positive quantity, only
        /// notifications are raised, so the field shows the computed value again.
        /// </summary>
        public string NetAmount { get => TryAmounts(out var net, out _, out _) ? Format(net) : "не указано"; set { if (TryDecimal(value, out var net) && TryDecimal(Quantity, out var qty) && qty > 0) { Price = Format(decimal.Round(net / qty, 2)); return; } NotifyCalculated(); } }
        /// <summary>
        /// The typed VAT is stored and used only when the rate is "выделенный". For every other
        /// rate, the getter still computes VAT from the rate.
        /// </summary>
        public string VatAmount { get => TryAmounts(out _, out var vat, out _) ? Format(vat) : "не указано"; set { _manualVatAmount = value; NotifyCalculated(); } }
        public string GrossAmount
        {
            get => TryAmounts(out _, out _, out var gross) ? Format(gross) : "не указано";
            set
            {
                if (!TryDecimal(value, out var gross) || !TryDecimal(Quantity, out var qty) || qty <= 0) { NotifyCalculated(); return; }
                // A rate that NormalizeVatRate rejects counts as no VAT, so the net equals the
                // gross.
                var net = gross; var rate = VatRate; try { rate = NormalizeVatRate(rate); } catch { rate = "без НДС"; }
                // A fractional rate takes the share gross * n / d: a gross of 110 at 10/110 gives
                // a VAT of 10 and a net of 100. A percent rate divides it out: 120 at 20% gives
                // 100. "выделенный" subtracts the manual VAT. Any other rate leaves the net equal
                // to the gross.
                if (rate.Contains('/'))
                {
                    var p = rate.Split('/');
                    if (TryDecimal(p[0], out var n) && TryDecimal(p[1], out var d) && d > 0) net = gross - decimal.Round(gross * n / d, 2);
                }
                else if (rate.EndsWith('%') && TryDecimal(rate.TrimEnd('%'), out var rate20)) net = gross / (1m + rate20 / 100m);
                else if (rate == "выделенный") { if (TryDecimal(_manualVatAmount, out var manual)) net = gross - manual; }
                // Because the price is rounded, the recomputed gross can differ a little from the
                // value that was typed.
                Price = Format(decimal.Round(net / qty, 2));
            }
        }
        /// <summary>
        /// A row whose amounts cannot be computed adds zero to any sum.
        /// </summary>
        public decimal NetValue => TryAmounts(out var n, out _, out _) ? n : 0;
        public decimal VatValue => TryAmounts(out _, out var v, out _) ? v : 0;
        public decimal GrossValue => TryAmounts(out _, out _, out var g) ? g : 0;
        /// <summary>
        /// A "выделенный" row therefore has zero VAT until a value is entered.
        /// </summary>
        private string _manualVatAmount = "0";
        public void AddCode(string code)
        {
            // If the quantity equalled the code count before the add, it follows the new count
            // (quantity 2 with 2 codes becomes 3). Otherwise the typed quantity stays and only the
            // derived values refresh.
            var wasAligned = TryDecimal(Quantity, out var declared) && declared == Codes.Count;
            Codes.Add(code);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Codes)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CodesCount)));
            if (wasAligned) Quantity = Codes.Count.ToString(CultureInfo.InvariantCulture);
            else NotifyCalculated();
        }
        public void ClearCodes()
        {
            // Quantity is left as it is, so a row with a nonzero quantity then reports a mismatch.
            if (Codes.Count == 0) return;
            Codes.Clear();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Codes)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CodesCount)));
            NotifyCalculated();
        }
        public void ReplaceCode(string oldCode, string newCode)
        {
            var index = Codes.FindIndex(code => string.Equals(code, oldCode, StringComparison.Ordinal));
            // Only the first exact match is replaced, and the count and quantity stay unchanged.
            if (index < 0) throw new InvalidOperationException("Код не найден в строке");
            Codes[index] = newCode;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Codes)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CodesCount)));
        }
        public void RemoveCode(string code)
        {
            var wasAligned = TryDecimal(Quantity, out var declared) && declared == Codes.Count;
            // Only the first equal entry is removed. A code that is not present throws before any
            // notification.
            if (!Codes.Remove(code)) throw new InvalidOperationException("Код не найден в строке");
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Codes)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CodesCount)));
            if (wasAligned) Quantity = Codes.Count.ToString(CultureInfo.InvariantCulture);
            else NotifyCalculated();
        }
        private bool TryAmounts(out decimal net, out decimal vat, out decimal gross)
        {
            net = vat = gross = 0;
            // Net is quantity times price, rounded to two places. An invalid quantity, price or
            // rate makes the getters show "не указано".
            if (!TryDecimal(Quantity, out var qty) || !TryDecimal(Price, out var price)) return false;
            net = decimal.Round(qty * price, 2);
            string rate; try { rate = NormalizeVatRate(VatRate); } catch { return false; }
            // With no VAT or 0%, the VAT stays zero.
            if (rate is "без НДС" or "0%") { gross = net; return true; }
            if (rate == "выделенный") { if (!TryDecimal(_manualVatAmount, out vat)) return false; }
            else if (rate.Contains('/'))
            {
                var parts = rate.Split('/');
                if (!TryDecimal(parts[0], out var numerator) || !TryDecimal(parts[1], out var denominator) || denominator == 0) return false;
                // The rate is the tax share of the gross, as in the gross setter, so on the net it
                // is numerator / (denominator - numerator). For example, a net of 100 at 10/110
                // gives a VAT of 10.
                vat = decimal.Round(net * numerator / (denominator - numerator), 2);
            }
            else { if (!TryDecimal(rate.Replace("%", ""), out var percent)) return false; vat = decimal.Round(net * percent / 100m, 2); }
            gross = net + vat; return true;
        }
        /// <summary>
        /// A comma always counts as the decimal point, so "1,5" is 1.5 and "1,000" is 1. Negative
        /// values fail.
        /// </summary>
        private static bool TryDecimal(string value, out decimal result) =>
            decimal.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out result) && result >= 0;
        /// <summary>
        /// The Russian culture writes 12.5 as "12,50", and TryDecimal reads that text back.
        /// </summary>
        private static string Format(decimal value) => value.ToString("0.00", CultureInfo.GetCultureInfo("ru-RU"));
        private void NotifyCalculated()
        {
            // Each derived value depends on quantity, price, rate or codes, so all of them are
            // raised together.
            foreach (var name in new[] { nameof(Quantity), nameof(RemainingCodeCapacity), nameof(HasQuantityMismatch), nameof(MatchDisplay), nameof(NetAmount), nameof(VatAmount), nameof(GrossAmount), nameof(NetValue), nameof(VatValue), nameof(GrossValue) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
    public sealed partial record UnitOfMeasureOption(string Code, string ShortName, string Name)
    {
        public string DisplayName => $"{ShortName} - {Name}";
    }
}
