using System.Net;
using System.Text.Json;

namespace ChestnyZnakCli;

/// <summary>
/// The FNS's open register of legal entities and entrepreneurs (ЕГРЮЛ/ЕГРИП), searched as its
/// public site does: the query is posted and answered with a token, whose result page holds the
/// rows found. The UPD wizard asks it for a party's name, KPP and address when the EDO operator
/// has none. The register's address is a setting: the file fns-registry.txt in the data folder
/// may name another one; without it the FNS's public address is used.
/// </summary>
public sealed class FnsCompanyLookupClient
{
    /// <summary>The setting: the register's https address, alone in this file of the data folder.</summary>
    internal const string RegistrySettingFile = "fns-registry.txt";
    internal const string DefaultRegistryUrl = "https://egrul.nalog.ru";
    private const int MaxAnswerChars = 2_000_000;
    // The result page may not be ready at once: it is asked again this many times, this far apart.
    private const int ResultAttempts = 10;
    private static readonly TimeSpan ResultDelay = TimeSpan.FromMilliseconds(400);

    private readonly string _folder;
    private readonly HttpClient _http;

    /// <param name="dataFolder">Where the register setting is kept; null is the program's data folder.</param>
    /// <param name="handler">The handler of the register calls; null is the default one.</param>
    public FnsCompanyLookupClient(string? dataFolder = null, HttpMessageHandler? handler = null)
    {
        _folder = dataFolder ?? AppDataPaths.Root;
        _http = new HttpClient(handler ?? new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// The organisation or entrepreneur registered under the INN: its full name, KPP and address
    /// (the register shows no address of an entrepreneur), or null when the register has none.
    /// An entry still in force comes before a closed one.
    /// </summary>
    public async Task<EdoPartyCandidate?> FindLegalEntityAsync(string inn, CancellationToken cancellationToken = default)
    {
        var rows = await SearchAsync(inn, cancellationToken).ConfigureAwait(false);
        var row = rows.Where(item => item.Inn == inn).OrderBy(item => item.Closed).FirstOrDefault();
        return row is null ? null : new EdoPartyCandidate(inn, row.Kpp, row.Name, null, row.Address);
    }

    /// <summary>
    /// An address for an entrepreneur, whose own the register does not show: the address of an
    /// organisation in force that the same person heads. Null when there is none. It is a guess
    /// the user has to check.
    /// </summary>
    public async Task<string?> GuessEntrepreneurAddressAsync(string inn, CancellationToken cancellationToken = default)
    {
        var person = (await SearchAsync(inn, cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(item => item.Inn == inn && item.Kind == "fl");
        if (person is null || string.IsNullOrWhiteSpace(person.Name))
            return null;
        var name = person.Name.Trim();
        var companies = await SearchAsync(name, cancellationToken).ConfigureAwait(false);
        return companies
            .Where(item => item.Kind == "ul" && !item.Closed && !string.IsNullOrWhiteSpace(item.Address)
                && item.Head?.Contains(name, StringComparison.OrdinalIgnoreCase) == true)
            .Select(item => item.Address)
            .FirstOrDefault();
    }

    /// <summary>The register's rows for a query (an INN, an OGRN or a name).</summary>
    private async Task<List<RegistryRow>> SearchAsync(string query, CancellationToken cancellationToken)
    {
        var registry = RegistryUrl();
        string token;
        using (var form = new FormUrlEncodedContent(new Dictionary<string, string>
               {
                   ["vyp3CaptchaToken"] = "",
                   ["page"] = "",
                   ["query"] = query,
                   ["region"] = "",
                   ["PreventChromeAutocomplete"] = "",
               }))
        {
            using var document = await SendAsync(HttpMethod.Post, registry + "/", form, cancellationToken).ConfigureAwait(false);
            var root = document.RootElement;
            if (root.TryGetProperty("captchaRequired", out var captcha) && captcha.ValueKind == JsonValueKind.True)
                throw new InvalidOperationException("реестр просит ввести проверочный код на своём сайте. Повторите поиск позже.");
            token = Text(root, "t") ?? throw new InvalidOperationException("реестр не принял запрос.");
        }
        for (var attempt = 1; ; attempt++)
        {
            using var document = await SendAsync(HttpMethod.Get, registry + "/search-result/" + Uri.EscapeDataString(token), null, cancellationToken)
                .ConfigureAwait(false);
            var root = document.RootElement;
            if (root.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
                return rows.EnumerateArray().Select(RegistryRow.Read).ToList();
            // The page answers {"status":"wait"} while the search is still running.
            if (Text(root, "status") != "wait" || attempt >= ResultAttempts)
                return [];
            await Task.Delay(ResultDelay, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<JsonDocument> SendAsync(HttpMethod method, string url, HttpContent? content, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.Accept.ParseAdd("application/json");
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        var body = await SafeHttpContent.ReadAsStringAsync(response.Content, MaxAnswerChars, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"реестр ответил ошибкой {(int)response.StatusCode}.", null, response.StatusCode);
        try { return JsonDocument.Parse(body); }
        catch (JsonException) { throw new HttpRequestException("реестр ответил не данными поиска.", null, HttpStatusCode.OK); }
    }

    /// <summary>The register's address from the setting, without a trailing '/'; the FNS's own when none is set.</summary>
    private string RegistryUrl()
    {
        string text;
        try
        {
            var path = Path.Combine(_folder, RegistrySettingFile);
            text = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { text = ""; }
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? text.TrimEnd('/')
            : DefaultRegistryUrl;
    }

    private static string? Text(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// One row of the register's answer: i INN, p KPP, n full name, c short name, a address, g the
    /// head, k "ul" (organisation) or "fl" (entrepreneur), e the date the entry closed.
    /// </summary>
    private sealed record RegistryRow(string? Inn, string? Kpp, string? Name, string? Address, string? Head, string? Kind, bool Closed)
    {
        public static RegistryRow Read(JsonElement row) => new(
            Text(row, "i"),
            Text(row, "p"),
            Text(row, "n") ?? Text(row, "c"),
            Text(row, "a"),
            Text(row, "g"),
            Text(row, "k"),
            !string.IsNullOrWhiteSpace(Text(row, "e")));
    }
}
