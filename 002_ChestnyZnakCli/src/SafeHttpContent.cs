using System.Text;

namespace ChestnyZnakCli;

public static class SafeHttpContent
{
    /// <summary>
    /// Reads the body as text, at most <paramref name="maxChars"/> characters: reading stops at
    /// the limit and the rest of the body is left unread, so an oversized reply is cut, never held
    /// whole. The charset of the Content-Type is used, else UTF-8 (a byte order mark wins).
    /// </summary>
    public static async Task<string> ReadAsStringAsync(HttpContent content, int maxChars, CancellationToken cancellationToken)
    {
        var charset = content.Headers.ContentType?.CharSet?.Trim('"');
        var encoding = string.IsNullOrWhiteSpace(charset) ? Encoding.UTF8 : Encoding.GetEncoding(charset);
        await using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(stream, encoding, detectEncodingFromByteOrderMarks: true);
        var text = new StringBuilder();
        var buffer = new char[Math.Clamp(maxChars, 1, 81920)];
        while (text.Length < maxChars)
        {
            var read = await reader.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, maxChars - text.Length)), cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
                break;
            text.Append(buffer, 0, read);
        }
        return text.ToString();
    }
}
