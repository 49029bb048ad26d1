using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ChestnyZnakCli;

/// <summary>История выпусков с этого компьютера: какой код заказа СУЗ какой
/// части выпуска соответствует. Записи хранятся в папке, зависящей от области
/// (scope); каждый выпуск — отдельный файл, названный по коду заказа.</summary>
internal static class SuzOrderGroups
{
    private static string DirectoryFor(string scope)
    {
        // The scope is hashed into a fixed-length hex folder name, so any scope text, including
        // characters not allowed in paths, maps to a valid directory.
        var dir = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope)));
        return AppDataPaths.Combine(["SuzSubmissions", dir]);
    }

    /// <summary>Запоминает выпуск. Код заказа должен быть GUID — он становится
    /// именем файла записи.</summary>
    public static void Save(string scope, string orderId, SuzOrderPart part)
    {
        var dir = DirectoryFor(scope);
        Directory.CreateDirectory(dir);
        // Guid.Parse throws on anything that is not a GUID, so no file is written for such a code;
        // the "D" form gives one file name per order whatever the input's case or braces.
        var file = Path.Combine(dir, Guid.Parse(orderId).ToString("D") + ".json");
        // The record is written to a temporary file first and then moved over the target, so a
        // reader never sees a half-written record.
        var temp = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(part));
            File.Move(temp, file, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file no longer exists and File.Delete does nothing;
            // after a failure it removes the leftover.
            File.Delete(temp);
        }
    }

    /// <summary>Все записи под областью: код заказа СУЗ → запись.</summary>
    public static Dictionary<string, SuzOrderPart> Load(string scope)
    {
        // Keys ignore case, matching order codes that differ only in letter case.
        var result = new Dictionary<string, SuzOrderPart>(StringComparer.OrdinalIgnoreCase);
        var dir = DirectoryFor(scope);
        if (!Directory.Exists(dir))
        {
            return result;
        }
        foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
        {
            // Only files named as a "D"-form GUID are read; temporary and foreign files are
            // skipped.
            if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "D", out var id))
            {
                continue;
            }
            try
            {
                var part = JsonSerializer.Deserialize<SuzOrderPart>(File.ReadAllText(file));
                var submission = part?.Submission;
                // Only split releases are kept: more than one part, a positive code count and a
                // part number from 1 to PartCount. Other records are silently ignored.
                if (submission is { PartCount: > 1, CodeCount: > 0 } && part!.Number >= 1 && part.Number <= submission.PartCount)
                {
                    result[id.ToString("D")] = part;
                }
            }
            catch (JsonException)
            {
                // Повреждённая запись выпуска пропускается.
            }
        }
        return result;
    }
}

/// <summary>Свойства выпуска, общие для всех его частей: код пула, когда создан,
/// на сколько частей разбит и сколько кодов выпущено.</summary>
public sealed record SuzSubmission(string Id, DateTime Created, int PartCount, long CodeCount);
