/*
 * Runs the FNS register lookup against an in-memory HTTP handler that answers like the register's
 * site. A query is posted and gets a token, and the token's result page returns rows. Each test
 * instance gets its own temporary data folder, and the constructor writes into it the setting file
 * that gives the lookup client its base address. The handler records every request, so the tests
 * can check the order and targets of posts and result fetches as well as the company or address
 * found.
 */
using System.Net;
using System.Text;
using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The FNS register lookup of the UPD wizard, with a data folder of the test's own whose setting
/// names the register stand-in's address.
/// </summary>
public sealed class EdoFnsLookupTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps parallel test classes out of each other's folders.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "fns-tests-" + Guid.NewGuid().ToString("N"));

    public EdoFnsLookupTests()
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, FnsCompanyLookupClient.RegistrySettingFile), "https://fns.test/");
    }

    /// <summary>
    /// Recursive delete removes the setting file with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// The register as its public site answers: a posted query gets a token, the token's result
    /// page the rows (the first time "wait" while the search runs, when asked to).
    /// </summary>
    private sealed class Register(Func<string, string> rows, bool waitOnce = false) : HttpMessageHandler
    {
        /// <summary>
        /// Maps each issued token to its query text so a result fetch can be answered with that
        /// query's rows.
        /// </summary>
        private readonly Dictionary<string, string> _queries = [];
        /// <summary>
        /// Makes the "wait" answer happen only on the first result fetch.
        /// </summary>
        private bool _waited;
        public List<(HttpMethod Method, string Address, string Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A GET has no content, so its body is recorded as "".
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            Requests.Add((request.Method, request.RequestUri!.AbsoluteUri, body));
            if (request.Method == HttpMethod.Post && request.RequestUri.AbsolutePath == "/")
            {
                // The form body is split on '&' and URL-decoded. Single throws unless exactly one
                // query= part is present.
                var query = WebUtility.UrlDecode(body.Split('&').Single(part => part.StartsWith("query=", StringComparison.Ordinal))["query=".Length..]);
                // Tokens count up from the number issued so far: the first query gets T0.
                var token = "T" + _queries.Count;
                _queries[token] = query;
                return Json($$"""{"t":"{{token}}","captchaRequired":false}""");
            }
            if (request.Method == HttpMethod.Get && request.RequestUri.AbsolutePath.StartsWith("/search-result/", StringComparison.Ordinal))
            {
                if (waitOnce && !_waited)
                {
                    _waited = true;
                    return Json("""{"status":"wait"}""");
                }
                // The path's tail after "/search-result/" is the token. The rows callback returns
                // "" for an unknown query, which gives an empty rows array.
                return Json($$"""{"rows":[{{rows(_queries[request.RequestUri.AbsolutePath["/search-result/".Length..]])}}]}""");
            }
            // Any other request gets 404.
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        private static HttpResponseMessage Json(string json) =>
            new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }

    [Fact]
    public async Task A_legal_entity_is_found_by_its_inn_with_the_entry_in_force_before_a_closed_one()
    {
        // Two rows share the INN. The first has an "e" value, and the test expects the one without
        // it to be chosen, along with its KPP, full name "n" and address "a".
        var register = new Register(query => query == "7701234567"
            ? """
              {"i":"7701234567","p":"770101001","n":"ОБЩЕСТВО С ОГРАНИЧЕННОЙ ОТВЕТСТВЕННОСТЬЮ \"СТАРОЕ\"","c":"ООО \"СТАРОЕ\"","a":"101000, Г.МОСКВА, УЛ. ПРЕЖНЯЯ, Д. 1","k":"ul","e":"01.02.2020"},
              {"i":"7701234567","p":"770201001","n":"ОБЩЕСТВО С ОГРАНИЧЕННОЙ ОТВЕТСТВЕННОСТЬЮ \"РОМАШКА\"","c":"ООО \"РОМАШКА\"","a":"107140, Г.МОСКВА, УЛ. ЛЕСНАЯ, Д. 5","k":"ul","g":"ГЕНЕРАЛЬНЫЙ ДИРЕКТОР: Петров Пётр Петрович"}
              """
            : "", waitOnce: true);
        var client = new FnsCompanyLookupClient(_folder, register);

        var company = await client.FindLegalEntityAsync("7701234567");

        Assert.NotNull(company);
        Assert.Equal("7701234567", company.Inn);
        Assert.Equal("770201001", company.Kpp);
        Assert.Equal("ОБЩЕСТВО С ОГРАНИЧЕННОЙ ОТВЕТСТВЕННОСТЬЮ \"РОМАШКА\"", company.Name);
        Assert.Equal("107140, Г.МОСКВА, УЛ. ЛЕСНАЯ, Д. 5", company.Address);
        // No row carries an EDO id, so none is expected.
        Assert.Null(company.EdoId);
        // The query went to the setting's address, and the result page was asked again while the
        // register said "wait".
        Assert.Equal(HttpMethod.Post, register.Requests[0].Method);
        Assert.Equal("https://fns.test/", register.Requests[0].Address);
        Assert.Contains("query=7701234567", register.Requests[0].Body);
        // Both fetches use T0: the first got "wait", the second the rows.
        Assert.Equal(["https://fns.test/search-result/T0", "https://fns.test/search-result/T0"],
            register.Requests.Skip(1).Select(request => request.Address));
    }

    [Fact]
    public async Task An_entrepreneurs_address_is_guessed_from_an_organisation_in_force_the_same_person_heads()
    {
        // The INN query returns an "fl" row with only a name, which is then searched. Of the three
        // organisations, the first has an "e" value, the second has another head and the third is
        // the one expected. The register gives the head's name in mixed case while the query is
        // upper case, and the match is still expected.
        var register = new Register(query => query switch
        {
            "770712345678" => """{"i":"770712345678","n":"ИВАНОВ ИВАН ИВАНОВИЧ","o":"304770000000011","k":"fl"}""",
            "ИВАНОВ ИВАН ИВАНОВИЧ" => """
                {"i":"7709000001","p":"770901001","n":"ООО \"ЗАКРЫТОЕ\"","a":"109000, Г.МОСКВА, УЛ. СТАРАЯ, Д. 2","k":"ul","g":"ДИРЕКТОР: Иванов Иван Иванович","e":"10.10.2019"},
                {"i":"7709000002","p":"770901001","n":"ООО \"ЧУЖОЕ\"","a":"109001, Г.МОСКВА, УЛ. ДРУГАЯ, Д. 3","k":"ul","g":"ДИРЕКТОР: Сидоров Сидор Сидорович"},
                {"i":"7709000003","p":"770901001","n":"ООО \"ИВАНОВ И К\"","a":"109002, Г.МОСКВА, УЛ. НОВАЯ, Д. 4","k":"ul","g":"ГЕНЕРАЛЬНЫЙ ДИРЕКТОР: Иванов Иван Иванович"}
                """,
            _ => "",
        });
        var client = new FnsCompanyLookupClient(_folder, register);

        var address = await client.GuessEntrepreneurAddressAsync("770712345678");

        Assert.Equal("109002, Г.МОСКВА, УЛ. НОВАЯ, Д. 4", address);
        // The entrepreneur by INN first, then the organisations by the person's name.
        var queries = register.Requests.Where(request => request.Method == HttpMethod.Post)
            .Select(request => WebUtility.UrlDecode(request.Body)).ToList();
        // Exactly two posts: the name search is not repeated, and no further queries are made.
        Assert.Equal(2, queries.Count);
        Assert.Contains("query=770712345678", queries[0]);
        Assert.Contains("query=ИВАНОВ ИВАН ИВАНОВИЧ", queries[1]);
    }
}
