/*
 * Checks whether each code's label text fits its fields and whether its barcode values can be
 * encoded, and separately widens or shrinks sequence-number elements to fit the largest number.
 * The constructor splits the layout's visible elements once into text fields and barcode fields.
 * Check measures each text field with a wrapping WPF TextBlock at the field's width and normalizes
 * each barcode value, caching every verdict. EnsureNumberFits is static and changes the layout's
 * element objects in place; Check reads the sizes those same objects hold when it measures.
 * Millimetres convert to device-independent pixels at 96/25.4 ≈ 3.7795 DIP per mm.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ChestnyZnakCli;
/// <summary>Точная проверка релевантных текстовых полей через <c>TextBlock.DesiredSize</c>. Результат кэшируется по паре (индекс элемента, отображаемый текст): на сессии с тысячами кодов набор разных текстов мал, поэтому замер выполняется единицы раз, а не на каждом коде.</summary>
public sealed class LabelFitChecker
{
    private readonly LabelLayoutSettings _layout;
    private readonly List<LabelElementSetting> _textElements;
    private readonly List<LabelElementSetting> _barcodeElements;
    /// <summary>
    /// Keys are a position in _textElements (or 1000 plus a barcode position) paired with the
    /// displayed text or value; values are the error message, empty when the field is fine. Entries
    /// are kept for the checker's lifetime and are not recomputed if element fonts or sizes change
    /// later.
    /// </summary>
    private readonly Dictionary<(int index, string text), string> _cache = [];
    public LabelFitChecker(LabelLayoutSettings layout)
    {
        _layout = layout;
        // Only visible elements with these keys are measured, and their positions in this list
        // become the cache indexes used by Check.
        _textElements = layout.Elements.Where(e => e.Visible && e.Key is LabelLayoutSettings.ManufacturedKey or LabelLayoutSettings.OrganizationKey or LabelLayoutSettings.GtinKey or LabelLayoutSettings.SerialKey or LabelLayoutSettings.CisKey or LabelLayoutSettings.StatusKey or LabelLayoutSettings.SeqKey).ToList();
        _barcodeElements = layout.Elements.Where(e => e.Visible && (e.Key == LabelLayoutSettings.CodeKey || e.Key == LabelLayoutSettings.QrKey)).ToList();
    }
    /// <summary>Подогнать элементы с порядковым номером под фактическую максимальную позицию: у шаблонных уменьшается шрифт, у нешаблонных расширяется поле. Вызывается один раз на сессию, когда становится известен максимум.</summary>
    public static void EnsureNumberFits(LabelLayoutSettings layout, int maxNumber)
    {
        // Only the digit count of this string is used, by the branch for elements without a
        // template.
        var maxText = maxNumber.ToString();
        // Номер внутри шаблона: при нехватке ширины уменьшается шрифт.
        foreach (var element in layout.Elements.Where(x => x.Visible && x.Key == LabelLayoutSettings.SeqKey && (x.TextTemplate?.Contains(LabelLayoutSettings.SeqToken, StringComparison.Ordinal) ?? false)))
        {
            var text = LabelVisualFactory.DisplayText(new LabelCodeItem { SequenceNumber = maxNumber }, layout, element);
            if (text.Contains('\n')) continue; // шаблон с переносом многострочен: высота поля — забота пользователя, не нашего авторасчёта
            var probe = new TextBlock { Text = text, FontSize = Math.Max(1, element.FontSize), FontFamily = element.FontFamily == LabelLayoutSettings.EmbeddedFontFamily ? LabelVisualFactory.EmbeddedFont ?? new FontFamily(element.FontFamily) : new FontFamily(element.FontFamily), FontWeight = element.Bold ? FontWeights.Bold : FontWeights.Normal, FontStyle = element.Italic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal };
            probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // A quarter-turned element runs its text along its height, so the height is the
            // available line length.
            var availableDip = (element.IsQuarterTurn ? element.HeightMm : element.WidthMm) * 3.7795275590551185;
            // The font is scaled by the width ratio with a 1 DIP margin and a floor of 1: font 10,
            // text 120 DIP, room 100 DIP gives 10 × 99 / 120 = 8.25.
            if (probe.DesiredSize.Width > availableDip)
                element.FontSize = Math.Max(1, (probe.FontSize * (availableDip - 1)) / probe.DesiredSize.Width);
        }
        // «Номер» без шаблона: при нехватке места поле расширяется в пределах этикетки, чтобы номер не обрезался.
        foreach (var element in layout.Elements.Where(x => x.Visible && x.Key == LabelLayoutSettings.SeqKey && x.TextTemplate == null))
        {
            // The digit '8' repeated to the maximum number's length stands for every number up to
            // it: maxNumber 1234 measures Prefix + "8888".
            var numberText = element.Prefix + new string('8', Math.Max(1, maxText.Length));
            var probe = new TextBlock { Text = numberText, FontFamily = element.FontFamily == LabelLayoutSettings.EmbeddedFontFamily ? LabelVisualFactory.EmbeddedFont ?? new FontFamily(element.FontFamily) : new FontFamily(element.FontFamily), FontStyle = element.Italic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal, FontSize = Math.Max(1, element.FontSize), FontWeight = element.Bold ? FontWeights.Bold : FontWeights.Normal };
            probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Converts the measured width back to millimetres and adds a 1 mm margin.
            var neededMm = probe.DesiredSize.Width / 3.7795275590551185 + 1;
            if (element.IsQuarterTurn)
            {
                var availableMm = layout.HeightMm - element.YMm;
                // The height grows only up to the label's bottom edge, and only when that edge
                // leaves more room than the current height; it never shrinks.
                if (neededMm > element.HeightMm && availableMm > element.HeightMm) element.HeightMm = Math.Min(neededMm, availableMm);
            }
            else if (neededMm > element.WidthMm)
            {
                var availableMm = layout.WidthMm - element.XMm;
                // The width grows at most to the label's right edge, and only when that edge
                // leaves more room than the current width.
                if (availableMm > element.WidthMm) element.WidthMm = Math.Min(neededMm, availableMm);
            }
        }
    }
    /// <summary>
    /// Returns an empty string when every text field fits and every barcode value normalizes;
    /// otherwise the messages joined with "; ".
    /// </summary>
    public string Check(LabelCodeItem item)
    {
        var problem = "";
        // Каждый элемент измеряется отдельно: общий замер сложил бы ширины всех полей в одну линию.
        for (var i = 0; i < _textElements.Count; i++)
        {
            var element = _textElements[i];
            var text = LabelVisualFactory.DisplayText(item, _layout, element);
            // The same text at the same element position reuses the earlier verdict without a new
            // layout pass.
            if (!_cache.TryGetValue((i, text), out var message))
            {
                var probe = new TextBlock { Text = text, FontFamily = element.FontFamily == LabelLayoutSettings.EmbeddedFontFamily ? LabelVisualFactory.EmbeddedFont ?? new FontFamily(element.FontFamily) : new FontFamily(element.FontFamily), FontStyle = element.Italic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal, FontSize = Math.Max(1, element.FontSize), TextWrapping = TextWrapping.Wrap, FontWeight = element.Bold ? FontWeights.Bold : FontWeights.Normal };
                // The width is fixed and the height unbounded, so with wrapping on, a line that is
                // too long shows up as extra height.
                probe.Measure(new Size((element.IsQuarterTurn ? element.HeightMm : element.WidthMm) * 3.7795275590551185, double.PositiveInfinity));
                // The text may exceed the field height by up to 0.1 DIP before it is reported; the
                // message quotes at most the first 40 characters.
                message = probe.DesiredSize.Height > (element.IsQuarterTurn ? element.WidthMm : element.HeightMm) * 3.7795275590551185 + .1
                    ? element.Name + ": значение не вмещается в отведённое место (" + (text.Length > 40 ? text[..40] + "..." : text) + ")"
                    : "";
                _cache[(i, text)] = message;
            }
            if (message.Length > 0) problem += (problem.Length > 0 ? "; " : "") + message;
        }
        // Ошибка нормализации значения ШК/QR становится сообщением, как у любого другого поля, а не исключением.
        for (var barcodeIndex = 0; barcodeIndex < _barcodeElements.Count; barcodeIndex++)
        {
            var element = _barcodeElements[barcodeIndex];
            // Offsetting by 1000 keeps barcode entries apart from text element positions in the
            // shared cache.
            var key = 1000 + barcodeIndex;
            var value = LabelVisualFactory.Value(item, _layout, element);
            if (!_cache.TryGetValue((key, value), out var message))
            {
                try
                {
                    LabelBarcode.Normalize(value, element.BarcodeType);
                    message = "";
                }
                catch (Exception ex) { message = element.Name + ": " + ex.Message; }
                // Failures are cached too, so a repeated bad value is reported again without
                // another normalization attempt.
                _cache[(key, value)] = message;
            }
            if (message.Length > 0) problem += (problem.Length > 0 ? "; " : "") + message;
        }
        return problem;
    }
}
