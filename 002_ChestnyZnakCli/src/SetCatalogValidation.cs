/*
 * Checks and summarizes results when building set components from marking codes. ShortError turns
 * exceptions into short user-facing text. ValidateCode checks one true-api code record against the
 * requested code, product group and package type. ValidateContents checks that a list of codes
 * matches a set composition, with the GTIN taken from each code's text.
 */
namespace ChestnyZnakCli;

public sealed record SetCatalogPart(string Gtin, string Name, int Quantity);

public static class SetCatalogValidation
{
    public static string ShortError(Exception error)
    {
        // Checks run in order: access denial first, then network or cancellation failures, and
        // otherwise the message itself if it is short and on one line.
        var text = error.Message;
        if (text.Contains("STAFF", StringComparison.Ordinal)
            || text.Contains("Доступ отклонен", StringComparison.OrdinalIgnoreCase))
            return "Доступ отклонен";
        if (error is HttpRequestException or TaskCanceledException)
            return "Не удалось завершить обращение к ГИС МТ. Повторите действие.";
        // Messages over 180 characters, or containing a line break, are replaced with a generic
        // retry message.
        return text.Length <= 180 && !text.Contains('\n') && !text.Contains('\r')
            ? text
            : "Действие не выполнено. Повторите попытку.";
    }

    public static void ValidateCode(CisInfoDetail info, string code, string group)
    {
        // The response is matched by comparing EaeuExport.Id of RequestedCis, falling back to Cis
        // and then to an empty string, against the code passed in.
        if (EaeuExport.Id(info.RequestedCis ?? info.Cis ?? "") != code) throw new InvalidOperationException("true-api ответил для другого КИ.");
        if (string.IsNullOrWhiteSpace(info.ProductGroup)) throw new InvalidOperationException("true-api не вернул группу веществ для комплектующего КИ.");
        if (!string.Equals(info.ProductGroup, group, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"Комплектующий КИ относится к группе «{ProductGroups.ToRu(info.ProductGroup!.ToLowerInvariant())}».");
        // GeneralPackageType is used when present, otherwise PackageType. Only the value SET, in
        // any letter case, passes.
        if (!string.Equals(info.GeneralPackageType ?? info.PackageType, "SET", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Комплектующий КИ не является упаковкой или набором.");
    }

    public static void ValidateContents(IEnumerable<string> codes, IReadOnlyList<SetCatalogPart> parts)
    {
        var ids = codes.Select(EaeuExport.Id).ToList();
        if (ids.Count != ids.Distinct(StringComparer.Ordinal).Count()) throw new InvalidOperationException("Список содержит повторяющиеся КИ.");
        // The GTIN key is the 14 characters after a leading "01". Codes that are shorter than 16
        // characters or lack that prefix are grouped under the empty key, which fails the next
        // check unless a part has an empty Gtin.
        var actual = ids.GroupBy(c => c.StartsWith("01", StringComparison.Ordinal) && c.Length >= 16 ? c.Substring(2, 14) : "").ToDictionary(g => g.Key, g => g.Count());
        if (actual.Keys.Any(g => !parts.Any(p => p.Gtin == g))) throw new InvalidOperationException("В файле есть КИ из другого состава.");
        foreach (var part in parts)
        {
            // A zero Quantity only requires the GTIN to be present at all. Otherwise the count
            // must match exactly: a part with Quantity 3 and two matching codes fails with "found
            // 2".
            if (part.Quantity == 0
                ? !actual.ContainsKey(part.Gtin)
                : actual.GetValueOrDefault(part.Gtin) != part.Quantity)
            {
                throw new InvalidOperationException(part.Quantity != 0
                    ? $"{part.Name}: {part.Gtin} требуется сверка {part.Quantity}, найдено {actual.GetValueOrDefault(part.Gtin)}."
                    : $"{part.Name}: {part.Gtin} отсутствует в файле.");
            }
        }
    }
}
