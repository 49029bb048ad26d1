/*
 * Runs NationalCatalogClient against NationalCatalogTestService, whose handler lambda answers each
 * request by path, query or token and which records every request and sign-in for the assertions.
 * The tests cover the product lookup with its batching, set following and alias retry. They also
 * cover feed submission and status polling, permit documents, card signing, and the retry rules
 * for 401 and 429 answers. Ok and Json come from the service class through the static using. Each
 * test has its own service, so its request list and sign-in count start empty.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ChestnyZnakCli;
using static ChestnyZnakCli.Tests.NationalCatalogTestService;

namespace ChestnyZnakCli.Tests;

/// <summary>The National Catalog client driven as the program drives it, against a stand-in service.</summary>
public class NationalCatalogClientTests
{
    /// <summary>
    /// Collects progress reports; the lock keeps two reports arriving at once from interleaving
    /// inside List.Add.
    /// </summary>
    private sealed class Collect<T> : IProgress<T>
    {
        public List<T> Values { get; } = [];
        public void Report(T value) { lock (Values) Values.Add(value); }
    }

    private const string Boots = "04601234567893";
    private const string Unknown = "04601234567800";

    /// <summary>
    /// Builds one product card as JSON: with $$ only double braces interpolate, and extra is
    /// spliced in before the closing brace to add fields such as set contents.
    /// </summary>
    private static string Card(long goodId, string gtin, string extra = "") => $$"""
        {"good_id":{{goodId}},"good_name":"Ботинки","tnved":"6403990000","good_status":"published",
         "identified_by":[{"value":"{{gtin}}","type":"gtin","multiplier":1,"level":"trade-unit"}],
         "categories":[{"cat_id":30933,"cat_name":"Ботинки"}],
         "good_attrs":[{"attr_id":35,"attr_name":"Размер","attr_value":"42","attr_value_type":"РОССИЯ"},
                       {"attr_id":2478,"attr_name":"Артикул","attr_value":"AB-1"}]{{extra}}}
        """;

    [Fact]
    public async Task Product_info_for_two_gtins_gives_the_known_card_and_leaves_the_unknown_out()
    {
        // The service answers with the Boots card whatever is asked, so Unknown is a GTIN the
        // catalog never returns.
        var service = new NationalCatalogTestService(_ => Ok($$"""{"apiversion":3,"result":[{{Card(101, Boots)}}]}"""));
        var progress = new Collect<int>();
        var observed = new List<ProductCardInfo>();

        var cards = await service.CreateClient().GetProductInfoAsync([Boots, Unknown], progress, observer: observed.AddRange);

        var request = Assert.Single(service.Requests);
        Assert.Equal(HttpMethod.Get, request.Method);
        Assert.Equal("/api/v3/product", request.Path);
        // Both GTINs go in one request, joined by ';' in the gtins parameter.
        Assert.Equal(Boots + ";" + Unknown, request.Query["gtins"]);
        Assert.Single(request.Query);
        // token-1 is the token from the first sign-in.
        Assert.Equal("Bearer token-1", request.Authorization);
        var card = Assert.Single(cards);
        Assert.Equal(Boots, card.Gtin);
        Assert.Equal(101, card.GoodId);
        Assert.Equal("6403990000", card.Tnved10);
        // The size comes from attribute 35: its value 42 and its value type РОССИЯ.
        Assert.Equal("42", card.SizeValues);
        Assert.Equal("РОССИЯ", card.SizeTypeValues);
        Assert.Equal("AB-1", card.AttributeValues(ProductCardInfo.ArticleAttr));
        Assert.Equal("Ботинки", card.CategoriesSummary);
        // Progress reports the number of GTINs handled so far, here 2 after the single batch.
        Assert.Equal([2], progress.Values);
        // The observer receives the same card instances that the call returns.
        Assert.Same(card, Assert.Single(observed));
    }

    [Fact]
    public async Task A_feed_is_submitted_and_waited_for_until_the_catalog_has_processed_it()
    {
        var statusReads = 0;
        // The first status read answers Processing, and later reads answer Processed with an item
        // carrying the Boots GTIN, so the client must poll at least twice.
        var service = new NationalCatalogTestService(request => request.Path switch
        {
            "/api/v3/feed" => Ok("""{"apiversion":3,"result":{"feed_id":777}}"""),
            "/api/v3/feed-status" => ++statusReads == 1
                ? Ok("""{"result":{"feed_id":777,"status":"Processing"}}""")
                : Ok($$$"""{"result":{"feed_id":777,"status":"Processed","item":[{"gtin":"{{{Boots}}}","good_id":55,"status":"Processed"}]}}"""),
            _ => throw new InvalidOperationException(request.Path),
        });
        var client = service.CreateClient();
        var entry = new NationalCatalogFeedEntry
        {
            GoodName = "Ботинки", Tnved = "6403990000", Brand = "Нет", Moderation = 0, Categories = [30933],
            IsTechGtin = true, IdentifiedBy = [new NationalCatalogIdentifier { Value = "" }],
            Attributes = [new NationalCatalogFeedAttribute { AttributeId = 35, ValueType = "РОССИЯ", Value = "42" }],
        };
        var progress = new Collect<string>();

        var feedId = await client.SubmitFeedAsync(entry);
        // Waits up to 30 seconds, polling feed-status until the feed reaches a terminal status.
        var result = await client.WaitForFeedAsync(feedId, progress, wait: TimeSpan.FromSeconds(30));

        Assert.Equal("777", feedId);
        var submit = service.Requests[0];
        Assert.Equal(HttpMethod.Post, submit.Method);
        var good = Assert.Single(submit.Json.GetProperty("data").GetProperty("goods").EnumerateArray().ToList());
        Assert.Equal("Ботинки", good.GetProperty("good_name").GetString());
        Assert.Equal(30933, good.GetProperty("categories")[0].GetInt64());
        Assert.Equal("42", good.GetProperty("good_attrs")[0].GetProperty("attr_value").GetString());
        // A new card has no id yet: none is sent.
        Assert.False(good.TryGetProperty("good_id", out _));
        // Both status reads ask for the feed id that the submit returned.
        Assert.Equal(["777", "777"], service.Requests.Skip(1).Select(request => request.Query["feed_id"]));
        Assert.True(result.IsTerminal);
        Assert.False(result.IsRejected);
        // AssignedGtin reads the GTIN from the item in the raw status text.
        Assert.Equal(Boots, NationalCatalogClient.AssignedGtin(result.RawStatus));
        // One progress report per status read.
        Assert.Equal(2, progress.Values.Count);
    }

    [Fact]
    public async Task A_feed_whose_item_has_errors_is_rejected_at_the_first_poll()
    {
        var service = new NationalCatalogTestService(_ => Ok(
            """{"result":{"feed_id":778,"status":"Processed","item":[{"status":"Processed","errors":[{"attr_id":35,"message":"Недопустимый размер"}]}]}}"""));

        // With no wait time the first poll has to decide, and it does because the item carries
        // errors even though its status says Processed.
        var result = await service.CreateClient().WaitForFeedAsync("778", wait: TimeSpan.Zero);

        Assert.True(result.IsRejected);
        Assert.True(result.IsTerminal);
        Assert.Contains("Недопустимый размер", result.RawStatus);
        // The rejected item has no gtin, so none is assigned.
        Assert.Null(NationalCatalogClient.AssignedGtin(result.RawStatus));
        Assert.Single(service.Requests);
    }

    [Fact]
    public async Task A_feed_the_catalog_has_accepted_is_waited_for_beyond_the_first_wait()
    {
        var statusReads = 0;
        var service = new NationalCatalogTestService(_ => ++statusReads == 1
            ? Ok("""{"result":{"feed_id":779,"status":"Accepted"}}""")
            : Ok("""{"result":{"feed_id":779,"status":"Processed"}}"""));

        // A zero first wait would end at once, but an Accepted status switches to the 30-second
        // waitAfterAccepted, so a second poll happens.
        var result = await service.CreateClient().WaitForFeedAsync("779", wait: TimeSpan.Zero, waitAfterAccepted: TimeSpan.FromSeconds(30));

        Assert.True(result.IsTerminal);
        Assert.Equal(2, service.Requests.Count);
    }

    [Fact]
    public async Task Permit_documents_are_read_by_gtin_in_the_form_true_api_documents_take()
    {
        var service = new NationalCatalogTestService(_ => Ok("""
            {"resource":"docs","result":{
              "documents":[{"type":"Декларация о соответствии","number":"ЕАЭС N RU Д-CN.РА01.В.12345/23","date":"2023-04-05T00:00:00"},
                           {"type":"Свидетельство о государственной регистрации","number":"RU.77.01.34.001.Е.000001.01.23","date":"05.01.2023"}],
              "errors":[{"number":"RU C-CN.АБ12.В.00001/22","message":"документ не найден"}]}}
            """));

        // The GTIN and INN are posted as a JSON body rather than in the query.
        var documents = await service.CreateClient().GetPermissionDocumentsByGtinAsync(Boots, "7701234567", CancellationToken.None);

        var request = Assert.Single(service.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("/api/v3/popup/permit/docs/list", request.Path);
        Assert.Equal(Boots, request.Json.GetProperty("gtin").GetString());
        Assert.Equal("7701234567", request.Json.GetProperty("inn").GetString());
        // The errors entry is not returned as a document; only the two documents count.
        Assert.Equal(2, documents.Count);
        Assert.Equal("DECLARATION", documents[0].TrueApiType);
        // Both date forms, ISO with a time and day.month.year, normalise to year-month-day.
        Assert.Equal("2023-04-05", documents[0].NormalizedDate);
        // A kind the documents cannot carry has no type, so the permit loader drops it.
        Assert.Null(documents[1].TrueApiType);
        Assert.Equal("2023-01-05", documents[1].NormalizedDate);
    }

    [Fact]
    public async Task A_401_signs_in_again_and_the_request_is_repeated_with_the_second_token()
    {
        // Only token-1 is refused, so the repeat made after the next sign-in succeeds.
        var service = new NationalCatalogTestService(request => request.Authorization == "Bearer token-1"
            ? Json(HttpStatusCode.Unauthorized, """{"error":{"message":"token expired"}}""")
            : Ok($$"""{"result":[{{Card(101, Boots)}}]}"""));

        var cards = await service.CreateClient().GetProductInfoAsync([Boots]);

        Assert.Single(cards);
        // One sign-in for the first request and one more after the 401.
        Assert.Equal(2, service.SignIns);
        Assert.Equal(["Bearer token-1", "Bearer token-2"], service.Requests.Select(request => request.Authorization));
    }

    [Fact]
    public async Task A_second_401_is_not_retried_again_and_reaches_the_caller()
    {
        var service = new NationalCatalogTestService(_ => Json(HttpStatusCode.Unauthorized, """{"error":{"message":"Нет доступа к Национальному каталогу"}}"""));

        // Every request is refused, so after one new sign-in and one repeat, the second 401
        // becomes an exception with the status and the server's message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateClient().GetFeedStatusAsync("1"));

        Assert.Contains("(401)", error.Message);
        Assert.Contains("Нет доступа к Национальному каталогу", error.Message);
        Assert.Equal(2, service.Requests.Count);
        Assert.Equal(2, service.SignIns);
    }

    [Fact]
    public async Task A_rate_limited_request_waits_and_is_repeated()
    {
        var first = true;
        var service = new NationalCatalogTestService(_ =>
        {
            if (!first) return Ok("""{"result":["04600000000011"]}""");
            first = false;
            var limited = Json(HttpStatusCode.TooManyRequests, "");
            // A Retry-After of zero lets the repeat go out without a real delay.
            limited.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.Zero);
            return limited;
        });
        var client = service.CreateClient();
        var status = new Collect<string>();
        // Set before the call so that the rate-limit notice is captured.
        client.RequestStatusProgress = status;

        var gtins = await client.GenerateGtinsAsync(1);

        Assert.Equal(["04600000000011"], gtins);
        Assert.Equal(2, service.Requests.Count);
        // The repeated request carries the same body, quantity 1.
        Assert.Equal(1, service.Requests[1].Json.GetProperty("quantity").GetInt32());
        Assert.Contains(status.Values, value => value.Contains("частоту"));
    }

    [Fact]
    public async Task A_card_is_signed_by_gtin_with_the_documents_of_its_current_version()
    {
        // The service returns this XML base64-encoded; the client must decode it back to the same
        // text.
        var xml = "<?xml version=\"1.0\"?><card id=\"101\">Ботинки</card>";
        var service = new NationalCatalogTestService(request => request.Path switch
        {
            "/api/v3/product" => Ok($$"""{"result":[{{Card(101, Boots)}}]}"""),
            "/api/v3/feed-product-document" => Ok($$$"""{"result":{"xmls":[{"goodId":101,"xml":"{{{Convert.ToBase64String(Encoding.UTF8.GetBytes(xml))}}}"}]}}"""),
            "/api/v3/feed-product-sign-pkcs" => Ok("""{"result":{"signed":[101],"errors":[{"goodId":102,"message":"Подпись не прошла проверку"}]}}"""),
            _ => throw new InvalidOperationException(request.Path),
        });
        var client = service.CreateClient();

        // Only a GTIN is given, so the client first looks the card up to get good id 101 and then
        // asks for its signing document.
        var document = Assert.Single(await client.GetSigningDocumentsAsync(null, Boots, true));
        var bytes = Encoding.UTF8.GetBytes(document.Xml);
        var result = await client.SubmitSignaturesAsync([new NationalCatalogSignature
        {
            GoodId = document.GoodId, Base64Xml = Convert.ToBase64String(bytes), Signature = "c2ln",
        }]);

        Assert.Equal(101, document.GoodId);
        Assert.Equal(xml, document.Xml);
        Assert.Equal(["/api/v3/product", "/api/v3/feed-product-document", "/api/v3/feed-product-sign-pkcs"],
            service.Requests.Select(request => request.Path));
        var documentRequest = service.Requests[1].Json;
        Assert.Equal(101, documentRequest.GetProperty("goodIds")[0].GetInt64());
        // The third argument, true, is sent as publicationAgreement.
        Assert.True(documentRequest.GetProperty("publicationAgreement").GetBoolean());
        var signature = service.Requests[2].Json[0];
        Assert.Equal(101, signature.GetProperty("goodId").GetInt64());
        Assert.Equal(Convert.ToBase64String(bytes), signature.GetProperty("base64Xml").GetString());
        Assert.Equal("c2ln", signature.GetProperty("signature").GetString());
        Assert.Equal([101L], result.Signed);
        // The answer's errors list is passed through by good id: 102 is reported as failed
        // although only 101 was sent.
        var rejected = Assert.Single(result.Errors!);
        Assert.Equal(102, rejected.GoodId);
        Assert.Equal("Подпись не прошла проверку", rejected.Message);
    }

    [Fact]
    public async Task The_contents_of_a_set_are_read_with_it_unless_sets_are_not_followed()
    {
        const string Part = "04601234567817";
        // The set contains Part twice and its own GTIN once.
        var set = Card(201, Boots, $$""","is_set":true,"set_gtins":[{"gtin":"{{Part}}","quantity":2},{"gtin":"{{Boots}}","quantity":1}]""");
        // Answers the set card for Boots and the Part card for any other query.
        var service = new NationalCatalogTestService(request => request.Query["gtins"] == Boots
            ? Ok($$"""{"result":[{{set}}]}""")
            : Ok($$"""{"result":[{{Card(202, Part)}}]}"""));
        var client = service.CreateClient();

        var cards = await client.GetProductInfoAsync([Boots]);
        var alone = await client.GetProductInfoAsync([Boots], recursiveSets: false);

        // The set's own GTIN among its contents is not asked again.
        Assert.Equal([201L, 202L], cards.Select(card => card.GoodId));
        Assert.Equal([201L], alone.Select(card => card.GoodId));
        // The recursive call asks only for Part; the second call stops at the set card.
        Assert.Equal([Boots, Part, Boots], service.Requests.Select(request => request.Query["gtins"]));
    }

    [Fact]
    public async Task Gtins_not_found_are_asked_again_under_their_other_spelling_when_aliases_are_wanted()
    {
        const string Short = "4601234567893";
        // Only the 13-digit spelling, without the leading zero, finds a card.
        var service = new NationalCatalogTestService(request => request.Query["gtins"] == Short
            ? Ok($$"""{"result":[{{Card(101, Short)}}]}""")
            : Ok("""{"result":[]}"""));

        var cards = await service.CreateClient().GetProductInfoAsync([Boots], addMissingAliases: true, isOwner: false);

        // The card keeps the spelling the catalog answered with, not the one that was asked for.
        Assert.Equal(Short, Assert.Single(cards).Gtin);
        Assert.Equal([Boots, Short], service.Requests.Select(request => request.Query["gtins"]));
        // isOwner false is sent on the alias retry too.
        Assert.All(service.Requests, request => Assert.Equal("false", request.Query["is_owner"]));
    }

    [Fact]
    public async Task More_than_25_gtins_go_in_batches_of_25()
    {
        var gtins = Enumerable.Range(0, 30).Select(index => "046000000000" + index.ToString("00")).ToList();
        var service = new NationalCatalogTestService(_ => Ok("""{"result":[]}"""));
        var progress = new Collect<int>();

        await service.CreateClient().GetProductInfoAsync(gtins, progress);

        // 30 GTINs give one request of 25 and one of 5.
        Assert.Equal([25, 5], service.Requests.Select(request => request.Query["gtins"].Split(';').Length));
        // Progress is cumulative: 25, then 30.
        Assert.Equal([25, 30], progress.Values);
    }
}
