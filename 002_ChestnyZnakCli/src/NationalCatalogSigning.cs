using System.Text.Json.Serialization;

namespace ChestnyZnakCli;

/// <summary>Документ карточки для подписи: XML текстом (подписываются его байты UTF-8).</summary>
public sealed record NationalCatalogSigningDocument(long GoodId, string Xml);

/// <summary>Подпись документа карточки для POST /v3/feed-product-sign-pkcs.</summary>
public sealed class NationalCatalogSignature
{
    [JsonPropertyName("goodId")] public long GoodId { get; set; }
    /// <summary>The signed XML bytes in Base64, exactly as they were signed.</summary>
    [JsonPropertyName("base64Xml")] public string Base64Xml { get; set; } = "";
    /// <summary>Detached CAdES signature in Base64.</summary>
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";
}

/// <summary>Итог передачи подписей: подписанные карточки и ошибки по карточкам.</summary>
public sealed class NationalCatalogSignResult
{
    [JsonPropertyName("signed")] public List<long>? Signed { get; set; }
    [JsonPropertyName("errors")] public List<NationalCatalogSignError>? Errors { get; set; }
}

public sealed class NationalCatalogSignError
{
    [JsonPropertyName("goodId")] public long? GoodId { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}
