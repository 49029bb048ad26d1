using System.Text.Json;
using System.Text.Json.Serialization;

namespace ChestnyZnakCli;

/// <summary>
/// A label layout: its size in millimetres and the elements placed on it. Stored as JSON (the
/// active layout, the template library, exchange files); element keys are the ones
/// <see cref="LabelVisualFactory"/> draws.
/// </summary>
public sealed class LabelLayoutSettings
{
    // Keys of the fit checker's text and barcode elements, pointed at the factory's keys.
    public const string ManufacturedKey = LabelRenderSettings.ProductionDate;
    public const string OrganizationKey = "catalogField";
    public const string GtinKey = "gtin";
    public const string SerialKey = "humanCode";
    public const string CisKey = "humanCode";
    public const string StatusKey = "catalogField";
    public const string SeqKey = "tobaccoSequence";
    public const string CodeKey = "gtinBarCode";
    public const string QrKey = "competitionCode";
    /// <summary>The template token of the sequence number (see <see cref="LabelVisualFactory.TextTokens"/>).</summary>
    public const string SeqToken = "{{Sequence}}";
    public const string EmbeddedFontFamily = LabelRenderSettings.EmbeddedFont;

    public string Name { get; set; } = "Этикетка 58×40";
    public double WidthMm { get; set; } = 58;
    public double HeightMm { get; set; } = 40;
    /// <summary>14 digits when the layout was imported for one product; empty otherwise.</summary>
    public string SourceGtin { get; set; } = "";
    public string ProductionDate { get; set; } = "";
    public string CustomText { get; set; } = "";

    /// <summary>The default 58×40 mm label: the code's DataMatrix on the left, the product on the right.</summary>
    public List<LabelElementSetting> Elements { get; set; } =
    [
        new(LabelElementKind.Dm, "DataMatrix", true, "", 2, 2, 22, 22, 0),
        new(LabelRenderSettings.ProductName, "Наименование товара", true, "", 26, 2, 30, 13, 7),
        new("article", "Артикул", true, "", 26, 16, 30, 5, 7) { Prefix = "Арт.: " },
        new(LabelRenderSettings.Size, "Размер", true, "", 26, 21, 30, 5, 7) { Prefix = "Размер: " },
        new("gtin", "GTIN", true, "", 2, 26, 30, 4, 7),
        new("humanCode", "Код маркировки", true, "", 2, 30, 54, 8, 6),
        new(LabelElementKind.Num, "Номер", false, "", 40, 26, 16, 4, 8) { HorizontalTextAlignment = LabelRenderSettings.RightValue },
    ];
}

/// <summary>One element of a label layout; bound in the print window's element grid.</summary>
public sealed class LabelElementSetting
{
    public LabelElementSetting() { }

    public LabelElementSetting(string key, string name, bool visible, string text, double xMm, double yMm, double widthMm, double heightMm, double fontSize)
    {
        Key = key; Name = name; Visible = visible; StaticText = text;
        XMm = xMm; YMm = yMm; WidthMm = widthMm; HeightMm = heightMm; FontSize = fontSize;
    }

    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Visible { get; set; } = true;
    public double XMm { get; set; }
    public double YMm { get; set; }
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }

    public double FontSize { get; set; } = 9;
    public string FontFamily { get; set; } = "Arial";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public string HorizontalTextAlignment { get; set; } = "left";
    public string VerticalTextAlignment { get; set; } = "top";
    public string Prefix { get; set; } = "";
    public string StaticText { get; set; } = "";
    /// <summary>The field a "catalogField" element reads (see <see cref="LabelCatalogData.TemplateField"/>).</summary>
    public string FieldKey { get; set; } = "";
    /// <summary>Text with {{token}} fields; null draws the element's value after its prefix.</summary>
    public string? TextTemplate { get; set; }
    /// <summary>Tokens of the template that name fields of their own (token → source key).</summary>
    public Dictionary<string, string>? TextFields { get; set; }

    /// <summary>0, 90, 180 or 270 degrees; the element's box is given as it lies on the label.</summary>
    public int Rotation { get; set; }

    public int GtinLastDigits { get; set; }
    /// <summary>A <see cref="LabelBarcode.Formats"/> name.</summary>
    public string BarcodeType { get; set; } = "EAN_13";
    public bool ShowBarcodeText { get; set; } = true;
    /// <summary>The care symbol's code (<see cref="CareSymbols"/>).</summary>
    public string Symbol { get; set; } = "";
    public string EacStyle { get; set; } = "light";
    /// <summary>An image as base64, optionally after a data-URI prefix ending in a comma.</summary>
    public string ImageData { get; set; } = "";

    /// <summary>Elements that keep equal sides: the DataMatrix and care symbols.</summary>
    [JsonIgnore]
    public bool IsSquare => Key is LabelElementKind.Dm or "careSymbol";

    [JsonIgnore]
    public bool IsQuarterTurn => Rotation is 90 or 270;

    /// <summary>
    /// Turns the element to the given angle. Going between an upright and a quarter turn swaps
    /// the box's width and height, so the turned content keeps its own proportions.
    /// </summary>
    public void SetRotation(int rotation)
    {
        var angle = (rotation % 360 + 360) % 360;
        if ((angle is 90 or 270) != IsQuarterTurn) (WidthMm, HeightMm) = (HeightMm, WidthMm);
        Rotation = angle;
    }
}

/// <summary>The active label layout, kept in the data folder.</summary>
public static class LabelLayoutStore
{
    private const int MaximumElements = 30;

    /// <summary>The folder of the label files (the active layout, the template library, the print history).</summary>
    public static string ProfileDirectory => AppDataPaths.Combine("labels");

    private static string LayoutPath => Path.Combine(ProfileDirectory, "layout.json");

    public static bool HasSaved => File.Exists(LayoutPath);

    /// <summary>The saved layout; the default one when none is saved or the file can't be read.</summary>
    public static LabelLayoutSettings Load()
    {
        try
        {
            if (File.Exists(LayoutPath))
            {
                var layout = JsonSerializer.Deserialize<LabelLayoutSettings>(File.ReadAllText(LayoutPath));
                if (layout is not null) { Validate(layout); return layout; }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { }
        return new LabelLayoutSettings();
    }

    public static void Save(LabelLayoutSettings layout)
    {
        Validate(layout);
        Directory.CreateDirectory(ProfileDirectory);
        // Written beside the target and moved over it, so a failed write leaves the old layout.
        var temporary = LayoutPath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(layout));
        File.Move(temporary, LayoutPath, true);
    }

    /// <summary>
    /// Throws when the label is not 10 to 300 mm each way, holds more than 30 elements, or an
    /// element lies outside it.
    /// </summary>
    public static void Validate(LabelLayoutSettings layout)
    {
        if (!(layout.WidthMm is >= 10 and <= 300) || !(layout.HeightMm is >= 10 and <= 300))
            throw new InvalidOperationException("Ширина и высота этикетки должны быть от 10 до 300 мм.");
        if (layout.Elements is null) throw new InvalidOperationException("В макете нет списка объектов.");
        if (layout.Elements.Count > MaximumElements)
            throw new InvalidOperationException("На этикетке может быть не больше 30 объектов.");
        // A hundredth of a millimetre is allowed for rounding at the edges.
        const double tolerance = 0.01;
        foreach (var element in layout.Elements)
        {
            if (element is null) throw new InvalidOperationException("В макете есть пустой объект.");
            if (!double.IsFinite(element.XMm) || !double.IsFinite(element.YMm) || !(element.WidthMm > 0) || !(element.HeightMm > 0)
                || element.XMm < -tolerance || element.YMm < -tolerance
                || element.XMm + element.WidthMm > layout.WidthMm + tolerance || element.YMm + element.HeightMm > layout.HeightMm + tolerance)
                throw new InvalidOperationException($"Объект «{element.Name}» выходит за границы этикетки {layout.WidthMm:0.##}×{layout.HeightMm:0.##} мм.");
            if (!double.IsFinite(element.FontSize) || element.FontSize < 0)
                throw new InvalidOperationException($"У объекта «{element.Name}» неверный размер шрифта.");
        }
    }
}
