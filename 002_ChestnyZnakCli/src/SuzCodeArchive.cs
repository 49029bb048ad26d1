/*
 * Keeps a local archive of code blocks per scope, order and GTIN, and writes human-readable CSV
 * copies of codes. Save writes each non-empty response block to its own JSON file in a folder
 * named by SHA-256 hashes of the scope and of "order|gtin". Load merges the codes from every JSON
 * file in that folder into one distinct list. SaveVisibleCopy and ExportCsv write CSV files that
 * Load never reads. The static Gate lock serializes Save, Load and the CSV merge within one
 * process.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace ChestnyZnakCli;

/// <summary>Local archive of CRPT codes by one concrete SUZ scope, order and product.</summary>
public static class SuzCodeArchive
{
    /// <summary>
    /// Shared by Save, Load and SaveVisibleCopy, so a Load never sees a half-made merge from this
    /// process; it does not coordinate separate processes.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Upper-case hex of a SHA-256 digest is always 64 characters with no path-invalid characters,
    /// whatever the input text.
    /// </summary>
    private static string Hash(string value) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Without a root, the archive lives under LocalApplicationData. Order and GTIN are hashed
    /// together, so each pair gets one subfolder inside its scope's folder.
    /// </summary>
    private static string Folder(string scope, string order, string gtin, string? root) => Path.Combine(
        root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ЧестныйЗнакCLI", "Коды КМ"),
        Hash(scope), Hash(order + "|" + gtin));

    public static void Save(string scope, string order, string gtin, OrderCodesResponse block, string? root = null)
    {
        // A null or empty Codes list writes nothing, so the folder never holds empty blocks.
        if (block.Codes is not { Count: > 0 }) return;
        lock (Gate)
        {
            var directory = Folder(scope, order, gtin, root);
            Directory.CreateDirectory(directory);
            var json = JsonSerializer.Serialize(block);
            // The name comes from the BlockId, or from the whole JSON if there is none, so saving
            // the same block again overwrites its file instead of adding a copy.
            var name = System.IO.Path.Combine(directory, Hash(block.BlockId ?? json) + ".json");
            // The GUID suffix keeps concurrent temp names distinct, and the ".tmp" ending keeps
            // half-written files out of Load's "*.json" search.
            var temp = name + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, json, Encoding.UTF8);
            File.Move(temp, name, true);
        }
    }
    // Дополнительная человекопонятная копия, не влияет на SQL, carry-over и проверку целостности.
    /// <summary>Пишет КМ в Документы\ЧестныйЗнак\Выгрузки\Дата_Заказ\gtin.csv и возвращает полный путь.</summary>
    public static string SaveVisibleCopy(string order, string gtin, IEnumerable<string> codes)
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // The folder name is stamped to the second. Calls for the same order within one second
        // share a folder, which is why any existing file is merged rather than overwritten.
        var directory = Path.Combine(documents, "ЧестныйЗнак", "Выгрузки", $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{Safe(order)}");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, Safe(gtin) + ".csv");
        lock (Gate)
        {
            // Skip(1) drops the header line, and the rest are unquoted back to raw codes for
            // comparison.
            var existing = File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8).Skip(1).Select(Unquote).ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
            // existing.Add both skips codes already in the file and removes repeats within the
            // input. ToList runs the filter once, before any write.
            var added = codes.Where(c => !string.IsNullOrWhiteSpace(c) && existing.Add(c)).ToList();
            // The header, with a BOM, is written only when the file is new; later calls only
            // append.
            if (!File.Exists(path)) File.WriteAllText(path, "КМ" + Environment.NewLine, new UTF8Encoding(true));
            if (added.Count > 0) File.AppendAllLines(path, added.Select(Quote), Encoding.UTF8);
        }
        return path;
    }
    public static void ExportCsv(string path, IEnumerable<string> codes) =>
        // Стабильный порядок сканирования, одна колонка без изменения самих КМ.
        // UTF-8 без BOM: однокодовая одноколоночная таблица без внешних библиотек.
        File.WriteAllLines(path, codes.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.Ordinal).ToList(), new UTF8Encoding(false));
    /// <summary>
    /// Inner quotes are doubled, so a"b becomes "a""b", and Unquote turns that back into a"b.
    /// </summary>
    private static string Quote(string code) => "\"" + code.Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// A line without surrounding quotes is returned unchanged.
    /// </summary>
    private static string Unquote(string line) => line.Length >= 2 && line[0] == '"' && line[^1] == '"'
        ? line[1..^1].Replace("\"\"", "\"") : line;
    private static string Safe(string value)
    {
        // Each character the platform forbids in file names becomes '_', then the ends are
        // trimmed.
        foreach (var c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
        return value.Trim();
    }

    public static List<string> Load(string scope, string order, string gtin, string? root = null)
    {
        lock (Gate)
        {
            var directory = Folder(scope, order, gtin, root);
            // A missing folder gives an empty list. A file that deserializes to null adds no
            // codes. Duplicates across blocks are removed by ordinal comparison, and the order
            // follows file enumeration.
            return Directory.Exists(directory)
                ? Directory.EnumerateFiles(directory, "*.json")
                    .SelectMany(path => JsonSerializer.Deserialize<OrderCodesResponse>(File.ReadAllText(path))?.Codes ?? [])
                    .Distinct(StringComparer.Ordinal).ToList()
                : [];
        }
    }
}
