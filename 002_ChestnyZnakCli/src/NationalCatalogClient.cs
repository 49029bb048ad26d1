using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ChestnyZnakCli;

/// <summary>
/// Клиент API Национального каталога: справочники (категории, атрибуты), карточки товаров,
/// фиды (создание и изменение карточек), модерация, подписание, разрешительные документы и
/// список своих товаров. Запросы идут с токеном ГИС МТ для каталога (Authorization: Bearer),
/// который выдаёт TrueApiAuth.
/// </summary>
public sealed partial class NationalCatalogClient
{
    /// <summary>
    /// The two addresses EnvironmentMode gives the catalog; a base URL is accepted only on one of
    /// their hosts.
    /// </summary>
    public const string ProdBaseUrl = "https://nk.crpt.ru";
    public const string TestBaseUrl = "https://maxkiz.mc.goznak.ru:38281";

    /// <summary>The catalog serves its API under /api on the same host.</summary>
    private const string ApiPrefix = "/api";
    /// <summary>The catalog answers at most 25 cards per product request.</summary>
    private const int ProductInfoBatchSize = 25;
    /// <summary>Product list pages can be several megabytes; longer replies are cut.</summary>
    private const int MaxResponseChars = 50_000_000;
    /// <summary>A 429 answer is retried up to three times before its error is raised.</summary>
    private const int MaxRateLimitRetries = 3;
    private static readonly TimeSpan ReferenceLifetime = TimeSpan.FromDays(1);
    private static readonly TimeSpan DefaultFeedWait = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan FeedPollInterval = TimeSpan.FromSeconds(3);

    private static readonly JsonSerializerOptions RequestJson = new()
    {
        // Optional feed fields left null are not sent, so a new card carries no good_id.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly TrueApiAuth _auth;

    public NationalCatalogClient(HttpClient http, string baseUrl, TrueApiAuth auth)
    {
        _http = http;
        _baseUrl = EndpointSecurity.ValidateHttpsBaseUrl(baseUrl, ProdBaseUrl, TestBaseUrl);
        _auth = auth;
    }

    /// <summary>
    /// Receives a short text for each request the client starts (and for waits before a retry),
    /// so a window can show what the catalog is doing.
    /// </summary>
    public IProgress<string>? RequestStatusProgress { get; set; }

    /// <summary>Категории товарной группы (GET /v4/category/list по идентификатору группы).</summary>
    public Task<List<NationalCatalogCategory>> GetCategoriesByProductGroupAsync(int groupId, CancellationToken cancellationToken = default) =>
        GetReferenceListAsync<NationalCatalogCategory>("/v4/category/list" + Query(("product_group_id", groupId.ToString())),
            "Национальный каталог: загрузка категорий товарной группы", cancellationToken);

    /// <summary>Категории, допустимые для кода ТН ВЭД (GET /v4/category/list?tnved=).</summary>
    public Task<List<NationalCatalogCategory>> GetCategoriesAsync(string tnved, CancellationToken cancellationToken = default) =>
        GetReferenceListAsync<NationalCatalogCategory>("/v4/category/list" + Query(("tnved", tnved.Trim())),
            "Национальный каталог: загрузка категорий для ТН ВЭД " + tnved.Trim(), cancellationToken);

    /// <summary>
    /// Атрибуты категории (GET /v4/attributes/get). An empty TN VED or producer flag is left out
    /// of the query, so the catalog answers for the category alone.
    /// </summary>
    public Task<List<NationalCatalogAttributeDefinition>> GetAttributesAsync(string tnved, long? categoryId, string? isProducer = null,
        CancellationToken cancellationToken = default) =>
        GetReferenceListAsync<NationalCatalogAttributeDefinition>("/v4/attributes/get" + Query(
                ("cat_id", categoryId?.ToString()), ("tnved", tnved?.Trim()), ("is_producer", isProducer)),
            "Национальный каталог: загрузка атрибутов категории", cancellationToken);

    /// <summary>Выпускает новые GTIN (POST /v3/generate-gtins); возвращает ровно count кодов.</summary>
    public async Task<List<string>> GenerateGtinsAsync(int count, CancellationToken cancellationToken = default)
    {
        var body = await SendAsync(HttpMethod.Post, "/v3/generate-gtins", new { quantity = count },
            "Национальный каталог: выпуск GTIN", cancellationToken).ConfigureAwait(false);
        var gtins = Deserialize<NationalCatalogListResponse<string>>(body)?.Result?
            .Where(gtin => !string.IsNullOrWhiteSpace(gtin)).Select(gtin => gtin.Trim()).ToList() ?? [];
        // Callers match the codes to their rows by index, so a short answer is an error.
        if (gtins.Count < count)
            throw new InvalidOperationException($"Национальный каталог выпустил GTIN: {gtins.Count} из {count}.");
        return gtins;
    }

    /// <summary>
    /// Отправляет карточку фидом (POST /v3/feed, карточка в data.goods) и возвращает feedId
    /// заявки.
    /// </summary>
    public async Task<string> SubmitFeedAsync(NationalCatalogFeedEntry entry, CancellationToken cancellationToken = default)
    {
        var body = await SendAsync(HttpMethod.Post, "/v3/feed", new { data = new { goods = new[] { entry } } },
            "Национальный каталог: отправка карточки", cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(body);
        var feedId = document.RootElement.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Object
            && result.TryGetProperty("feed_id", out var id)
            ? id.ValueKind == JsonValueKind.String ? id.GetString() : id.GetRawText()
            : null;
        return string.IsNullOrWhiteSpace(feedId)
            ? throw new InvalidOperationException("Национальный каталог не вернул номер заявки (feed_id).")
            : feedId;
    }

    /// <summary>Текущее состояние заявки (GET /v3/feed-status) — ответ каталога как есть.</summary>
    public Task<string> GetFeedStatusAsync(string feedId, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, "/v3/feed-status" + Query(("feed_id", feedId.Trim())),
            "Национальный каталог: статус заявки " + feedId.Trim(), cancellationToken);

    /// <summary>
    /// Опрашивает заявку до итогового статуса. Without a wait the poll lasts two minutes; a zero
    /// wait polls once. Once the catalog reports the feed accepted, the wait is stretched to
    /// waitAfterAccepted from that moment. When the time is up, the last, unfinished status is
    /// returned.
    /// </summary>
    public async Task<NationalCatalogFeedPollResult> WaitForFeedAsync(string feedId, IProgress<string>? progress = null,
        TimeSpan? wait = null, TimeSpan? waitAfterAccepted = null, CancellationToken cancellationToken = default)
    {
        var deadline = DateTime.UtcNow + (wait ?? DefaultFeedWait);
        var extended = false;
        while (true)
        {
            var raw = await GetFeedStatusAsync(feedId, cancellationToken).ConfigureAwait(false);
            var (result, status, accepted) = ClassifyFeedStatus(raw);
            progress?.Report($"Заявка {feedId.Trim()}: {(status.Length > 0 ? status : "статус не получен")}");
            if (result.IsTerminal)
                return result;
            if (accepted && !extended && waitAfterAccepted is { } afterAccepted)
            {
                extended = true;
                var stretched = DateTime.UtcNow + afterAccepted;
                if (stretched > deadline) deadline = stretched;
            }
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero)
                return result;
            await Task.Delay(left < FeedPollInterval ? left : FeedPollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// GTIN, выпущенный заявкой: the first "gtin" value of 8 to 14 digits in the feed status text,
    /// or null while the status carries none.
    /// </summary>
    public static string? AssignedGtin(string rawStatus)
    {
        var match = AssignedGtinPattern.Match(rawStatus ?? "");
        return match.Success ? match.Groups[1].Value : null;
    }

    private static readonly Regex AssignedGtinPattern = new("\"gtin\"\\s*:\\s*\"?(\\d{8,14})\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Feed and item statuses of the catalog, lower-cased.
    private static readonly HashSet<string> FeedDoneStatuses = ["processed", "done", "completed", "success"];
    private static readonly HashSet<string> FeedFailedStatuses = ["rejected", "error", "failed"];
    private static readonly HashSet<string> FeedQueuedStatuses = ["new", "queued", "received"];
    /// <summary>Taken in by the catalog and being worked on.</summary>
    private static readonly HashSet<string> FeedAcceptedStatuses = ["accepted", "processing", "in_progress"];

    /// <summary>
    /// Reads every "status" of the answer, the feed's and its items', whatever its nesting. A
    /// failed status or a non-empty "errors" list rejects the feed; the feed is finished when it
    /// is rejected, or when a status says finished and none says queued or in work.
    /// </summary>
    private static (NationalCatalogFeedPollResult Result, string Status, bool Accepted) ClassifyFeedStatus(string raw)
    {
        var statuses = new List<string>();
        var hasErrors = false;
        try
        {
            using var document = JsonDocument.Parse(raw);
            Walk(document.RootElement);
        }
        catch (JsonException)
        {
            // A reply that is not JSON decides nothing: the feed stays in progress.
        }
        var lower = statuses.Select(status => status.Trim().ToLowerInvariant()).ToList();
        var rejected = hasErrors || lower.Any(FeedFailedStatuses.Contains);
        var accepted = lower.Any(FeedAcceptedStatuses.Contains);
        var done = lower.Any(FeedDoneStatuses.Contains) && !accepted && !lower.Any(FeedQueuedStatuses.Contains);
        return (new NationalCatalogFeedPollResult(raw, rejected || done, rejected), string.Join(", ", statuses.Distinct()), accepted);

        void Walk(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray()) Walk(item);
                return;
            }
            if (element.ValueKind != JsonValueKind.Object) return;
            foreach (var property in element.EnumerateObject())
            {
                if (property.NameEquals("status") && property.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(property.Value.GetString()))
                    statuses.Add(property.Value.GetString()!.Trim());
                else if (property.NameEquals("errors") && property.Value.ValueKind == JsonValueKind.Array && property.Value.GetArrayLength() > 0)
                    hasErrors = true;
                else
                    Walk(property.Value);
            }
        }
    }

    /// <summary>
    /// Отправляет карточку на модерацию (POST /v3/feed-moderation), по good_id или по GTIN.
    /// Returns the card id the catalog answers with (a published card gets a new one for its
    /// version under moderation), or null when it names none.
    /// </summary>
    public async Task<long?> SendToModerationAsync(long? goodId = null, string? gtin = null, string? ownerInn = null,
        CancellationToken cancellationToken = default)
    {
        var body = await SendAsync(HttpMethod.Post, "/v3/feed-moderation",
            new { good_id = goodId, gtin = string.IsNullOrWhiteSpace(gtin) ? null : gtin.Trim(), inn = string.IsNullOrWhiteSpace(ownerInn) ? null : ownerInn.Trim() },
            "Национальный каталог: отправка на модерацию", cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(body)) return null;
        using var document = JsonDocument.Parse(body);
        return document.RootElement.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Object
            && result.TryGetProperty("good_id", out var id) && id.TryGetInt64(out var newId)
            ? newId
            : null;
    }

    /// <summary>
    /// Документы карточки для подписи (POST /v3/feed-product-document). Without a good id the
    /// current card is read by GTIN first, so the documents belong to its present version. The
    /// catalog sends each XML in Base64; it is returned as text.
    /// </summary>
    public async Task<List<NationalCatalogSigningDocument>> GetSigningDocumentsAsync(long? goodId, string gtin, bool publicationAgreement,
        CancellationToken cancellationToken = default)
    {
        var id = goodId ?? ((await GetProductInfoAsync([gtin], cancellationToken: cancellationToken).ConfigureAwait(false))
            .FirstOrDefault()?.GoodId
            ?? throw new InvalidOperationException($"Карточка с GTIN {gtin} не найдена в Национальном каталоге."));
        var body = await SendAsync(HttpMethod.Post, "/v3/feed-product-document",
            new { goodIds = new[] { id }, publicationAgreement },
            "Национальный каталог: получение документов для подписи", cancellationToken).ConfigureAwait(false);
        return (Deserialize<SigningDocumentsResponse>(body)?.Result?.Xmls ?? [])
            .Where(item => !string.IsNullOrEmpty(item.Xml))
            .Select(item => new NationalCatalogSigningDocument(item.GoodId, Encoding.UTF8.GetString(Convert.FromBase64String(item.Xml!))))
            .ToList();
    }

    /// <summary>Передаёт подписи документов карточек (POST /v3/feed-product-sign-pkcs).</summary>
    public async Task<NationalCatalogSignResult> SubmitSignaturesAsync(IReadOnlyList<NationalCatalogSignature> signatures,
        CancellationToken cancellationToken = default)
    {
        var body = await SendAsync(HttpMethod.Post, "/v3/feed-product-sign-pkcs", signatures,
            "Национальный каталог: отправка подписей", cancellationToken).ConfigureAwait(false);
        return Deserialize<SignResponse>(body)?.Result ?? new NationalCatalogSignResult();
    }

    /// <summary>
    /// Разрешительные документы НСИ по виду (атрибуту карточки) и номеру:
    /// GET /v3/popup/permit/docs?attr_id=&amp;number=.
    /// </summary>
    public async Task<List<PermissionDocumentSuggestion>> FindPermissionDocumentsAsync(int attributeId, string number,
        CancellationToken cancellationToken = default)
    {
        var body = await SendAsync(HttpMethod.Get, "/v3/popup/permit/docs" + Query(("attr_id", attributeId.ToString()), ("number", number.Trim())),
            "Национальный каталог: поиск разрешительного документа", cancellationToken).ConfigureAwait(false);
        return Deserialize<NationalCatalogListResponse<PermissionDocumentSuggestion>>(body)?.Result ?? [];
    }

    /// <summary>
    /// Разрешительные документы карточки по GTIN (POST /v3/popup/permit/docs/list). Only the
    /// documents are returned; the errors the catalog lists beside them (a document it could not
    /// find) leave those documents out.
    /// </summary>
    public async Task<List<NationalCatalogPermitDocument>> GetPermissionDocumentsByGtinAsync(string gtin, string participantInn,
        CancellationToken cancellationToken)
    {
        var body = await SendAsync(HttpMethod.Post, "/v3/popup/permit/docs/list", new { gtin = gtin.Trim(), inn = participantInn.Trim() },
            "Национальный каталог: разрешительные документы GTIN " + gtin.Trim(), cancellationToken).ConfigureAwait(false);
        return Deserialize<NationalCatalogPermitDocumentsResponse>(body)?.Result?.Documents ?? [];
    }

    /// <summary>
    /// Карточки товаров по GTIN (GET /v3/product?gtins=, по 25 за запрос). A GTIN the catalog
    /// does not know is simply absent from the list. Progress counts the GTINs asked so far; the
    /// observer gets each batch's cards as they arrive.
    /// </summary>
    /// <param name="verboseLogging">Report each batch on <see cref="RequestStatusProgress"/>.</param>
    /// <param name="signatureCertificateThumbprint">Unused: no lookup is signed; callers pass null.</param>
    /// <param name="recursiveSets">Also read the cards of the sets' contents, level by level.</param>
    /// <param name="withCertificates">Ask for the permit documents with the cards (with_certificates=false leaves them out).</param>
    /// <param name="addMissingAliases">Ask again, under their other spelling (13 or 14 digits), for the GTINs not found.</param>
    /// <param name="deepSearch">Let the catalog search beyond the exact GTIN (deep_search=false keeps to it).</param>
    /// <param name="showAttributes">Ask for the attributes (show_attributes=false leaves them out).</param>
    /// <param name="isOwner">Own cards only; false asks for the cards of any producer.</param>
    /// <param name="requireMarketRecord">Only cards with a record in the circulation register.</param>
    /// <param name="useMirror">Read from the catalog's mirror.</param>
    public async Task<List<ProductCardInfo>> GetProductInfoAsync(IReadOnlyList<string> gtins, IProgress<int>? progress = null,
        CancellationToken cancellationToken = default, bool verboseLogging = false, Action<IReadOnlyList<ProductCardInfo>>? observer = null,
        string? signatureCertificateThumbprint = null, bool recursiveSets = true, bool withCertificates = true,
        bool addMissingAliases = false, bool deepSearch = true, bool showAttributes = true, bool isOwner = true,
        bool requireMarketRecord = false, bool useMirror = false)
    {
        // Only the options that differ from the catalog's defaults are sent, so a plain lookup is
        // a plain request.
        var options = Query(
            ("is_owner", isOwner ? null : "false"),
            ("show_attributes", showAttributes ? null : "false"),
            ("with_certificates", withCertificates ? null : "false"),
            ("deep_search", deepSearch ? null : "false"),
            ("require_market_record", requireMarketRecord ? "true" : null),
            ("use_mirror", useMirror ? "true" : null));
        var requested = gtins.Where(gtin => !string.IsNullOrWhiteSpace(gtin)).Select(gtin => gtin.Trim())
            .Distinct(StringComparer.Ordinal).ToList();
        var cards = await ReadCardsAsync(requested, options, progress, verboseLogging, observer, cancellationToken).ConfigureAwait(false);
        var asked = new HashSet<string>(requested.Select(GtinKey), StringComparer.Ordinal);
        if (addMissingAliases)
        {
            var found = cards.Select(card => GtinKey(card.Gtin)).ToHashSet(StringComparer.Ordinal);
            var aliases = requested.Where(gtin => !found.Contains(GtinKey(gtin)))
                .Select(GtinAlias).OfType<string>().ToList();
            if (aliases.Count > 0)
                cards.AddRange(await ReadCardsAsync(aliases, options, null, verboseLogging, observer, cancellationToken).ConfigureAwait(false));
        }
        if (recursiveSets)
        {
            // Contents are read level by level; a GTIN already asked is never asked again, so a
            // set that contains itself ends the walk.
            var level = cards;
            while (true)
            {
                var contents = level.SelectMany(card => card.SetGtins ?? [])
                    .Select(item => item.Gtin?.Trim() ?? "")
                    .Where(gtin => gtin.Length > 0 && asked.Add(GtinKey(gtin)))
                    .ToList();
                if (contents.Count == 0) break;
                level = await ReadCardsAsync(contents, options, null, verboseLogging, observer, cancellationToken).ConfigureAwait(false);
                cards.AddRange(level);
            }
        }
        return cards;
    }

    private async Task<List<ProductCardInfo>> ReadCardsAsync(List<string> gtins, string options, IProgress<int>? progress,
        bool verboseLogging, Action<IReadOnlyList<ProductCardInfo>>? observer, CancellationToken cancellationToken)
    {
        var cards = new List<ProductCardInfo>();
        var done = 0;
        foreach (var batch in gtins.Chunk(ProductInfoBatchSize))
        {
            var query = Query(("gtins", string.Join(";", batch)));
            var status = verboseLogging
                ? $"Национальный каталог: карточки {done + 1}–{done + batch.Length} из {gtins.Count}"
                : null;
            var body = await SendAsync(HttpMethod.Get, "/v3/product" + query + (options.Length > 0 ? "&" + options[1..] : ""),
                status, cancellationToken).ConfigureAwait(false);
            var found = (Deserialize<NationalCatalogListResponse<ProductCardInfo>>(body)?.Result ?? [])
                .Where(card => card is not null).ToList();
            foreach (var card in found)
            {
                // The catalog names the GTIN in identified_by; it is copied up when the card has
                // no gtin field of its own.
                card.Gtin ??= card.IdentifiedBy?.FirstOrDefault(id => string.Equals(id.Type, "gtin", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(id.Value))?.Value;
            }
            cards.AddRange(found);
            done += batch.Length;
            progress?.Report(done);
            observer?.Invoke(found);
        }
        return cards;
    }

    private static string GtinKey(string? gtin) => (gtin ?? "").Trim().PadLeft(14, '0');

    /// <summary>The other spelling of a GTIN-13: 14 digits with a leading zero, or back.</summary>
    private static string? GtinAlias(string gtin) => gtin.Length switch
    {
        14 when gtin[0] == '0' => gtin[1..],
        13 => "0" + gtin,
        _ => null,
    };

    /// <summary>
    /// A reference list, kept a day in the catalog's reference cache under the request's address
    /// (so production and sandbox never share entries).
    /// </summary>
    private async Task<List<T>> GetReferenceListAsync<T>(string pathAndQuery, string status, CancellationToken cancellationToken)
    {
        var key = _baseUrl + pathAndQuery;
        if (NationalCatalogReferenceCache.TryLoad<List<T>>(key, ReferenceLifetime, out var cached) && cached is not null)
            return cached;
        var body = await SendAsync(HttpMethod.Get, pathAndQuery, status, cancellationToken).ConfigureAwait(false);
        var list = Deserialize<NationalCatalogListResponse<T>>(body)?.Result ?? [];
        try
        {
            NationalCatalogReferenceCache.Save(key, list);
        }
        catch
        {
            // A cache that cannot be written only costs the same request next time.
        }
        return list;
    }

    private Task<string> SendAsync(HttpMethod method, string pathAndQuery, string? status, CancellationToken cancellationToken) =>
        SendAsync(method, pathAndQuery, null, status, cancellationToken);

    /// <summary>
    /// Sends one request with the catalog token. A 401 signs in again once (the cached token is
    /// dropped and a new one taken); a 429 waits (Retry-After, else 2, 4, 6 s) and repeats. Any
    /// other failure throws with the catalog's own message.
    /// </summary>
    private async Task<string> SendAsync(HttpMethod method, string pathAndQuery, object? jsonBody, string? status,
        CancellationToken cancellationToken)
    {
        var signedInAgain = false;
        var rateLimited = 0;
        while (true)
        {
            if (status is not null) RequestStatusProgress?.Report(status);
            var token = await _auth.GetNationalCatalogTokenAsync(cancellationToken).ConfigureAwait(false);
            using var request = new HttpRequestMessage(method, _baseUrl + ApiPrefix + pathAndQuery);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (jsonBody is not null)
                request.Content = new StringContent(JsonSerializer.Serialize(jsonBody, RequestJson), Encoding.UTF8, "application/json");
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await SafeHttpContent.ReadAsStringAsync(response.Content, MaxResponseChars, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized && !signedInAgain)
            {
                signedInAgain = true;
                _auth.InvalidateNationalCatalogToken();
                continue;
            }
            if (response.StatusCode == HttpStatusCode.TooManyRequests && rateLimited < MaxRateLimitRetries)
            {
                rateLimited++;
                var delay = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2 * rateLimited);
                RequestStatusProgress?.Report($"Национальный каталог ограничил частоту запросов: повтор через {Math.Ceiling(delay.TotalSeconds)} с");
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                continue;
            }
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(FormatError(response.StatusCode, body));
            return body;
        }
    }

    /// <summary>
    /// The catalog's error texts ("message", "error", "errors" at any depth), else a short raw
    /// body; HTML pages and long bodies are left out.
    /// </summary>
    internal static string FormatError(HttpStatusCode status, string body)
    {
        var messages = new List<string>();
        try
        {
            using var document = JsonDocument.Parse(body);
            Collect(document.RootElement, false);
        }
        catch (JsonException)
        {
        }
        if (messages.Count == 0 && !string.IsNullOrWhiteSpace(body) && body.Length <= 1000 && !body.TrimStart().StartsWith('<'))
            messages.Add(body.Trim());
        var text = messages.Count > 0 ? string.Join("; ", messages.Distinct()) : "без описания ошибки";
        return $"Национальный каталог отклонил запрос ({(int)status}): {text}";

        void Collect(JsonElement element, bool isMessage)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String when isMessage && !string.IsNullOrWhiteSpace(element.GetString()):
                    messages.Add(element.GetString()!.Trim());
                    break;
                case JsonValueKind.Array:
                    foreach (var item in element.EnumerateArray()) Collect(item, isMessage);
                    break;
                case JsonValueKind.Object:
                    foreach (var property in element.EnumerateObject())
                        Collect(property.Value, property.NameEquals("message") || property.NameEquals("error") || property.NameEquals("errors"));
                    break;
            }
        }
    }

    /// <summary>"?a=1&amp;b=2" from the pairs whose value is not empty; "" when none is.</summary>
    private static string Query(params (string Name, string? Value)[] pairs)
    {
        var parts = pairs.Where(pair => !string.IsNullOrEmpty(pair.Value))
            .Select(pair => pair.Name + "=" + Uri.EscapeDataString(pair.Value!)).ToList();
        return parts.Count == 0 ? "" : "?" + string.Join("&", parts);
    }

    private static T? Deserialize<T>(string body) => string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<T>(body);

    private sealed class SigningDocumentsResponse
    {
        [JsonPropertyName("result")] public SigningDocumentsResult? Result { get; set; }
    }

    private sealed class SigningDocumentsResult
    {
        [JsonPropertyName("xmls")] public List<SigningDocumentItem>? Xmls { get; set; }
    }

    private sealed class SigningDocumentItem
    {
        [JsonPropertyName("goodId")] public long GoodId { get; set; }
        [JsonPropertyName("xml")] public string? Xml { get; set; }
    }

    private sealed class SignResponse
    {
        [JsonPropertyName("result")] public NationalCatalogSignResult? Result { get; set; }
    }
}
