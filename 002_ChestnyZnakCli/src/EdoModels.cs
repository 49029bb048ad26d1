using System.Text.Json.Serialization;

namespace ChestnyZnakCli;

/// <summary>A participant registered with the EDO operator: its route id, name and addresses.</summary>
public sealed class EdoSubscriber
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("inn")] public string? Inn { get; set; }
    [JsonPropertyName("kpp")] public string? Kpp { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("address")] public string? Address { get; set; }
    [JsonPropertyName("legalAddress")] public string? LegalAddress { get; set; }

    /// <summary>The address to show for the subscriber: the legal one, else the other.</summary>
    [JsonIgnore] public string? AddressSummary => string.IsNullOrWhiteSpace(LegalAddress) ? Address : LegalAddress;
}

/// <summary>The EDO operator has no subscriber under the INN asked for.</summary>
public sealed class EdoSubscriberNotFoundException(string inn) : Exception("ИНН " + inn + " не найден среди абонентов оператора ЭДО.");

/// <summary>A document in the EDO operator's list of incoming or outgoing documents.</summary>
public sealed class EdoDocumentItem
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("number")] public string? Number { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonIgnore] public bool IsIncoming { get; set; }
    [JsonIgnore] public string StatusDisplay => ApiDictionaries.FormatDocumentStatus(Status);
}
