/*
 * Models the JSON bodies exchanged with the order service. SuzOrderProduct is serialized as an
 * order line, and the response classes are filled from the service's replies by System.Text.Json
 * under their JsonPropertyName wire names. OrderInfo carries most of the logic: through Parts it
 * can stand for a group of physical orders, it flattens their buffers into Positions, sums buffer
 * counters into progress figures, and searches its raw JSON for a release method. Properties
 * marked JsonIgnore are computed or set locally and are skipped by the serializer in both
 * directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace ChestnyZnakCli;

public sealed record SuzFactoryDetails(string Id, string Country, string Sku, string Description)
{
    /// <summary>
    /// Trims each of the four values and writes it under its DocumentAttr key, overwriting any
    /// existing entry. Bounds are inclusive and are checked on the trimmed length: an Id of "  A  "
    /// trims to "A", and its length of 1 is below 2, so the method throws. Fields are written in
    /// order, so values stored before a failing field stay in the dictionary.
    /// </summary>
    public void Fill(Dictionary<string, object?> attributes)
    {
        void Field(string key, string value, string label, int min, int max)
        {
            var text = value.Trim();
            if (text.Length < min || text.Length > max)
                throw new InvalidOperationException(
                    $"Реквизит '{label}' должен содержать от {min} до {max} символов.");
            attributes[key] = text;
        }
        Field(DocumentAttr.Id, Id, "Идентификатор Примерзавод", 2, 128);
        Field(DocumentAttr.Country, Country, "Страна изготовления", 2, 128);
        Field(DocumentAttr.Sku, Sku, "Места SKU на одежде", 1, 256);
        Field(DocumentAttr.Description, Description, "Описание места применения", 1, 512);
    }

    // Цена: строка из 4-6 цифр без ведущего нуля.
    public static bool IsPrice(string? value) => value is { Length: >= 4 and <= 6 }
                                                  && value.All(char.IsAsciiDigit)
                                                  && value[0] != '0';
}
public class SuzOrderProduct
{
    public SuzOrderProduct() { }

    /// <summary>
    /// Sets only the GTIN and quantity. TemplateId stays 0 and CisType, SerialNumberType keep their
    /// defaults.
    /// </summary>
    public SuzOrderProduct(string gtin, int quantity)
    {
        Gtin = gtin;
        Quantity = quantity;
    }

    /// <summary>
    /// A product of an order line: a set line is ordered as set codes, a box line as box codes,
    /// anything else as individual codes. Its template follows from the group, the line's card
    /// type and the code length chosen (SuzCardType.Template).
    /// </summary>
    public SuzOrderProduct(string gtin, string outputType, int quantity, string? goodId, string? producerInn, string group, string cardType, bool shortCode) : this(gtin, quantity)
    {
        TemplateId = SuzCardType.Template(group, cardType, shortCode);
        // The match is exact and case-sensitive: "Set" or "BOX" fall through to the produced-unit
        // type.
        CisType = outputType switch
        {
            "set" => "SET",
            "box" => "BOX",
            _ => SuzReference.CisTypeProduced
        };
        // Blank values become null so that WhenWritingNull leaves the property out of the request
        // entirely.
        GoodId = string.IsNullOrWhiteSpace(goodId) ? null : goodId.Trim();
        ProducerInn = string.IsNullOrWhiteSpace(producerInn) ? null : producerInn.Trim();
    }

    [JsonPropertyName("quantity")]
    public int Quantity { get; set; }
    [JsonPropertyName("templateId")]
    public int TemplateId { get; set; }
    [JsonPropertyName("gtin")]
    public string Gtin { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the DocumentValue.Operator value unless a caller overrides it.
    /// </summary>
    [JsonPropertyName("serialNumberType")]
    public string SerialNumberType { get; set; } = DocumentValue.Operator;
    [JsonPropertyName("cisType")]
    public string CisType { get; set; } = SuzReference.CisTypeProduced;
    [JsonPropertyName("serialNumbers")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? SerialNumbers { get; set; }
    [JsonPropertyName("attributes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string>? Attributes { get; set; }
    // The product's card in the National Catalog, and the producer of goods ordered under
    // another participant's card; sent only when known.
    [JsonPropertyName("goodId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GoodId { get; set; }
    [JsonPropertyName("producerInn")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProducerInn { get; set; }
}
public class CreateOrderResponse
{
    [JsonPropertyName("omsId")]
    public string? OmsId { get; set; }
    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }
    /// <summary>
    /// Kept as a raw JsonElement so a number or a string is accepted without a conversion error.
    /// </summary>
    [JsonPropertyName("expectedCompleteTimestamp")]
    public System.Text.Json.JsonElement ExpectedCompleteTimestamp { get; set; }
}
public class SuzUtilisationResponse
{
    [JsonPropertyName("omsId")]
    public string? OmsId { get; set; }
    [JsonPropertyName("reportId")]
    public string? ReportId { get; set; }
}
public class SuzReportStatusResponse
{
    [JsonPropertyName("omsId")]
    public string? OmsId { get; set; }
    [JsonPropertyName("reportId")]
    public string? ReportId { get; set; }
    [JsonPropertyName("reportStatus")]
    public string? ReportStatus { get; set; }
    [JsonPropertyName("errorReason")]
    public string? ErrorReason { get; set; }
}
public class SuzProfileResponse
{
    [JsonPropertyName("omsId")]
    public string? OmsId { get; set; }
    [JsonPropertyName("profileStatus")]
    public string? ProfileStatus { get; set; }
    /// <summary>
    /// Three separate lists; any of them may be null when the reply omits it.
    /// </summary>
    [JsonPropertyName("productGroups")]
    public List<string>? ProductGroups { get; set; }
    [JsonPropertyName("lockedProductGroups")]
    public List<string>? LockedProductGroups { get; set; }
    [JsonPropertyName("blockedProductGroups")]
    public List<string>? BlockedProductGroups { get; set; }
}
public class SuzPingResponse
{
    [JsonPropertyName("omsId")]
    public string? OmsId { get; set; }
    [JsonPropertyName("apiVersion")]
    public string? ApiVersion { get; set; }
    [JsonPropertyName("omsVersion")]
    public string? OmsVersion { get; set; }
}
public class OrderStatusResponse
{
    [JsonPropertyName("rejectionReason")]
    public string? RejectionReason { get; set; }
    [JsonPropertyName("bufferStatus")]
    public string? BufferStatus { get; set; }
    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }
    [JsonPropertyName("orderStatus")]
    public string? OrderStatus { get; set; }
    [JsonPropertyName("gtin")]
    public string? Gtin { get; set; }
    /// <summary>
    /// Nullable so a missing field reads as null rather than 0.
    /// </summary>
    [JsonPropertyName("totalCodes")]
    public int? TotalCodes { get; set; }
    [JsonPropertyName("uploadedCodes")]
    public int? UploadedCodes { get; set; }
    [JsonPropertyName("createdTimestamp")]
    public System.Text.Json.JsonElement CreatedTimestamp { get; set; }
}
public class OrderListResponse
{
    [JsonPropertyName("omsId")]
    public string? OmsId { get; set; }
    [JsonPropertyName("orderInfos")]
    public List<OrderInfo>? OrderInfos { get; set; }
}
public class OrderInfo
{
    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }
    [JsonPropertyName("orderStatus")]
    public string? OrderStatus { get; set; }
    [JsonPropertyName("createdTimestamp")]
    public System.Text.Json.JsonElement CreatedTimestamp { get; set; }
    [JsonPropertyName("productGroup")]
    public string? ProductGroup { get; set; }
    [JsonPropertyName("releaseMethodType")]
    public string? ReleaseMethodType { get; set; }
    [JsonPropertyName("attributes")]
    public System.Text.Json.JsonElement Attributes { get; set; }
    [JsonPropertyName("buffers")]
    public List<OrderBufferInfo>? Buffers { get; set; }
    /// <summary>
    /// Collects every reply property without a mapped member. ApiReleaseMethodType searches these
    /// values.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
    [JsonIgnore]
    public SuzOrderPart? LocalPart { get; set; }
    /// <summary>
    /// When set, this instance stands for a group of physical orders, and count checks read the
    /// submission data of the first part's LocalPart.
    /// </summary>
    [JsonIgnore]
    public List<OrderInfo>? Parts { get; init; }
    /// <summary>
    /// A plain order yields itself alone, so callers can treat single orders and groups alike.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<OrderInfo> PhysicalOrders => Parts ?? [this];
    /// <summary>
    /// Pairs each buffer with the order that owns it. Orders whose Buffers is null contribute no
    /// pairs.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<(OrderInfo Order, OrderBufferInfo Buffer)> Positions =>
        PhysicalOrders.SelectMany(part => (part.Buffers ?? []).Select(buffer => (part, buffer)));
    /// <summary>
    /// Skips pairs lacking an order id or GTIN, loads archived codes for each remaining pair, and
    /// drops repeated codes by ordinal comparison, keeping the first occurrence in position order.
    /// </summary>
    public List<string> LoadArchivedCodes(string scope, string? root = null) =>
        Positions.Where(p => !string.IsNullOrWhiteSpace(p.Order.OrderId) &&
                             !string.IsNullOrWhiteSpace(p.Buffer.Gtin))
            .SelectMany(p => SuzCodeArchive.Load(scope, p.Order.OrderId!, p.Buffer.Gtin!, root))
            .Distinct(StringComparer.Ordinal).ToList();
    /// <summary>
    /// For a group this needs a non-empty Parts whose first element has LocalPart set; otherwise it
    /// throws. A single order uses the sum of its buffer totals.
    /// </summary>
    [JsonIgnore]
    public long ExpectedCodes => Parts is not null ? Parts[0].LocalPart!.Submission.CodeCount : TotalCodesCount;
    /// <summary>
    /// A single order always passes, whatever the count. A group passes only when every expected
    /// part is present and the count matches. With PartCount 3 and only 2 parts loaded, the result
    /// is false.
    /// </summary>
    public bool HasCompleteCodes(int count) =>
        Parts is null || (Parts.Count == Parts[0].LocalPart!.Submission.PartCount && count == ExpectedCodes);
    /// <summary>
    /// Trims and upper-cases the value, maps the two DocumentValue aliases to the service names,
    /// and passes other text through. Anything not in the known release-method table yields null,
    /// so unknown text is never reported.
    /// </summary>
    internal static string? NormalizeReleaseMethod(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var normalized = value.Trim().ToUpperInvariant() switch
        {
            DocumentValue.Productive => SuzReference.ReleaseProductionOrder,
            DocumentValue.Import => SuzReference.ReleaseImportation,
            var other => other,
        };
        return SuzReference.ReleaseMethodTypeNamesRu.ContainsKey(normalized) ? normalized : null;
    }
    /// <summary>
    /// Depth-first search in document order, visiting nesting levels 0 through 5. Before comparing,
    /// property names are stripped of the DocumentAttr.SnakeName and "snakedName" fragments, and
    /// the comparison ignores case. Non-string values are matched by their JSON text. A missing
    /// "attributes" field leaves a default element of kind Undefined, which returns null here.
    /// </summary>
    internal static string? FindReleaseMethod(System.Text.Json.JsonElement element, int depth = 0)
    {
        if (depth > 5) return null;
        if (element.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                var key = property.Name.Replace(DocumentAttr.SnakeName, string.Empty, StringComparison.Ordinal)
                    .Replace("snakedName", string.Empty, StringComparison.Ordinal);
                if (key.Equals("releaseMethodType", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("purchaseReleaseMethodType", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("importMethodType", StringComparison.OrdinalIgnoreCase))
                {
                    var text = NormalizeReleaseMethod(property.Value.ValueKind == System.Text.Json.JsonValueKind.String
                        ? property.Value.GetString() : property.Value.ToString());
                    if (text is not null) return text;
                }
                // Recursion also runs into a matching property whose value failed to normalize, so
                // a valid value nested under it can still be found.
                var nested = FindReleaseMethod(property.Value, depth + 1);
                if (nested is not null) return nested;
            }
        }
        else if (element.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var item in element.EnumerateArray())
            {
                var nested = FindReleaseMethod(item, depth + 1);
                if (nested is not null) return nested;
            }
        return null;
    }
    /// <summary>
    /// Sources in order of precedence: the top-level field, then the attributes object, then the
    /// order's unmapped fields, then the first buffer that yields a value.
    /// </summary>
    [JsonIgnore]
    public string? ApiReleaseMethodType =>
        NormalizeReleaseMethod(ReleaseMethodType) ??
        FindReleaseMethod(Attributes) ??
        (Extra is not null ? Extra.Values.Select(e => FindReleaseMethod(e)).FirstOrDefault(v => v is not null) : null) ??
        (Buffers is not null ? Buffers.Select(b => b.ApiReleaseMethodType).FirstOrDefault(v => v is not null) : null);
    [JsonIgnore]
    public string? ReleaseMethodDisplay => SuzReference.ReleaseMethodTypeToRu(ApiReleaseMethodType);
    [JsonIgnore]
    public string? ProductGroupDisplay =>
        string.IsNullOrWhiteSpace(ProductGroup) ? string.Empty : ProductGroups.ToRu(ProductGroup);
    /// <summary>
    /// Negative buffer totals count as zero, and no buffers gives 0.
    /// </summary>
    [JsonIgnore]
    public int TotalCodesCount => Buffers?.Sum(b => Math.Max(0, b.TotalCodes)) ?? 0;
    /// <summary>
    /// Each buffer contributes total minus remaining, floored at zero. Total 100 with 30 left gives
    /// 70, and total 10 with 15 left gives 0.
    /// </summary>
    [JsonIgnore]
    public int IssuedCodesCount => Buffers?.Sum(b => Math.Max(0, b.TotalCodes - b.LeftInBuffer)) ?? 0;
    /// <summary>
    /// False when no totals are known, so an order without buffers never reads as incomplete.
    /// </summary>
    [JsonIgnore]
    public bool CodesIncomplete => TotalCodesCount > 0 && IssuedCodesCount < TotalCodesCount;
    [JsonIgnore]
    public string CodesProgressDisplay => TotalCodesCount == 0 ? string.Empty : $"{IssuedCodesCount:N0} из {TotalCodesCount:N0}";
    /// <summary>
    /// A buffer that still holds codes or is in a printable state (checked without regard to case)
    /// overrides the order's own status. When Buffers is null, Any yields null, the comparison with
    /// true fails, and the order status is shown.
    /// </summary>
    [JsonIgnore]
    public string OrderStatusRu => Buffers?.Any(x => x.LeftInBuffer > 0 ||
        (x.BufferStatus is not null && (x.BufferStatus.Equals("READY_TO_PRINT", StringComparison.OrdinalIgnoreCase) ||
                                        x.BufferStatus.Equals("TO_PRINT", StringComparison.OrdinalIgnoreCase)))) == true
        ? "Готов к печати"
        : SuzReference.OrderStatusToRu(OrderStatus);
    [JsonIgnore]
    public string CreatedTimestampDisplay
    {
        get
        {
            // Время создания приходит либо числом миллисекунд Unix, либо строкой.
            if (CreatedTimestamp.ValueKind == System.Text.Json.JsonValueKind.Number
                && CreatedTimestamp.TryGetInt64(out var ms))
                return DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.ToString("dd.MM.yyyy HH:mm:ss");
            return DateFormat.ToRuDateTime(CreatedTimestamp.ValueKind == System.Text.Json.JsonValueKind.String
                ? CreatedTimestamp.GetString() : null);
        }
    }
    [JsonIgnore]
    public string DisplayText => $"{OrderId} | {OrderStatusRu} | {CreatedTimestampDisplay}";
    [JsonIgnore]
    public string ReleaseMethodText { get; set; } = string.Empty;
    [JsonIgnore]
    public string Comment { get; set; } = string.Empty;
    [JsonIgnore]
    public string UtilisationReportStatusRu { get; set; } = string.Empty;
}
public class OrderBufferInfo
{
    [JsonPropertyName("leftInBuffer")]
    public int LeftInBuffer { get; set; }
    [JsonPropertyName("totalCodes")]
    public int TotalCodes { get; set; }
    [JsonPropertyName("unavailableCodes")]
    public int UnavailableCodes { get; set; }
    [JsonPropertyName("gtin")]
    public string? Gtin { get; set; }
    [JsonPropertyName("rejectionReason")]
    public string? RejectionReason { get; set; }
    [JsonPropertyName("bufferStatus")]
    public string? BufferStatus { get; set; }
    [JsonPropertyName("templateId")]
    public int TemplateId { get; set; }
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
    /// <summary>
    /// Looks only at the buffer's unmapped fields, since a buffer has no dedicated release-method
    /// member.
    /// </summary>
    [JsonIgnore]
    public string? ApiReleaseMethodType => Extra is null ? null :
        Extra.Values.Select(value => OrderInfo.FindReleaseMethod(value)).FirstOrDefault(value => value is not null);
    [JsonIgnore]
    public string DisplayText => $"{Gtin} | остаток {LeftInBuffer:N0} из {TotalCodes:N0}";
}
public class OrderCodesResponse
{
    [JsonPropertyName("omsId")]
    public string? OmsId { get; set; }
    [JsonPropertyName("codes")]
    public List<string>? Codes { get; set; }
    [JsonPropertyName("blockId")]
    public string? BlockId { get; set; }
}
/// <summary>
/// The primary constructor passes a fixed message to InvalidOperationException, so handlers
/// catching InvalidOperationException also catch this type.
/// </summary>
public sealed class SuzBufferExhaustedException() :
    InvalidOperationException("Буфер заявки исчерпан: повторная выдача KIZ запрещена. Остаток зафиксирован в .brokens.tsv, а отчёт нельзя подавать без подтверждённых КМ.");
public sealed class SuzCodeBlock
{
    [JsonPropertyName("blockId")]
    public string? BlockId { get; set; }
    [JsonPropertyName("quantity")]
    public int Quantity { get; set; }
}
/// <summary>
/// Blocks is null when the reply omits the field.
/// </summary>
public sealed class SuzCodeBlocksResponse
{
    [JsonPropertyName("blocks")]
    public List<SuzCodeBlock>? Blocks { get; set; }
}
