using System.Text.Json.Serialization;

namespace ChestnyZnakCli;

/// <summary>
/// Карточка товара Национального каталога (подробная информация по GTIN). Кэшируется как JSON
/// (SuzCatalogCacheItem.FullCard), поэтому вычисляемые сводки в JSON не пишутся.
/// </summary>
public sealed class ProductCardInfo
{
    // Attribute names the card views read by name (compared trimmed, ignoring case).
    public const string ArticleAttr = "Артикул";
    public const string ColorCodeAttr = "Код цвета";
    public const string CompositionAttr = "Состав";
    public const string UpperMaterialAttr = "Материал верха";
    public const string MaterialAttr = "Материал изделия";
    public const string GenderAttr = "Целевой пол";
    public const string ChildGenderAttr = "Пол ребенка";
    public const string ColorAttr = "Цвет";
    public const string TechnicalRegulationsAttr = "Технический регламент";
    public const string SaleDeclarationAttr = "Декларация о соответствии";
    public const string DeclarationAuxiliaryAttr = "Сертификат соответствия";
    private const string SizeAttr = "Размер";
    /// <summary>Attribute 35 holds the size; its value type names the size system.</summary>
    private const int SizeAttrId = 35;
    private static readonly string[] KindAttrs = ["Вид товара", "Вид изделия"];

    [JsonPropertyName("good_id")] public long GoodId { get; set; }
    [JsonPropertyName("gtin")] public string? Gtin { get; set; }
    [JsonPropertyName("good_name")] public string? GoodName { get; set; }
    [JsonPropertyName("brand_name")] public string? BrandName { get; set; }
    [JsonPropertyName("tnved")] public string? Tnved { get; set; }
    [JsonPropertyName("good_status")] public string? GoodStatus { get; set; }
    /// <summary>
    /// A card can carry several detailed statuses at once, as in the product list.
    /// </summary>
    [JsonPropertyName("good_detailed_status")] public List<string>? DetailedStatuses { get; set; }
    [JsonPropertyName("created_date")] public string? CreateDate { get; set; }
    [JsonPropertyName("published_date")] public string? PublishedDate { get; set; }
    [JsonPropertyName("producer_name")] public string? ProducerName { get; set; }
    [JsonPropertyName("producer_inn")] public string? ProducerInn { get; set; }
    [JsonPropertyName("categories")] public List<NationalCatalogCategory>? Categories { get; set; }
    [JsonPropertyName("good_attrs")] public List<ProductAttribute>? GoodAttrs { get; set; }
    [JsonPropertyName("identified_by")] public List<NationalCatalogIdentifier>? IdentifiedBy { get; set; }
    /// <summary>
    /// The flags stay null when the catalog leaves them out; callers test them with == true or
    /// == false, so a missing flag decides nothing.
    /// </summary>
    [JsonPropertyName("is_sim")] public bool? IsSim { get; set; }
    [JsonPropertyName("is_set")] public bool? IsSet { get; set; }
    [JsonPropertyName("is_kit")] public bool? IsKit { get; set; }
    [JsonPropertyName("is_tech_gtin")] public bool? IsTechGtin { get; set; }
    [JsonPropertyName("set_gtins")] public List<SetGtinItem>? SetGtins { get; set; }

    /// <summary>The TN VED code when the card holds the full 10 digits; otherwise null.</summary>
    [JsonIgnore]
    public string? Tnved10 => Tnved is { Length: 10 } code && code.All(char.IsAsciiDigit) ? code : null;

    /// <summary>The card's name, trimmed; null when the card has none.</summary>
    [JsonIgnore]
    public string? ProductTitle => string.IsNullOrWhiteSpace(GoodName) ? null : GoodName.Trim();

    /// <summary>Category names in the card's order, e.g. "Обувь, Сапоги".</summary>
    [JsonIgnore]
    public string CategoriesSummary => string.Join(", ", (Categories ?? [])
        .Select(category => category.CatName?.Trim())
        .Where(name => !string.IsNullOrEmpty(name))
        .Distinct());

    [JsonIgnore]
    public string ProductKind => AttributeValues(KindAttrs);

    /// <summary>Sizes of the card: attribute 35 or an attribute named "Размер".</summary>
    [JsonIgnore]
    public string SizeValues => Join(SizeAttributes().Select(attribute => attribute.AttrValue));

    /// <summary>The size systems of the card's sizes (the value types of the size attributes).</summary>
    [JsonIgnore]
    public string SizeTypeValues => Join(SizeAttributes().Select(attribute => attribute.AttrValueType));

    /// <summary>
    /// Every filled attribute as "name: value unit", one attribute after another with "; ";
    /// repeated values of one attribute are joined with ", ".
    /// </summary>
    [JsonIgnore]
    public string FullSummary => string.Join("; ", (GoodAttrs ?? [])
        .Where(attribute => !string.IsNullOrWhiteSpace(attribute.AttrName) && !string.IsNullOrWhiteSpace(attribute.AttrValue))
        .GroupBy(attribute => attribute.AttrName!.Trim(), StringComparer.OrdinalIgnoreCase)
        .Select(group => group.Key + ": " + Join(group.Select(WithUnit))));

    /// <summary>
    /// The values of the attributes with any of the given names, in the order of the names, without
    /// repeats and joined with ", "; an empty string when none is filled.
    /// </summary>
    public string AttributeValues(params string[] names) => Join(names.SelectMany(name => (GoodAttrs ?? [])
        .Where(attribute => string.Equals(attribute.AttrName?.Trim(), name, StringComparison.OrdinalIgnoreCase))
        .Select(attribute => attribute.AttrValue)));

    private IEnumerable<ProductAttribute> SizeAttributes() => (GoodAttrs ?? []).Where(attribute =>
        attribute.AttrId == SizeAttrId || string.Equals(attribute.AttrName?.Trim(), SizeAttr, StringComparison.OrdinalIgnoreCase));

    private static string WithUnit(ProductAttribute attribute) =>
        attribute.AttrValue!.Trim() + (string.IsNullOrWhiteSpace(attribute.AttrValueType) ? "" : " " + attribute.AttrValueType.Trim());

    private static string Join(IEnumerable<string?> values) => string.Join(", ", values
        .Where(value => !string.IsNullOrWhiteSpace(value))
        .Select(value => value!.Trim())
        .Distinct(StringComparer.Ordinal));
}

/// <summary>Атрибут карточки товара (good_attrs).</summary>
public sealed class ProductAttribute
{
    [JsonPropertyName("attr_id")] public int AttrId { get; set; }
    [JsonPropertyName("attr_name")] public string? AttrName { get; set; }
    /// <summary>
    /// Read through the lenient converter, because the catalog may send a number or bool here.
    /// </summary>
    [JsonPropertyName("attr_value"), JsonConverter(typeof(NationalCatalogLenientStringConverter))]
    public string? AttrValue { get; set; }
    [JsonPropertyName("attr_value_type")] public string? AttrValueType { get; set; }
    [JsonPropertyName("attr_group_name")] public string? AttrGroupName { get; set; }
}

/// <summary>Вложение набора: GTIN и количество (set_gtins карточки и фида).</summary>
public sealed class SetGtinItem
{
    [JsonPropertyName("gtin")] public string Gtin { get; set; } = "";
    [JsonPropertyName("quantity")] public int Quantity { get; set; }
}
