/*
 * Models for permit document suggestions and the permit document list response, which carries
 * found documents and errors side by side. Display on each error builds a one-line message.
 */
using System.Text.Json.Serialization;

namespace ChestnyZnakCli;

public class PermissionDocumentSuggestion
{
    [JsonPropertyName("number")] public string? Number { get; set; }
    [JsonPropertyName("dates")] public List<PermissionDocumentDate>? Dates { get; set; }
    [JsonPropertyName("models")] public List<PermissionDocumentModel>? Models { get; set; }
}

/// <summary>POST /v3/popup/permit/docs/list возвращает документы и ошибки отдельным
/// ресурсом: {"resource":"docs", "result":{"documents":[...],"errors":[...]}}.</summary>
public class NationalCatalogPermitDocumentsResponse
{
    [JsonPropertyName("result")] public NationalCatalogPermitDocumentsResult? Result { get; set; }
}

public class NationalCatalogPermitDocumentsResult
{
    /// <summary>
    /// Both lists start empty, so a missing key gives an empty list rather than null.
    /// </summary>
    [JsonPropertyName("documents")] public List<NationalCatalogPermitDocument> Documents { get; set; } = [];
    [JsonPropertyName("errors")] public List<NationalCatalogPermitError> Errors { get; set; } = [];
}

/// <summary>
/// Display puts the number before the message only when the number is non-blank and the message
/// does not already contain it. For example, "123" with "нет" gives "123: нет".
/// </summary>
public sealed class NationalCatalogPermitError
{
    [JsonPropertyName("number")] public string? Number { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }

    /// <summary>Не дублирует номер, когда НК включает его в текст.</summary>
    public string Display => !string.IsNullOrWhiteSpace(Number) &&
        Message?.Contains(Number, StringComparison.OrdinalIgnoreCase) != true
            ? $"{Number}: {Message ?? "документ не найден"}"
            : Message ?? "Документ не найден";
}
