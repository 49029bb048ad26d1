using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ChestnyZnakCli;

/// <summary>
/// Describes the licence check outcome; Trial and Valid are the only states that name a working
/// licence.
/// </summary>
public enum LicenseState
{
    NoLicense,
    LicenseRequired,
    InvalidLicense,
    InvalidPublicKey,
    Trial,
    Valid
}

/// <summary>
/// Данные лицензии; имена свойств JSON следуют серверному API.
/// </summary>
public sealed record LicenseClaims(
    [property: JsonPropertyName("license_id")] string LicenseId,
    [property: JsonPropertyName("edition")] string Edition,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("issued_at")] DateTimeOffset IssuedAt,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("offline_until")] DateTimeOffset OfflineUntil,
    [property: JsonPropertyName("trial")] bool Trial,
    [property: JsonPropertyName("transfer_used")] bool TransferUsed,
    [property: JsonPropertyName("features")] string[] Features,
    [property: JsonPropertyName("user_name")] string? UserName = null);

/// <summary>
/// The licence of this computer: the signed licence that the licence server issued, kept in the
/// data folder (license.json) and checked here on every read, and the server's calls (activation,
/// refresh, trial, purchase, e-mail confirmation, bank invoice). The server's address is a setting:
/// the file license-server.txt in the data folder holds it; with none set, every online call
/// answers that the server is not configured.
/// </summary>
public sealed class LicenseService
{
    // The states of a snapshot that is not valid; the server's replies name them the same way.
    public const string StateMissing = "missing";
    public const string StateDisabled = "disabled";
    public const string StateExpired = "expired";
    public const string StateOffline = "offline";
    public const string StateModified = "modified";
    public const string StateUnverifiedClock = "unverified_clock";
    public const string StateRevoked = "revoked";
    // The state of a valid snapshot.
    private const string StateActive = "active";

    public const string PurchaseStatusPending = "pending";
    public const string PurchaseStatusApproved = "approved";

    /// <summary>The setting: the licence server's https address, alone in this file of the data folder.</summary>
    internal const string ServerSettingFile = "license-server.txt";
    internal const string LicenseFile = "license.json";

    // The licence server's public key (SubjectPublicKeyInfo, base64) that its licences are signed
    // with. It is not in the project: until it is, no signature checks and no licence is valid.
    private const string PublicKeyBase64 = "PUBLIC_KEY_BASE64";

    private const string NotConfiguredMessage = "Сервер лицензий не настроен: укажите его адрес (https://…) в файле license-server.txt в папке данных программы.";
    private const string RefusedMessage = "Сервер лицензий отклонил запрос.";
    private const string DamagedMessage = "Файл лицензии изменён или повреждён: подпись не сходится.";
    private const int MaxReplyChars = 1_000_000;
    // A clock set back by more than this behind the last check with the server is not trusted.
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(10);

    private static readonly string[] KnownStates =
        [StateMissing, StateDisabled, StateExpired, StateOffline, StateModified, StateUnverifiedClock, StateRevoked];

    private readonly string _folder;
    private readonly HttpClient _http;
    // The device id that the requests send and the licence is bound to.
    private readonly Lazy<string> _device = new(z.MachineFingerprint.Compute);
    // The program files' integrity, checked once: null when they match their signed list.
    private readonly Lazy<string?> _integrity = new(() =>
    {
        var fault = TmIntegrity.Verify();
        if (fault is not null) AppErrorLog.WriteMessage("Целостность программы", fault);
        return fault;
    });
    private LicenseSnapshot? _current;
    private LicenseSupport? _support;
    private string? _checkoutTicket;

    /// <param name="dataFolder">Where the licence and the server setting are kept; null is the program's data folder.</param>
    /// <param name="handler">The handler of the server calls; null is the default one.</param>
    public LicenseService(string? dataFolder, HttpMessageHandler? handler)
    {
        _folder = dataFolder ?? AppDataPaths.Root;
        _http = new HttpClient(handler ?? new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(30) };
    }

    public sealed class PurchaseTerm
    {
        [JsonPropertyName("months")] public int Months { get; init; }
        [JsonPropertyName("title")] public string Title { get; init; } = "";
    }

    public sealed class PurchaseStatus
    {
        [JsonPropertyName("status")] public string Status { get; init; } = "";
        [JsonPropertyName("bank_invoice")] public bool IsBankInvoice { get; init; }
        [JsonPropertyName("months")] public int Months { get; init; }
        [JsonPropertyName("price")] public decimal Price { get; init; }
        [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; init; }
    }

    public sealed class ActivationResult
    {
        public bool Success { get; init; }
        public string Message { get; init; } = "";
        public LicenseSnapshot? License { get; init; }
    }

    /// <summary>The answer to a request of an e-mail code and to its confirmation.</summary>
    public sealed class ChallengeResult
    {
        public bool Success { get; init; }
        public string Message { get; init; } = "";
        public string? ChallengeId { get; init; }
        public string? State { get; init; }
    }

    /// <summary>
    /// The licence as kept on disk: the server's signed payload (base64url of the claims' JSON) and
    /// its signature, the support contacts, the time of the last licence from the server and the
    /// server's last refusal (state and message), if any.
    /// </summary>
    internal sealed record StoredLicense(
        [property: JsonPropertyName("payload")] string? Payload,
        [property: JsonPropertyName("signature")] string? Signature,
        [property: JsonPropertyName("support")] LicenseSupport? Support = null,
        [property: JsonPropertyName("checked_at")] DateTimeOffset? CheckedAt = null,
        [property: JsonPropertyName("state")] string? State = null,
        [property: JsonPropertyName("message")] string? Message = null);

    private sealed record Reply(
        [property: JsonPropertyName("state")] string? State = null,
        [property: JsonPropertyName("message")] string? Message = null,
        [property: JsonPropertyName("license")] StoredLicense? License = null,
        [property: JsonPropertyName("support")] LicenseSupport? Support = null,
        [property: JsonPropertyName("challenge_id")] string? ChallengeId = null,
        [property: JsonPropertyName("checkout_ticket")] string? CheckoutTicket = null,
        [property: JsonPropertyName("checkout_url")] string? CheckoutUrl = null,
        [property: JsonPropertyName("terms")] List<PurchaseTerm>? Terms = null,
        [property: JsonPropertyName("bank_invoices")] bool BankInvoices = false,
        [property: JsonPropertyName("purchase")] PurchaseStatus? Purchase = null);

    private string LicensePath => Path.Combine(_folder, LicenseFile);

    /// <summary>This computer's id, its first 16 characters in groups of four.</summary>
    public string DeviceDisplay => string.Join("-", _device.Value.ToUpperInvariant().Chunk(4).Take(4).Select(part => new string(part)));

    public LicenseSupport Support => _support ?? ReadStored()?.Support ?? new LicenseSupport();

    public bool SupportsBankInvoices { get; private set; }

    public bool HasCheckoutTicket => !string.IsNullOrEmpty(_checkoutTicket);

    /// <summary>The last snapshot read, else the licence on disk as it checks now.</summary>
    public LicenseSnapshot Peek() => _current ?? CurrentSnapshot();

    /// <summary>The licence on disk as it checks now.</summary>
    public LicenseSnapshot CurrentSnapshot() => _current = Evaluate();

    public Task<LicenseSnapshot> ActivateAsync(string key) =>
        LicenseCallAsync("/licensing/activate", new { device = _device.Value, key = key.Trim() }, StateMissing, keepRefusal: false);

    /// <summary>Asks the server for the licence this installation carries; a refusal is kept as the licence's state.</summary>
    public Task<LicenseSnapshot> RefreshAsync() =>
        LicenseCallAsync("/licensing/refresh", new { device = _device.Value, license_id = Peek().Claims?.LicenseId }, StateRevoked, keepRefusal: true);

    /// <summary>Refreshes the licence, then reads it back as it checks now.</summary>
    public async Task<LicenseSnapshot> RefreshAndReadAsync()
    {
        await RefreshAsync();
        return CurrentSnapshot();
    }

    /// <summary>Asks the server whether it holds a licence for this computer (issued after a purchase, say).</summary>
    public Task<LicenseSnapshot> CheckOnlineAsync() =>
        LicenseCallAsync("/licensing/check", new { device = _device.Value }, StateMissing, keepRefusal: true);

    /// <summary>Asks for the licence of this computer: the trial, or the licence of an approved purchase.</summary>
    public Task<LicenseSnapshot> StartTrialAsync() =>
        LicenseCallAsync("/licensing/trial", new { device = _device.Value }, StateMissing, keepRefusal: false);

    public async Task<List<PurchaseTerm>> GetPurchaseTermsAsync()
    {
        var reply = await RequireAsync(HttpMethod.Get, "/licensing/terms", null);
        SupportsBankInvoices = reply.BankInvoices;
        if (reply.Support is not null) _support = reply.Support;
        return reply.Terms ?? [];
    }

    /// <summary>This computer's last purchase; null when there is none.</summary>
    public async Task<PurchaseStatus?> GetPurchaseStatusAsync()
    {
        var reply = await RequireAsync(HttpMethod.Post, "/licensing/purchase", new { device = _device.Value });
        // Only a pending online payment has a ticket to pay with; the server may send it again.
        _checkoutTicket = reply.Purchase is { Status: PurchaseStatusPending, IsBankInvoice: false }
            ? reply.CheckoutTicket ?? _checkoutTicket
            : null;
        return reply.Purchase;
    }

    /// <summary>The payment page of the pending online purchase; InvalidOperationException when there is none.</summary>
    public async Task<string> GetCheckoutUrlAsync()
    {
        if (!HasCheckoutTicket)
            throw new InvalidOperationException("Нет заказа для оплаты: оформите покупку заново.");
        Reply reply;
        try { reply = await RequireAsync(HttpMethod.Post, "/licensing/purchase/checkout", new { device = _device.Value, checkout_ticket = _checkoutTicket }); }
        catch (InvalidOperationException) { _checkoutTicket = null; throw; }
        if (!Uri.TryCreate(reply.CheckoutUrl, UriKind.Absolute, out var url))
            throw new InvalidOperationException("Сервер лицензий не дал страницу оплаты.");
        return url.AbsoluteUri;
    }

    public Task<ChallengeResult> RequestEmailVerificationAsync(string page, string contact, string company, string inn, string email, int months) =>
        ChallengeAsync("/licensing/email/request", new { device = _device.Value, page, contact, company, inn, email, months },
            "Код подтверждения отправлен на " + email + ".", CancellationToken.None);

    public Task<ChallengeResult> VerifyEmailAsync(string challengeId, string code) =>
        ChallengeAsync("/licensing/email/verify", new { device = _device.Value, challenge_id = challengeId, code },
            "Адрес подтверждён.", CancellationToken.None);

    /// <summary>The bank-invoice workbook (xlsx) for the organisation whose e-mail was confirmed.</summary>
    public async Task<byte[]> GetInvoiceWorkbookAsync(string inn, int months, string challengeId)
    {
        var server = ServerUrl() ?? throw new InvalidOperationException(NotConfiguredMessage);
        using var response = await _http.PostAsJsonAsync(server + "/licensing/invoice",
            new { device = _device.Value, inn, months, challenge_id = challengeId });
        if (response.IsSuccessStatusCode) return await response.Content.ReadAsByteArrayAsync();
        throw new InvalidOperationException((await ReadReplyAsync(response, CancellationToken.None)).Reply.Message);
    }

    /// <summary>Sends the enrolment (trial or purchase) and asks for the e-mail code that confirms it.</summary>
    public Task<ChallengeResult> StartProvisioningAsync(string purpose, string contact, string company, string inn, string email, int months, CancellationToken cancellationToken, string payerType) =>
        ChallengeAsync("/licensing/provision/start",
            new { device = _device.Value, purpose, contact, company, inn, email, months, payer_type = payerType },
            "Код подтверждения отправлен на " + email + ".", cancellationToken);

    /// <summary>Confirms the enrolment with the e-mail code: a trial gets its licence, a purchase its payment ticket.</summary>
    public async Task<ActivationResult> CompleteProvisioningAsync(string challengeId, string code)
    {
        if (ServerUrl() is not { } server)
            return new ActivationResult { Success = false, Message = NotConfiguredMessage };
        var (ok, reply) = await PostAsync(server, HttpMethod.Post, "/licensing/provision/complete",
            new { device = _device.Value, challenge_id = challengeId, code }, CancellationToken.None);
        if (!ok)
            return new ActivationResult { Success = false, Message = reply.Message ?? RefusedMessage };
        if (!string.IsNullOrEmpty(reply.CheckoutTicket)) _checkoutTicket = reply.CheckoutTicket;
        var license = reply.License is { Payload.Length: > 0 } token ? Accept(server, token, reply) : null;
        if (license is { Valid: false })
            return new ActivationResult { Success = false, Message = license.Message, License = license };
        return new ActivationResult { Success = true, Message = reply.Message ?? license?.Message ?? "Заявка принята.", License = license };
    }

    private async Task<LicenseSnapshot> LicenseCallAsync(string path, object body, string refusedState, bool keepRefusal)
    {
        if (ServerUrl() is not { } server)
            return new LicenseSnapshot(false, StateDisabled, NotConfiguredMessage, null);
        var (ok, reply) = await PostAsync(server, HttpMethod.Post, path, body, CancellationToken.None);
        if (ok && reply.License is { Payload.Length: > 0 } license)
            return Accept(server, license, reply);

        // A refusal: the server's state when it names one of ours.
        var state = KnownStates.Contains(reply.State) ? reply.State! : refusedState;
        var message = string.IsNullOrWhiteSpace(reply.Message) ? RefusedMessage : reply.Message;
        if (keepRefusal)
        {
            var stored = ReadStored() ?? new StoredLicense(null, null);
            Save(stored with { Support = reply.Support ?? stored.Support, State = state, Message = message });
            CurrentSnapshot();
        }
        return new LicenseSnapshot(false, state, message, null);
    }

    /// <summary>Keeps the licence the server sent and reads it back as it checks here.</summary>
    private LicenseSnapshot Accept(string server, StoredLicense license, Reply reply)
    {
        if (reply.Support is not null) _support = reply.Support;
        Save(new StoredLicense(license.Payload, license.Signature, reply.Support ?? ReadStored()?.Support, DateTimeOffset.UtcNow));
        var snapshot = CurrentSnapshot();
        if (snapshot is { Valid: true, Claims: { } claims }) FirstUse.Connected(claims, server);
        return snapshot;
    }

    private async Task<ChallengeResult> ChallengeAsync(string path, object body, string success, CancellationToken cancellationToken)
    {
        if (ServerUrl() is not { } server)
            return new ChallengeResult { Success = false, Message = NotConfiguredMessage };
        var (ok, reply) = await PostAsync(server, HttpMethod.Post, path, body, cancellationToken);
        return new ChallengeResult
        {
            Success = ok,
            Message = reply.Message ?? (ok ? success : RefusedMessage),
            ChallengeId = reply.ChallengeId,
            State = reply.State
        };
    }

    /// <summary>A call whose refusal is an error: InvalidOperationException with the server's message.</summary>
    private async Task<Reply> RequireAsync(HttpMethod method, string path, object? body)
    {
        var server = ServerUrl() ?? throw new InvalidOperationException(NotConfiguredMessage);
        var (ok, reply) = await PostAsync(server, method, path, body, CancellationToken.None);
        return ok ? reply : throw new InvalidOperationException(reply.Message ?? RefusedMessage);
    }

    private async Task<(bool Ok, Reply Reply)> PostAsync(string server, HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, server + path);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await _http.SendAsync(request, cancellationToken);
        return await ReadReplyAsync(response, cancellationToken);
    }

    /// <summary>
    /// A success, or a refusal (4xx with the server's message); any other answer is a fault of the
    /// service and throws.
    /// </summary>
    private static async Task<(bool Ok, Reply Reply)> ReadReplyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var text = await SafeHttpContent.ReadAsStringAsync(response.Content, MaxReplyChars, cancellationToken);
        Reply? reply = null;
        try { if (!string.IsNullOrWhiteSpace(text)) reply = JsonSerializer.Deserialize<Reply>(text); }
        catch (JsonException) { }
        if (response.IsSuccessStatusCode) return (true, reply ?? new Reply());
        if ((int)response.StatusCode is >= 400 and < 500 && !string.IsNullOrWhiteSpace(reply?.Message)) return (false, reply);
        throw new HttpRequestException($"Сервер лицензий ответил ошибкой {(int)response.StatusCode}.", null, response.StatusCode);
    }

    /// <summary>The licence server's address from the setting, without a trailing '/'; null when none is set.</summary>
    private string? ServerUrl()
    {
        string text;
        try
        {
            var path = Path.Combine(_folder, ServerSettingFile);
            text = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? text.TrimEnd('/') : null;
    }

    private StoredLicense? ReadStored()
    {
        try { return File.Exists(LicensePath) ? JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(LicensePath)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private void Save(StoredLicense stored)
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(LicensePath, JsonSerializer.Serialize(stored));
    }

    /// <summary>
    /// Decides the licence's state: none on disk, a signature that does not check, the server's
    /// refusal, another computer, program files changed, the clock set back, the term or the
    /// offline period over; else valid.
    /// </summary>
    private LicenseSnapshot Evaluate()
    {
        StoredLicense? stored;
        try { stored = File.Exists(LicensePath) ? JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(LicensePath)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new LicenseSnapshot(false, StateModified, DamagedMessage, null);
        }
        if (stored is null) return LicenseSnapshot.Missing();
        if (string.IsNullOrEmpty(stored.Payload))
            return stored.State is { } refused ? new LicenseSnapshot(false, refused, stored.Message ?? RefusedMessage, null) : LicenseSnapshot.Missing();

        var claims = SignedClaims(stored.Payload, stored.Signature);
        if (claims is null) return new LicenseSnapshot(false, StateModified, DamagedMessage, null);
        if (stored.State is { } state) return new LicenseSnapshot(false, state, stored.Message ?? RefusedMessage, claims);
        if (!string.Equals(claims.DeviceId, _device.Value, StringComparison.OrdinalIgnoreCase))
            return new LicenseSnapshot(false, StateModified, "Лицензия выдана для другого компьютера.", claims);
        if (_integrity.Value is not null)
            return new LicenseSnapshot(false, StateModified, "Файлы программы изменены или повреждены: лицензия на них не действует.", claims);

        var now = DateTimeOffset.UtcNow;
        if (stored.CheckedAt is { } checkedAt && now + ClockTolerance < checkedAt)
            return new LicenseSnapshot(false, StateUnverifiedClock, "Часы компьютера отстают от времени последней проверки лицензии.", claims);
        if (now >= claims.ExpiresAt)
            return new LicenseSnapshot(false, StateExpired, $"Срок лицензии истёк {claims.ExpiresAt.ToLocalTime():d MMMM yyyy}.", claims);
        if (now >= claims.OfflineUntil)
            return new LicenseSnapshot(false, StateOffline, "Лицензию пора подтвердить у сервера лицензий.", claims);
        return new LicenseSnapshot(true, StateActive,
            (claims.Trial ? "Пробный период до " : "Лицензия действует до ") + $"{claims.ExpiresAt.ToLocalTime():d MMMM yyyy}.", claims);
    }

    /// <summary>The claims of a payload whose signature checks with the server's key; else null.</summary>
    private static LicenseClaims? SignedClaims(string payload, string? signature)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);
            if (!rsa.VerifyData(Encoding.ASCII.GetBytes(payload), FromBase64Url(signature ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;
            return JsonSerializer.Deserialize<LicenseClaims>(FromBase64Url(payload));
        }
        catch { return null; }
    }

    private static byte[] FromBase64Url(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4));
    }
}
