/*
 * Converts between rubles typed by a user and kopeck strings for an API, and works out VAT on a
 * net price for a chosen mode. CreateDraft merges input rows into priced Row objects, each holding
 * the original positions it covers. A Row rebuilds a net price and mode from stored kopeck
 * amounts. It returns those amounts untouched until Price or Mode is edited, and after an edit it
 * computes gross and tax again through TaxOnNet and ToApi. Total and TotalTax multiply per-row
 * ruble values by the number of merged positions.
 */
using System.ComponentModel;
using System.Globalization;

namespace ChestnyZnakCli;

public static class EaeuPricing
{
    /// <summary>
    /// The empty entry means no rate is chosen, and it is taxed like "Без НДС". Percent entries
    /// must end in "%" because TaxOnNet strips it before parsing.
    /// </summary>
    public static readonly string[] Modes = ["", "Без НДС", "5%", "7%", "10%", "20%", "22%"];

    /// <summary>
    /// Divides a kopeck string by 100 and formats it with a comma, so "12000" gives "120,00". Text
    /// that does not parse, including a leading minus sign, is returned unchanged.
    /// </summary>
    public static string Rubles(string kopecks)
    {
        return decimal.TryParse(kopecks.Replace(',', '.'), NumberStyles.AllowDecimalPoint,
                   CultureInfo.InvariantCulture, out var value)
            ? (value / 100m).ToString("0.00", CultureInfo.GetCultureInfo("ru-RU"))
            : kopecks;
    }

    public static decimal ReadRubles(string text)
    {
        // Removes both normal and non-breaking spaces so grouped input like "1 234,50" becomes
        // "1234.50". The regex then rejects signs, exponents and more than two decimals.
        var normal = text.Trim().Replace('\u00A0', ' ').Replace(" ", "").Replace(',', '.');
        if (!System.Text.RegularExpressions.Regex.IsMatch(normal, @"^\d+(\.\d{1,2})?$") ||
            !decimal.TryParse(normal, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var rubles))
            throw new InvalidOperationException("Введите корректную цену в рублях, например 123,45");
        if (rubles > 999999999999999.99m)
            throw new InvalidOperationException("Цена не должна превышать 999999999999999,99 ₽");
        return rubles;
    }

    public static decimal TaxOnNet(decimal net, string mode)
    {
        if (mode is "" or "Без НДС") return 0m;
        if (!Modes.Contains(mode)) throw new InvalidOperationException("Выберите базовую ставку");
        var percent = decimal.Parse(mode.TrimEnd('%'), CultureInfo.InvariantCulture);
        // Rounds half away from zero to whole kopecks, so a net of 0.05 at 10% gives 0.005, which
        // rounds up to 0.01.
        return decimal.Round(net * percent / 100m, 2, MidpointRounding.AwayFromZero);
    }

    public sealed record Input(string Gtin, string Code, string PackageType, string Cost, string Tax,
        string Mode = "", string Name = "");

    public sealed record Amount(string Cost, string Tax);

    public static List<Row> CreateDraft(IReadOnlyList<Input> source) => source
        .Select((row, index) => new { row, index })
        .GroupBy(x => (
            Gtin: string.IsNullOrEmpty(x.row.Gtin) ? x.row.Code : x.row.Gtin,
            Code: (x.row.PackageType == PackageTypes.BoxFullDetailed || x.row.PackageType == PackageTypes.BoxFull ||
                   x.row.PackageType == PackageTypes.Pallet) ? x.row.Code : "",
            x.row.Cost,
            x.row.Tax,
            x.row.Mode,
            x.row.Name))
        .Select(g => Row.FromExisting(g.Key.Gtin, g.First().row.Code, g.Select(x => x.index).ToArray(), g.Key.Cost,
            g.Key.Tax, g.Key.Mode, g.Key.Name))
        .ToList();

    public static Amount ToApi(string price, string tax)
    {
        if (string.IsNullOrWhiteSpace(price) && string.IsNullOrWhiteSpace(tax)) return new("", "");
        if (string.IsNullOrWhiteSpace(price) || string.IsNullOrWhiteSpace(tax))
            throw new InvalidOperationException("Заполните или качество и цену вместе, или оставьте оба поля пустыми");

        // Multiplies by 100 so the value is in kopecks. ReadRubles allows at most two decimals, so
        // "0" formatting never drops a fraction.
        var cost = (ReadRubles(price) * 100m).ToString("0", CultureInfo.InvariantCulture);
        var taxKopecks = (ReadRubles(tax) * 100m).ToString("0", CultureInfo.InvariantCulture);
        EaeuExport.ValidateAmounts(cost, taxKopecks);
        return new(cost, taxKopecks);
    }

    public sealed class Row : INotifyPropertyChanged
    {
        public string Gtin { get; init; } = "";
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public string NameDisplay => string.IsNullOrWhiteSpace(Name) ? "—" : Name;
        public int[] Indices { get; init; } = [];

        private string _price = "";
        private EaeuPricing.Amount? _original;
        private string _mode = "";
        private string? _loadError;

        public int Count => Indices.Length;

        public string Price
        {
            get => _price;
            set
            {
                if (_price == value) return;
                _price = value;
                // Any edit drops the loaded amounts so GetAmount recomputes. Clearing the load
                // error lets a row that failed to load be priced again.
                _original = null;
                _loadError = null;
                Changed();
            }
        }

        public string Mode
        {
            get => _mode;
            set
            {
                value ??= "";
                if (_mode == value) return;
                _mode = value;
                _original = null;
                Changed();
            }
        }

        public string Tax => Display(false);
        public string Gross => Display(true);

        public string Hint => Error.Length > 0 ? Error :
            _original != null && !Modes.Contains(Mode) ? "Сохранена старая ставка пачки" : "";

        public string Error
        {
            get
            {
                try
                {
                    GetAmount();
                    return "";
                }
                catch (InvalidOperationException e)
                {
                    return e.Message;
                }
            }
        }

        /// <summary>
        /// Gross is formatted in ru-RU by Rubles, so it is parsed back with the same culture before
        /// being multiplied by Count.
        /// </summary>
        public decimal Total => Error.Length > 0 || string.IsNullOrWhiteSpace(Gross)
            ? 0m
            : decimal.Parse(Gross, CultureInfo.GetCultureInfo("ru-RU")) * Count;

        public decimal TotalTax => Error.Length > 0 || string.IsNullOrWhiteSpace(Tax)
            ? 0m
            : decimal.Parse(Tax, CultureInfo.GetCultureInfo("ru-RU")) * Count;

        public Amount GetAmount()
        {
            if (_loadError != null) throw new InvalidOperationException(_loadError);
            // An unedited row returns its original kopeck strings exactly, which avoids rounding
            // drift from recomputing them.
            if (_original != null) return _original;
            if (string.IsNullOrWhiteSpace(Price)) return new("", "");
            var net = EaeuPricing.ReadRubles(Price);
            var tax = EaeuPricing.TaxOnNet(net, Mode);
            // For Price "100" and Mode "20%", tax is 20 and the gross is 120. ToApi then returns
            // the strings "12000" and "2000".
            return EaeuPricing.ToApi((net + tax).ToString(CultureInfo.InvariantCulture),
                tax.ToString(CultureInfo.InvariantCulture));
        }

        private string Display(bool gross)
        {
            try
            {
                var amount = GetAmount();
                return EaeuPricing.Rubles(gross ? amount.Cost : amount.Tax);
            }
            catch (InvalidOperationException)
            {
                return "";
            }
        }

        public static Row FromExisting(string gtin, string code, int[] indices, string cost, string tax, string mode,
            string name = "")
        {
            var row = new Row { Gtin = gtin, Code = code, Indices = indices, Name = name };
            if (string.IsNullOrWhiteSpace(cost) && string.IsNullOrWhiteSpace(tax))
            {
                row._mode = Modes.Contains(mode) ? mode : "";
                return row;
            }

            try
            {
                var (costValue, taxValue) = EaeuExport.ValidateAmounts(cost, tax);
                var net = (costValue - taxValue) / 100m;
                // Writes the field directly rather than through the setter, so _original survives.
                // For cost 12000 and tax 2000 the net is 100,00.
                row._price = net.ToString("0.00", CultureInfo.GetCultureInfo("ru-RU"));
                row._original = new(cost, tax);
                var possible = Modes.Where(m => TaxOnNet(net, m) == taxValue / 100m).ToList();
                // The given mode is kept when it fits. Otherwise a mode is chosen only if it is
                // the single match. A tax of 0 matches both "" and "Без НДС", so the mode stays as
                // given or becomes "".
                row._mode = possible.Contains(mode) ? mode : possible.Count == 1 ? possible[0] : "";
            }
            catch (InvalidOperationException e)
            {
                row._loadError = "Исходная упаковка не изменится, но строку нельзя пересчитать: " + e.Message;
            }

            return row;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// A null property name tells listeners that every property may have changed, which covers
        /// the derived Tax, Gross, Error and Total values.
        /// </summary>
        private void Changed() => PropertyChanged?.Invoke(this, new(null));
    }
}
