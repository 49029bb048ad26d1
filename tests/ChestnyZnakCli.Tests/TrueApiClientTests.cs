/*
 * Exercises TrueApiClient over an in-process HttpMessageHandler: TrueApiStandIn answers the two
 * sign-in calls itself, numbers each token it issues, and records then passes every other request
 * to a per-test route. Each test builds the client through TrueApiStandIn.Client, scripts the
 * answers and calls one client method. It then checks the recorded URLs, Authorization headers and
 * bodies, the parsed results, and in some tests the DocumentArchive records in the test's data
 * folder. Because the token text carries the sign-in count, the Authorization headers show when
 * the client signed in again.
 */
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// A stand-in for True API: answers the sign-in (auth/key, simpleSignIn) itself and hands every
/// other request, with its body read, to the test's route. Every request is kept for checks.
/// </summary>
internal sealed class TrueApiStandIn : HttpMessageHandler
{
    /// <summary>
    /// Snapshot of one routed request; the body is read into a string up front so both the route
    /// and the later asserts can inspect it.
    /// </summary>
    public sealed record Seen(HttpMethod Method, Uri Uri, string? Authorization, string? ContentType, string Body);

    /// <summary>
    /// Decides the answer to every request that is not a sign-in call.
    /// </summary>
    private readonly Func<Seen, HttpResponseMessage> _route;
    /// <summary>
    /// Holds only routed requests, in arrival order; sign-in calls return before the Add below, so
    /// they never appear here.
    /// </summary>
    public List<Seen> Requests { get; } = [];
    public int SignIns { get; private set; }

    public TrueApiStandIn(Func<Seen, HttpResponseMessage> route) => _route = route;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A request without content, such as a GET, records an empty body rather than null.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        var seen = new Seen(request.Method, request.RequestUri!, request.Headers.Authorization?.ToString(),
            request.Content?.Headers.ContentType?.MediaType, body);
        var path = request.RequestUri!.AbsolutePath;
        // Matched by path suffix with ordinal comparison, so the sign-in calls are recognised
        // under whatever base address TrueApiAuth is given.
        if (path.EndsWith("/auth/key", StringComparison.Ordinal))
            return Json("""{"uuid":"c1d2e3f4-0000-4000-8000-000000000001","data":"CHALLENGE"}""");
        if (path.EndsWith("/auth/simpleSignIn", StringComparison.Ordinal))
        {
            // Incremented before the token is built, so the first sign-in yields "token-1" and the
            // second "token-2", which the Bearer header asserts compare against.
            SignIns++;
            // The $$ raw string makes {{...}} the interpolation hole, so the JSON's single braces
            // stay literal.
            return Json($$"""{"token":"token-{{SignIns}}"}""");
        }
        // Recorded before the route runs, so a request is kept even when the route throws.
        Requests.Add(seen);
        return _route(seen);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public static HttpResponseMessage Text(string text, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(text, Encoding.UTF8, "text/plain") };

    /// <summary>
    /// The client as the program makes it, on the production addresses of EnvironmentMode. The
    /// certificate signature of the sign-in is a Windows host (CryptoPro), so TrueApiAuth's private
    /// _signChallenge delegate is replaced by reflection with one returning a fixed base64 string:
    /// a test-only seam.
    /// </summary>
    public static TrueApiClient Client(HttpMessageHandler handler)
    {
        // One HttpClient is shared by the auth object and the client, so sign-in and data calls
        // both go through the handler.
        var http = new HttpClient(handler);
        return new TrueApiClient(http, Auth(http, "7707083893", "U0lHTkFUVVJF"), "https://markirovka.crpt.ru/api/v3/true-api",
            "https://markirovka.crpt.ru:443", "https://edo-gismt.crpt.tech", sandbox: false);
    }

    /// <summary>TrueApiAuth on the production address, its challenge signed with <paramref name="signature"/>.</summary>
    public static TrueApiAuth Auth(HttpClient http, string? inn, string signature)
    {
        var auth = new TrueApiAuth(http, TrueApiAuth.ProdAuthBaseUrl, new string('A', 40), inn);
        // The field name and the delegate type must match the private field exactly: a renamed
        // field makes GetField return null and the ! turns that into a NullReferenceException,
        // while a different delegate type makes SetValue throw ArgumentException. The replacement
        // ignores all three of its arguments.
        typeof(TrueApiAuth).GetField("_signChallenge", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(auth, new Func<string, byte[], bool, Task<string>>((_, _, _) => Task.FromResult(signature)));
        return auth;
    }
}

/// <summary>The local archive lives in the data folder: every test of the client gets one of its own.</summary>
public class TrueApiClientTests : DataFolderTest
{
    /// <summary>
    /// The three codes differ only in their serial part and share the GTIN 04600000000017 at
    /// positions 2 to 15.
    /// </summary>
    private const string Code1 = "0104600000000017215aaaaaaaaaaaaa";
    private const string Code2 = "0104600000000017215bbbbbbbbbbbbb";
    private const string Code3 = "0104600000000017215ccccccccccccc";


    [Fact]
    public async Task Cis_info_batch_gives_the_found_codes_and_the_error_entry_in_request_order()
    {
        // $$$ is needed because the JSON itself contains "}}" sequences; the answer lists the
        // codes as Code2, Code3, Code1, yet the test expects the entries back in request order.
        var handler = new TrueApiStandIn(_ => TrueApiStandIn.Json($$$"""
            [
              {"cisInfo":{"requestedCis":"{{{Code2}}}","cis":"{{{Code2}}}","gtin":"04600000000017","productName":"Молоко 1 л","status":"INTRODUCED","ownerInn":"7707083893","child":[]}},
              {"cisInfo":{"requestedCis":"{{{Code3}}}"},"errorMessage":"Код маркировки не найден","errorCode":"404"},
              {"cisInfo":{"requestedCis":"{{{Code1}}}","cis":"{{{Code1}}}","gtin":"04600000000017","productName":"Молоко 1 л","status":"EMITTED","markWithdraw":false,"productWeightGr":1030.5}}
            ]
            """));
        var client = TrueApiStandIn.Client(handler);
        var reported = new List<int>();

        // SyncProgress reports on the calling thread, so reported is complete by the time the
        // await returns; the assert expects one report with the count 3.
        var entries = await client.GetCisInfoBatchAsync([Code1, Code2, Code3], "milk", new SyncProgress(reported.Add));

        var request = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://markirovka.crpt.ru/api/v3/true-api/cises/info?pg=milk", request.Uri.AbsoluteUri);
        Assert.Equal("Bearer token-1", request.Authorization);
        Assert.Equal("application/json", request.ContentType);
        Assert.Equal([Code1, Code2, Code3], JsonSerializer.Deserialize<string[]>(request.Body)!);

        Assert.Equal([Code1, Code2, Code3], entries.Select(entry => entry.CisInfo?.RequestedCis));
        Assert.Equal("EMITTED", entries[0].CisInfo!.Status);
        Assert.Equal(1030.5m, entries[0].CisInfo!.ProductWeightGr);
        Assert.Equal("INTRODUCED", entries[1].CisInfo!.Status);
        Assert.Null(entries[1].ErrorMessage);
        Assert.Equal("Код маркировки не найден", entries[2].ErrorMessage);
        // The entry the service answered with errorCode 404 counts as confirmed missing, while a
        // found entry does not.
        Assert.True(entries[2].IsConfirmedMissing);
        Assert.False(entries[0].IsConfirmedMissing);
        Assert.Equal([3], reported);
    }

    [Fact]
    public async Task A_code_the_service_leaves_out_still_gets_an_error_entry_naming_it()
    {
        var handler = new TrueApiStandIn(_ => TrueApiStandIn.Json($$$"""
            [{"cisInfo":{"requestedCis":"{{{Code1}}}","cis":"{{{Code1}}}","status":"EMITTED"}}]
            """));
        var client = TrueApiStandIn.Client(handler);

        var entries = await client.GetCisInfoBatchAsync([Code1, Code2]);

        // Without a product group the URL carries no pg query.
        Assert.Equal("https://markirovka.crpt.ru/api/v3/true-api/cises/info", Assert.Single(handler.Requests).Uri.AbsoluteUri);
        Assert.Equal(2, entries.Count);
        // Code2 is absent from the answer; the client still adds an entry for it, with an error
        // message but not marked as confirmed missing, unlike the 404 entry in the test above.
        Assert.Equal(Code2, entries[1].CisInfo?.RequestedCis);
        Assert.False(string.IsNullOrWhiteSpace(entries[1].ErrorMessage));
        Assert.False(entries[1].IsConfirmedMissing);
    }

    [Fact]
    public async Task Codes_beyond_one_batch_go_in_further_requests_and_each_batch_is_handed_over()
    {
        // "D13" pads the index to 13 digits so each of the 501 codes has the same 32-character
        // shape as Code1; the asserts expect batches of 500 and 1.
        var codes = Enumerable.Range(0, 501).Select(i => "0104600000000017215" + i.ToString("D13")).ToList();
        var handler = new TrueApiStandIn(request =>
        {
            var asked = JsonSerializer.Deserialize<string[]>(request.Body)!;
            // Echoes every asked code back as found, in the order asked, so the result order can
            // be checked against the input.
            return TrueApiStandIn.Json(JsonSerializer.Serialize(asked.Select(code => new { cisInfo = new { requestedCis = code, cis = code, status = "EMITTED" } })));
        });
        var client = TrueApiStandIn.Client(handler);
        var batches = new List<int>();

        var entries = await client.GetCisInfoBatchAsync(codes, onBatch: batch => batches.Add(batch.Count));

        Assert.Equal([500, 1], handler.Requests.Select(request => JsonSerializer.Deserialize<string[]>(request.Body)!.Length));
        Assert.Equal([500, 1], batches);
        Assert.Equal(codes, entries.Select(entry => entry.CisInfo!.Cis));
    }

    [Fact]
    public async Task Full_codes_are_asked_by_their_identification_code_and_answered_under_their_own_names()
    {
        // Both scanned strings start with Code1 and differ only in the GS-separated tails after
        // it.
        var scannedA = Code1 + "\u001d91EE10\u001d92AAAA";
        var scannedB = Code1 + "\u001d91EE10\u001d92BBBB";
        var handler = new TrueApiStandIn(_ => TrueApiStandIn.Json($$$"""
            [{"cisInfo":{"requestedCis":"{{{Code1}}}","cis":"{{{Code1}}}","status":"EMITTED"}}]
            """));
        var client = TrueApiStandIn.Client(handler);

        // With the final positional argument true, the request carries Code1 once for both scanned
        // strings, and each entry comes back under its full scanned string.
        var entries = await client.GetCisInfoBatchAsync([scannedA, scannedB], "milk", null, default, null, true);

        Assert.Equal([Code1], JsonSerializer.Deserialize<string[]>(Assert.Single(handler.Requests).Body)!);
        Assert.Equal([scannedA, scannedB], entries.Select(entry => entry.CisInfo!.RequestedCis));
        Assert.All(entries, entry => Assert.Equal("EMITTED", entry.CisInfo!.Status));
    }

    [Fact]
    public async Task A_found_code_without_a_name_takes_it_from_its_product_card_unless_told_to_skip()
    {
        // Cards are served only on product/info; every other request gets a found code with a GTIN
        // but no product name.
        var handler = new TrueApiStandIn(request => request.Uri.AbsolutePath.EndsWith("/product/info", StringComparison.Ordinal)
            ? TrueApiStandIn.Json("""{"results":[{"gtin":"04600000000017","name":"Кефир 1 %","brand":"Луг"}]}""")
            : TrueApiStandIn.Json($$$"""[{"cisInfo":{"requestedCis":"{{{Code1}}}","cis":"{{{Code1}}}","gtin":"04600000000017","status":"EMITTED"}}]"""));
        var client = TrueApiStandIn.Client(handler);

        var named = await client.GetCisInfoBatchAsync([Code1], "milk");
        var plain = await client.GetCisInfoBatchAsync([Code1], "milk", skipCardEnrichment: true);

        // Three routed requests: the first call's cises/info and product/info, then the second
        // call's cises/info alone, since skipCardEnrichment suppresses the card lookup.
        Assert.Equal(3, handler.Requests.Count);
        // The card lookup goes to the v4 path, while cises/info goes to v3.
        Assert.Equal("https://markirovka.crpt.ru/api/v4/true-api/product/info?gtins=04600000000017", handler.Requests[1].Uri.AbsoluteUri);
        Assert.Equal(("Кефир 1 %", "Луг"), (named[0].CisInfo!.ProductName, named[0].CisInfo!.Brand));
        Assert.Null(plain[0].CisInfo!.ProductName);
    }

    [Fact]
    public async Task Error_verified_codes_are_asked_again_one_by_one()
    {
        // A one-code request marks the single retry; the first, two-code request gets Code2 back
        // with an error.
        var handler = new TrueApiStandIn(request =>
        {
            var asked = JsonSerializer.Deserialize<string[]>(request.Body)!;
            // The batch answer fails the second code; asked on its own, it is found.
            return asked.Length == 1
                ? TrueApiStandIn.Json($$$"""[{"cisInfo":{"requestedCis":"{{{Code2}}}","cis":"{{{Code2}}}","status":"APPLIED"}}]""")
                : TrueApiStandIn.Json($$$"""
                    [{"cisInfo":{"requestedCis":"{{{Code1}}}","cis":"{{{Code1}}}","status":"EMITTED"}},
                     {"cisInfo":{"requestedCis":"{{{Code2}}}"},"errorMessage":"Внутренняя ошибка","errorCode":"500"}]
                    """);
        });
        var client = TrueApiStandIn.Client(handler);

        // With errorVerified set, the client asks again only for the code that failed, and the
        // found answer replaces its error entry.
        var entries = await client.GetCisInfoBatchAsync([Code1, Code2], "milk", errorVerified: true);

        Assert.Equal(2, handler.Requests.Count);
        Assert.Equal([Code2], JsonSerializer.Deserialize<string[]>(handler.Requests[1].Body)!);
        Assert.Null(entries[1].ErrorMessage);
        Assert.Equal("APPLIED", entries[1].CisInfo!.Status);
    }

    [Fact]
    public async Task Http_error_becomes_api_exception_with_its_status_and_the_service_text()
    {
        // A 400 answer becomes an ApiException that keeps the status and includes the service's
        // error_message text.
        var handler = new TrueApiStandIn(_ => TrueApiStandIn.Json(
            """{"code":400,"error_message":"Превышено количество кодов в запросе"}""", HttpStatusCode.BadRequest));
        var client = TrueApiStandIn.Client(handler);

        var error = await Assert.ThrowsAsync<ApiException>(() => client.GetCisInfoBatchAsync([Code1], "milk"));

        Assert.Equal(HttpStatusCode.BadRequest, error.StatusCode);
        Assert.Contains("Превышено количество кодов в запросе", error.Message);
    }

    [Fact]
    public async Task Expired_token_is_signed_in_again_and_the_request_repeated_once()
    {
        var calls = 0;
        // calls counts only routed requests, so the first data request gets 401 and any later one
        // succeeds.
        var handler = new TrueApiStandIn(_ => ++calls == 1
            ? TrueApiStandIn.Json("""{"error_message":"token expired"}""", HttpStatusCode.Unauthorized)
            : TrueApiStandIn.Json("""[{"balance":123456,"contractId":77,"productGroupId":8}]"""));
        var client = TrueApiStandIn.Client(handler);

        var balances = await client.GetProductGroupBalancesAsync();

        // Two sign-ins: the initial one and one after the 401; the repeated request carries the
        // new token, and no third attempt is made.
        Assert.Equal(2, handler.SignIns);
        Assert.Equal(["Bearer token-1", "Bearer token-2"], handler.Requests.Select(request => request.Authorization));
        Assert.Equal("https://markirovka.crpt.ru/api/v3/true-api/elk/product-groups/balance/all", handler.Requests[1].Uri.AbsoluteUri);
        var balance = Assert.Single(balances);
        // Balance and ContractId are parsed as nullable longs and ProductGroupId as an int.
        Assert.Equal((8, 123456L, 77L), (balance.ProductGroupId, balance.Balance!.Value, balance.ContractId!.Value));
    }

    [Fact]
    public async Task Document_create_sends_the_signed_document_and_returns_its_id_and_archives_it()
    {
        // A plain-text answer body is taken as the new document's id.
        var handler = new TrueApiStandIn(_ => TrueApiStandIn.Text("b5d2f4c8-7b3e-4d4c-9f1e-0a1b2c3d4e5f"));
        var client = TrueApiStandIn.Client(handler);
        var document = Encoding.UTF8.GetBytes("""{"inn":"7707083893","products":[]}""");

        // The bytes go base64-encoded with the given signature; for DocumentFormats.Json the
        // document_format field is "MANUAL", and no product_document key is written when no
        // product document is passed.
        var created = await client.CreateDocumentAsync("milk", "LP_INTRODUCE_GOODS", DocumentFormats.Json, document, "U0lHTg==");

        var request = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://markirovka.crpt.ru/api/v5/documents/create?pg=milk", request.Uri.AbsoluteUri);
        Assert.Equal("Bearer token-1", request.Authorization);
        using var body = JsonDocument.Parse(request.Body);
        Assert.Equal("MANUAL", body.RootElement.GetProperty("document_format").GetString());
        Assert.Equal("LP_INTRODUCE_GOODS", body.RootElement.GetProperty("type").GetString());
        Assert.Equal(document, Convert.FromBase64String(body.RootElement.GetProperty("document").GetString()!));
        Assert.Equal("U0lHTg==", body.RootElement.GetProperty("signature").GetString());
        Assert.False(body.RootElement.TryGetProperty("product_document", out _));
        Assert.Equal("b5d2f4c8-7b3e-4d4c-9f1e-0a1b2c3d4e5f", created.DocumentId);

        // The out value counts archive records that could not be read; a successful create leaves
        // one record, scoped to the client, awaiting its receipt and holding the submitted bytes
        // as base64.
        var archived = Assert.Single(DocumentArchive.Load(out var bad));
        Assert.Equal(0, bad);
        Assert.Equal((created.DocumentId, TrueApiClient.ServiceExchange, client.ArchiveScope, true),
            (archived.Id, archived.Service, archived.Scope, archived.AwaitingReceipt == true));
        Assert.Equal(document, Convert.FromBase64String(archived.SubmittedBase64!));
    }

    [Fact]
    public async Task Document_create_with_a_product_document_sends_both_with_their_signatures()
    {
        // A JSON string answer is unquoted into the document id "3f0e1d2c".
        var handler = new TrueApiStandIn(_ => TrueApiStandIn.Json("\"3f0e1d2c\""));
        var client = TrueApiStandIn.Client(handler);

        // The trailing byte array and signature go to product_document and
        // product_document_signature.
        var created = await client.CreateDocumentAsync("lp", "103", DocumentFormats.Excel, [1, 2, 3], "U0lHMQ==", [4, 5], "U0lHMg==");

        using var body = JsonDocument.Parse(Assert.Single(handler.Requests).Body);
        Assert.Equal(Convert.ToBase64String([4, 5]), body.RootElement.GetProperty("product_document").GetString());
        Assert.Equal("U0lHMg==", body.RootElement.GetProperty("product_document_signature").GetString());
        Assert.Equal("3f0e1d2c", created.DocumentId);
    }

    [Fact]
    public async Task Create_refused_by_the_service_is_rejected_before_creation_and_nothing_is_archived()
    {
        // A 422 refusal is raised as DocumentRejectedBeforeCreation, and nothing is written to the
        // archive.
        var handler = new TrueApiStandIn(_ => TrueApiStandIn.Json(
            """{"error_message":"Документ не прошёл проверку схемы"}""", HttpStatusCode.UnprocessableEntity));
        var client = TrueApiStandIn.Client(handler);

        var error = await Assert.ThrowsAsync<DocumentRejectedBeforeCreation>(() =>
            client.CreateDocumentAsync("milk", "LP_INTRODUCE_GOODS", DocumentFormats.Json, [1], "U0lHTg=="));

        Assert.Contains("Документ не прошёл проверку схемы", error.Message);
        Assert.Empty(DocumentArchive.Load(out _));
    }

    [Fact]
    public async Task Create_failing_on_the_server_side_stays_an_api_exception_because_the_document_may_exist()
    {
        // A 504 answer on create stays an ApiException with its status, not a
        // DocumentRejectedBeforeCreation like the 422 above.
        var handler = new TrueApiStandIn(_ => TrueApiStandIn.Text("Gateway Timeout", HttpStatusCode.GatewayTimeout));
        var client = TrueApiStandIn.Client(handler);

        var error = await Assert.ThrowsAsync<ApiException>(() =>
            client.CreateDocumentAsync("milk", "LP_INTRODUCE_GOODS", DocumentFormats.Json, [1], "U0lHTg=="));

        Assert.Equal(HttpStatusCode.GatewayTimeout, error.StatusCode);
    }

    [Fact]
    public async Task Status_of_a_sent_document_updates_its_archive_record()
    {
        // POST answers the create with an id; every GET answers the status query.
        var handler = new TrueApiStandIn(request => request.Method == HttpMethod.Post
            ? TrueApiStandIn.Text("doc-1")
            : TrueApiStandIn.Json("""[{"number":"doc-1","status":"CHECKED_OK","type":"LP_INTRODUCE_GOODS"}]"""));
        var client = TrueApiStandIn.Client(handler);
        await client.CreateDocumentAsync("milk", "LP_INTRODUCE_GOODS", DocumentFormats.Json, [1], "U0lHTg==");

        var raw = await client.GetDocumentStatusJsonAsync("doc-1", "milk");

        // Requests[1] is the status query, Requests[0] being the create.
        Assert.Equal("https://markirovka.crpt.ru/api/v4/true-api/doc/doc-1/info?pg=milk", handler.Requests[1].Uri.AbsoluteUri);
        Assert.True(DocumentProcessingResult.Parse(raw).Success);
        // Fetching a CHECKED_OK status clears AwaitingReceipt and adds a second history entry to
        // the record left by the create.
        var archived = Assert.Single(DocumentArchive.Load(out _));
        Assert.False(archived.AwaitingReceipt);
        Assert.Equal(2, archived.History.Count);
    }

    [Fact]
    public async Task Document_codes_come_as_the_plain_list_and_the_products_with_their_previous_codes()
    {
        // The answer holds a plain cisList and a products list whose items pair a code with its
        // previous code.
        var handler = new TrueApiStandIn(_ => TrueApiStandIn.Json($$$"""
            {"cisList":["{{{Code1}}}"],"products":[{"cis":"{{{Code2}}}","previousCis":"{{{Code3}}}"}]}
            """));
        var client = TrueApiStandIn.Client(handler);

        var codes = await client.GetDocumentCodesAsync("a1b2c3", "lp", CancellationToken.None);

        var request = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Get, request.Method);
        Assert.Equal("https://markirovka.crpt.ru/api/v4/true-api/doc/cises?docId=a1b2c3&pg=lp", request.Uri.AbsoluteUri);
        Assert.Equal("Bearer token-1", request.Authorization);
        Assert.Equal([Code1], codes.CisList);
        var product = Assert.Single(codes.Products!);
        Assert.Equal((Code2, Code3), (product.Cis, product.PreviousCis));
    }

    [Fact]
    public async Task Code_history_is_parsed_into_the_code_s_movements_newest_first()
    {
        // Code2's item belongs to another code; the test expects only Code1's two movements, d-2
        // before d-1 because 3 March is later than 1 March.
        var handler = new TrueApiStandIn(_ => TrueApiStandIn.Json($$$"""
            [
              {"cis":"{{{Code1}}}","status":"EMITTED","timestamp":"2024-03-01T10:00:00Z","docId":"d-1","productGroup":"milk"},
              {"cis":"{{{Code2}}}","status":"INTRODUCED","timestamp":"2024-03-05T10:00:00Z","docId":"d-9"},
              {"cis":"{{{Code1}}}","status":"INTRODUCED","operationDate":"2024-03-03T12:30:00Z","docId":"d-2","turnoverType":"INCOME"}
            ]
            """));
        var client = TrueApiStandIn.Client(handler);

        var movements = await client.GetCisHistoryAsync(Code1);

        var request = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Get, request.Method);
        Assert.Equal("https://markirovka.crpt.ru/api/v4/true-api/cises/history?cis=" + Code1, request.Uri.AbsoluteUri);
        Assert.Equal(["d-2", "d-1"], movements.Select(movement => movement.DocumentId));
        // d-2 has no timestamp, so its event time is taken from operationDate.
        Assert.Equal(new DateTimeOffset(2024, 3, 3, 12, 30, 0, TimeSpan.Zero), movements[0].EventTime);
        // The INTRODUCED status is shown under the operation name "Ввод в оборот".
        Assert.Equal("Ввод в оборот", movements[0].OperationName);
    }

    [Fact]
    public async Task An_inn_with_no_edo_subscriber_is_a_named_error_that_the_party_details_lookup_takes()
    {
        // An empty items list means the INN has no EDO subscriber: GetEdoSubscriberAsync throws,
        // while FindEdoPartyDetailsAsync turns that into null.
        var client = TrueApiStandIn.Client(new TrueApiStandIn(_ => TrueApiStandIn.Json("""{"items":[]}""")));

        await Assert.ThrowsAsync<EdoSubscriberNotFoundException>(() => client.GetEdoSubscriberAsync("7701234567"));
        Assert.Null(await client.FindEdoPartyDetailsAsync("7701234567", legalAddress: true));
    }

    [Fact]
    public async Task Documents_list_is_followed_page_after_page_from_the_last_document()
    {
        // The first page, requested without did, holds n-1 and n-2 with nextPage true; the
        // follow-up, recognised by did=, returns n-3 with nextPage false, which ends the paging.
        var handler = new TrueApiStandIn(request => request.Uri.Query.Contains("did=", StringComparison.Ordinal)
            ? TrueApiStandIn.Json("""{"results":[{"number":"n-3","docDate":"2024-01-01T00:00:00Z","type":"LP_SHIP_GOODS","status":"CHECKED_OK"}],"nextPage":false}""")
            : TrueApiStandIn.Json("""{"results":[{"number":"n-1","docDate":"2024-01-03T00:00:00Z","type":"LP_SHIP_GOODS","status":"CHECKED_OK","receiverInn":"7702070139"},{"number":"n-2","docDate":"2024-01-02T00:00:00Z","type":"LP_SHIP_GOODS","status":"CHECKED_OK"}],"nextPage":true}"""));
        var client = TrueApiStandIn.Client(handler);

        var documents = await client.GetAllDocumentsAsync("lp", "7707083893", false, "2024-01-01T00:00:00", "2024-01-31T23:59:59",
            null, null, null, null, CancellationToken.None);

        Assert.Equal(["n-1", "n-2", "n-3"], documents.Select(document => document.Number));
        Assert.All(documents, document => Assert.False(document.IsIncoming));
        Assert.Equal(2, handler.Requests.Count);
        var next = handler.Requests[1].Uri.Query;
        Assert.Contains("pg=lp", next);
        Assert.Contains("participantInn=7707083893", next);
        // The follow-up continues from the last document of the previous page, n-2, with
        // pageDir=NEXT, keeping the product group and participant filters.
        Assert.Contains("did=n-2", next);
        Assert.Contains("pageDir=NEXT", next);
    }

    [Fact]
    public async Task Documents_probe_hands_its_page_over_on_the_caller_s_context()
    {
        var handler = new TrueApiStandIn(_ => TrueApiStandIn.Json("""{"results":[{"number":"n-1","docDate":"2024-01-03T00:00:00Z","type":"LP_SHIP_GOODS","status":"CHECKED_OK"}],"nextPage":false}"""));
        // AnswersLater makes the response complete later on a pool thread, so the callbacks would
        // run off the context thread unless the client posts them back.
        var client = TrueApiStandIn.Client(new AnswersLater { InnerHandler = handler });
        using var context = new OneThreadContext();
        var onContextThread = new List<bool>();
        var started = new TaskCompletionSource<Task<bool>>();

        // The probe starts inside the posted callback so the client sees OneThreadContext as the
        // current context; started hands the resulting Task<bool> out, and await await unwraps it.
        context.Post(_ => started.SetResult(client.ProbeDocumentsAsync(false, "7707083893", 0, 100, null,
            _ => onContextThread.Add(Thread.CurrentThread == context.Thread),
            page => onContextThread.Add(Thread.CurrentThread == context.Thread && page.Count == 1), null, CancellationToken.None)), null);

        Assert.False(await await started.Task);
        // Each callback adds one value, so [true, true] means both ran on the context's thread and
        // the page callback received one document.
        Assert.Equal([true, true], onContextThread);
    }

    /// <summary>Answers after a delay, on a pool thread, as a network does.</summary>
    private sealed class AnswersLater : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // ConfigureAwait(false) keeps the delay's continuation off any captured context, so
            // the answer arrives on a pool thread.
            await Task.Delay(10, cancellationToken).ConfigureAwait(false);
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>A UI thread's context: what is posted to it runs on its one thread, in order.</summary>
    private sealed class OneThreadContext : SynchronizationContext, IDisposable
    {
        /// <summary>
        /// Queue of posted callbacks, drained by the one thread in the order they were added.
        /// </summary>
        private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object?)> _posted = [];
        public Thread Thread { get; }

        public OneThreadContext()
        {
            Thread = new Thread(() =>
            {
                // Sets itself as current on its own thread, so awaits inside posted callbacks
                // resume by posting here again.
                SetSynchronizationContext(this);
                // GetConsumingEnumerable blocks while the queue is empty and ends once Dispose
                // calls CompleteAdding, letting the thread finish; IsBackground keeps it from
                // holding the test process open.
                foreach (var (callback, state) in _posted.GetConsumingEnumerable()) callback(state);
            }) { IsBackground = true };
            Thread.Start();
        }

        public override void Post(SendOrPostCallback d, object? state) => _posted.Add((d, state));
        public void Dispose() => _posted.CompleteAdding();
    }

    /// <summary>Reports at once, on the calling thread, unlike Progress&lt;T&gt;.</summary>
    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        /// <summary>
        /// Progress&lt;T&gt; would post each report to a captured context, possibly after the
        /// awaited call returns; calling report directly makes the collected values complete when
        /// the await ends.
        /// </summary>
        public void Report(int value) => report(value);
    }
}
