/*
 * Models for attribute definitions and the outgoing feed card, plus a lenient string converter.
 * CatalogFieldOrder reads AttrId, AttrType, Multiplicity and ValueTypes from a definition to build
 * NationalCatalogFeedAttribute items. Dependent attributes accept their value as a string, number
 * or boolean, and their reference list under either of two JSON names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ChestnyZnakCli;

/// <summary>Характеристика товара (атрибут) из GET /v4/attributes/get.</summary>
public class NationalCatalogAttributeDefinition
{
    [JsonPropertyName("attr_group_id")] public int AttrGroupId { get; set; }
    [JsonPropertyName("attr_id")] public int AttrId { get; set; }
    [JsonPropertyName("attr_name")] public string AttrName { get; set; }
    [JsonPropertyName("attr_group_name")] public string GroupName { get; set; }
    [JsonPropertyName("attr_field_type")] public string FieldType { get; set; }
    /// <summary>
    /// ForCategory sorts "m" first, and Status maps these codes to labels.
    /// </summary>
    [JsonPropertyName("attr_type")] public string AttrType { get; set; }
    [JsonPropertyName("attr_preset_only")] public bool PresetOnly { get; set; }
    /// <summary>
    /// When true, TypedValues splits the value and type cells on ';'.
    /// </summary>
    [JsonPropertyName("attr_multiplicity")] public bool Multiplicity { get; set; }
    [JsonPropertyName("attr_multiplicity_type")] public string MultiplicityType { get; set; }
    [JsonPropertyName("preset_url")] public string? PresetUrl { get; set; }
    [JsonPropertyName("dependent_attributes")] public List<NationalCatalogDependentAttribute>? DependentAttributes { get; set; }
    [JsonPropertyName("first_layer")] public bool FirstLayer { get; set; }
    [JsonPropertyName("second_layer")] public bool SecondLayer { get; set; }
    [JsonPropertyName("attr_preset")] public List<string>? Preset { get; set; }
    /// <summary>
    /// TypedValues matches chosen types against this list, ignoring case, and treats null as empty.
    /// </summary>
    [JsonPropertyName("attr_value_type")] public List<string>? ValueTypes { get; set; }
}

/// <summary>
/// "attrs" wins whichever order the two keys arrive in. "atters" only fills Atters while it is
/// null, a later "attrs" overwrites it, and the null getter keeps "atters" out of output.
/// </summary>
public class NationalCatalogDependentAttribute
{
    /// <summary>
    /// Uses the lenient converter, so 42106 arrives as "42106".
    /// </summary>
    [JsonPropertyName("value"), JsonConverter(typeof(NationalCatalogLenientStringConverter))] public string Value { get; set; }
    /// <summary>Фактическое поле GET /v4/attributes/get: {"value":42106,"attrs":[{"attr_id":3959,...}]}</summary>
    [JsonPropertyName("attrs")] public List<NationalCatalogDependentAttributeRef>? Atters { get; set; }
    /// <summary>Старое имя поля для совместимости и ручных тестов.</summary>
    [JsonPropertyName("atters"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<NationalCatalogDependentAttributeRef>? LegacyAttributes { get => null; set => Atters ??= value; }
}

public class NationalCatalogDependentAttributeRef
{
    [JsonPropertyName("attr_id")] public int AttrId { get; set; }
    [JsonPropertyName("first_layer")] public bool FirstLayer { get; set; }
    [JsonPropertyName("second_layer")] public bool SecondLayer { get; set; }
    [JsonPropertyName("attr_type")] public string AttrType { get; set; }
}

/// <summary>НК отдает значение зависимого атрибута как number; другие версии/область документа могут отдавать string/bool.</summary>
public sealed class NationalCatalogLenientStringConverter : JsonConverter<string>
{
    /// <summary>
    /// Integers become invariant text, so 42106 gives "42106". Other numbers go through double, so
    /// 1.5 gives "1.5". Booleans give "true" or "false", and objects or arrays give null.
    /// </summary>
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.TokenType switch
    {
        JsonTokenType.String => reader.GetString(),
        JsonTokenType.Number => reader.TryGetInt64(out var integer)
            ? integer.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : reader.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture),
        JsonTokenType.True => "true",
        JsonTokenType.False => "false",
        JsonTokenType.Null => null,
        _ => SkipAndNull(ref reader)
    };

    private static string? SkipAndNull(ref Utf8JsonReader reader)
    {
        // Skip moves the reader to the end of the object or array, as a converter must leave it on
        // the value's last token.
        reader.Skip();
        return null;
    }

    /// <summary>
    /// Writes any non-null value back as a JSON string, even one read as a number.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        if (value is null) writer.WriteNullValue();
        else writer.WriteStringValue(value);
    }
}

/// <summary>Одна карточка в формате GET /v3/feed/create&issue (data.goods).</summary>
public class NationalCatalogFeedEntry
{
    [JsonPropertyName("good_id")] public long? GoodId { get; set; }
    [JsonPropertyName("gtin")] public string? Gtin { get; set; }
    [JsonPropertyName("good_name")] public string? GoodName { get; set; }
    [JsonPropertyName("tnved")] public string? Tnved { get; set; }
    [JsonPropertyName("brand")] public string? Brand { get; set; }
    [JsonPropertyName("moderation")] public int? Moderation { get; set; }
    [JsonPropertyName("is_tech_gtin")] public bool? IsTechGtin { get; set; }
    [JsonPropertyName("is_sim")] public bool? IsSim { get; set; }
    [JsonPropertyName("categories")] public List<long>? Categories { get; set; }
    [JsonPropertyName("set_gtins")] public List<SetGtinItem>? SetGtins { get; set; }
    [JsonPropertyName("identified_by")] public List<NationalCatalogIdentifier>? IdentifiedBy { get; set; }
    [JsonPropertyName("good_attrs")] public List<NationalCatalogFeedAttribute>? Attributes { get; set; }
    /// <summary>
    /// Defaults to false rather than null unless set.
    /// </summary>
    [JsonPropertyName("is_kit")] public bool? IsKit { get; set; } = false;
    [JsonPropertyName("is_set")] public bool? IsSet { get; set; } = false;
}

/// <summary>
/// An identifier with only Value set is of type "Mark", multiplier 1, level "Item" and unit "mon".
/// </summary>
public class NationalCatalogIdentifier
{
    [JsonPropertyName("value")] public string Value { get; set; } = "";
    [JsonPropertyName("type")] public string Type { get; set; } = "Mark";
    [JsonPropertyName("multiplier")] public int Multiplier { get; set; } = 1;
    [JsonPropertyName("level")] public string Level { get; set; } = "Item";
    [JsonPropertyName("unit")] public string Unit { get; set; } = "mon";
}

public class NationalCatalogFeedAttribute
{
    [JsonPropertyName("attr_id")] public int AttributeId { get; set; }
    /// <summary>
    /// TypedValues leaves this null for untyped values and sets it to the definition's spelling
    /// otherwise.
    /// </summary>
    [JsonPropertyName("attr_value_type")] public string? ValueType { get; set; }
    [JsonPropertyName("attr_value")] public string Value { get; set; } = "";
}
