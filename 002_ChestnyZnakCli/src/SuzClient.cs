/*
 * Wraps the HTTP API of the order service for marking codes: pinging an OMS, creating and closing
 * emission orders, reading order status, code blocks and lists, and filing utilisation reports and
 * reading their receipts. Instance methods build a URL that carries the normalized OMS id, then go
 * through SendAsync. SendAsync adds the clientToken header and, for a JSON body, an X-Signature
 * header, and it retries once after a 401. Each response then passes through ThrowIfError, which
 * turns error bodies into readable messages via FormatError and Collect. The static builders and
 * parsers (BuildOrder, BuildUtilisationReport, ParseCreatedOrder, ExtractReceiptStatus,
 * ExtractReceiptError) need no instance, so they can be used on their own.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ChestnyZnakCli;

public class SuzClient
{
    public const string ProdBaseUrl = "https://suzgrid.crpt.ru/api/v3";
    public const string TestBaseUrl = "https://maxkiz.mc.goznak.ru:39196/api/v3";

    /// <summary>
    /// Shared client from the caller; this class never disposes it.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Checked by EndpointSecurity against the two known base URLs before any request is built;
    /// every instance URL starts from it.
    /// </summary>
    private readonly string _baseUrl;
    /// <summary>
    /// Holds the GUID in the form TryNormalizeGuid returns. PingAsync compares the id in the
    /// response against this value.
    /// </summary>
    private readonly string _omsId;
    /// <summary>
    /// Called on every attempt, so a token refreshed after _invalidateToken is picked up by the
    /// retry.
    /// </summary>
    private readonly Func<Task<string>> _getToken;
    /// <summary>
    /// Optional; when null, a 401 is returned to the caller with no retry.
    /// </summary>
    private readonly Func<Task>? _invalidateToken;
    /// <summary>
    /// Passed to the signer for each signed body. The constructor does not check it for null.
    /// </summary>
    private readonly string? _certificateThumbprint;
    // Signs the body of a request (CAdES, detached) for the X-Signature header.
    private readonly Func<string, byte[], bool, string> _signBody = Signing.SignBytes;

    /// <param name="getToken">Возвращает текущий токен авторизации</param>
    /// <param name="invalidateToken">Сбрасывает кэш токена после ответа 401, чтобы следующий запрос получил новый токен</param>
    public SuzClient(HttpClient http, string baseUrl, string omsId, Func<Task<string>> getToken, string? certificateThumbprint, Func<Task>? invalidateToken = null)
    {
        _http = http;
        // Validation happens here so that a bad base URL fails when the client is built, not on
        // the first request.
        _baseUrl = EndpointSecurity.ValidateHttpsBaseUrl(baseUrl, new[] { ProdBaseUrl, TestBaseUrl });
        // An OMS id that is not a UUID throws at once instead of producing requests the service
        // would reject.
        if (!InputValidation.TryNormalizeGuid(omsId, out var normalizedOmsId))
            throw new ArgumentException("Идентификатор ОМС должен быть в формате UUID.");
        _omsId = normalizedOmsId!;
        _getToken = getToken;
        _invalidateToken = invalidateToken;
        _certificateThumbprint = certificateThumbprint;
    }

    /// <summary>
    /// Проверяет доступность ОМС и токен без изменения заказов и статусов кодов.
    /// </summary>
    public async Task<SuzPingResponse> PingAsync()
    {
        // Uses the signed send path, but a GET carries no body, so no X-Signature header is
        // actually added.
        var url = $"{_baseUrl}/ping?omsId={Uri.EscapeDataString(_omsId)}";
        using var response = await SendAsync(HttpMethod.Get, url, signBody: true);
        await ThrowIfError(response);
        var ping = JsonSerializer.Deserialize<SuzPingResponse>(await response.Content.ReadAsStringAsync())
            ?? throw new InvalidOperationException("СУЗ вернула некорректный ответ на проверку ОМС.");
        // Guards against a token or endpoint that answers for a different OMS; the comparison
        // ignores case, so upper- and lower-case GUID text both match.
        if (!string.Equals(ping.OmsId, _omsId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Проверка вернула другой идентификатор ОМС.");
        return ping;
    }


    /// <summary>
    /// Static because it runs before an OMS id is known: it authenticates with a bearer token in
    /// the Authorization header, not the clientToken header. It has no retry on 401.
    /// </summary>
    public static async Task<SuzProfileResponse> GetProfileAsync(HttpClient http, string baseUrl, string gisMtToken)
    {
        // The same base-URL check as the constructor, since this path never creates an instance.
        var url = $"{EndpointSecurity.ValidateHttpsBaseUrl(baseUrl, new[] { ProdBaseUrl, TestBaseUrl })}/profile";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("bearer", gisMtToken);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await http.SendAsync(request);
        await ThrowIfError(response);
        var profile = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<SuzProfileResponse>(profile)
            ?? throw new InvalidOperationException("СУЗ вернула некорректный профиль участника.");
    }

    /// <summary>
    /// Tries at most twice. If the first answer is 401 and an invalidate callback exists, the first
    /// response is disposed, the token cache is reset, and the request is rebuilt and sent again. A
    /// second 401 is returned as is for ThrowIfError to report. The caller owns and must dispose
    /// the returned response.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, object? jsonBody = null, bool signBody = true)
    {
        var response = await SendOnceAsync(method, url, jsonBody, signBody);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _invalidateToken != null)
        {
            // The first response is disposed here because only the retry's response reaches the
            // caller.
            response.Dispose();
            await _invalidateToken();
            response = await SendOnceAsync(method, url, jsonBody, signBody);
        }
        return response;
    }

    /// <summary>
    /// Builds a fresh HttpRequestMessage on each call because a request message cannot be sent
    /// twice. The using disposes the request, but the response is returned undisposed.
    /// </summary>
    private async Task<HttpResponseMessage> SendOnceAsync(HttpMethod method, string url, object? jsonBody, bool signBody)
    {
        using var request = new HttpRequestMessage(method, url);
        var token = await _getToken();
        // Rejects blank tokens and tokens with control characters such as CR or LF, so a bad token
        // fails with a clear message rather than as a malformed header.
        if (string.IsNullOrWhiteSpace(token) || token.Any(char.IsControl))
            throw new InvalidOperationException("СУЗ вернула некорректный токен авторизации.");
        request.Headers.Add("clientToken", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (jsonBody != null)
        {
            // Serializes once and keeps the bytes: the signature must cover exactly the bytes sent
            // as content, so signing a second serialization could break verification if it
            // differed.
            var json = JsonSerializer.Serialize(jsonBody);
            var bytes = Encoding.UTF8.GetBytes(json);
            request.Content = new ByteArrayContent(bytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            // Signs only when there is a body; requests without one never get X-Signature,
            // whatever signBody says.
            if (signBody)
                request.Headers.Add("X-Signature",
                    Signing.SignatureForHttpHeader(_signBody(_certificateThumbprint!, bytes, true)));
        }
        return await _http.SendAsync(request);
    }

    /// <summary>
    /// Success statuses pass through untouched. On failure, a capacity-exhausted body becomes
    /// SuzBufferExhaustedException so callers can catch that case by type; any other failure
    /// becomes InvalidOperationException with the formatted text.
    /// </summary>
    private static async Task ThrowIfError(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
        {
            // Reads the error body through SafeHttpContent with a 1 000 000 limit instead of
            // reading it whole.
            var body = await SafeHttpContent.ReadAsStringAsync(response.Content, 1_000_000, CancellationToken.None);
            if (IsExhaustedError(body))
                throw new SuzBufferExhaustedException();
            throw new InvalidOperationException(FormatError(response.StatusCode, body));
        }
    }

    /// <summary>Разбирает тело ошибки СУЗ в понятное сообщение, собирая все детали.</summary>
    public static string FormatError(System.Net.HttpStatusCode status, string body)
    {
        // Checked first so the exhausted case gives the same message whether it arrives here or
        // through ThrowIfError.
        if (IsExhaustedError(body))
            return new SuzBufferExhaustedException().Message;

        var errors = new List<string>();
        // Non-JSON bodies, such as an HTML gateway page, make Parse throw; the catch leaves errors
        // empty and the raw-text fallback below takes over.
        try
        {
            using var doc = JsonDocument.Parse(body);
            Collect(doc.RootElement, errors);
        }
        catch (JsonException)
        {
        }

        // Raw text is used only when JSON gave nothing and the body is non-blank, at most 1000
        // characters and does not start with '<'. For example, a plain "Bad request" is kept, but
        // an HTML page is dropped.
        if (errors.Count == 0 && !string.IsNullOrWhiteSpace(body) && body.Length <= 1000 && !body.TrimStart().StartsWith('<'))
            errors.Add(body.Trim());

        if (errors.Count > 0)
            return $"Системой КИЗ отклонена ({(int)status}): " + string.Join("; ", errors.Distinct());

        // Reached only when no detail was found: a 400 gets a hint about order fields and product
        // group, and any other status gets a retry-or-access hint.
        var text = status == System.Net.HttpStatusCode.BadRequest
            ? "проверьте формат полей заказа и их соответствие выбранной товарной группе"
            : "повторите запрос позже или проверьте настройки доступа";
        return $"Системой КИЗ отклонена ({(int)status}): " + (errors.Count > 0 ? string.Join("; ", errors.Distinct()) : "без деталей") + "; " + text;
    }

    /// <summary>
    /// Рекурсивно собирает тексты ошибок из всех объектов и массивов ответа СУЗ.
    /// </summary>
    private static void Collect(JsonElement item, List<string> errors)
    {
        // Walks the whole JSON tree depth first, so messages are found at any nesting level.
        // Values that are not arrays or objects are ignored here.
        if (item.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in item.EnumerateArray())
                Collect(element, errors);
            return;
        }
        if (item.ValueKind != JsonValueKind.Object)
            return;

        // The code is read with ToString, so both "code":"0228002" and a numeric "code":228002 are
        // accepted, though only the string form keeps the leading zero needed for the matches
        // below.
        string? code = item.TryGetProperty("code", out var c) ? c.ToString() : null;
        // Each listed key that holds a non-blank string adds one entry, so an object with both
        // message and errorMessage adds two. Keys holding numbers or objects are not read by this
        // loop.
        foreach (var property in new[] { "errorMessage", "error_message", "errorDescription", "message", "errorCode", "Message", "entityId", "entity_id", "additionalInfo"})
        {
            if (item.TryGetProperty(property, out var text) && text.ValueKind == JsonValueKind.String)
            {
                var value = text.GetString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    errors.Add((code == null ? "" : $"[{code}] ") + value);
                    // Adds an explanation after the service's own text when this code and wording
                    // show the order is not visible in the current environment.
                    if (code == "0228002" && value.Contains("не существует или удален", StringComparison.OrdinalIgnoreCase))
                        errors.Add("Заказ не виден из текущей среды, закрыт или не относится к этому ОМС; создайте новый заказ и проверьте идентификатор из ответа");
                }
            }
        }

        // The signature hint is added even if the object had no message fields.
        if (code == "0419999")
            errors.Add("СУЗ отклонил подпись заказа; проверьте версию формата запроса и сертификат подписи");

        // Recurses into every nested object or array, including those already matched above, so
        // messages under keys such as globalErrors or fieldErrors are collected too.
        foreach (var property in item.EnumerateObject())
        {
            if (property.Value.ValueKind is JsonValueKind.Array or JsonValueKind.Object)
                Collect(property.Value, errors);
        }
    }

    /// <summary>Создаёт заказ на эмиссию и возвращает идентификатор заказа.</summary>
    public async Task<CreateOrderResponse> CreateOrderAsync(string productGroup, List<SuzOrderProduct> products, string releaseMethodType, string? contactPerson = null, int? paymentType = null, SuzFactoryDetails? factory = null, string? productionOrderId = null)
    {
        // The body is built and checked before any network call, so invalid input throws without
        // contacting the service.
        var body = BuildOrder(productGroup, products, releaseMethodType, contactPerson, paymentType, factory, productionOrderId);
        var url = $"{_baseUrl}/order?omsId={Uri.EscapeDataString(_omsId)}";
        using var response = await SendAsync(HttpMethod.Post, url, body);
        await ThrowIfError(response);
        var result = ParseCreatedOrder(await response.Content.ReadAsStringAsync());
        // Recorded only after the response parsed into an order id, so a failed or malformed
        // creation is not counted.
        FirstUse.Record("ЗаказРазмещен");
        return result;
    }
    /// <summary>
    /// Turns order options into the request body. Throws if the group has no template, if a REMARK
    /// order's payment type is outside 1–2, if factory details are missing where needed, or if an
    /// "ncp" product lacks a valid packCost. Example: for "lp", releaseMethodType and contactPerson
    /// are both left out of attributes.
    /// </summary>
    public static Dictionary<string, object?> BuildOrder(string group, List<SuzOrderProduct> products, string release, string? contactPerson = null, int? paymentType = null, SuzFactoryDetails? factory = null, string? productionOrderId = null)
    {
        if (!SuzReference.TemplateIdByProductGroup.ContainsKey(group))
            throw new InvalidOperationException($"В справочнике шаблонов СУЗ нет для группы \"{ProductGroups.ToRu(group)}\".");

        var attributes = new Dictionary<string, object?>();
        // productionOrderId is sent only for "carton"; other groups ignore the argument.
        if (group == "carton" && productionOrderId != null)
            attributes["productionOrderId"] = productionOrderId;
        if (group != "lp")
            attributes["releaseMethodType"] = release;
        if (SuzReference.PaymentTypeGroups.Contains(group))
        {
            // For groups limited to re-application, a REMARK release forces paymentType to 1,
            // overriding any value the caller passed, including 2.
            if (release == "REMARK" && SuzReference.ReapplyEmissionOnlyGroups.Contains(group))
                paymentType = 1;
            if (paymentType != null)
            {
                // Reached only with a non-null value; 1 and 2 are the only accepted values.
                if (paymentType is not (1 or 2))
                    throw new InvalidOperationException("Тип оплаты должен быть 1 или 2.");
                attributes["paymentType"] = paymentType.Value;
            }
        }
        if (SuzReference.RequiresFactoryDetails(group))
        {
            if (factory == null)
                throw new InvalidOperationException("Для этой группы заполните реквизиты фабрики.");
            // Factory groups take their attributes from SuzFactoryDetails, and in that branch
            // contactPerson is never written, even if given.
            factory.Fill(attributes);
            if (group == "ncp")
            {
                // Every product row must carry a packCost that IsPrice accepts; a missing
                // Attributes map or key counts as invalid.
                if (products.Any(p => !SuzFactoryDetails.IsPrice(p.Attributes?.GetValueOrDefault("packCost"))))
                    throw new InvalidOperationException("Для НСП в каждой строке заполните стоимость упаковки в формате x,yy.");
            }
        }
        else if (contactPerson != null && group != "lp")
        {
            attributes["contactPerson"] = contactPerson;
        }

        // The products list goes into the body by reference and is serialized later in
        // SendOnceAsync.
        return new Dictionary<string, object?>
        {
            ["productGroup"] = group,
            ["products"] = products,
            ["attributes"] = attributes
        };
    }

    /// <summary>
    /// A response without a non-blank orderId counts as malformed. It is routed through the same
    /// catch as bad JSON, so both cases give one message.
    /// </summary>
    public static CreateOrderResponse ParseCreatedOrder(string text)
    {
        try
        {
            var result = JsonSerializer.Deserialize<CreateOrderResponse>(text);
            if (string.IsNullOrWhiteSpace(result?.OrderId))
                throw new JsonException();
            return result!;
        }
        catch (JsonException ex)
        {
            // By this point the service answered with success, so the order may exist; the message
            // asks the user to check the order list before retrying rather than creating a
            // duplicate.
            throw new InvalidOperationException("СУЗ создала заказ, но вернула некорректный ответ. Повторный запрос может создать дубль; проверьте кабинет или список заказов перед повторной попыткой.", ex);
        }
    }

    /// <summary>Возвращает статус заказа по GTIN.</summary>
    public async Task<OrderStatusResponse> GetOrderStatusAsync(string orderId, string gtin)
    {
        var url = $"{_baseUrl}/order/status?omsId={Uri.EscapeDataString(_omsId)}&orderId={Uri.EscapeDataString(orderId)}&gtin={Uri.EscapeDataString(gtin)}";
        // The service may answer with one object or with an array of statuses; both shapes are
        // handled below.
        using var response = await SendAsync(HttpMethod.Get, url); // тело не подписывается
        await ThrowIfError(response);
        var text = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(text);
        if (doc.RootElement.ValueKind == JsonValueKind.Array)
        {
            // Matches by order id ignoring case, and by GTIN after left-padding both sides with
            // zeros to 14 digits. For example, "4601234567890" and "04601234567890" match.
            // SingleOrDefault throws if two items match.
            var item = JsonSerializer.Deserialize<List<OrderStatusResponse>>(doc.RootElement)?
                .SingleOrDefault(item => string.Equals(item.OrderId, orderId, StringComparison.OrdinalIgnoreCase) &&
                                         item.Gtin?.PadLeft(14, '0') == gtin.PadLeft(14, '0'));
            if (item == null)
                throw new InvalidOperationException("СУЗ не вернула статус запрошенного заказа.");
            // When OrderStatus is missing, BufferStatus is used as the order status.
            item.OrderStatus ??= item.BufferStatus;
            return item;
        }
        return JsonSerializer.Deserialize<OrderStatusResponse>(doc.RootElement)
            ?? throw new InvalidOperationException("СУЗ вернула некорректный статус заказа.");
    }

    /// <summary>Возвращает список заказов.</summary>
    public async Task<List<OrderInfo>> ListOrdersAsync()
    {
        var url = $"{_baseUrl}/order/list?omsId={Uri.EscapeDataString(_omsId)}";
        using var response = await SendAsync(HttpMethod.Get, url); // тело не подписывается
        await ThrowIfError(response);
        var result = JsonSerializer.Deserialize<OrderListResponse>(await response.Content.ReadAsStringAsync());
        // A null body or a missing orderInfos gives an empty list, not an error.
        return result?.OrderInfos ?? new List<OrderInfo>();
    }

    /// <summary>
    /// Возвращает коды заказа из одного запрошенного блока.
    /// </summary>
    public async Task<List<string>> GetOrderCodesAsync(string orderId, string gtin, int quantity)
    {
        var block = await GetOrderCodesBlockAsync(orderId, gtin, quantity);
        // A block without codes gives an empty list, so callers cannot tell "no codes" from a
        // missing field.
        return block.Codes ?? new List<string>();
    }

    /// <summary>
    /// Возвращает блок кодов заказа.
    /// </summary>
    public async Task<OrderCodesResponse> GetOrderCodesBlockAsync(string orderId, string gtin, int quantity)
    {
        // Quantity is put into the URL as formatted by string interpolation; it is not
        // range-checked here.
        var url = $"{_baseUrl}/order/codes?omsId={Uri.EscapeDataString(_omsId)}&orderId={Uri.EscapeDataString(orderId)}&quantity={quantity}&gtin={Uri.EscapeDataString(gtin)}";
        using var response = await SendAsync(HttpMethod.Get, url); // тело не подписывается
        await ThrowIfError(response);
        return JsonSerializer.Deserialize<OrderCodesResponse>(await response.Content.ReadAsStringAsync())
            ?? throw new InvalidOperationException("СУЗ вернула некорректный блок кодов заказа.");
    }

    /// <summary>Возвращает блоки кодов заказа.</summary>
    public async Task<List<SuzCodeBlock>> GetCodeBlocksAsync(string orderId, string gtin)
    {
        var url = $"{_baseUrl}/order/block?omsId={Uri.EscapeDataString(_omsId)}&orderId={Uri.EscapeDataString(orderId)}&gtin={Uri.EscapeDataString(gtin)}";
        using var response = await SendAsync(HttpMethod.Get, url); // тело не подписывается
        await ThrowIfError(response);
        // A null body or a missing blocks field gives an empty list.
        return JsonSerializer.Deserialize<SuzCodeBlocksResponse>(await response.Content.ReadAsStringAsync())?.Blocks ?? new List<SuzCodeBlock>();
    }

    /// <summary>
    /// Повторно запрашивает коды уже созданного блока.
    /// </summary>
    public async Task<OrderCodesResponse> RetryCodeBlockAsync(string blockId)
    {
        var url = $"{_baseUrl}/retry?omsId={Uri.EscapeDataString(_omsId)}&block_id={Uri.EscapeDataString(blockId)}";
        using var response = await SendAsync(HttpMethod.Get, url); // тело не подписывается
        await ThrowIfError(response);
        return JsonSerializer.Deserialize<OrderCodesResponse>(await response.Content.ReadAsStringAsync())
            ?? throw new InvalidOperationException("СУЗ вернула некорректный ответ на повтор блока кодов.");
    }

    /// <summary>
    /// True only when the body is JSON with a "code" of "04211" somewhere in it and the raw text
    /// also contains "5303", "исчерпан" or "exhausted". Both conditions are required, and non-JSON
    /// bodies give false.
    /// </summary>
    public static bool IsExhaustedError(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return HasCapacityFailure(document.RootElement) &&
                (body.Contains("5303", StringComparison.OrdinalIgnoreCase) ||
                 body.Contains("исчерпан", StringComparison.OrdinalIgnoreCase) ||
                 body.Contains("exhausted", StringComparison.OrdinalIgnoreCase));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, each property matches if it is named code with
    /// value "04211", or if its value, searched recursively, holds such a pair.
    /// </summary>
    internal static bool HasCapacityFailure(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.Object => value.EnumerateObject().Any(p =>
                p.Name == "code" && p.Value.ToString() == "04211" || HasCapacityFailure(p.Value)),
            JsonValueKind.Array => value.EnumerateArray().Any(HasCapacityFailure),
            _ => false
        };
    }

    /// <summary>Закрывает заказ.</summary>
    public async Task CloseOrderAsync(string orderId)
    {
        // The order id goes in the signed JSON body, not the URL.
        var body = new Dictionary<string, string> { ["orderId"] = orderId };
        var url = $"{_baseUrl}/order/close?omsId={Uri.EscapeDataString(_omsId)}";
        using var response = await SendAsync(HttpMethod.Post, url, body);
        await ThrowIfError(response);
    }

    /// <summary>Подаёт в СУЗ отчёт о выводе кодов из оборота.</summary>
    public async Task<SuzUtilisationResponse> CreateUtilisationReportAsync(string productGroup, IReadOnlyCollection<string> codes, string utilisationType, IReadOnlyDictionary<string, object?>? attributes = null)
    {
        // The body is validated and normalized before sending; any rule failure throws without a
        // network call.
        var body = BuildUtilisationReport(productGroup, codes, utilisationType, attributes);
        var url = $"{_baseUrl}/report/utilisation?omsId={Uri.EscapeDataString(_omsId)}";
        using var response = await SendAsync(HttpMethod.Post, url, body);
        await ThrowIfError(response);
        return JsonSerializer.Deserialize<SuzUtilisationResponse>(await response.Content.ReadAsStringAsync())
            ?? throw new InvalidOperationException("СУЗ вернула некорректный ответ документированного вывода из оборота.");
    }

    /// <summary>Возвращает статус обработки отчёта о нанесении (или другого отчёта) по его идентификатору.</summary>
    public async Task<SuzReportStatusResponse> GetReportStatusAsync(string reportId)
    {
        var url = $"{_baseUrl}/report/info?omsId={Uri.EscapeDataString(_omsId)}&reportId={Uri.EscapeDataString(reportId)}";
        using var response = await SendAsync(HttpMethod.Get, url); // тело не подписывается
        await ThrowIfError(response);
        return JsonSerializer.Deserialize<SuzReportStatusResponse>(await response.Content.ReadAsStringAsync())
            ?? throw new InvalidOperationException("СУЗ вернула некорректный статус отчёта.");
    }

    /// <summary>
    /// Product group of a set component order. Components are ordered in the set's own group (every
    /// component order is created with it), whatever the component's name says.
    /// </summary>
    public static string ResolveProductGroup(string group, string componentName) => group.Trim();

    internal static Dictionary<string, object?> BuildUtilisationReport(string productGroup,
        IReadOnlyCollection<string> codes, string utilisationType, IReadOnlyDictionary<string, object?>? attributes)
    {
        // Blank entries are dropped, the rest are trimmed, and duplicates are removed with an
        // exact, case-sensitive comparison. For example, [" A", "A", "", "a"] becomes ["A", "a"].
        // Limits are then checked on this cleaned count.
        var normalizedCodes = codes.Where(code => !string.IsNullOrWhiteSpace(code))
            .Select(code => code.Trim()).Distinct(StringComparer.Ordinal).ToList();
        if (normalizedCodes.Count == 0)
            throw new InvalidOperationException("Задайте хотя бы один код для документированного вывода из оборота.");
        if (normalizedCodes.Count > 30_000)
            throw new InvalidOperationException("Узел вывода из оборота может содержать не больше 30000 кодов; разделите работу.");
        // Only groups accepted by RequiresManualUtilisation can be reported here; any other group
        // throws.
        if (!ProductGroupRules.RequiresManualUtilisation(productGroup))
            throw new InvalidOperationException("До разворачивания отдельного сценария вывод из оборота выполняется этой товарной группой только в ГИС СУТ.");

        var result = new Dictionary<string, object?> { ["productGroup"] = productGroup, ["sntins"] = normalizedCodes };
        // utilisationType is left out of the body when it is blank or "INCLUDE_RETURN".
        if (!string.IsNullOrWhiteSpace(utilisationType) && utilisationType != "INCLUDE_RETURN")
            result["utilisationType"] = utilisationType;
        // Empty or null attributes are left out instead of being sent as an empty object.
        if (attributes is { Count: > 0 })
            result["attributes"] = attributes;
        return result;
    }

    /// <summary>
    /// Tries the "reportIds" filter first and then "report_ids". It returns the first response text
    /// in which ExtractReceiptStatus finds a final status, or null when both attempts fail or
    /// neither has one. This request is sent unsigned.
    /// </summary>
    private async Task<string?> TryGetReceiptAsync(string reportId)
    {
        var path = _baseUrl + "/receipt?omsId=" + Uri.EscapeDataString(_omsId);
        foreach (var property in new[] { "reportIds", "report_ids" })
        {
            var payload = new Dictionary<string, string[]> { [property] = [reportId] };
            using var response = await SendAsync(HttpMethod.Post, path, new { filter = payload, limit = 100, page = 1 }, signBody: false);
            if (!response.IsSuccessStatusCode)
                continue;
            var text = await response.Content.ReadAsStringAsync();
            if (ExtractReceiptStatus(text, reportId) != null)
                return text;
        }
        return null;
    }

    /// <summary>Возвращает завершённый статус отчёта из квитанции только при ровно одном совпадении.</summary>
    public static string? ExtractReceiptStatus(string json, string reportId)
    {
        // Parse errors are not caught here, so invalid JSON throws to the caller.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (!root.TryGetProperty("reports", out var reports) || reports.ValueKind != JsonValueKind.Array)
            return null;
        bool matches(JsonElement item, string field)
        {
            return item.TryGetProperty(field, out var value) &&
                string.Equals(value.ToString(), reportId, StringComparison.OrdinalIgnoreCase);
        }
        // A report matches by reportId or report_id, ignoring case. Zero matches, or more than
        // one, give null rather than guessing.
        var matched = reports.EnumerateArray()
            .Where(r => matches(r, "reportId") || matches(r, "report_id"))
            .ToList();
        if (matched.Count != 1)
            return null;
        root = matched[0];
        // Only COMPLETED, HANDLED, FAULT and REJECTED, compared in upper case, count as final; any
        // other or missing responseComplete gives null, meaning still pending.
        var value2 = root.TryGetProperty("responseComplete", out var complete) ? complete.ToString().ToUpperInvariant() : "";
        return value2 is "COMPLETED" or "HANDLED" or "FAULT" or "REJECTED" ? value2 : null;
    }

    /// <summary>Собирает из квитанции тексты ошибок отчёта и его позиций.</summary>
    public static string? ExtractReceiptError(string json)
    {
        // Blank input and invalid JSON give null instead of throwing, unlike ExtractReceiptStatus.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("reports", out var reports) || reports.ValueKind != JsonValueKind.Array)
                return null;
            var result = new List<string>();
            foreach (var report in reports.EnumerateArray())
            {
                var status = report.TryGetProperty("responseComplete", out var complete) ? complete.ToString() : "";
                // A missing or non-integer reportErrorCode counts as 0.
                var code = report.TryGetProperty("reportErrorCode", out var errorElement) && int.TryParse(errorElement.ToString(), System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
                var message = report.TryGetProperty("responseMessage", out var messageElement) ? messageElement.ToString().Trim() : "";
                // A report is skipped entirely only when it has code 0 and is COMPLETED. Any other
                // report adds its item errors and then a summary line, which reads "без кода" when
                // the code is 0.
                if (code == 0 && status.Equals("COMPLETED", StringComparison.OrdinalIgnoreCase)) continue;
                if (report.TryGetProperty("details", out var details) && details.ValueKind == JsonValueKind.Array)
                    foreach (var detail in details.EnumerateArray())
                    {
                        if (!detail.TryGetProperty("sntp", out var sntp) || sntp.ValueKind != JsonValueKind.Object) continue;
                        var itemStatus = sntp.TryGetProperty("responseComplete", out var itemCode) ? itemCode.ToString() : "";
                        // Item statuses are compared case-sensitively; only HANDLED, FAULT and
                        // REJECTED items are reported.
                        if (itemStatus is not ("HANDLED" or "FAULT" or "REJECTED")) continue;
                        string detailMessage = sntp.TryGetProperty("responseMessage", out var detailText) ? detailText.ToString() : "без описания";
                        // Adds the document position in front so the user can find the row, for
                        // example "Строка 3: <message>".
                        if (sntp.TryGetProperty("documentPositionNumber", out var p))
                            detailMessage = "Строка " + p.ToString() + ": " + detailMessage;
                        foreach (var field in new[] { "error", "message", "errors" })
                        {
                            if (sntp.TryGetProperty(field, out var extra))
                                detailMessage = detailMessage + "; " + DocumentProcessingResult.ErrorText(extra);
                        }
                        // Repeated identical lines from several items or reports are kept once, in
                        // first-seen order.
                        if (!result.Contains(detailMessage, StringComparer.Ordinal)) result.Add(detailMessage);
                    }
                string reportLine = code != 0 ? code.ToString(System.Globalization.CultureInfo.InvariantCulture) : "без кода";
                if (message.Length > 0)
                    reportLine = reportLine + ": " + (message == "RESPONSE_SNTIN_ERROR" ? "ошибка кода маркировки" : message == "RESPONSE_FIELD_ERROR" ? "ошибка поля" : message);
                if (!result.Contains(reportLine, StringComparer.Ordinal)) result.Add(reportLine);
            }
            // Lines are joined with the platform newline; when nothing was collected, the result
            // is null rather than an empty string.
            return result.Count == 0 ? null : string.Join(Environment.NewLine, result);
        }
        catch (JsonException)
        {
            return null;
        }
    }

}
