/*
 * Holds two models: an editable, change-notifying order line for WPF data binding, and a
 * packaging-measure rule read from a product card's attributes. An order line keeps its quantity
 * as both text and number, and a line whose set-parts map has any entry is shown as an indented
 * component. FromCard builds a measure from three named card attributes. Encode then turns a
 * user's value into a GS1-style application identifier segment, and Decode reads one back; both go
 * through Parse, which accepts only positive decimals.
 */
using System.Linq;

namespace ChestnyZnakCli;

public sealed class SuzOrderLine : System.ComponentModel.INotifyPropertyChanged
{
    private int _number;
    private string setCaption;
    private int _quantity;
    private string quantityText;

    public SuzOrderLine(
        string gtin,
        string name,
        string brand,
        string status,
        int quantity,
        string cisType)
    {
        // Keys match only when their characters are identical.
        SetParts = new(System.StringComparer.Ordinal);
        setCaption = "Компоненты на маркировку";
        CisType = cisType;
        Gtin = gtin;
        Name = name;
        Brand = brand;
        Status = status;
        _quantity = quantity;
        quantityText = quantity.ToString();
        // IsSet reads CisType, so this must stay after CisType is assigned; a set starts as "set",
        // anything else starts empty.
        OutputType = IsSet ? "set" : "";
    }

    /// <summary>A line known only by its GTIN and quantity, such as a missing set component.</summary>
    public SuzOrderLine(string gtin, int quantity) : this(gtin, "", "", "", quantity, "")
    {
    }

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged for one property name; with no subscribers nothing happens.
    /// </summary>
    private void Changed(string property)
    {
        PropertyChanged?.Invoke(this, new(property));
    }

    public int Number
    {
        get => _number;
        set
        {
            // Skipping an equal value avoids a notification when nothing changed.
            if (_number == value)
            {
                return;
            }

            _number = value;
            Changed(nameof(Number));
        }
    }

    /// <summary>
    /// Once this has any entry the line counts as a set component, which changes its indent, brush
    /// and tooltip.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, int> SetParts { get; }

    public bool IsSet => CisType is "8" or "13";

    public bool IsSetComponent => SetParts.Count > 0;

    public string Mrp { get; set; }

    /// <summary>
    /// What the line is ordered as: "set" for a set, "box" or "piece" when the codes are
    /// aggregated by box or by piece, empty for ordinary codes.
    /// </summary>
    public string OutputType { get; set; }

    /// <summary>The product's card in the National Catalog, when the group needs it on the order.</summary>
    public string? GoodId { get; set; }

    /// <summary>The line names the product it orders.</summary>
    public bool HasPart => !IsSetComponent && !string.IsNullOrWhiteSpace(Name);

    /// <summary>The line is a set component and names it.</summary>
    public bool HasComponent => IsSetComponent && !string.IsNullOrWhiteSpace(Name);

    public string NameDisplay => Name;

    public string SetCaption
    {
        get => setCaption;
        set
        {
            if (setCaption == value)
            {
                return;
            }

            // Besides the caption, listeners are told to re-read the indent, brush and tooltip,
            // the last of which shows the caption for components.
            setCaption = value;
            Changed(nameof(SetCaption));
            Changed(nameof(NameIndent));
            Changed(nameof(NameBrush));
            Changed(nameof(NameTooltip));
        }
    }

    public System.Windows.Thickness NameIndent => IsSetComponent
        ? new System.Windows.Thickness(22, 0, 0, 0)
        : new System.Windows.Thickness(0);

    /// <summary>
    /// Components get a new brush on each read; other lines share the stock black brush.
    /// </summary>
    public System.Windows.Media.Brush NameBrush => IsSetComponent
        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(85, 102, 97))
        : System.Windows.Media.Brushes.Black;

    /// <summary>
    /// Components show the name with the caption on the next line; other lines show brand and
    /// status.
    /// </summary>
    public string NameTooltip => IsSetComponent
        ? Name + System.Environment.NewLine + SetCaption
        : Details;

    /// <summary>
    /// The copy gets its own SetParts dictionary with the same entries, so editing one line's parts
    /// leaves the other alone. Number is not copied and stays 0, and SetCaption returns to its
    /// default. QuantityText is rebuilt from Quantity, so text that did not parse comes back as
    /// "0".
    /// </summary>
    public SuzOrderLine Clone()
    {
        var result = new SuzOrderLine(Gtin, Name, Brand, Status, Quantity, CisType)
        {
            Mrp = Mrp,
            OutputType = OutputType,
            GoodId = GoodId
        };
        foreach (var (key, value) in SetParts)
        {
            result.SetParts[key] = value;
        }

        return result;
    }

    public string Details =>
        "Бренд: " + (string.IsNullOrWhiteSpace(Brand) ? "не указан" : Brand) + " • " + StatusDisplay;

    public string CisType { get; }

    public string TypeDisplay => SuzCardType.Display(CisType);

    public string Gtin { get; }

    public string Name { get; }

    public string Brand { get; }

    public string Status { get; }

    /// <summary>
    /// Unknown status codes pass through unchanged.
    /// </summary>
    public string StatusDisplay => Status switch
    {
        "moderated" => "на модерации",
        "rejected" => "брак модерации",
        "error" => "карточка с ошибкой",
        _ => Status
    };

    public int Quantity
    {
        get => _quantity;
        // Writes go through QuantityText so both properties raise their events; setting the same
        // number produces the same text and raises nothing.
        set => QuantityText = value.ToString();
    }

    public string QuantityText
    {
        get => quantityText;
        set
        {
            if (quantityText == value)
            {
                return;
            }

            quantityText = value;
            // Text that is not an integer is kept as typed but sets the number to 0, e.g. "12a"
            // gives Quantity 0.
            _quantity = int.TryParse(value, out var parsed) ? parsed : 0;
            Changed(nameof(QuantityText));
            Changed(nameof(Quantity));
        }
    }
}

/// <summary>
/// Prefix starts the identifier segment and Unit is for display; a null bound leaves that side
/// open.
/// </summary>
public sealed record SuzPackageMeasure(
    string Prefix,
    string Unit,
    decimal? Minimum,
    decimal? Maximum)
{
    private const string TypeName = "тип переменной характеристики";
    private const string MinName = "минимальное значение переменной характеристики";
    private const string MaxName = "максимальное значение переменной или номинальное значение фиксированной характеристики";

    /// <summary>
    /// These groups are accepted for volume measures; the other kinds are taken only for group
    /// "18".
    /// </summary>
    public static bool Supports(string group) =>
        group is "18" or "30" or "31";

    /// <summary>
    /// Returns null when the card has no measure type (missing, blank or "не указано") and no
    /// bounds; a bound without a type throws. The trimmed, lowercased kind picks the prefix and
    /// unit, and an unknown kind or group throws.
    /// </summary>
    public static SuzPackageMeasure FromCard(string group, ProductCardInfo card)
    {
        var attrs = card.GoodAttrs ?? throw new System.InvalidOperationException("Карточка не содержит характеристики товара");
        var type = Field(TypeName);
        var minField = Field(MinName);
        var maxField = Field(MaxName);
        var kind = type?.AttrValue?.Trim().ToLowerInvariant();
        if (kind is null or "" or "не указано")
        {
            if (minField is not null || maxField is not null)
            {
                throw new System.InvalidOperationException("Карточка указывает границы измерения без его типа");
            }

            return null;
        }

        var (prefix, unit) = kind switch
        {
            "кратное весу" when group is "18" => ("3100", "кг"),
            "кратное массе нетто" or "кратное массе нетто, кг" when group is "18" => ("310", "кг"),
            "кратное объему" when Supports(group) => ("315", "л"),
            "кратное длине" or "кратное длине, м" when group is "18" => ("311", "м"),
            _ => throw new System.InvalidOperationException("Неподдерживаемый тип измерения: " + kind)
        };
        var result = new SuzPackageMeasure(
            prefix,
            unit,
            Bound(minField),
            Bound(maxField));
        // A lifted comparison is false when either bound is null, so only two given bounds are
        // checked.
        if (result.Minimum > result.Maximum)
        {
            throw new System.InvalidOperationException("Минимум прослеживаемого фасовочного измерения больше максимума");
        }

        return result;

        // Names compare trimmed and case-insensitively, and repeats with the same value and unit
        // collapse to one. Only differing duplicates throw, and no match gives null.
        ProductAttribute Field(string name)
        {
            var matches = attrs
                .Where(attribute => string.Equals(attribute.AttrName?.Trim(), name, System.StringComparison.OrdinalIgnoreCase))
                .DistinctBy(attribute => (attribute.AttrValue, attribute.AttrValueType))
                .ToArray();
            if (matches.Length > 1)
            {
                throw new System.InvalidOperationException("Карточка содержит несколько разных значений характеристики «" + name + "»");
            }

            return matches.FirstOrDefault();
        }

        decimal? Bound(ProductAttribute field)
        {
            if (field is null)
            {
                return null;
            }

            var value = Parse(field.AttrValue);
            // A bound without its own unit falls back to the type attribute's unit; trailing dots
            // are dropped so "мл." equals "мл".
            var fieldUnit = (string.IsNullOrWhiteSpace(field.AttrValueType) ? type?.AttrValueType : field.AttrValueType)
                ?.Trim().TrimEnd('.').ToLowerInvariant();
            // Converts to the unit that goes with the prefix, e.g. a 500 "г" bound for prefix 310
            // becomes 0.5 kg; a unit that does not fit the prefix throws.
            return prefix switch
            {
                "3100" when fieldUnit is null or "" or "шт" or "штука" or "штук" => value,
                "310" when fieldUnit is "кг" or "килограмм" => value,
                "310" when fieldUnit is "г" or "грамм" => value / 1000,
                "315" when fieldUnit is "л" or "литр" => value,
                "315" when fieldUnit is "мл" or "миллилитр" => value / 1000,
                "311" when fieldUnit is "м" or "метр" => value,
                "311" when fieldUnit is "мм" or "миллиметр" => value / 1000,
                _ => throw new System.InvalidOperationException("Неподдерживаемая единица границы измерения: " + fieldUnit)
            };
        }
    }

    private static decimal Parse(string value)
    {
        // Commas become points so "1,5" reads as 1.5. Signs and thousands separators are refused
        // by the number style, and null, zero or unparsable input throws.
        if (!decimal.TryParse(value?.Trim().Replace(',', '.'), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
        {
            throw new System.InvalidOperationException("Численное значение измерения упаковки некорректно");
        }

        return parsed;
    }

    /// <summary>
    /// Either bound may be open, e.g. Minimum 1, Maximum 5 and unit "л" give "от 1 — 5 л".
    /// </summary>
    public string Describe() =>
        Minimum is null && Maximum is null
            ? "не ограничен, единица " + Unit
            : Minimum is null
                ? "не более " + Maximum + " " + Unit
                : "от " + Minimum + " — " + (Maximum is null ? "без ограничения сверху" : Maximum.ToString()) + " " + Unit;

    public string Encode(string input)
    {
        var value = Parse(input);
        // A value outside a given bound throws before encoding; a null bound does not limit.
        if ((Minimum is not null && value < Minimum) || (Maximum is not null && value > Maximum))
        {
            throw new System.InvalidOperationException("Измерение не входит в границы: " + Describe());
        }

        // Prefix 3100 takes whole numbers only, zero-padded to eight digits, e.g. 12 becomes
        // "310000000012".
        if (Prefix == "3100")
        {
            if (decimal.Truncate(value) != value || value > 99999999m)
            {
                throw new System.InvalidOperationException("AI 3100 принимает цело 8 цифр");
            }

            return "3100" + value.ToString("00000000", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Multiplies by ten until the value is whole, putting the count of decimals in the fourth
        // digit. With prefix 310, 1.25 goes to 12.5, then to 125 at 2 decimals, giving
        // "3102000125". More than five decimals, or a mantissa above 999999, throws.
        for (var decimals = 0; decimals <= 5 && value <= 999999; decimals++, value *= 10)
        {
            if (decimal.Truncate(value) == value)
            {
                return Prefix + decimals + value.ToString("000000", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        throw new System.InvalidOperationException("Измерение нельзя закодировать шестью цифрами SGTIN");
    }

    /// <summary>
    /// For prefix 3100 the rest after four characters is 1 to 8 digits read as a whole number.
    /// Otherwise the fourth character is a decimal count from 0 to 5, followed by exactly six
    /// digits. E.g. "3102000125" gives 125 / 100 = 1.25, and a mantissa of only zeros fails in
    /// Parse.
    /// </summary>
    public decimal Decode(string segment)
    {
        if (!segment.StartsWith(Prefix, System.StringComparison.Ordinal))
        {
            throw new System.InvalidOperationException("AI упаковки не совпал с типом измерения карточки");
        }

        var mantissaStart = 4;
        if (segment.Length <= mantissaStart)
        {
            throw new System.InvalidOperationException("Сегмент AI 31 не содержит мантиссы");
        }

        var mantissa = segment[mantissaStart..];
        if (!mantissa.All(char.IsAsciiDigit) ||
            (Prefix == "3100" ? mantissa.Length is < 1 or > 8 : mantissa.Length != 6 || segment[3] is < '0' or > '5'))
        {
            throw new System.InvalidOperationException("Сегмент измерения упаковки содержит некорректные символы");
        }

        var scale = Prefix == "3100" ? 1m : (decimal)System.Math.Pow(10, segment[3] - '0');
        return Parse(mantissa) / scale;
    }
}
