namespace ChestnyZnakCli;

/// <summary>
/// Element keys and values that <see cref="LabelVisualFactory"/> reads. These are the one set of
/// element keys: the other holders below, the designer, the importers and box labels point at
/// them.
/// </summary>
public static class LabelRenderSettings
{
    // Text elements (their keys double as template tokens, see LabelVisualFactory.TextTokens).
    public const string ProductName = "ProductName";
    public const string Size = "Size";
    public const string Season = "Season";
    public const string ProductionDate = "ProductionDate";
    public const string StaticText = "StaticText";
    /// <summary>The text an "eac" element gives as a value.</summary>
    public const string EacSign = "EAC";
    /// <summary>A whole template token that prints as a literal "{{".</summary>
    public const string FixedText = "{{Braces}}";

    // Graphic elements.
    /// <summary>The box code (KITU) as a GS1-128 barcode.</summary>
    public const string Humming = "kituBarcode";
    /// <summary>FNC1 in ZXing's Code 128 content: it makes the barcode GS1-128.</summary>
    public const string HummingGs1Prefix = "\u00f1";
    public const string WhiteRectangle = "whiteRectangle";
    public const string ImageBlock = "image";
    /// <summary>The EAC style drawn white on black (the designer's dark background).</summary>
    public const string EacBlackText = "dark";

    /// <summary>The font family name that stands for the application's CatalogFont.</summary>
    public const string EmbeddedFont = "CatalogFont";

    // Text alignment values, as the designer stores them.
    public const string CenterValue = "center";
    public const string RightValue = "right";
    public const string BottomValue = "bottom";
}

/// <summary>The print window's names for elements, pointed at the factory's keys.</summary>
public static class LabelElementKind
{
    public const string Num = LabelLayoutSettings.SeqKey;
    public const string Dm = "matrix";
    /// <summary>The marketplace barcode drawn as a barcode.</summary>
    public const string MpQrText = "competitionCode";
    /// <summary>The marketplace barcode as text.</summary>
    public const string Marketplace = "marketplaceBarcode";
    /// <summary>The GTIN drawn as a barcode.</summary>
    public const string QrText = "gtinBarCode";
    // Colour, season and route come from the card's or the file's fields: "catalogField" elements.
    public const string Color = "catalogField";
    public const string Size = LabelRenderSettings.Size;
    public const string Season = "catalogField";
    public const string Route = "catalogField";
}

/// <summary>Column names of <see cref="LabelCodeItem.GroupValues"/> and field keys the print window reads.</summary>
public static class LabelFields
{
    // The columns the article falls back to, in this order.
    public const string Model = "Модель";
    public const string Art = "Артикул";
    public const string Model2 = "Артикул продавца";
    public const string ColorRouteSize = "Артикул цвета";
    /// <summary>The product's id in the catalogue (a <see cref="LabelCodeItem.Fields"/> key).</summary>
    public const string ProductId = LabelDocument.Keys.CatalogCode;
}

public static class LabelDocument
{
    /// <summary>Keys of <see cref="LabelCodeItem.Fields"/> filled from a catalogue card.</summary>
    public static class Keys
    {
        public const string ManufacturerArticle = "manufacturerArticle";
        public const string ProductionDate = "productionDate";
        public const string ProductTitle = "productTitle";
        public const string Brand = "brand";
        public const string Producer = "producer";
        public const string ProducerInn = "producerInn";
        public const string Tnved = "tnved";
        public const string CatalogCode = "catalogCode";
        public const string WarehouseRole = "warehouseRole";
    }
}

public static class LabelDesign
{
    /// <summary>The field that carries a code's warehouse role (the same field the catalogue data fills).</summary>
    public const string FirstElementKey = LabelDocument.Keys.WarehouseRole;
}

/// <summary>The PDF importer's element kinds, pointed at the factory's keys.</summary>
public static class ZplElementKind
{
    /// <summary>The code's caption under the DataMatrix.</summary>
    public const string Text = LabelLayoutSettings.CisKey;
    public const string DataMatrix = LabelElementKind.Dm;
    public const string Image = LabelRenderSettings.ImageBlock;
}

public static class ZplHorizontalAlignment
{
    public const string Left = "left";
}
