using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ChestnyZnakCli;

/// <summary>
/// One document in the local archive: what was sent (or downloaded), where, and what the service
/// said about it since.
/// </summary>
public sealed class ArchivedDocument
{
    public string Id { get; set; } = "";
    public string? Group { get; set; }
    /// <summary>The connection the document belongs to (TrueApiClient.ArchiveScope).</summary>
    public string Scope { get; set; } = "";
    /// <summary>TrueApiClient.ServiceExchange, TrueApiClient.ServiceSuzJson or TrueApiClient.ServiceEdo.</summary>
    public string Service { get; set; } = "";
    /// <summary>"Out" for documents the program sent, "In" for received ones.</summary>
    public string Direction { get; set; } = "Out";
    /// <summary>True while the service has not given a final status.</summary>
    public bool? AwaitingReceipt { get; set; }
    public DateTimeOffset? SubmittedAt { get; set; }
    public string? Error { get; set; }
    public string Organisation { get; set; } = "";
    public string Type { get; set; } = "";
    public string Status { get; set; } = "";
    public string Counterparty { get; set; } = "";
    /// <summary>Time-stamped lines, oldest first.</summary>
    public List<string> History { get; set; } = [];
    /// <summary>The document as text, when it was kept as text.</summary>
    public string? Body { get; set; }
    /// <summary>The exact bytes sent, base64.</summary>
    public string? SubmittedBase64 { get; set; }
    /// <summary>The exact bytes downloaded from the service, base64.</summary>
    public string? DownloadedBase64 { get; set; }
}

/// <summary>
/// The local archive of sent documents: one JSON file per document in the data folder's
/// document-archive folder, named by a hash of scope, service and id.
/// </summary>
public static class DocumentArchive
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string DirectoryPath => AppDataPaths.Combine("document-archive");

    /// <summary>Every readable record, newest first; <paramref name="bad"/> counts the files that could not be read.</summary>
    public static List<ArchivedDocument> Load(out int bad)
    {
        bad = 0;
        var items = new List<ArchivedDocument>();
        lock (Gate)
        {
            if (!Directory.Exists(DirectoryPath))
                return items;
            foreach (var path in Directory.EnumerateFiles(DirectoryPath, "*.json"))
            {
                try
                {
                    var item = JsonSerializer.Deserialize<ArchivedDocument>(File.ReadAllText(path, Encoding.UTF8), JsonOptions);
                    if (item is null || string.IsNullOrWhiteSpace(item.Id))
                        bad++;
                    else
                        items.Add(item);
                }
                catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
                {
                    bad++;
                }
            }
        }
        return items.OrderByDescending(item => item.SubmittedAt ?? DateTimeOffset.MinValue).ToList();
    }

    /// <summary>
    /// Changes the record of (scope, service, id), creating it first when <paramref name="create"/>
    /// is given; without it, a missing record is left missing. The history line, when given, is
    /// appended with the current time.
    /// </summary>
    internal static void Update(string scope, string service, string id, Action<ArchivedDocument> change,
        string? historyLine, Func<ArchivedDocument>? create = null)
    {
        lock (Gate)
        {
            var path = PathOf(scope, service, id);
            ArchivedDocument? item = null;
            if (File.Exists(path))
                item = JsonSerializer.Deserialize<ArchivedDocument>(File.ReadAllText(path, Encoding.UTF8), JsonOptions);
            item ??= create?.Invoke();
            if (item is null)
                return;
            item.Scope = scope;
            item.Service = service;
            item.Id = id;
            change(item);
            if (!string.IsNullOrWhiteSpace(historyLine))
                item.History.Add(DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + historyLine);
            Directory.CreateDirectory(DirectoryPath);
            // Written beside the target and moved over it, so a failure never leaves half a file.
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(item, JsonOptions), Encoding.UTF8);
            File.Move(temporary, path, overwrite: true);
        }
    }

    private static string PathOf(string scope, string service, string id)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(scope + "\n" + service + "\n" + id));
        return Path.Combine(DirectoryPath, Convert.ToHexString(hash).ToLowerInvariant() + ".json");
    }
}
