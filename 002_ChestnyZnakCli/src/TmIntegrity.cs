/*
 * Checks the program's files against a signed manifest. The manifest's RSA signature is checked
 * first, then each listed file's SHA-256 is recomputed and compared. Verify returns null only when
 * every step passes. A missing file, bad signature, malformed line, out-of-directory path, hash
 * mismatch or exception each returns a log message instead.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ChestnyZnakCli;

/// <summary>
/// <para xml:space="preserve">Проверка целостности файлов программы: список SHA-256 файлов (integrity.txt),
/// подписанный RSA (integrity.sig, PKCS#1 v1.5, SHA-256).</para>
/// </summary>
internal static class TmIntegrity
{
    public const string ManifestFile = "integrity.txt";
    public const string SignatureFile = "integrity.sig";

    private const string PublicKeyBase64 = "PUBLIC_KEY_BASE64";

    /// <summary>Проверяет всю базу: null — всё сходится с подписью; иначе текст для лога.</summary>
    public static string? Verify()
    {
        var baseDirectory = AppContext.BaseDirectory;
        var manifest = Path.Combine(baseDirectory, ManifestFile);
        var signature = Path.Combine(baseDirectory, SignatureFile);
        if (!File.Exists(manifest) || !File.Exists(signature))
            return "нет служебных файлов целостности (integrity.txt/sig) — допуск заблокирован (проверено, I6–1)";
        try
        {
            var text = File.ReadAllText(manifest, Encoding.UTF8);
            // The signature is checked before any manifest line is used, so an altered list cannot
            // change which files get hashed.
            if (!VerifySignature(text, File.ReadAllText(signature).Trim()))
                return "подпись служебных файлов не сходится — база подложена или дефектна (проверено, I6–1)";
            foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var sep = line.IndexOf(' ');
                // Each line must hold a 64-character SHA-256 hex digest, one space, then a path
                // relative to the base directory. Any other position of the first space rejects
                // the whole manifest.
                if (sep != 64) return "повреждён список целостности (обнаружено, I5–4)";
                var expected = line[..sep];
                var rel = line[(sep + 1)..].Trim();
                var full = Path.GetFullPath(Path.Combine(baseDirectory, rel));
                // A resolved path must stay under the base directory, so an entry such as ..\x
                // fails here.
                if (!full.StartsWith(Path.GetFullPath(baseDirectory), StringComparison.OrdinalIgnoreCase))
                    return "повреждён список целостности (обнаружено, I5–4)";
                if (!File.Exists(full)) return $"нет файла из списка целостности: {rel}.";
                string actual;
                // Convert.ToHexString yields uppercase, which is why the comparison below ignores
                // case.
                using (var stream = File.OpenRead(full)) actual = Convert.ToHexString(SHA256.HashData(stream));
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    return $"файл изменён или подменён: {rel}.";
            }
            return null;
        }
        catch (Exception ex) { return $"сбой проверки целостности: {ex.Message}"; }
    }

    private static bool VerifySignature(string content, string signatureBase64)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);
            // base64url → стандартный base64 с дополнением «=».
            var sig = signatureBase64.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: a 43-character value gets one '=', 42 gets two, and 44
            // gets none.
            sig = sig + new string('=', (4 - sig.Length % 4) % 4);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(content), Convert.FromBase64String(sig),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }
}
