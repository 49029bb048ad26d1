using System.Net;
using System.Text;
using System.Text.Json;
using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// Plays the True API sign-in (/auth/key, /auth/simpleSignIn) and the National Catalog for the
/// client under test: each catalog request is recorded and answered by the test's own function.
/// Sign-in number N hands out the token "token-N".
/// </summary>
internal sealed class NationalCatalogTestService : HttpMessageHandler
{
    public const string AuthBase = TrueApiAuth.ProdAuthBaseUrl;
    public const string CatalogBase = "https://nk.crpt.ru";

    private readonly Func<CatalogRequest, HttpResponseMessage> _answer;

    public NationalCatalogTestService(Func<CatalogRequest, HttpResponseMessage> answer) => _answer = answer;

    public List<CatalogRequest> Requests { get; } = [];
    public int SignIns { get; private set; }

    public sealed record CatalogRequest(HttpMethod Method, Uri Uri, string? Authorization, string? Body)
    {
        public string Path => Uri.AbsolutePath;
        /// <summary>The decoded query parameters.</summary>
        public Dictionary<string, string> Query => Uri.Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "");
        public JsonElement Json => JsonDocument.Parse(Body!).RootElement;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        var url = request.RequestUri!.ToString();
        if (url == AuthBase + "/auth/key")
            return Json(HttpStatusCode.OK, """{"uuid":"challenge-uuid","data":"challenge-data"}""");
        if (url == AuthBase + "/auth/simpleSignIn")
        {
            // The sign-in carries the challenge and the signature the test's signer returned.
            using var signIn = JsonDocument.Parse(body!);
            Assert.Equal("challenge-uuid", signIn.RootElement.GetProperty("uuid").GetString());
            Assert.Equal(FixedSignature, signIn.RootElement.GetProperty("data").GetString());
            SignIns++;
            return Json(HttpStatusCode.OK, $$"""{"uuidToken":"token-{{SignIns}}","expireDate":"{{DateTimeOffset.UtcNow.AddHours(10):O}}"}""");
        }
        Assert.StartsWith(CatalogBase + "/api/", url);
        var recorded = new CatalogRequest(request.Method, request.RequestUri, request.Headers.Authorization?.ToString(), body);
        lock (Requests) Requests.Add(recorded);
        return _answer(recorded);
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public static HttpResponseMessage Ok(string json) => Json(HttpStatusCode.OK, json);

    private const string FixedSignature = "c2lnbmF0dXJl";

    /// <summary>
    /// The client as the program builds it: an HttpClient, the catalog's base address and a
    /// TrueApiAuth for the organisation's certificate.
    /// </summary>
    public NationalCatalogClient CreateClient()
    {
        var http = new HttpClient(this);
        return new NationalCatalogClient(http, CatalogBase, TrueApiStandIn.Auth(http, null, FixedSignature));
    }
}
