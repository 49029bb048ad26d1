namespace ChestnyZnakCli;

public static class EndpointSecurity
{
    /// <summary>
    /// Accepts a base URL only when it is an absolute https address on the host and port of one of
    /// the allowed base URLs; its path may differ. Returns it trimmed and without a trailing '/', so
    /// callers append "/path" to it. Anything else throws <see cref="ArgumentException"/>.
    /// </summary>
    public static string ValidateHttpsBaseUrl(string url, params string[] allowedBaseUrls)
    {
        var trimmed = url.Trim().TrimEnd('/');
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Адрес сервера должен быть полным адресом https://.");
        var allowed = allowedBaseUrls.Select(value => new Uri(value))
            .Any(value => string.Equals(value.Host, uri.Host, StringComparison.OrdinalIgnoreCase) && value.Port == uri.Port);
        if (!allowed)
            throw new ArgumentException($"Сервер {uri.Authority} не входит в список разрешённых адресов.");
        return trimmed;
    }
}
