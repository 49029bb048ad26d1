using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace ChestnyZnakCli;

/// <summary>
/// A retail barcode (EAN-13, EAN-8, UPC-A, UPC-E) with an optional 2- or 5-digit add-on, drawn
/// to fill the element with its quiet zones. The value is one <see cref="LabelBarcode.Normalize"/>
/// gives: the main code, then "GS" and the add-on when there is one.
/// </summary>
public sealed class RetailBarcode : FrameworkElement
{
    /// <summary>The nominal module (X dimension) of retail barcodes, mm.</summary>
    private const double ModuleMm = 0.33;

    // Add-on digit patterns: L (odd parity) and G (even parity), 7 modules each.
    private static readonly string[] LCodes = ["0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011"];
    private static readonly string[] GCodes = ["0100111", "0110011", "0011011", "0100001", "0011101", "0111001", "0000101", "0010001", "0001001", "0010111"];
    // EAN-5 parity by its check value, EAN-2 by its value modulo 4 (G where the letter is G).
    private static readonly string[] Ean5Parity = ["GGLLL", "GLGLL", "GLLGL", "GLLLG", "LGGLL", "LLGGL", "LLLGG", "LGLGL", "LGLLG", "LLGLG"];
    private static readonly string[] Ean2Parity = ["LL", "LG", "GL", "GG"];

    private readonly string _main = "", _addon = "", _format = "EAN_13";
    private readonly bool[] _bars = [];
    private readonly bool _showText;

    public RetailBarcode() { }

    public RetailBarcode(string value, string format, bool showText)
    {
        var separator = value.IndexOf("GS", StringComparison.Ordinal);
        _main = separator < 0 ? value : value[..separator];
        _addon = separator < 0 ? "" : value[(separator + 2)..];
        _format = format;
        _showText = showText;
        // UPC-A is EAN-13 with a leading zero.
        _bars = format switch
        {
            "EAN_8" => new ZXing.OneD.EAN8Writer().encode(_main),
            "UPC_A" => new ZXing.OneD.EAN13Writer().encode("0" + _main),
            "UPC_E" => new ZXing.OneD.UPCEWriter().encode(_main),
            _ => new ZXing.OneD.EAN13Writer().encode(_main),
        };
    }

    public static bool Supports(string format) => format is "EAN_13" or "EAN_8" or "UPC_A" or "UPC_E";

    /// <summary>
    /// The nominal size (width, height) in mm at the 0.33 mm module, quiet zones and digits
    /// included; an add-on of 2 or 5 digits widens it. Other formats get the EAN-13 size.
    /// </summary>
    public static Size NominalSize(string format, int addon = 0)
    {
        var (modules, height) = Modules(format);
        return new Size((modules + AddonModules(addon)) * ModuleMm, height);
    }

    /// <summary>Modules with quiet zones, and the nominal height in mm.</summary>
    private static (int Modules, double HeightMm) Modules(string format) => format switch
    {
        "EAN_8" => (81, 21.64),
        "UPC_A" => (113, 25.91),
        "UPC_E" => (69, 25.91),
        _ => (113, 25.93),
    };

    /// <summary>The gap before the add-on, its symbol and its right quiet zone.</summary>
    private static int AddonModules(int digits) => digits switch { 2 => 9 + 20 + 5, 5 => 9 + 47 + 5, _ => 0 };

    private static string AddonPattern(string digits)
    {
        var parity = digits.Length == 2
            ? Ean2Parity[int.Parse(digits, CultureInfo.InvariantCulture) % 4]
            : Ean5Parity[(3 * (digits[0] - '0' + digits[2] - '0' + digits[4] - '0') + 9 * (digits[1] - '0' + digits[3] - '0')) % 10];
        var pattern = new System.Text.StringBuilder("1011");
        for (var i = 0; i < digits.Length; i++)
        {
            if (i > 0) pattern.Append("01");
            pattern.Append(parity[i] == 'G' ? GCodes[digits[i] - '0'] : LCodes[digits[i] - '0']);
        }
        return pattern.ToString();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
        if (_bars.Length == 0 || ActualWidth <= 0 || ActualHeight <= 0) return;
        var addon = _addon.Length is 2 or 5 ? AddonPattern(_addon) : "";
        var module = ActualWidth / (Modules(_format).Modules + AddonModules(_addon.Length));
        // The main symbol sits after its left quiet zone; the add-on follows it after 9 modules.
        var mainLeft = (Modules(_format).Modules - _bars.Length) / 2 * module;
        var addonLeft = mainLeft + (_bars.Length + 9) * module;
        var textHeight = _showText ? Math.Min(ActualHeight * 0.2, module * 10) : 0;
        var barHeight = ActualHeight - textHeight;
        var fill = new StreamGeometry();
        using (var g = fill.Open())
        {
            void Bars(IReadOnlyList<bool> bars, double left, double top)
            {
                for (var i = 0; i < bars.Count;)
                {
                    if (!bars[i]) { i++; continue; }
                    var start = i;
                    while (i < bars.Count && bars[i]) i++;
                    double x0 = left + start * module, x1 = left + i * module;
                    g.BeginFigure(new Point(x0, top), true, true);
                    g.PolyLineTo([new(x1, top), new(x1, top + barHeight), new(x0, top + barHeight)], false, false);
                }
            }
            Bars(_bars, mainLeft, 0);
            // The add-on's digits stand above its bars, so its bars start lower.
            if (addon.Length > 0) Bars(addon.Select(c => c == '1').ToList(), addonLeft, textHeight);
        }
        fill.Freeze();
        dc.DrawGeometry(Brushes.Black, null, fill);
        if (!_showText) return;
        Text(dc, _main, mainLeft + _bars.Length * module / 2, barHeight, textHeight);
        if (addon.Length > 0) Text(dc, _addon, addonLeft + addon.Length * module / 2, 0, textHeight);
    }

    private void Text(DrawingContext dc, string text, double centerX, double top, double height)
    {
        if (height <= 0) return;
        var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Arial"), Math.Max(1, height * 0.9), Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(formatted, new Point(centerX - formatted.Width / 2, top));
    }
}
