/*
 * Drives SuzClient through a stub HttpMessageHandler. The stub records each request's method, URL,
 * clientToken and X-Signature headers and body, and it returns scripted replies in order. Client
 * builds the client with a fixed token source and uses reflection to swap in its own private
 * signing delegate. That lets each posting call be checked for a detached signature over the exact
 * body bytes sent. The tests cover the URLs and JSON of the order, status, codes, ping,
 * utilisation and close calls, the single token renewal after a 401, and how error replies become
 * InvalidOperationException messages, including the exhausted-buffer case.
 */
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The SUZ client as the order and utilisation windows call it, against a handler that checks each
/// request and answers like SUZ (API v3).
/// </summary>
public class SuzClientTests
{
    /// <summary>
    /// The client is built with this upper-case id, but every expected URL here carries the
    /// lower-case form, so the client lower-cases it before putting it in the query.
    /// </summary>
    private const string OmsId = "5B2D3C4E-6F70-4812-9A3B-4C5D6E7F8091";
    private const string Oms = "5b2d3c4e-6f70-4812-9a3b-4c5d6e7f8091";
    private const string Thumbprint = "0123456789ABCDEF0123456789ABCDEF01234567";
    private const string Signature = "U0lHTkFUVVJF";

    /// <summary>
    /// A snapshot of what a request carried, so assertions can run after the call has returned.
    /// </summary>
    private sealed record Seen(HttpMethod Method, Uri Uri, string? Token, string? XSignature, string? Body);

    /// <summary>Answers the requests in turn and keeps what each one carried.</summary>
    private sealed class SuzHandler(params Func<Seen, HttpResponseMessage>[] answers) : HttpMessageHandler
    {
        public List<Seen> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Single() makes a header sent twice fail the test. A missing header is recorded as
            // null, which the GET tests rely on when they check that nothing was signed.
            var seen = new Seen(request.Method, request.RequestUri!,
                request.Headers.TryGetValues("clientToken", out var token) ? token.Single() : null,
                request.Headers.TryGetValues("X-Signature", out var signature) ? signature.Single() : null,
                request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken));
            Requests.Add(seen);
            // The reply is chosen by the request's position, so each script lists one reply per
            // expected request. An extra request would index past the array and throw.
            return answers[Requests.Count - 1](seen);
        }
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private static Func<Seen, HttpResponseMessage> Answer(string body) => _ => Json(HttpStatusCode.OK, body);

    /// <summary>
    /// A client as SuzOrderWindow.CreateClient makes it. Signing is CryptoPro on Windows; the test
    /// replaces the private signing delegate (a test-only seam) by one that records the signed
    /// bytes and returns a fixed base64 signature.
    /// </summary>
    private static SuzClient Client(SuzHandler handler, List<byte[]> signed, Func<Task<string>>? token = null, Func<Task>? invalidate = null)
    {
        // Only PathAndQuery is asserted below, so the base URL's host plays no part in these
        // tests.
        var client = new SuzClient(new HttpClient(handler), EnvironmentMode.SuzBaseUrl, OmsId,
            token ?? (() => Task.FromResult("token-1")), Thumbprint, invalidate);
        // Asserts that the client signs with the configured thumbprint and asks for a detached
        // signature. It then records the bytes it was given, so tests can compare them with the
        // body that was sent.
        Func<string, byte[], bool, string> sign = (thumbprint, data, detached) =>
        {
            Assert.Equal(Thumbprint, thumbprint);
            Assert.True(detached);
            signed.Add(data);
            return Signature;
        };
        // The private _signBody field is replaced after construction. If the field is renamed,
        // GetField returns null and this line throws. If its delegate type changes, SetValue
        // throws.
        typeof(SuzClient).GetField("_signBody", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(client, sign);
        return client;
    }

    [Fact]
    public async Task Order_is_created_with_a_signed_body()
    {
        var handler = new SuzHandler(Answer($"{{\"omsId\":\"{Oms}\",\"orderId\":\"b1c2d3e4-0000-4000-8000-000000000001\",\"expectedCompleteTimestamp\":1700000000000}}"));
        var signed = new List<byte[]>();
        var group = SuzReference.MilkGroup;
        var products = new List<SuzOrderProduct>
        {
            // A line of ordinary codes as the window makes it, the short code chosen.
            new("04601234567896", "", 500, null, null, group, SuzCardType.Standard, true)
        };

        var created = await Client(handler, signed).CreateOrderAsync(group, products, CisWithdrawMarksRequest.ReleaseIntroduction);

        Assert.Equal("b1c2d3e4-0000-4000-8000-000000000001", created.OrderId);
        var request = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        // Order creation is a POST with omsId in the query, not in the body.
        Assert.Equal($"/api/v3/order?omsId={Oms}", request.Uri.PathAndQuery);
        Assert.Equal("token-1", request.Token);
        Assert.Equal(Signature, request.XSignature);
        // The signed bytes, decoded as UTF-8, equal the body that was sent, so the signature
        // covers exactly what SUZ receives.
        Assert.Equal(request.Body, Encoding.UTF8.GetString(Assert.Single(signed)));
        using var body = JsonDocument.Parse(request.Body!);
        Assert.Equal("milk", body.RootElement.GetProperty("productGroup").GetString());
        var product = Assert.Single(body.RootElement.GetProperty("products").EnumerateArray().ToList());
        Assert.Equal("04601234567896", product.GetProperty("gtin").GetString());
        Assert.Equal(500, product.GetProperty("quantity").GetInt32());
        Assert.Equal(73, product.GetProperty("templateId").GetInt32());
        Assert.Equal("UNIT", product.GetProperty("cisType").GetString());
        Assert.Equal("OPERATOR", product.GetProperty("serialNumberType").GetString());
        // Fields with no value, such as goodId here and paymentType below, are left out of the
        // JSON rather than sent empty.
        Assert.False(product.TryGetProperty("goodId", out _));
        // ReleaseIntroduction becomes releaseMethodType PRODUCTION inside the attributes object.
        Assert.Equal("PRODUCTION", body.RootElement.GetProperty("attributes").GetProperty("releaseMethodType").GetString());
        Assert.False(body.RootElement.GetProperty("attributes").TryGetProperty("paymentType", out _));
    }

    [Fact]
    public async Task Order_status_and_codes_block_are_read_unsigned()
    {
        const string orderId = "b1c2d3e4-0000-4000-8000-000000000001";
        var handler = new SuzHandler(
            Answer($"[{{\"orderId\":\"{orderId}\",\"gtin\":\"04601234567000\",\"bufferStatus\":\"PENDING\"}},"
                   + $"{{\"orderId\":\"{orderId}\",\"gtin\":\"04601234567896\",\"bufferStatus\":\"ACTIVE\",\"totalCodes\":500}}]"),
            Answer($"{{\"omsId\":\"{Oms}\",\"codes\":[\"0104601234567896215abc\\u001d93dGVz\",\"0104601234567896215abd\\u001d93dGVy\"],\"blockId\":\"blk-1\"}}"));
        var client = Client(handler, []);

        // The status is asked for with a 13-digit GTIN, and the query keeps that form as given.
        // The reply lists two buffers, and the result carries the ACTIVE one with 500 codes.
        var status = await client.GetOrderStatusAsync(orderId, "4601234567896");
        var block = await client.GetOrderCodesBlockAsync(orderId, "04601234567896", 2);

        Assert.Equal("ACTIVE", status.OrderStatus);
        Assert.Equal(500, status.TotalCodes);
        Assert.Equal($"/api/v3/order/status?omsId={Oms}&orderId={orderId}&gtin=4601234567896", handler.Requests[0].Uri.PathAndQuery);
        // The whole query string is compared, so the parameter order omsId, orderId, quantity,
        // gtin is part of what is tested.
        Assert.Equal($"/api/v3/order/codes?omsId={Oms}&orderId={orderId}&quantity=2&gtin=04601234567896", handler.Requests[1].Uri.PathAndQuery);
        Assert.All(handler.Requests, r => Assert.Equal(HttpMethod.Get, r.Method));
        Assert.All(handler.Requests, r => Assert.Equal("token-1", r.Token));
        // Reads carry the token but no X-Signature header, while every POST tested here is signed.
        Assert.All(handler.Requests, r => Assert.Null(r.XSignature));
        Assert.Equal("blk-1", block.BlockId);
        Assert.Equal(["0104601234567896215abc\u001d93dGVz", "0104601234567896215abd\u001d93dGVy"], block.Codes);
    }

    [Fact]
    public async Task Ping_asks_the_station_for_its_own_oms_id()
    {
        var handler = new SuzHandler(Answer($"{{\"omsId\":\"{Oms}\",\"apiVersion\":\"3\",\"omsVersion\":\"3.1\"}}"));

        var ping = await Client(handler, []).PingAsync();

        // PingAsync returns the omsId the station reports in its reply.
        Assert.Equal(Oms, ping.OmsId);
        Assert.Equal($"/api/v3/ping?omsId={Oms}", Assert.Single(handler.Requests).Uri.PathAndQuery);
    }

    [Fact]
    public async Task Utilisation_report_is_sent_and_its_status_read()
    {
        // A group that needs the report in SUZ (the hidden table's codes, as the program has them).
        var group = j.daltedor.rej();
        var profile = SuzUtilisationProfiles.Get(Gr.Bicycles, SuzUtilisationTypes.RemainsOut);
        var attributes = SuzUtilisationProfiles.Build(profile, new SuzUtilisationProfiles.Inputs(
            new DateTime(2024, 3, 5, 14, 30, 0), null, "7701234567", "", "", "", "", null, "", "", null));
        var handler = new SuzHandler(
            Answer($"{{\"omsId\":\"{Oms}\",\"reportId\":\"r-77\"}}"),
            Answer($"{{\"omsId\":\"{Oms}\",\"reportId\":\"r-77\",\"reportStatus\":\"REJECTED\",\"errorReason\":\"Код не эмитирован\"}}"));
        var signed = new List<byte[]>();
        var client = Client(handler, signed);

        // The list holds a code with a leading space, the same code without it, an empty string
        // and a second code. The body below shows only two codes, so input is trimmed, empty
        // entries are dropped and repeats are kept once, in first-seen order.
        var created = await client.CreateUtilisationReportAsync(group, [" 010460123456789621A\u001d93x", "010460123456789621A\u001d93x", "", "010460123456789621B\u001d93y"],
            SuzUtilisationTypes.RemainsOut, attributes);
        var status = await client.GetReportStatusAsync(created.ReportId!);

        Assert.Equal("r-77", created.ReportId);
        var post = handler.Requests[0];
        Assert.Equal($"/api/v3/report/utilisation?omsId={Oms}", post.Uri.PathAndQuery);
        Assert.Equal(Signature, post.XSignature);
        Assert.Equal(post.Body, Encoding.UTF8.GetString(Assert.Single(signed)));
        using var body = JsonDocument.Parse(post.Body!);
        Assert.Equal(group, body.RootElement.GetProperty("productGroup").GetString());
        Assert.Equal(["010460123456789621A\u001d93x", "010460123456789621B\u001d93y"],
            body.RootElement.GetProperty("sntins").EnumerateArray().Select(e => e.GetString()!).ToArray());
        // RemainsOut is sent as utilisationType SELF_UTILISATION.
        Assert.Equal("SELF_UTILISATION", body.RootElement.GetProperty("utilisationType").GetString());
        // Only the day of the production date is sent: 2024-03-05 14:30 goes out as 2024-03-05.
        Assert.Equal("2024-03-05", body.RootElement.GetProperty("attributes").GetProperty("productionDate").GetString());

        var get = handler.Requests[1];
        Assert.Equal(HttpMethod.Get, get.Method);
        // The report status is read with a GET that carries the reportId from the creation reply.
        Assert.Equal($"/api/v3/report/info?omsId={Oms}&reportId=r-77", get.Uri.PathAndQuery);
        Assert.Equal("token-1", get.Token);
        Assert.Null(get.XSignature);
        Assert.Equal("REJECTED", status.ReportStatus);
        // A REJECTED report comes back as data with its errorReason and is not thrown as an error.
        Assert.Equal("Код не эмитирован", status.ErrorReason);
    }

    [Fact]
    public async Task Unauthorized_answer_renews_the_token_and_retries_once_with_a_new_signature()
    {
        // Each call to the token source takes the next token from the queue, so the fetch after
        // invalidation yields new-token.
        var tokens = new Queue<string>(["old-token", "new-token"]);
        var invalidated = 0;
        var handler = new SuzHandler(
            _ => new HttpResponseMessage(HttpStatusCode.Unauthorized),
            Answer("{}"));
        var signed = new List<byte[]>();
        var client = Client(handler, signed, () => Task.FromResult(tokens.Dequeue()), () => { invalidated++; return Task.CompletedTask; });

        // CloseOrderAsync posts a body, so the retry is signed again: two identical bodies, two
        // signatures.
        await client.CloseOrderAsync("b1c2d3e4-0000-4000-8000-000000000001");

        // The invalidate callback runs exactly once, between the 401 and the retry.
        Assert.Equal(1, invalidated);
        Assert.Equal(["old-token", "new-token"], handler.Requests.Select(r => r.Token));
        Assert.All(handler.Requests, r => Assert.Equal($"/api/v3/order/close?omsId={Oms}", r.Uri.PathAndQuery));
        Assert.All(handler.Requests, r => Assert.Equal("{\"orderId\":\"b1c2d3e4-0000-4000-8000-000000000001\"}", r.Body));
        Assert.Equal(2, signed.Count);
    }

    [Fact]
    public async Task Second_unauthorized_answer_is_not_retried_again()
    {
        var invalidated = 0;
        var handler = new SuzHandler(
            _ => new HttpResponseMessage(HttpStatusCode.Unauthorized),
            _ => Json(HttpStatusCode.Unauthorized, "{\"code\":\"401\",\"message\":\"Токен недействителен\"}"));
        var client = Client(handler, [], invalidate: () => { invalidated++; return Task.CompletedTask; });

        // The second 401 is thrown rather than retried, so the handler sees two requests and
        // invalidate still runs only once.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetReportStatusAsync("r-1"));

        Assert.Equal(2, handler.Requests.Count);
        Assert.Equal(1, invalidated);
        // The message takes the form of a fixed prefix, the HTTP status in parentheses, then
        // "[code] message" taken from the reply's JSON.
        Assert.Equal("Системой КИЗ отклонена (401): [401] Токен недействителен", error.Message);
    }

    [Fact]
    public async Task Error_answer_becomes_the_clients_message_with_every_detail()
    {
        // One global error and two field errors with the same message, one of them without a
        // fieldName.
        var handler = new SuzHandler(_ => Json(HttpStatusCode.BadRequest,
            "{\"success\":false,\"globalErrors\":[{\"code\":\"0228002\",\"errorMessage\":\"Заказ не существует или удален\"}],"
            + "\"fieldErrors\":[{\"fieldName\":\"gtin\",\"message\":\"GTIN не найден\"},{\"message\":\"GTIN не найден\"}]}"));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Client(handler, []).GetOrderCodesBlockAsync("b1c2d3e4-0000-4000-8000-000000000001", "04601234567896", 10));

        // A fixed hint follows the global error, and the repeated field message appears only once.
        // The pieces are joined with "; ".
        Assert.Equal("Системой КИЗ отклонена (400): [0228002] Заказ не существует или удален; "
                     + "Заказ не виден из текущей среды, закрыт или не относится к этому ОМС; создайте новый заказ и проверьте идентификатор из ответа; "
                     + "GTIN не найден", error.Message);
    }

    [Fact]
    public async Task Error_answer_without_details_gets_the_hint_for_its_status()
    {
        var handler = new SuzHandler(
            _ => new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html><body>502 Bad Gateway</body></html>", Encoding.UTF8, "text/html") },
            _ => new HttpResponseMessage(HttpStatusCode.BadRequest));
        var client = Client(handler, []);

        var gateway = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetReportStatusAsync("r-1"));
        var request = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetReportStatusAsync("r-1"));

        Assert.Equal("Системой КИЗ отклонена (502): без деталей; повторите запрос позже или проверьте настройки доступа", gateway.Message);
        Assert.Equal("Системой КИЗ отклонена (400): без деталей; проверьте формат полей заказа и их соответствие выбранной товарной группе", request.Message);
    }

    [Fact]
    public async Task Exhausted_buffer_is_its_own_error_only_with_code_and_wording_together()
    {
        var handler = new SuzHandler(
            _ => Json(HttpStatusCode.BadRequest, "{\"globalErrors\":[{\"code\":\"04211\",\"errorMessage\":\"Буфер исчерпан (5303)\"}]}"),
            _ => Json(HttpStatusCode.BadRequest, "{\"globalErrors\":[{\"code\":\"04211\",\"errorMessage\":\"Превышен лимит\"}]}"));
        var client = Client(handler, []);

        await Assert.ThrowsAsync<SuzBufferExhaustedException>(() => client.GetOrderCodesBlockAsync("o", "04601234567896", 1));
        var other = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetOrderCodesBlockAsync("o", "04601234567896", 1));

        Assert.IsNotType<SuzBufferExhaustedException>(other);
        Assert.Equal("Системой КИЗ отклонена (400): [04211] Превышен лимит", other.Message);
    }

    [Fact]
    public async Task Created_order_without_an_id_warns_about_a_duplicate()
    {
        // A 200 reply that has omsId but no orderId.
        var handler = new SuzHandler(Answer($"{{\"omsId\":\"{Oms}\"}}"));
        var group = SuzReference.MilkGroup;

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Client(handler, []).CreateOrderAsync(group,
            [new SuzOrderProduct("04601234567896", 1) { TemplateId = SuzCardType.Template(group, SuzCardType.Standard) }],
            CisWithdrawMarksRequest.ReleaseIntroduction));

        // The POST already reached SUZ, so the missing orderId surfaces as a warning that retrying
        // may create a duplicate. The JsonException from reading the reply is kept as the inner
        // exception.
        Assert.StartsWith("СУЗ создала заказ, но вернула некорректный ответ. Повторный запрос может создать дубль", error.Message);
        Assert.IsType<JsonException>(error.InnerException);
    }
}
