/*
 * Writes per-installation usage markers as timestamp files under local application data. It posts
 * two of them, with the device and license ids, to the server's first-use endpoint. Connected must
 * run first: it sets the current installation, resets per-installation state when the installation
 * changes, and limits its own sends to one per ten minutes. Record writes a marker once per kind
 * and starts a send. Send suppresses duplicate posts by a signature and swallows every failure.
 * All shared state is guarded by Gate.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;

namespace ChestnyZnakCli;

/// <summary>
/// Сообщает сервису лицензий о первом использовании установки.
/// </summary>
internal static class FirstUse
{
    private sealed record Installation(string Device, string License, string Server);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly object Gate = new();
    /// <summary>
    /// Kinds already handled for the current installation, so Record does its file work once per
    /// kind.
    /// </summary>
    private static readonly HashSet<string> recorded = [];
    /// <summary>
    /// Signatures of posts in flight or already accepted. A failed post removes its signature so it
    /// can be retried.
    /// </summary>
    private static readonly HashSet<string> sending = [];
    // Новый идентификатор на каждый запуск программы.
    private static readonly Guid Launch = Guid.NewGuid();
    private static readonly DateTimeOffset Started = (DateTimeOffset)Process.GetCurrentProcess().StartTime.ToUniversalTime();

    private static Installation? current;
    // Повторная отправка для той же установки не чаще раза в десять минут.
    private static DateTimeOffset retryAfter;

    public static void Connected(LicenseClaims claims, string server)
    {
        // A license id that is not a GUID leaves current unset, so later Record calls do nothing.
        if (!Guid.TryParse(claims.LicenseId, out _)) return;
        var installation = new Installation(claims.DeviceId, claims.LicenseId, server);
        lock (Gate)
        {
            // Records compare by value, so only a different device, license or server resets the
            // state.
            if (current != installation)
            {
                current = installation;
                recorded.Clear();
                retryAfter = default;
            }
            // Example: a call 5 minutes after a send returns here, while a call 11 minutes after
            // it sends again.
            if (DateTimeOffset.UtcNow < retryAfter) return;
            retryAfter = DateTimeOffset.UtcNow.AddMinutes(10);
        }
        _ = Task.Run(() => Send(installation));
    }

    private static string Folder(Installation installation) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MarkAssistant", "LicenseJournal", installation.Device, installation.License);

    public static void Record(string kind)
    {
        try
        {
            Installation installation;
            lock (Gate)
            {
                // The kind is used as the marker's file name.
                if (current is null || recorded.Contains(kind)) return;
                installation = current;
                var folder = Folder(installation);
                Directory.CreateDirectory(folder);
                var file = Path.Combine(folder, kind);
                // An existing marker is kept, so the first timestamp survives later runs.
                if (!File.Exists(file))
                {
                    // Writing to a temporary file and then moving it means the marker appears only
                    // complete. If another writer created it first, Move fails, the existing file
                    // is kept, and finally removes the leftover.
                    var temporary = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".token");
                    try
                    {
                        File.WriteAllText(temporary, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture));
                        try { File.Move(temporary, file); }
                        catch (IOException) when (File.Exists(file)) { }
                    }
                    finally { File.Delete(temporary); }
                }
                // The kind is also marked when the file already existed.
                recorded.Add(kind);
            }
            _ = Task.Run(() => Send(installation));
        }
        catch (Exception) { /* служебный файл не важнее работы программы */ }
    }

    private static async Task Send(Installation installation)
    {
        try
        {
            // Only these two markers are sent. A missing or unparsable file gives null.
            var outcome = Read("outcome.token");
            var updateShown = Read("update-shown.token");
            var signature = $"{installation.License}|{outcome}|{updateShown}";
            lock (Gate)
            {
                // An identical payload already in flight or accepted is not posted again.
                if (!sending.Add(signature)) return;
            }
            try
            {
                using var response = await Http.PostAsJsonAsync(
                    installation.Server + "/licensing/first-use",
                    new { device = installation.Device, license = installation.License, outcome, updateShown, launch = Launch, started = Started });
                // On success the signature stays in the set, so the same payload is not posted
                // again during this run.
                if (response.IsSuccessStatusCode) return;
            }
            catch { lock (Gate) sending.Remove(signature); throw; }
            // A non-success status frees the signature so a later Connected or Record can retry.
            lock (Gate) sending.Remove(signature);
        }
        catch (Exception) { /* связь может быть недоступна именно на первом входе */ }

        long? Read(string kind)
        {
            var file = Path.Combine(Folder(installation), kind);
            return File.Exists(file) && long.TryParse(File.ReadAllText(file), out var value) ? value : null;
        }
    }
}
