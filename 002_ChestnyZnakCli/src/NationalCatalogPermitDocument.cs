using System.Globalization;
using System.Text.Json.Serialization;

namespace ChestnyZnakCli;

/// <summary>
/// Разрешительный документ карточки из POST /v3/popup/permit/docs/list: вид, номер и дата, как их
/// даёт каталог, и те же данные в виде, который принимают документы ГИС МТ.
/// </summary>
public sealed class NationalCatalogPermitDocument
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("number")] public string? Number { get; set; }
    [JsonPropertyName("date")] public string? Date { get; set; }

    /// <summary>
    /// The date as yyyy-MM-dd; the catalog's ISO dates (with or without time) and dd.MM.yyyy are
    /// read. Null when the date is missing or unreadable.
    /// </summary>
    [JsonIgnore]
    public string? NormalizedDate
    {
        get
        {
            var value = Date?.Trim() ?? "";
            if (value.Length > 10 && value[10] is 'T' or ' ') value = value[..10];
            return DateTime.TryParseExact(value, ["yyyy-MM-dd", "dd.MM.yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : null;
        }
    }

    /// <summary>
    /// The document kind as ГИС МТ documents name it ("DECLARATION" for a declaration of
    /// conformity, "CERTIFICATE" for a certificate); null for any other kind, which those
    /// documents cannot carry.
    /// </summary>
    [JsonIgnore]
    public string? TrueApiType
    {
        get
        {
            var type = Type?.Trim().ToLowerInvariant() ?? "";
            if (type.Contains("деклар") || type.Contains("declar")) return "DECLARATION";
            if (type.Contains("сертиф") || type.Contains("certif")) return "CERTIFICATE";
            return null;
        }
    }
}

/// <summary>Дата, с которой действует найденный документ (подсказка НСИ).</summary>
public sealed class PermissionDocumentDate
{
    [JsonPropertyName("date_from")] public string? DateFrom { get; set; }
}

/// <summary>Модель товара, к которой относится найденный документ (подсказка НСИ).</summary>
public sealed class PermissionDocumentModel
{
}
