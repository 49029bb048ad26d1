using System.Globalization;
using System.Xml.Linq;

namespace ChestnyZnakCli;

/// <summary>
/// Reads a FastReport .fr3 label (XML): the first page's size, its text objects as fixed texts,
/// its 2D barcode as the code's DataMatrix, other barcodes as the GTIN barcode, and its pictures
/// as images. The result is a starting layout to check in the designer.
/// </summary>
public static class Fr3LabelImporter
{
    private const long MaximumFileBytes = 20L * 1024L * 1024L;
    /// <summary>FastReport's object coordinates are screen pixels: 96 per inch.</summary>
    private const double MmPerPixel = 25.4 / 96.0;

    public static LabelLayoutSettings Import(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("Файл не найден.", path);
        if (info.Length > MaximumFileBytes) throw new InvalidOperationException("Файл .fr3 слишком большой (> 20 МБ).");
        XDocument document;
        using (var stream = File.OpenRead(path))
        using (var reader = System.Xml.XmlReader.Create(stream, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit }))
            document = XDocument.Load(reader);
        var page = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "TfrxReportPage")
            ?? throw new InvalidOperationException("В файле FR3 нет страницы отчёта (TfrxReportPage).");
        // Paper size and margins are millimetres; objects are placed inside the margins.
        var width = Number(page, "PaperWidth", 0);
        var height = Number(page, "PaperHeight", 0);
        if (page.Attribute("Orientation")?.Value == "poLandscape") (width, height) = (height, width);
        var left = Number(page, "LeftMargin", 0);
        var top = Number(page, "TopMargin", 0);
        var layout = new LabelLayoutSettings
        {
            Name = Path.GetFileNameWithoutExtension(path),
            WidthMm = Math.Round(width, 2),
            HeightMm = Math.Round(height, 2),
            Elements = []
        };
        foreach (var view in page.Descendants())
        {
            var kind = view.Name.LocalName;
            if (kind is not ("TfrxMemoView" or "TfrxPictureView" or "TfrxBarcode2DView" or "TfrxBarCodeView")) continue;
            // An object's Top is inside its band, whose own Top is on the page.
            var bandTop = view.Parent is { } band && band != page ? Number(band, "Top", 0) : 0;
            var x = left + Number(view, "Left", 0) * MmPerPixel;
            var y = top + (bandTop + Number(view, "Top", 0)) * MmPerPixel;
            var w = Number(view, "Width", 0) * MmPerPixel;
            var h = Number(view, "Height", 0) * MmPerPixel;
            // Objects are kept inside the label; ones that end up without area are dropped.
            x = Math.Clamp(x, 0, layout.WidthMm); y = Math.Clamp(y, 0, layout.HeightMm);
            w = Math.Min(w, layout.WidthMm - x); h = Math.Min(h, layout.HeightMm - y);
            if (w < 0.1 || h < 0.1) continue;
            var name = view.Attribute("Name")?.Value ?? kind;
            switch (kind)
            {
                case "TfrxMemoView":
                    var text = view.Attribute("Text")?.Value ?? "";
                    var style = (int)Number(view, "Font.Style", 0);
                    layout.Elements.Add(new LabelElementSetting(LabelRenderSettings.StaticText, name, true, text, x, y, w, h,
                        // Font.Height is negative pixels at 96 dpi; Font.Size, where written, is points.
                        view.Attribute("Font.Size") is not null ? Number(view, "Font.Size", 8) : Math.Abs(Number(view, "Font.Height", -11)) * 72 / 96)
                    {
                        FontFamily = view.Attribute("Font.Name")?.Value ?? "Arial",
                        Bold = (style & 1) != 0,
                        Italic = (style & 2) != 0,
                        HorizontalTextAlignment = view.Attribute("HAlign")?.Value switch { "haCenter" => LabelRenderSettings.CenterValue, "haRight" => LabelRenderSettings.RightValue, _ => "left" },
                        VerticalTextAlignment = view.Attribute("VAlign")?.Value switch { "vaCenter" => LabelRenderSettings.CenterValue, "vaBottom" => LabelRenderSettings.BottomValue, _ => "top" },
                    });
                    break;
                case "TfrxBarcode2DView":
                    var side = Math.Min(w, h);
                    layout.Elements.Add(new LabelElementSetting(LabelElementKind.Dm, name, true, "", x, y, side, side, 0));
                    break;
                case "TfrxBarCodeView":
                    layout.Elements.Add(new LabelElementSetting(LabelElementKind.QrText, name, true, "", x, y, w, h, 0)
                    {
                        BarcodeType = view.Attribute("BarType")?.Value switch { "bcCodeEAN8" => "EAN_8", "bcCodeUPC_A" => "UPC_A", "bcCodeUPC_E0" or "bcCodeUPC_E1" => "UPC_E", "bcCodeEAN13" => "EAN_13", _ => "CODE_128" },
                        ShowBarcodeText = view.Attribute("ShowText")?.Value != "False",
                    });
                    break;
                case "TfrxPictureView":
                    // The picture's bytes are read only for picture objects that carry them.
                    var image = PictureBytes(view.Attribute("Picture.PropData")?.Value);
                    if (image is null) continue;
                    layout.Elements.Add(new LabelElementSetting(LabelRenderSettings.ImageBlock, name, true, "", x, y, w, h, 0)
                    {
                        ImageData = "data:image/png;base64," + Convert.ToBase64String(image)
                    });
                    break;
            }
        }
        LabelLayoutStore.Validate(layout);
        return layout;
    }

    private static double Number(XElement element, string attribute, double fallback)
        => double.TryParse(element.Attribute(attribute)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? value : fallback;

    /// <summary>
    /// Picture.PropData is the hex of a Delphi picture stream: the graphic's class name, then its
    /// data. The image starts at the first PNG, JPEG or BMP signature; none gives null.
    /// </summary>
    private static byte[]? PictureBytes(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex) || hex.Length % 2 != 0) return null;
        byte[] data;
        try { data = Convert.FromHexString(hex); }
        catch (FormatException) { return null; }
        for (var i = 0; i + 3 < data.Length; i++)
        {
            var png = data[i] == 0x89 && data[i + 1] == 0x50 && data[i + 2] == 0x4E && data[i + 3] == 0x47;
            var jpeg = data[i] == 0xFF && data[i + 1] == 0xD8 && data[i + 2] == 0xFF;
            var bmp = data[i] == 0x42 && data[i + 1] == 0x4D && i + 6 <= data.Length && BitConverter.ToInt32(data, i + 2) == data.Length - i;
            if (png || jpeg || bmp) return data[i..];
        }
        return null;
    }
}
