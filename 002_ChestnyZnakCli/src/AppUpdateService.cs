using System.Text.Json;
using System.Text.Json.Serialization;

namespace ChestnyZnakCli;

/// <summary>A newer version of the program, as the update source describes it.</summary>
public sealed class UpdateInfo
{
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("notes")] public string? Notes { get; init; }
    /// <summary>The https address of the installer.</summary>
    [JsonPropertyName("url")] public string Url { get; init; } = "";
    /// <summary>The running version may no longer be used: every section but the licence stays locked until the update.</summary>
    [JsonPropertyName("required")] public bool Required { get; init; }
}

/// <summary>
/// The program's update check. The update source is a setting: the https address of a JSON
/// description of the latest version (<see cref="UpdateInfo"/>), alone in the file
/// update-source.txt in the data folder. With none set, no update is offered.
/// </summary>
public static class AppUpdateService
{
    /// <summary>The name of the program's data folder under the user's local application data.</summary>
    public static string AppDataFolderName => AppMeta.UpdTitle;

    internal const string SourceSettingFile = "update-source.txt";
    private const int MaxDescriptionChars = 100_000;

    private static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppDataFolderName);

    /// <summary>
    /// The version the update source offers when it is newer than <paramref name="currentVersion"/>;
    /// null when no source is set or there is nothing newer.
    /// </summary>
    internal static async Task<UpdateInfo?> CheckAsync(HttpClient http, string currentVersion, CancellationToken cancellationToken = default)
    {
        if (SourceUrl() is not { } source)
            return null;
        using var response = await http.GetAsync(source, cancellationToken).ConfigureAwait(false);
        var body = await SafeHttpContent.ReadAsStringAsync(response.Content, MaxDescriptionChars, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Источник обновлений ответил ошибкой {(int)response.StatusCode}.", null, response.StatusCode);
        var update = JsonSerializer.Deserialize<UpdateInfo>(body)
            ?? throw new InvalidOperationException("Источник обновлений вернул пустое описание версии.");
        if (ParseVersion(update.Version) is not { } offered || ParseVersion(currentVersion) is not { } current || offered <= current)
            return null;
        if (!Uri.TryCreate(update.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("Источник обновлений указал адрес установщика не по https.");
        return update;
    }

    /// <summary>Downloads the installer into the data folder's updates folder and returns its path.</summary>
    internal static async Task<string> DownloadAsync(HttpClient http, UpdateInfo update, IProgress<double> progress, CancellationToken cancellationToken = default)
    {
        var url = new Uri(update.Url);
        var fileName = Path.GetFileName(url.LocalPath);
        var folder = Path.Combine(DataFolder, "updates");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, string.IsNullOrWhiteSpace(fileName) ? "setup.exe" : fileName);
        // Only the headers are awaited here, so the installer is read as a stream with progress.
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Установщик не загружен: ошибка {(int)response.StatusCode}.", null, response.StatusCode);
        var total = response.Content.Headers.ContentLength;
        var temporaryPath = path + ".part";
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var target = File.Create(temporaryPath))
        {
            var buffer = new byte[81920];
            long read = 0;
            int count;
            while ((count = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
                read += count;
                if (total > 0)
                    progress.Report((double)read / total.Value);
            }
        }
        File.Move(temporaryPath, path, true);
        return path;
    }

    /// <summary>The update source's address from the setting; null when none is set or it is not https.</summary>
    private static string? SourceUrl()
    {
        string text;
        try
        {
            var path = Path.Combine(DataFolder, SourceSettingFile);
            text = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? text : null;
    }

    /// <summary>The leading "1.2.3" of a version such as "1.2.3-beta"; null when there is none.</summary>
    private static Version? ParseVersion(string? text)
    {
        var digits = new string((text ?? "").Trim().TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).TrimEnd('.');
        if (!digits.Contains('.'))
            digits += ".0";
        return Version.TryParse(digits, out var version) ? version : null;
    }
}
