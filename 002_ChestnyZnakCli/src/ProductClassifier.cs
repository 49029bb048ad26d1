using System.Text.RegularExpressions;

namespace ChestnyZnakCli;

/// <summary>
/// Справочник кодов ТН ВЭД товарной группы (с наименованиями, ключевыми словами и ОКПД2) и поиск
/// по нему.
/// </summary>
public static class ProductClassifier
{
    private static readonly Dictionary<string, IReadOnlyList<ProductClassifierItem>> Loaded = new(StringComparer.Ordinal);

    /// <summary>
    /// The group's codes from its table embedded in the assembly (the profile's TnvedDataFile):
    /// one code a line, tab-separated as code, name, comma-separated keywords and, optionally,
    /// the OKPD2 code. A group without a table has an empty list. Each table is read once.
    /// </summary>
    public static IReadOnlyList<ProductClassifierItem> ForGroup(string group)
    {
        var file = NationalCatalogProductGroupProfile.For(group).TnvedDataFile;
        lock (Loaded)
        {
            if (!Loaded.TryGetValue(file, out var items))
                Loaded[file] = items = Read(file);
            return items;
        }
    }

    private static List<ProductClassifierItem> Read(string file)
    {
        using var stream = typeof(ProductClassifier).Assembly.GetManifestResourceStream(file);
        if (stream is null) return [];
        using var reader = new StreamReader(stream);
        var items = new List<ProductClassifierItem>();
        while (reader.ReadLine() is { } line)
        {
            var parts = line.Split('\t');
            if (parts.Length < 2 || parts[0].Trim().Length == 0) continue;
            var keywords = parts.Length > 2
                ? parts[2].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                : [];
            var okpd = parts.Length > 3 && parts[3].Trim().Length > 0 ? parts[3].Trim() : null;
            items.Add(new ProductClassifierItem(parts[0].Trim(), parts[1].Trim(), keywords, okpd));
        }
        return items;
    }

    /// <summary>
    /// Items matching every word of the query in their code, name or keywords (ignoring case),
    /// at most max of them. Codes that begin with the query's first number come first; an empty
    /// query gives the first max items.
    /// </summary>
    public static List<ProductClassifierItem> Search(IReadOnlyList<ProductClassifierItem> items, string query, int max)
    {
        var words = SearchWords(query);
        if (words.Count == 0) return items.Take(max).ToList();
        var leadingNumber = words.FirstOrDefault(word => word.All(char.IsAsciiDigit));
        return items
            .Where(item => words.All(word => item.Code.Contains(word, StringComparison.OrdinalIgnoreCase)
                || item.Name.Contains(word, StringComparison.OrdinalIgnoreCase)
                || item.Keywords.Any(keyword => keyword.Contains(word, StringComparison.OrdinalIgnoreCase))))
            .OrderByDescending(item => leadingNumber is not null && item.Code.StartsWith(leadingNumber, StringComparison.Ordinal))
            .Take(max)
            .ToList();
    }

    /// <summary>The words of a query: split at spaces and punctuation, lower-cased, without repeats.</summary>
    public static IReadOnlyList<string> SearchWords(string query) => Regex
        .Split(query ?? "", @"[\s,;:.()\[\]/\\«»""'—–-]+")
        .Where(word => word.Length > 0)
        .Select(word => word.ToLowerInvariant())
        .Distinct(StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// The code at the start of a list entry ("6403990000 — Обувь" or an OKPD2 code with dots);
    /// text that does not start with a code is returned trimmed.
    /// </summary>
    public static string ExtractCode(string text)
    {
        var match = LeadingCode.Match(text ?? "");
        return match.Success ? match.Groups[1].Value.TrimEnd('.') : (text ?? "").Trim();
    }

    private static readonly Regex LeadingCode = new(@"^\s*(\d[\d.]*)(?:\s|$)", RegexOptions.CultureInvariant);
}
