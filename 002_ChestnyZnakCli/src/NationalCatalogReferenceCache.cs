/*
 * Caches JSON-serialized values as files in a folder under local application data. Each file is
 * named by the SHA-256 hex of its key. TryLoad returns a value only while its file is younger than
 * the lifetime passed in. One lock serializes all reads and writes within the process.
 */
using System.Text;
using System.Text.Json;

namespace ChestnyZnakCli;

public static class NationalCatalogReferenceCache {
    private static readonly object Gate = new();
    private static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), j.daltedor.qfh(), j.daltedor.wel());

    public static bool TryLoad<T>(string key, TimeSpan lifetime, out T? value) {
        lock (Gate) {
            var path = PathFor(key);
            // Missing or expired entries count as misses. Expired files stay on disk until the
            // next Save overwrites them.
            if (!File.Exists(path) || DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > lifetime) { value = default; return false; }
            try {
                value = JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8));
                // Unreadable JSON or a null result also reports a miss.
                return value is not null;
            } catch { value = default; return false; }
        }
    }

    public static void Save<T>(string key, T? value) {
        lock (Gate) {
            Directory.CreateDirectory(Root);
            var path = PathFor(key);
            // The value is written to a uniquely named temporary file first. The move then
            // replaces the target in one step, so the target is never half-written.
            var temp = path + j.daltedor.pmj() + Guid.NewGuid().ToString(j.daltedor.qge()) + j.daltedor.pqi();
            File.WriteAllText(temp, JsonSerializer.Serialize(value), Encoding.UTF8);
            File.Move(temp, path, true);
        }
    }

    /// <summary>
    /// Hashing gives a fixed-length file name regardless of the key's characters, and the same key
    /// always maps to the same file.
    /// </summary>
    private static string PathFor(string key) => Path.Combine(Root, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(key))) + j.daltedor.pnw());
}
