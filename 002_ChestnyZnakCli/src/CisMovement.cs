/*
 * Reads two kinds of GIS MT JSON: movement records for a marking code and document lookups.
 * CisMovement.Read keeps the records for one code, newest first; CisCodeHistory wraps them and
 * picks a single latest movement. CisHistoryDocument.Read finds a matching document in an object
 * or array response. A movement's Document is never read from JSON and must be attached
 * afterwards, after which OperationName prefers it over the status.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ChestnyZnakCli;

/// <summary>One operation returned by Mark "Перемещение КИ".</summary>
sealed class CisMovement {
    [JsonPropertyName("cis")] public string? Code { get; set; }
    [JsonPropertyName("productName")] public string? ProductName { get; set; }
    [JsonPropertyName("timestamp")] public string? Timestamp { get; set; }
    [JsonPropertyName("operationDate")] public string? OperationDate { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("turnoverType")] public string? TurnoverType { get; set; }
    [JsonPropertyName("docId")] public string? DocumentId { get; set; }
    [JsonPropertyName("productGroup")] public string? Group { get; set; }
    [JsonIgnore] internal CisHistoryDocument? Document { get; set; }

    /// <summary>
    /// A production_act_cz document with status APPLIED or EMITTED gets its own label, and any
    /// other typed document shows its name. Without a document, the status is mapped, then the
    /// turnover type, and finally the raw status is used, which may be null.
    /// </summary>
    internal string? OperationName => Document?.Type == "production_act_cz" && Status is "APPLIED" or "EMITTED"
        ? "Создание доставки о ВНУ"
        : Document?.Type is { Length: > 0 } type ? Document.Name
        : Status switch {
            "EMITTED" => "Ввод в оборот",
            "APPLIED" => "Нанесение",
            "INTRODUCED" => "Ввод в оборот",
            "APPLIED_GTIN" => "Нанесение КИГТИН",
            "WRITTEN_OFF" => "Списание",
            "SHIPPED" => "Выбытие",
            "DISAGGREGATION" => "Расформирование",
            _ => TurnoverType switch {
                "UTILISATION" => "Выбытие",
                "RETURN" => "Возврат",
                _ => Status
            }
        };

    /// <summary>Use the currently applied API field, then the older fallback field.</summary>
    internal DateTimeOffset? EventTime => ParseDate(Timestamp) ?? ParseDate(OperationDate);

    /// <summary>
    /// Strings without an offset are read as UTC; null or unparsable text gives null.
    /// </summary>
    static DateTimeOffset? ParseDate(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : null;

    internal static List<CisMovement> Read(string json, string code) {
        // A JSON null body throws; an empty array yields an empty list.
        var items = JsonSerializer.Deserialize<List<CisMovement>>(json)
            ?? throw new JsonException("ГИС МТ вернуло пустой ответ такелажа");
        // Records without a time sort after all dated ones, since null is lowest in descending
        // order.
        return items.Where(item => string.Equals(item.Code, code, StringComparison.Ordinal))
            .OrderByDescending(item => item.EventTime).ToList();
    }
}

/// <summary>All movement records and the newest movement from one document.</summary>
sealed class CisCodeHistory {
    public CisCodeHistory(List<CisMovement> events) {
        Events = events;
        // Latest is computed once, so later edits to the list do not update it.
        Latest = FindLatest(events);
    }

    public List<CisMovement> Events { get; }
    internal bool HasDocument => Events.Any(x => !string.IsNullOrWhiteSpace(x.DocumentId));
    internal CisMovement? Latest { get; }

    static CisMovement? FindLatest(List<CisMovement> events) {
        var latest = events.Where(x => !string.IsNullOrWhiteSpace(x.DocumentId)).ToList();
        var first = latest.FirstOrDefault();
        var firstTime = first?.EventTime;
        // The first record that has a document wins only if it has a time and every record of
        // another document is strictly earlier. For example, doc A and doc B both at 10:00 give
        // null, as does a list with no documents.
        return firstTime is { } time && latest.All(x => x.DocumentId == first!.DocumentId ||
            x.EventTime is { } other && other < time) ? first : null;
    }
}

/// <summary>One classified lookup result from Mark "Работа с документами".</summary>
sealed class CisHistoryDocument {
    /// <summary>
    /// True for JSON errors and for API errors other than 401 and 429; those two statuses and other
    /// exception types give false.
    /// </summary>
    internal static bool IsRowError(Exception error) =>
        error is JsonException or ApiException { StatusCode:
            not System.Net.HttpStatusCode.Unauthorized and
            not System.Net.HttpStatusCode.TooManyRequests };

    /// <summary>
    /// For example, a 404 becomes "ошибка ГИС МТ 404".
    /// </summary>
    internal static string ErrorReason(Exception error) => error is ApiException api
        ? "ошибка ГИС МТ " + (int)api.StatusCode : "неизвестный формат ответа";

    [JsonPropertyName("number")] public string? Id { get; set; }
    [JsonPropertyName("documentId")] public string? ReceiptId { get; set; }
    [JsonPropertyName("invoiceNumber")] public string? InvoiceNumber { get; set; }
    [JsonPropertyName("type")] public string? Type { get; set; }

    internal string Name => string.IsNullOrWhiteSpace(Type) ? "установите тип"
        : ApiDictionaries.DocumentTypes.GetValueOrDefault(Type, Type);

    internal static CisHistoryDocument? Read(string json, string expectedId, bool receipt) {
        CisHistoryDocument? Match(JsonElement item) {
            if (item.ValueKind != JsonValueKind.Object) return null;
            string? receiptId = Text("documentId"), documentId = Text("number");
            // The receipt flag chooses which id is tried first: documentId then number for
            // receipts, number then documentId otherwise; the comparison is ordinal.
            if ((receipt ? receiptId ?? documentId : documentId ?? receiptId) != expectedId)
                return null;
            return new CisHistoryDocument {
                Id = documentId, ReceiptId = receiptId, Type = Text("type"),
                InvoiceNumber = Text("invoiceNumber")
            };
            // Numeric ids are kept as raw text, so 123 matches "123"; values of other kinds count
            // as absent.
            string? Text(string key) => item.TryGetProperty(key, out var value) ? value.ValueKind switch {
                JsonValueKind.String => value.GetString(), JsonValueKind.Number => value.GetRawText(), _ => null
            } : null;
        }
        using var response=JsonDocument.Parse(json);var root=response.RootElement;
        if(root.ValueKind==JsonValueKind.Object)return Match(root);
        // Any root other than an object or array, such as a string or null, throws.
        if(root.ValueKind!=JsonValueKind.Array)throw new JsonException("ГИС МТ вернуло некорректный ответ");
        foreach(var item in root.EnumerateArray())if(Match(item) is {} found)return found;
        return null;
    }
}
