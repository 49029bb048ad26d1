/*
 * Turns national catalog attribute definitions and spreadsheet cell text into feed attributes.
 * ForCategory removes duplicate definitions and puts mandatory ones first. TypedValues reads a
 * value cell and an optional type cell, and pairs their ';'-separated parts by position to build
 * one feed attribute per part. TypeColumn builds the type-column header used in its error
 * messages. HasTypes, Status and MainColumn are small lookups on definitions and codes.
 */
namespace ChestnyZnakCli;

public static class CatalogFieldOrder
{
    /// <summary>
    /// DistinctBy keeps the first definition per AttrId, and the ordering then puts AttrType "m"
    /// first, keeping the original order within each group. For example, [o 5, m 7, m 5] becomes [o
    /// 5, m 7] and then [m 7, o 5].
    /// </summary>
    public static List<NationalCatalogAttributeDefinition> ForCategory(IEnumerable<NationalCatalogAttributeDefinition> fields) =>
        fields.DistinctBy(x => x.AttrId).OrderByDescending(x => x.AttrType == "m").ToList();

    /// <summary>
    /// Ids 3959 and 13933 share one heading, and any id not listed gives null.
    /// </summary>
    public static string MainColumn(int id) => id switch
    {
        3959 or 13933 => "ТН ВЭД",
        2478 => "Наименование товара",
        2504 => "Товарный знак",
        _ => null,
    };

    /// <summary>
    /// Both strings must be non-null. Empty value and type cells give an empty list.
    /// </summary>
    internal static List<NationalCatalogFeedAttribute> TypedValues(
        NationalCatalogAttributeDefinition field, string value, string types, bool hasColumn)
    {
        if (value.Length == 0 && types.Length == 0) return [];

        var available = field.ValueTypes ?? [];
        // Attribute 35 always needs explicit types. A blank types cell, or any trimmed part
        // exactly equal to "general_size", throws.
        if (field.AttrId == 35 && (string.IsNullOrWhiteSpace(types) ||
            types.Split(';').Any(t => t.Trim() == "general_size")))
            throw new InvalidOperationException("Размер одежды: нужно указать RU-размер в колонке " + TypeColumn(field) +
                " (примеры: 40, 46, 4XS-16XL, 24(XS), 28-34). general_size возвращает ошибку 1280.");
        if (!hasColumn && types.Length == 0 && value.Length > 0 && field.AttrId == 13914 && available.Count > 0)
            throw new InvalidOperationException("Процент верха одежды: укажи тип изделия в колонке " + TypeColumn(field) +
                " (например, knitted или ready_made) и повтори дважды - пара выровняется по количеству компонентов. Сервер не принимает верх без типа.");
        // With no type text, values are emitted without ValueType if there is no type column or
        // the definition offers no types. Multiplicity splitting here drops empty parts, so "a;
        // ;b" gives [a, b]. Otherwise control falls through, and the empty type then fails the
        // type lookup below.
        if (types.Length == 0)
        {
            if (!hasColumn || available.Count == 0)
                return (field.Multiplicity ? value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : [value])
                    .Select(v => new NationalCatalogFeedAttribute { AttributeId = field.AttrId, Value = v }).ToList();
        }
        // Empty parts are kept so that values and types line up by position. For example, "10;;20"
        // throws because of its blank part.
        var values = field.Multiplicity ? value.Split(';', StringSplitOptions.TrimEntries) : [value];
        var selected = field.Multiplicity ? types.Split(';', StringSplitOptions.TrimEntries) : [types];
        if (selected.Length != values.Length || values.Any(string.IsNullOrWhiteSpace))
            throw new InvalidOperationException("Колонка " + field.AttrName + " должна содержать значения и типы одинакового количества компонентов через ';'.");
        var result = new List<NationalCatalogFeedAttribute>();
        for (var i = 0; i < values.Length; i++)
        {
            // The match ignores case, but the spelling from the definition's list is stored.
            var type = available.FirstOrDefault(t => string.Equals(t, selected[i], StringComparison.OrdinalIgnoreCase));
            if (type is null) throw new InvalidOperationException("Колонка " + field.AttrName + " содержит недопустимый тип значения.");
            var normalized = field.AttrId == 35 ? CatalogClothingSize.Normalize(values[i], type) : values[i];
            result.Add(new(){AttributeId=field.AttrId,Value=normalized,ValueType=type});
        }
        return result;
    }
    /// <summary>
    /// For example, AttrId 7 with AttrName "Цвет" gives "7 - Цвет-тип".
    /// </summary>
    public static string TypeColumn(NationalCatalogAttributeDefinition field) => $"{field.AttrId} - {field.AttrName}-тип";
    /// <summary>
    /// A null ValueTypes list makes the comparison null, so the result is false.
    /// </summary>
    public static bool HasTypes(NationalCatalogAttributeDefinition field) =>
        field.ValueTypes?.Any(v => !string.IsNullOrWhiteSpace(v)) == true;
    /// <summary>
    /// Maps attribute type codes to Russian labels.
    /// </summary>
    public static string Status(string type) => type switch
    {
        "m" => "обязательный",
        "o" => "факультативный",
        "pm" => "пресет обязательный",
        "po" => "пресет факультативный",
        _ => "неизвестен",
    };
}
