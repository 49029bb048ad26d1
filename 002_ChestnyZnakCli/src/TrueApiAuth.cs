/*
 * Obtains bearer tokens through a challenge-signature exchange: it fetches a uuid/data challenge
 * from /auth/key, signs the data bytes with the configured certificate thumbprint, posts the
 * signature to /auth/simpleSignIn and reads the returned token and expiry. Three caches share that
 * path: a general token, a national catalog token and per-connection tokens keyed by normalized
 * connection id, each guarded by its own semaphore. Expiry comes from the server's expireDate,
 * else the JWT exp claim, else five minutes from now. Role-profile failures and host-name
 * resolution failures are retried separately, and the EDO compatibility token is fetched fresh on
 * every call.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace ChestnyZnakCli;

/// <summary>
/// Минимальный сценарий направленной Простой подписи ТП-2.3:
/// получить challenge data → подписать ГОСТ → получить JWT.
/// </summary>
public sealed class TrueApiAuth
{
    /// <summary>
    /// Both constants are handed to EndpointSecurity.ValidateHttpsBaseUrl when each configured base
    /// URL is checked in the constructor.
    /// </summary>
    public const string ProdAuthBaseUrl = "https://markirovka.crpt.ru/api/v3/true-api";
    public const string TestAuthBaseUrl = "https://maxkiz.mc.goznak.ru:38395/api/v3/true-api";

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _suzAuthBaseUrl;
    private readonly string _certificateThumbprint;
    private readonly string? _inn;

    /// <summary>
    /// Called as (thumbprint, UTF-8 challenge bytes, false) and must return the signature as a
    /// Base64 string, which is sent unchanged as the data field of the sign-in request.
    /// </summary>
    private readonly Func<string, byte[], bool, Task<string>> _signChallenge = Signing.SignBytesAsync;

    private readonly SemaphoreSlim _authenticationLock = new(1, 1);
    /// <summary>
    /// Maps a normalized connection id to its token and expiry; Dictionary is not thread-safe, so
    /// every read and write happens while _suzLock is held.
    /// </summary>
    private readonly Dictionary<string, (string Token, DateTimeOffset ValidUntil)> _suzTokens = new();
    private readonly SemaphoreSlim _suzLock = new(1, 1);
    private readonly SemaphoreSlim _catalogAuthenticationLock = new(1, 1);

    public TrueApiAuth(
        HttpClient http,
        string baseUrl,
        string certificateThumbprint,
        string? inn,
        string? suzAuthBaseUrl = null)
    {
        _http = http;
        _baseUrl = EndpointSecurity.ValidateHttpsBaseUrl(baseUrl, ProdAuthBaseUrl, TestAuthBaseUrl);
        // Without a separate connection base URL, connection tokens, catalog tokens and sandbox
        // EDO tokens all authenticate against the main base URL.
        _suzAuthBaseUrl = suzAuthBaseUrl is null
            ? _baseUrl
            : EndpointSecurity.ValidateHttpsBaseUrl(suzAuthBaseUrl, ProdAuthBaseUrl, TestAuthBaseUrl);
        _certificateThumbprint = InputValidation.NormalizeThumbprint(certificateThumbprint);
        // Checks the normalized value's length: for example a 40-character hex thumbprint passes
        // and a 39-character one throws.
        if (_certificateThumbprint.Length < 40)
        {
            throw new ArgumentException("Укажите действительный отпечаток сертификата.");
        }
        // A null INN is allowed and leaves _inn null, so sign-in sends inn as null and the archive
        // properties fall back to the thumbprint or the shared key.
        if (inn is not null && !InputValidation.TryNormalizeInn(inn, out _inn))
        {
            throw new ArgumentException("Укажите ИНН в формате 10 или 12 цифр");
        }
    }

    /// <summary>
    /// Сбрасывает закешированный токен.
    /// </summary>
    public void InvalidateToken()
    {
        // Runs without taking _authenticationLock; the next GetTokenAsync sees no cached token and
        // performs a full exchange.
        _cachedToken = null;
        _cachedTokenValidUntil = DateTimeOffset.MinValue;
    }

    public async Task InvalidateSuzTokenAsync(
        string connectionId,
        CancellationToken cancellationToken = default)
    {
        // An unparsable id is ignored silently here, whereas GetSuzTokenAsync throws for the same
        // input.
        if (!InputValidation.TryNormalizeGuid(connectionId, out var connection))
        {
            return;
        }
        await _suzLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { _suzTokens.Remove(connection); }
        finally { _suzLock.Release(); }
    }

    public async Task<string> GetSuzTokenAsync(
        string connectionId,
        CancellationToken cancellationToken = default)
    {
        if (!InputValidation.TryNormalizeGuid(connectionId, out var connection))
        {
            throw new ArgumentException("Некорректный идентификатор подключения СУЗ.");
        }
        await _suzLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Uses a two-minute margin: a token valid until 12:01:30 is not reused at 12:00,
            // because 12:01:30 is not later than 12:02.
            if (_suzTokens.TryGetValue(connection, out var cached) &&
                cached.ValidUntil > DateTimeOffset.UtcNow.AddMinutes(2))
            {
                return cached.Token;
            }
            // The lock stays held through the whole network exchange, so requests for different
            // connections also wait for each other.
            var result = await AuthenticateAsync(
                cancellationToken,
                suzConnection: connection,
                unitedToken: true).ConfigureAwait(false);
            // The same expiry fallback as the general token: server expireDate, then the JWT exp
            // claim, then five minutes from now.
            _suzTokens[connection] = (result.Token, result.ExpiresAt ?? GetTokenExpiry(result.Token) ?? DateTimeOffset.UtcNow.AddMinutes(5));
            return result.Token;
        }
        finally
        {
            _suzLock.Release();
        }
    }

    // Токен, полученный простой подписью, кешируется.
    private string? _cachedToken;
    private DateTimeOffset _cachedTokenValidUntil = DateTimeOffset.MinValue;

    public async Task<string> GetTokenAsync(CancellationToken cancellationToken = default)
    {
        // Lock-free fast path; the check is repeated after the lock is acquired so callers that
        // queued behind a refresh reuse its token instead of signing again.
        if (TokenIsUsable())
        {
            return _cachedToken!;
        }

        await _authenticationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (TokenIsUsable())
            {
                return _cachedToken!;
            }

            var result = await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            _cachedToken = result.Token;
            _cachedTokenValidUntil = result.ExpiresAt
                ?? GetTokenExpiry(result.Token)
                ?? DateTimeOffset.UtcNow.AddMinutes(5);
            return result.Token;
        }
        finally
        {
            _authenticationLock.Release();
        }
    }

    private bool TokenIsUsable()
    {
        if (_cachedToken is null)
        {
            return false;
        }

        // One-minute margin: a token valid until 12:00:50 counts as expired at 12:00, so a request
        // never starts with a token about to lapse.
        return _cachedTokenValidUntil > DateTimeOffset.UtcNow.AddMinutes(1);
    }
    private async Task<(string Token, DateTimeOffset? ExpiresAt)> AuthenticateAsync(
        CancellationToken cancellationToken,
        string? suzConnection = null,
        string? authBaseUrlOverride = null,
        bool unitedToken = true)
    {
        // Attempts 0 and 1 catch ProfileUnavailable and wait 1 s and then 2 s; the third attempt's
        // failure propagates, as does any other failure reason at once.
        const int maxAttempts = 3;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await AuthenticateOnceAsync(
                    cancellationToken,
                    suzConnection,
                    authBaseUrlOverride,
                    unitedToken).ConfigureAwait(false);
            }
            catch (TrueApiAuthenticationException exception)
                when (attempt < maxAttempts - 1 &&
                      exception.Reason == AuthenticationFailureReason.ProfileUnavailable)
            {
                await Task.Delay(TimeSpan.FromSeconds(attempt + 1), cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }

    private async Task<(string Token, DateTimeOffset? ExpiresAt)> AuthenticateOnceAsync(
        CancellationToken cancellationToken,
        string? suzConnection,
        string? authBaseUrlOverride,
        bool unitedToken)
    {
        // ТП-2.3 — направленная Простая подпись, не ТП-1.2.
        var authBaseUrl = authBaseUrlOverride
            ?? (suzConnection is null ? _baseUrl : _suzAuthBaseUrl);
        var keyUrl = authBaseUrl + "/auth/key";
        using var keyResp = await SendWithDnsRetryAsync(
            () => _http.GetAsync(keyUrl, cancellationToken),
            cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that error classification can inspect it.
        var keyBody = await SafeHttpContent.ReadAsStringAsync(keyResp.Content, 1_000_000, cancellationToken).ConfigureAwait(false);
        if (!keyResp.IsSuccessStatusCode)
        {
            throw CreateAuthenticationException(keyResp.StatusCode, keyBody);
        }

        var key = JsonSerializer.Deserialize<AuthKeyResponse>(keyBody)
            ?? throw new InvalidOperationException("Пустой ответ /auth/key");
        if (string.IsNullOrWhiteSpace(key.Uuid) || string.IsNullOrWhiteSpace(key.Data))
        {
            throw new InvalidOperationException("Сервер не вернул challenge для подписи.");
        }

        // The signing delegate takes no cancellation token, so cancellation is checked just before
        // and just after signing.
        cancellationToken.ThrowIfCancellationRequested();
        var signatureBase64 = await _signChallenge(_certificateThumbprint, Encoding.UTF8.GetBytes(key.Data), false)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        // Serialized with these lower-case property names; inn is null when no INN was configured.
        var signInBody = new
        {
            uuid = key.Uuid,
            data = signatureBase64,
            inn = _inn,
            unitedToken,
        };

        // The connection id is added as an escaped query parameter only for connection tokens.
        var signInUrl = authBaseUrl + "/auth/simpleSignIn"
            + (suzConnection is null
                ? string.Empty
                : "?connectionId=" + Uri.EscapeDataString(suzConnection));
        using var signInResp = await SendWithDnsRetryAsync(
            () => _http.PostAsJsonAsync(signInUrl, signInBody, cancellationToken),
            cancellationToken).ConfigureAwait(false);
        var signInResponseBody = await SafeHttpContent.ReadAsStringAsync(signInResp.Content, 1_000_000, cancellationToken).ConfigureAwait(false);
        if (!signInResp.IsSuccessStatusCode)
        {
            // Connection sign-in errors become InvalidOperationException via
            // SuzClient.FormatError, so they never carry a failure reason and AuthenticateAsync
            // never retries them.
            if (suzConnection is not null)
            {
                throw new InvalidOperationException(SuzClient.FormatError(signInResp.StatusCode, signInResponseBody));
            }
            throw CreateAuthenticationException(signInResp.StatusCode, signInResponseBody);
        }

        var signIn = JsonSerializer.Deserialize<SimpleSignInResponse>(signInResponseBody)
            ?? throw new InvalidOperationException("Пустой ответ /auth/key");

        // С unitedToken сервер возвращает объединенный токен; без него — только token.
        var token = unitedToken ? signIn.UuidToken ?? signIn.Token : signIn.Token;
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("Сервер не вернул токен после входа.");
        }
        return (token, ParseExpireDate(signIn.ExpireDate));
    }

    private static DateTimeOffset? ParseExpireDate(string? value)
    {
        // AssumeUniversal treats a timestamp without an offset as UTC; a blank or unparsable value
        // yields null so the callers fall back to the JWT claim.
        return string.IsNullOrWhiteSpace(value) ||
            !DateTimeOffset.TryParse(
                value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out var result)
            ? null
            : result;
    }


    private static async Task<HttpResponseMessage> SendWithDnsRetryAsync(
        Func<Task<HttpResponseMessage>> send,
        CancellationToken cancellationToken)
    {
        // Attempts 1 to 3 catch resolution failures and wait 2, 4 and 6 seconds, so at most four
        // sends happen before the exception propagates. The factory builds a fresh request each
        // time, so a POST body is never reused.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await send().ConfigureAwait(false);
            }
            catch (HttpRequestException exception)
                when (IsNameResolutionFailure(exception) && attempt <= 3)
            {
                await Task.Delay(TimeSpan.FromSeconds(attempt * 2), cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }

    internal static bool IsNameResolutionFailure(Exception exception)
    {
        // Walks the whole inner-exception chain looking for a socket error meaning host not found,
        // try again or no data.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is System.Net.Sockets.SocketException { SocketErrorCode:
                System.Net.Sockets.SocketError.HostNotFound or
                System.Net.Sockets.SocketError.TryAgain or
                System.Net.Sockets.SocketError.NoData })
            {
                return true;
            }
        }

        // Fallback when no such socket error is present: only the outer exception's message is
        // searched for these resolver phrases.
        return exception.Message.Contains(
                "name or service not known",
                StringComparison.OrdinalIgnoreCase) ||
            exception.Message.Contains(
                "temporary failure in name resolution",
                StringComparison.OrdinalIgnoreCase) ||
            exception.Message.Contains(
                "nodename nor servname provided",
                StringComparison.OrdinalIgnoreCase);
    }

    private static TrueApiAuthenticationException CreateAuthenticationException(
        System.Net.HttpStatusCode statusCode,
        string body)
    {
        // ProfileUnavailable, the one reason AuthenticateAsync retries, needs a 400 status, the
        // text Bad request and one of the two role markers; its message is left empty.
        if (statusCode == System.Net.HttpStatusCode.BadRequest &&
            body.Contains("Bad request", StringComparison.OrdinalIgnoreCase) &&
            (body.Contains("user is missing usable role profile", StringComparison.OrdinalIgnoreCase)
                || body.Contains("ROLE_CIS:", StringComparison.OrdinalIgnoreCase)))
        {
            return new TrueApiAuthenticationException(
                AuthenticationFailureReason.ProfileUnavailable,
                statusCode,
                string.Empty);
        }

        // Order decides the reason: a body containing both not found and signature is classified
        // as ChallengeNotFound, and any body matching none of the phrases is Unknown.
        var reason = body.Contains("not found", StringComparison.OrdinalIgnoreCase) ||
            body.Contains("negative uuid", StringComparison.OrdinalIgnoreCase)
            ? AuthenticationFailureReason.ChallengeNotFound
            : body.Contains("signature", StringComparison.OrdinalIgnoreCase)
                ? AuthenticationFailureReason.SignatureRejected
                : body.Contains("certificate", StringComparison.OrdinalIgnoreCase)
                ? AuthenticationFailureReason.CertificateMismatch
                : AuthenticationFailureReason.Unknown;

        return new TrueApiAuthenticationException(
            reason,
            statusCode,
            ShortServerMessage(body));
    }

    private static string? ShortServerMessage(string body)
    {
        // A blank body gives an empty message; otherwise the first string-valued field in this
        // list on a top-level JSON object is used, and failing that the raw body.
        if (string.IsNullOrWhiteSpace(body)) return string.Empty;

        static string Clip(string text)
        {
            text = text.Trim();
            // Trims and then clips: a 500-character text becomes its first 400 characters followed
            // by an ellipsis.
            return text.Length <= 400 ? text : text[..400] + "…";
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            foreach (var name in new[] { "localizedMessage", "message", "error", "errorMessage", "detail" })
            {
                if (document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty(name, out var value) &&
                    value.ValueKind == JsonValueKind.String)
                {
                    return Clip(value.GetString() ?? string.Empty);
                }
            }
        }
        catch (JsonException)
        {
        }
        return Clip(body);
    }

    /// <summary>
    /// Claim exp из подписанного JWT. Без валидации подписи: только локальное
    /// решение, нужно ли перевыпустить токен — авторизацию всё равно делает сервер.
    /// </summary>
    private static DateTimeOffset? GetTokenExpiry(string token)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length < 2)
            {
                return null;
            }
            // Converts the base64url payload to standard Base64 and pads it: a 22-character
            // payload gets (4 - 22 % 4) % 4 = 2 equals signs, a 24-character one gets none.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var bytes = Convert.FromBase64String(payload);
            try
            {
                using var document = JsonDocument.Parse(bytes);
                if (!document.RootElement.TryGetProperty("exp", out var expValue) ||
                    !expValue.TryGetInt64(out var exp))
                {
                    return null;
                }
                return DateTimeOffset.FromUnixTimeSeconds(exp);
            }
            finally
            {
                // The decoded payload bytes are zeroed once parsing is done, whether or not exp
                // was found.
                System.Array.Clear(bytes);
            }
        }
        catch
        {
            // Any malformed token, bad Base64 or JSON without an integer exp yields null, so
            // callers fall back to the five-minute default.
            return null;
        }
    }

    /// <summary>
    /// Both fields are required by the exchange; blank values are rejected after deserialization.
    /// </summary>
    private record AuthKeyResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("uuid")] string Uuid,
        [property: System.Text.Json.Serialization.JsonPropertyName("data")] string Data);

    private record SimpleSignInResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("token")] string? Token,
        [property: System.Text.Json.Serialization.JsonPropertyName("uuidToken")] string? UuidToken,
        [property: System.Text.Json.Serialization.JsonPropertyName("expireDate")] string? ExpireDate);

    /// <summary>Область локального архива: адрес контура и ИНН (либо отпечаток сертификата).</summary>
    internal string ArchiveScope => _baseUrl + "::" + (_inn ?? _certificateThumbprint);

    /// <summary>Организация для ключей локального архива: ИНН либо общий ключ, если ИНН не задан.</summary>
    internal string ArchiveOrganisation => _inn ?? "cert-";


    /// <summary>Токен для запросов к национальному каталогу.</summary>
    public async Task<string> GetNationalCatalogTokenAsync(
        CancellationToken cancellationToken = default)
    {
        // Same double-checked pattern and one-minute margin as GetTokenAsync, but with its own
        // cache and lock, so catalog and general tokens refresh independently.
        if (_catalogCachedToken is not null &&
            _catalogCachedTokenValidUntil >
                DateTimeOffset.UtcNow.AddMinutes(1))
            return _catalogCachedToken;

        await _catalogAuthenticationLock.WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            if (_catalogCachedToken is not null &&
                _catalogCachedTokenValidUntil >
                    DateTimeOffset.UtcNow.AddMinutes(1))
                return _catalogCachedToken;

            // No connection id is passed and unitedToken keeps its default true; only the base URL
            // differs from the general token.
            var result = await AuthenticateAsync(
                    cancellationToken,
                    authBaseUrlOverride: _suzAuthBaseUrl)
                .ConfigureAwait(false);
            _catalogCachedToken = result.Token;
            _catalogCachedTokenValidUntil = result.ExpiresAt ??
                GetTokenExpiry(result.Token) ??
                DateTimeOffset.UtcNow.AddMinutes(5);
            return result.Token;
        }
        finally
        {
            _catalogAuthenticationLock.Release();
        }
    }

    public void InvalidateNationalCatalogToken()
    {
        // Like InvalidateToken, this runs without the lock, and the next call performs a full
        // exchange.
        _catalogCachedToken = null;
        _catalogCachedTokenValidUntil = DateTimeOffset.MinValue;
    }
    private string? _catalogCachedToken;
    private DateTimeOffset _catalogCachedTokenValidUntil = DateTimeOffset.MinValue;

    /// <summary>
    /// Token for the EDO compatibility adapters: simpleSignIn with
    /// unitedToken=false, not cached.
    /// </summary>
    internal async Task<string> GetEdoCompatibilityTokenAsync(
        CancellationToken cancellationToken,
        bool sandbox)
    {
        // Every call performs the full challenge, signing and sign-in exchange; sandbox selects
        // the connection base URL, otherwise the main one.
        var result = await AuthenticateAsync(
                cancellationToken,
                authBaseUrlOverride: sandbox ? _suzAuthBaseUrl : _baseUrl,
                unitedToken: false)
            .ConfigureAwait(false);
        return result.Token;
    }
}
