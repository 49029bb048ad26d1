using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ChestnyZnakCli;

/// <summary>
/// One item of a cises/info answer: the code's details, or an error for it. An error item still
/// carries <see cref="CisInfoDetail.RequestedCis"/>, so callers can match it to the code they sent.
/// </summary>
public sealed class CisInfoEntry
{
    [JsonPropertyName("cisInfo")] public CisInfoDetail? CisInfo { get; set; }
    [JsonPropertyName("errorMessage")] public string? ErrorMessage { get; set; }
    /// <summary>The service sends it as a number or a string; absent when there is no error.</summary>
    [JsonPropertyName("errorCode"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public JsonElement ErrorCode { get; set; }

    /// <summary>True API answered that the code does not exist (error code 404), as opposed to any other error.</summary>
    [JsonIgnore]
    public bool IsConfirmedMissing => string.IsNullOrWhiteSpace(CisInfo?.Cis)
        && ErrorCode.ValueKind is JsonValueKind.String or JsonValueKind.Number
        && ErrorCode.ToString() == "404";
}

/// <summary>A code's details from cises/info.</summary>
public sealed class CisInfoDetail
{
    [JsonPropertyName("requestedCis")] public string? RequestedCis { get; set; }
    [JsonPropertyName("cis")] public string? Cis { get; set; }
    [JsonPropertyName("gtin")] public string? Gtin { get; set; }
    [JsonPropertyName("productName")] public string? ProductName { get; set; }
    [JsonPropertyName("productGroup")] public string? ProductGroup { get; set; }
    [JsonPropertyName("brand")] public string? Brand { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("statusEx")] public string? StatusEx { get; set; }
    [JsonPropertyName("ownerInn")] public string? OwnerInn { get; set; }
    [JsonPropertyName("ownerName")] public string? OwnerName { get; set; }
    [JsonPropertyName("producerInn")] public string? ProducerInn { get; set; }
    [JsonPropertyName("producerName")] public string? ProducerName { get; set; }
    [JsonPropertyName("emissionType")] public string? EmissionType { get; set; }
    [JsonPropertyName("emissionDate")] public string? EmissionDate { get; set; }
    [JsonPropertyName("producedDate")] public string? ProducedDate { get; set; }
    [JsonPropertyName("expirationDate")] public string? ExpirationDate { get; set; }
    [JsonPropertyName("packageType")] public string? PackageType { get; set; }
    [JsonPropertyName("generalPackageType")] public string? GeneralPackageType { get; set; }
    [JsonPropertyName("parent")] public string? Parent { get; set; }
    [JsonPropertyName("child")] public List<string>? Child { get; set; }
    [JsonPropertyName("tnVedEaes")] public string? TnVedEaes { get; set; }
    [JsonPropertyName("tnVedEaesGroup")] public string? TnVedEaesGroup { get; set; }
    [JsonPropertyName("markWithdraw")] public bool? MarkWithdraw { get; set; }
    [JsonPropertyName("withdrawReason")] public string? WithdrawReason { get; set; }
    [JsonPropertyName("prVetDocument")] public string? PrVetDocument { get; set; }
    [JsonPropertyName("productWeightGr")] public decimal? ProductWeightGr { get; set; }
    [JsonPropertyName("certDoc")] public List<CisCertificateDocument>? CertDoc { get; set; }
    [JsonPropertyName("licences")] public List<CisLicence>? Licences { get; set; }

    /// <summary>Permit documents as one line each: "type № number от date".</summary>
    [JsonIgnore]
    public string? CertDocSummary => CertDoc is { Count: > 0 }
        ? string.Join(Environment.NewLine, CertDoc.Select(doc => Describe(doc.Type, doc.Number, doc.Date)))
        : null;

    [JsonIgnore]
    public string? LicencesSummary => Licences is { Count: > 0 }
        ? string.Join(Environment.NewLine, Licences.Select(licence => Describe(null, licence.Number, licence.Date)))
        : null;

    private static string Describe(string? type, string? number, string? date) =>
        string.Join(" ", new[]
        {
            type,
            string.IsNullOrWhiteSpace(number) ? null : "№ " + number,
            string.IsNullOrWhiteSpace(date) ? null : "от " + DateFormat.ToRuDate(date),
        }.Where(part => !string.IsNullOrWhiteSpace(part)));
}

public sealed class CisCertificateDocument
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("number")] public string? Number { get; set; }
    [JsonPropertyName("date")] public string? Date { get; set; }
}

public sealed class CisLicence
{
    [JsonPropertyName("licence_number")] public string? Number { get; set; }
    [JsonPropertyName("licence_date")] public string? Date { get; set; }
}

/// <summary>The id True API gave a created document.</summary>
public sealed class CreatedDocumentResult
{
    public string DocumentId { get; init; } = "";
}

/// <summary>
/// True API refused a document with a client error (4xx), so no document was created and sending
/// the same content again cannot make a duplicate.
/// </summary>
public sealed class DocumentRejectedBeforeCreation(string message, HttpStatusCode statusCode) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}

/// <summary>An unsuccessful True API answer, with its HTTP status.</summary>
public sealed class ApiException(HttpStatusCode statusCode, string message) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}

/// <summary>The codes of a document: a plain list, and products with the code they replaced.</summary>
public sealed class DocumentCodes
{
    [JsonPropertyName("cisList")] public List<string>? CisList { get; set; }
    [JsonPropertyName("products")] public List<DocumentCodeProduct>? Products { get; set; }
}

public sealed class DocumentCodeProduct
{
    [JsonPropertyName("cis")] public string Cis { get; set; } = "";
    [JsonPropertyName("previousCis")] public string? PreviousCis { get; set; }
}

/// <summary>One page of doc/list.</summary>
public sealed class DocumentsPage
{
    [JsonPropertyName("results")] public List<TrueApiDocument> Results { get; set; } = [];
    [JsonPropertyName("nextPage")] public bool NextPage { get; set; }
}

/// <summary>The balance of one product group's personal account, in kopecks.</summary>
public sealed class ProductGroupBalance
{
    [JsonPropertyName("productGroupId")] public int ProductGroupId { get; set; }
    [JsonPropertyName("balance")] public long? Balance { get; set; }
    [JsonPropertyName("contractId")] public long? ContractId { get; set; }
}

public sealed class ParticipantInfo
{
    [JsonPropertyName("inn")] public string? Inn { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("productGroups")] public List<string>? ProductGroups { get; set; }
}

/// <summary>A document of the True API document list.</summary>
public sealed class TrueApiDocument
{
    public static string LpIntroduceGoods => "LP_INTRODUCE_GOODS";
    public static string LpIntroduceGoodsCsv => "LP_INTRODUCE_GOODS_CSV";

    [JsonPropertyName("number")] public string? Number { get; set; }
    [JsonPropertyName("docDate")] public string DocDate { get; set; } = "";
    [JsonPropertyName("receivedAt")] public string? ReceivedAt { get; set; }
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("senderInn")] public string? SenderInn { get; set; }
    [JsonPropertyName("senderName")] public string? SenderName { get; set; }
    [JsonPropertyName("receiverInn")] public string? ReceiverInn { get; set; }
    [JsonPropertyName("receiverName")] public string? ReceiverName { get; set; }
    [JsonPropertyName("invoiceNumber")] public string? InvoiceNumber { get; set; }
    [JsonPropertyName("relatedDocId")] public string? RelatedDocId { get; set; }
    [JsonPropertyName("eliminationReason")] public string? EliminationReason { get; set; }
    /// <summary>Error texts, or error objects shown as their JSON.</summary>
    [JsonPropertyName("errors")] public List<JsonElement>? Errors { get; set; }
    /// <summary>Set by the client from the direction it asked for.</summary>
    [JsonIgnore] public bool IsIncoming { get; set; }

    [JsonIgnore] public string TypeDisplay => ApiDictionaries.FormatDocumentType(Type);
    [JsonIgnore] public string StatusDisplay => ApiDictionaries.FormatDocumentStatus(Status);
    [JsonIgnore] public string DirectionDisplay => IsIncoming ? "Входящий" : "Исходящий";
    [JsonIgnore] public string DocDateDisplay => DateFormat.ToRuDateTime(DocDate);
    [JsonIgnore] public string ReceivedAtDisplay => DateFormat.ToRuDateTime(ReceivedAt);
    [JsonIgnore] public string SenderDisplay => Party(SenderName, SenderInn);
    [JsonIgnore] public string ReceiverDisplay => Party(ReceiverName, ReceiverInn);
    [JsonIgnore] public string ErrorsDisplay => Errors is { Count: > 0 } ? string.Join(Environment.NewLine,
        Errors.Select(error => error.ValueKind == JsonValueKind.String ? error.GetString() : error.GetRawText())) : "";

    private static string Party(string? name, string? inn) =>
        string.IsNullOrWhiteSpace(name) ? inn ?? ""
        : string.IsNullOrWhiteSpace(inn) ? name
        : $"{name} (ИНН {inn})";
}
