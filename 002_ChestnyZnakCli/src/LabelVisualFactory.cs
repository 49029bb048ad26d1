/*
 * Builds the WPF visual for one label and the text values printed on it. Create places each
 * visible layout element on a white, clipped Canvas at its millimetre position. It picks a
 * barcode, sign, image or text block by the element's key; text comes from Value, or from
 * ExpandText when the element has a {{token}} template. MatrixBarcodeElement draws the Data Matrix
 * and Code 128 modules and carries its own GS1 Data Matrix encoder. LabelDocumentPaginator gives
 * printing one newly built label per page, and the designer calls the same Create, where most
 * fields show their element name instead of item data.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Linq;
using System.IO;

namespace ChestnyZnakCli;

public static class LabelVisualFactory
{
    /// <summary>
    /// Device-independent units per millimetre at 96 per inch: 10 mm is about 37.8 units.
    /// </summary>
    public const double DipPerMm = 96.0 / 25.4;
    private static FontFamily? _embeddedFont;

    /// <summary>
    /// Returns null without storing anything when not called on the application's dispatcher
    /// thread, so a later call on that thread can still resolve the resource. A font once found is
    /// kept.
    /// </summary>
    public static FontFamily? EmbeddedFont => _embeddedFont ??= Application.Current?.Dispatcher.CheckAccess() == true
        ? Application.Current.TryFindResource("CatalogFont") as FontFamily
        : null;

    /// <summary>
    /// Maps an element key to the text it prints; unknown keys give an empty string. A positive
    /// GtinLastDigits keeps only the end of the GTIN, capped at its length: 4 on 04601234567890
    /// gives 7890. The sequence number prints as at least 1.
    /// </summary>
    public static string Value(LabelCodeItem item, LabelLayoutSettings layout, LabelElementSetting element)
    {
        return element.Key switch
        {
            LabelRenderSettings.ProductName => item.ProductName,
            "article" => item.Article,
            LabelRenderSettings.Size => item.Size,
            "gtin" when element.GtinLastDigits > 0 => item.Gtin[^Math.Min(element.GtinLastDigits, item.Gtin.Length)..],
            "gtin" or "gtinBarCode" => item.Gtin,
            "humanCode" => HumanReadableMarkingCode(item.PrintableCode, item.ProductGroup),
            LabelRenderSettings.ProductionDate => layout.ProductionDate,
            "customText" => layout.CustomText,
            LabelRenderSettings.StaticText => element.StaticText,
            "catalogField" => LabelCatalogData.TemplateField(item, element.FieldKey),
            "competitionCode" or "marketplaceBarcode" => item.MarketplaceBarcode,
            "eac" => LabelRenderSettings.EacSign,
            "tobaccoSequence" => Math.Max(1, item.SequenceNumber).ToString(),
            _ => ""
        };
    }

    /// <summary>
    /// Maps built-in template token names to Value keys; a source starting with catalogField+ is
    /// looked up as the catalog field named by the rest.
    /// </summary>
    internal static readonly Dictionary<string, string> TextTokens = new()
    {
        ["Article"] = "article",
        [LabelRenderSettings.Size] = LabelRenderSettings.Size,
        [LabelRenderSettings.Season] = "catalogField+season",
        ["Sequence"] = "tobaccoSequence",
        [LabelRenderSettings.ProductName] = LabelRenderSettings.ProductName,
        ["Gtin"] = "gtin",
        ["MarkingCode"] = "humanCode",
        [LabelRenderSettings.ProductionDate] = LabelRenderSettings.ProductionDate,
        ["CustomText"] = "customText",
        ["MarketplaceBarcode"] = "marketplaceBarcode"
    };

    internal static string ExpandText(string template, Dictionary<string, string>? fields, LabelCodeItem item, LabelLayoutSettings layout, LabelElementSetting element, ISet<string>? missing = null)
        => System.Text.RegularExpressions.Regex.Replace(template, @"\{\{\s*([^{}]+?)\s*\}\}", match =>
        {
            // A token is any name without braces, so the designer's fields named after their
            // Russian titles, such as {{Цвет из группы}}, are read as the designer writes them.
            // The FixedText token becomes a literal "{{", so templates can print braces.
            if (match.Value == LabelRenderSettings.FixedText) return "{{";
            var key = match.Groups[1].Value;
            string? source = null;
            // A token is looked up first in the element's own field map, then in the built-in
            // tokens. An unknown token stays in the text unchanged, braces included.
            if (fields?.TryGetValue(key, out source) != true && !TextTokens.TryGetValue(key, out source)) return match.Value;
            // source[13..] drops the 13-character catalogField+ prefix. Other sources go through
            // Value with a bare element carrying only the key and digit count, so the element's
            // prefix is not added per token.
            var value = source!.StartsWith("catalogField+", StringComparison.Ordinal)
                ? LabelCatalogData.TemplateField(item, source[13..])
                : Value(item, layout, new LabelElementSetting { Key = source, GtinLastDigits = element.GtinLastDigits });
            // An empty or blank value is still substituted, and the token name goes into missing
            // when the caller passed a set.
            if (string.IsNullOrWhiteSpace(value)) missing?.Add(key);
            return value;
        });

    /// <summary>
    /// Without a template the prefix goes before the plain value; with one, the template alone
    /// makes the text.
    /// </summary>
    public static string DisplayText(LabelCodeItem item, LabelLayoutSettings layout, LabelElementSetting element)
        => element.TextTemplate is null ? element.Prefix + Value(item, layout, element) : ExpandText(element.TextTemplate, element.TextFields, item, layout, element);

    /// <summary>
    /// Non-GS1 tobacco codes show their first 25 characters. A parsed code prints as (01)GTIN, a
    /// group separator and (21)serial. Failing that, a payload starting with 010 with 21 at index
    /// 16 is split by position, so 0104601234567890215abc gives (01)04601234567890 and (21)5abc.
    /// Any other payload is shown as is.
    /// </summary>
    private static string HumanReadableMarkingCode(string code, string group)
    {
        if (MarkingCodeStructure.IsNonGs1Tobacco(code, group)) return code[..25];
        var parsed = MarkingCodeStructure.Parse(code);
        if (parsed.IsValid) return $"(01){parsed.Gtin}\u001d(21){parsed.Serial}";
        var (payload, _) = MarkingCodeStructure.Split(code);
        return payload.StartsWith("010", StringComparison.Ordinal) && payload.Length >= 18 && payload.Substring(16, 2) == "21"
            ? $"(01){payload.Substring(2, 14)}\u001d(21){payload[18..]}" : payload;
    }

    /// <summary>
    /// Outside the designer, throws when a layout bound to a 14-character GTIN is used for an item
    /// with a different GTIN. Elements are added in list order, so later ones draw over earlier
    /// ones. Each is sized and placed from its millimetre fields times DipPerMm and scale.
    /// </summary>
    public static Canvas Create(LabelCodeItem item, LabelLayoutSettings layout, double scale = 1, bool designer = false)
    {
        if (!designer && layout.SourceGtin.Length == 14 && !string.Equals(item.Gtin, layout.SourceGtin, StringComparison.Ordinal))
            throw new InvalidOperationException($"Макет '{layout.Name}' сохранён для GTIN {layout.SourceGtin}, а код относится к {item.Gtin}.");
        var canvas = new Canvas { Width = layout.WidthMm * DipPerMm * scale, Height = layout.HeightMm * DipPerMm * scale, Background = Brushes.White, ClipToBounds = true };
        foreach (var element in layout.Elements.Where(x => x.Visible))
        {
            FrameworkElement visual;
            // The Data Matrix is encoded as GS1 except for non-GS1 tobacco codes.
            if (element.Key == "matrix") visual = new MatrixBarcodeElement(item.PrintableCode, ZXing.BarcodeFormat.DATA_MATRIX, !MarkingCodeStructure.IsNonGs1Tobacco(item.Code, item.ProductGroup));
            else if (element.Key == LabelRenderSettings.Humming) { if (!Sscc.IsValidKitu(item.Code)) throw new InvalidOperationException("Метка Humming требует код КИТУ."); visual = new MatrixBarcodeElement(LabelRenderSettings.HummingGs1Prefix + item.Code, ZXing.BarcodeFormat.CODE_128, false); }
            else if (element.Key == LabelRenderSettings.WhiteRectangle) visual = new Border { Background = Brushes.White };
            else if (element.Key == "eac") visual = new EacSignElement(element.EacStyle == LabelRenderSettings.EacBlackText);
            else if (element.Key == "careSymbol") visual = new CareSymbolElement(element.Symbol);
            else if (element.Key == LabelRenderSettings.ImageBlock)
            {
                var image = new System.Windows.Controls.Image { Stretch = Stretch.Uniform };
                if (!string.IsNullOrWhiteSpace(element.ImageData))
                {
                    try
                    {
                        // Accepts either bare base64 or a data URL, keeping what follows the first
                        // comma. Any decoding failure is swallowed and leaves the image empty.
                        var base64 = element.ImageData.Contains(',') ? element.ImageData[(element.ImageData.IndexOf(',') + 1)..] : element.ImageData;
                        using var stream = new MemoryStream(Convert.FromBase64String(base64));
                        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad reads the whole stream during EndInit, so the bitmap stays valid
                        // after the using block disposes the stream; freezing it lets other
                        // threads use it.
                        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                        bitmap.Freeze();
                        image.Source = bitmap;
                    }
                    catch { }
                }
                visual = image;
            }
            else if (element.Key is "gtinBarCode" or "competitionCode")
            {
                // In the designer a sample value for the barcode type is encoded, and the text
                // under it is replaced by the element name in braces.
                visual = LabelBarcode.Create(element, designer ? LabelBarcode.Sample(element.BarcodeType) : Value(item, layout, element), scale);
                if (designer && visual is Grid g) foreach (var t in g.Children.OfType<TextBlock>()) t.Text = $"{{{element.Name}}}";
            }
            else
            {
                var isSpecialText = element.Key is LabelRenderSettings.StaticText or "customText" or "eac" or "tobaccoSequence" or "article";
                // In the designer most text shows {Name}. Real values stay for static and custom
                // text, the sign, the sequence, the article and a GTIN cut to its last digits.
                var value = designer && (element.Key != "gtin" || element.GtinLastDigits <= 0) && !isSpecialText ? $"{{{element.Name}}}" : Value(item, layout, element);
                // Font size is at least 1 before scaling. The embedded font is used only if it
                // resolved; otherwise the font name goes to FontFamily.
                var text = new TextBlock { Text = element.TextTemplate is null ? element.Prefix + value : DisplayText(item, layout, element), FontFamily = element.FontFamily == LabelRenderSettings.EmbeddedFont && EmbeddedFont is not null ? EmbeddedFont : new FontFamily(element.FontFamily), FontSize = Math.Max(1, element.FontSize) * scale, FontWeight = element.Bold ? FontWeights.Bold : FontWeights.Normal, FontStyle = element.Italic ? FontStyles.Italic : FontStyles.Normal, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brushes.Black, TextAlignment = element.HorizontalTextAlignment switch { LabelRenderSettings.CenterValue => TextAlignment.Center, LabelRenderSettings.RightValue => TextAlignment.Right, _ => TextAlignment.Left }, VerticalAlignment = element.VerticalTextAlignment switch { LabelRenderSettings.CenterValue => VerticalAlignment.Center, LabelRenderSettings.BottomValue => VerticalAlignment.Bottom, _ => VerticalAlignment.Top }, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
                visual = new Grid { Children = { text } };
            }
            // Rotation uses LayoutTransform inside a clipping Grid, so the size set below applies
            // to the wrapper and a rotated box is cut to it.
            if (element.Rotation != 0) { visual.LayoutTransform = new RotateTransform(element.Rotation); var clip = new Grid { ClipToBounds = true }; clip.Children.Add(visual); visual = clip; }
            visual.Width = element.WidthMm * DipPerMm * scale;
            visual.Height = element.HeightMm * DipPerMm * scale;
            // Tag links the visual back to the element setting that produced it.
            visual.Tag = element;
            Canvas.SetLeft(visual, element.XMm * DipPerMm * scale);
            Canvas.SetTop(visual, element.YMm * DipPerMm * scale);
            canvas.Children.Add(visual);
        }
        return canvas;
    }
}

/// <summary>
/// Fills the whole element with the background colour, then draws eleven rectangles placed as
/// fractions of the actual size, so the sign scales with the element. True gives white shapes on
/// black.
/// </summary>
public sealed class EacSignElement(bool darkBackground) : FrameworkElement
{
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var background = darkBackground ? Brushes.Black : Brushes.White;
        var foreground = darkBackground ? Brushes.White : Brushes.Black;
        dc.DrawRectangle(background, null, new Rect(0, 0, ActualWidth, ActualHeight));
        double w = ActualWidth, h = ActualHeight;
        void R(double x, double y, double width, double height) => dc.DrawRectangle(foreground, null, new Rect(x * w, y * h, width * w, height * h));
        R(.06, .08, .105, .84); R(.06, .08, .235, .105); R(.06, .45, .225, .105); R(.06, .815, .235, .105);
        R(.355, .08, .105, .84); R(.585, .08, .105, .84); R(.355, .08, .335, .105); R(.355, .45, .335, .105);
        R(.75, .08, .105, .84); R(.75, .08, .225, .105); R(.75, .815, .225, .105);
    }
}

public sealed class MatrixBarcodeElement : FrameworkElement
{
    private readonly ZXing.Common.BitMatrix _matrix;
    private readonly bool _square;

    /// <summary>
    /// OnRender computes cell size from the actual size, so a resize must trigger a redraw.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        InvalidateVisual();
    }

    public MatrixBarcodeElement(string content, ZXing.BarcodeFormat format, bool gs1DataMatrix)
    {
        // Aliased edges keep module borders sharp instead of blending neighbouring cells.
        RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
        _square = format == ZXing.BarcodeFormat.DATA_MATRIX;
        // Blank content is replaced by a fixed text so the encoder always has data and content[0]
        // below exists.
        if (string.IsNullOrWhiteSpace(content)) content = "BIEDRONKA ZAMIENNIK DATA MATRIX";
        if (_square)
        {
            // A leading group separator is dropped for GS1 because the encoder puts its own FNC1
            // at the start.
            var data = gs1DataMatrix && content[0] == '\u001d' ? content[1..] : content;
            _matrix = gs1DataMatrix ? EncodeGs1Ascii(data) : new ZXing.Datamatrix.DataMatrixWriter().encode(data, ZXing.BarcodeFormat.DATA_MATRIX, 0, 0, new Dictionary<ZXing.EncodeHintType, object> { [ZXing.EncodeHintType.GS1_FORMAT] = gs1DataMatrix, [ZXing.EncodeHintType.DATA_MATRIX_COMPACT] = gs1DataMatrix, [ZXing.EncodeHintType.CHARACTER_SET] = "ISO8859_1", [ZXing.EncodeHintType.DATA_MATRIX_SHAPE] = ZXing.Datamatrix.Encoder.SymbolShapeHint.FORCE_SQUARE, [ZXing.EncodeHintType.MARGIN] = 1 });
        }
        else _matrix = new ZXing.MultiFormatWriter().encode(content, format, 0, 0, new Dictionary<ZXing.EncodeHintType, object> { [ZXing.EncodeHintType.MARGIN] = format == ZXing.BarcodeFormat.CODE_128 && content.StartsWith('ñ') ? 20 : 10 });
    }

    /// <summary>
    /// Encodes ECC 200 in ASCII mode. Codeword 232 (FNC1) comes first, each digit pair becomes 130
    /// plus its value ("01" gives 131, "21" gives 151), and other ASCII becomes its code plus 1.
    /// Latin-1 becomes 235 (upper shift) followed by its code minus 127.
    /// </summary>
    private static ZXing.Common.BitMatrix EncodeGs1Ascii(string payload)
    {
        var text = new System.Text.StringBuilder().Append('è');
        for (var i = 0; i < payload.Length; i++)
        {
            var c = payload[i];
            if (char.IsAsciiDigit(c) && i + 1 < payload.Length && char.IsAsciiDigit(payload[i + 1])) text.Append((char)(130 + (c - 48) * 10 + payload[++i] - 48));
            else if (c <= 127) text.Append((char)(c + 1));
            else if (c <= 255) text.Append('ë').Append((char)(c - 127));
            else throw new InvalidOperationException("GS1 Data Matrix поддерживает только ASCII/Latin-1 символы.");
        }
        // Picks the smallest square symbol that fits the codewords; its data capacity is summed
        // over all interleaved blocks.
        var info = ZXing.Datamatrix.Encoder.SymbolInfo.lookup(text.Length, ZXing.Datamatrix.Encoder.SymbolShapeHint.FORCE_SQUARE);
        var dataLength = Enumerable.Range(1, info.getInterleavedBlockCount()).Sum(info.getDataLengthForInterleavedBlock);
        // Free capacity gets 129 first, then scrambled pads: at position 5 the value is 130 + 745
        // mod 253 = 369, which wraps to 115.
        if (text.Length < dataLength) text.Append('\u0081');
        while (text.Length < dataLength) { var pad = 130 + (149 * (text.Length + 1)) % 253; text.Append((char)(pad > 254 ? pad - 254 : pad)); }
        var codewords = ZXing.Datamatrix.Encoder.ErrorCorrection.encodeECC200(text.ToString(), info);
        var placement = new ZXing.Datamatrix.Encoder.DefaultPlacement(codewords, info.getSymbolDataWidth(), info.getSymbolDataHeight());
        placement.place();
        // Two modules larger than the symbol, leaving a one-module quiet zone on each side.
        var result = new ZXing.Common.BitMatrix(info.getSymbolWidth() + 2, info.getSymbolHeight() + 2);
        for (var y = 0; y < info.getSymbolHeight(); y++) for (var x = 0; x < info.getSymbolWidth(); x++)
        {
            var regionX = x % (info.matrixWidth + 2);
            var regionY = y % (info.matrixHeight + 2);
            // In each data region the top row alternates, the bottom row and left column are
            // solid, and the right column alternates. Other modules come from placement, after
            // subtracting two border modules for each region before them.
            bool bit = regionY == 0 ? x % 2 == 0 : regionY == info.matrixHeight + 1 || regionX == 0 ? true : regionX == info.matrixWidth + 1 ? regionY % 2 == 1 : placement.getBit(x - 1 - 2 * (x / (info.matrixWidth + 2)), y - 1 - 2 * (y / (info.matrixHeight + 2)));
            result[x + 1, y + 1] = bit;
        }
        return result;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
        // Data Matrix cells are square and sized to fit both dimensions; linear codes stretch to
        // the full width and height independently.
        double cell = _square ? Math.Min(ActualWidth / _matrix.Width, ActualHeight / _matrix.Height) : ActualWidth / _matrix.Width, cellY = _square ? cell : ActualHeight / _matrix.Height;
        var geom = new StreamGeometry { FillRule = FillRule.Nonzero };
        using (var g = geom.Open()) for (var y = 0; y < _matrix.Height; y++) for (var x = 0; x < _matrix.Width; )
        {
            if (!_matrix[x, y]) { x++; continue; }
            // Each run of dark cells in a row becomes one rectangle, so the geometry holds one
            // figure per run rather than per cell.
            var start = x; while (x < _matrix.Width && _matrix[x, y]) x++;
            var x0 = start * cell; var y0 = y * cellY; var x1 = x * cell; var y1 = (y + 1) * cellY;
            g.BeginFigure(new Point(x0, y0), true, true); g.PolyLineTo([new(x1, y0), new(x1, y1), new(x0, y1)], false, false);
        }
        geom.Freeze(); dc.DrawGeometry(Brushes.Black, null, geom);
    }
}

public sealed class LabelDocumentPaginator(IReadOnlyList<LabelCodeItem> items, LabelLayoutSettings layout) : DocumentPaginator
{
    /// <summary>
    /// Defaults to the label size in device-independent units; the setter changes only the size
    /// used to lay out and report pages.
    /// </summary>
    private Size _pageSize = new(layout.WidthMm * 96 / 25.4, layout.HeightMm * 96 / 25.4);
    public override bool IsPageCountValid => true; public override int PageCount => items.Count; public override Size PageSize { get => _pageSize; set => _pageSize = value; } public override IDocumentPaginatorSource? Source => null;
    /// <summary>
    /// Page numbers outside the list return DocumentPage.Missing. Each valid page builds and lays
    /// out a new visual at scale 1 outside designer mode, so a GTIN mismatch throws here.
    /// </summary>
    public override DocumentPage GetPage(int pageNumber) { if (pageNumber < 0 || pageNumber >= items.Count) return DocumentPage.Missing; var c = LabelVisualFactory.Create(items[pageNumber], layout); c.Measure(_pageSize); c.Arrange(new Rect(new Point(0, 0), _pageSize)); c.UpdateLayout(); return new DocumentPage(c, _pageSize, new Rect(_pageSize), new Rect(_pageSize)); }
}
