/*
 * Turns a list of marked units into planned aggregates (boxes or group packs), then serialises
 * those aggregates into JSON aggregation documents that stay within a count limit and a byte
 * limit. The planner dedupes units, groups them by GTIN, cuts each group into chunks and gives
 * each chunk a code, either a fresh box code or the next supplied group-pack code. Its planned
 * aggregates feed the document builder, which maps every code through a caller-supplied identify
 * function. It then packs the results into batches by code length and returns them in the order of
 * the first aggregate each batch holds.
 */
using System.Text.Json;

namespace ChestnyZnakCli;

public sealed record AggregationPlanResult(
    IReadOnlyList<PlannedAggregate> Aggregates,
    IReadOnlyList<string> Leftover,
    IReadOnlyList<string> Warnings,
    int MissingGroupCodes);

public static class AggregationPlanner
{
    /// <summary>
    /// Upper bound for any single aggregate's capacity, whether it comes from perAggregate, the
    /// capacities map or one-box-per-GTIN mode.
    /// </summary>
    public const int MaxPerAggregate = 10000;

    public static AggregationPlanResult Plan(
        IEnumerable<AggregateUnit> units,
        AggregateKind kind,
        int perAggregate,
        Func<string>? nextBoxCode,
        IEnumerable<string>? groupPackCodes,
        bool allowPartialLast = true,
        bool oneBoxPerGtin = false,
        bool mixedBox = false,
        IReadOnlyDictionary<string, int>? capacities = null)
    {
        if (perAggregate < 1 || perAggregate > MaxPerAggregate) throw new InvalidOperationException($"Ёмкость агрегата — 1..{MaxPerAggregate}.");
        if (kind == AggregateKind.Box && nextBoxCode is null) throw new InvalidOperationException("Не задан генератор кодов SSCC.");
        if (kind == AggregateKind.GroupPack && groupPackCodes is null) throw new InvalidOperationException("Не заданы коды ТГ.");
        var warnings = new List<string>();
        var unique = new List<AggregateUnit>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        int duplicates = 0;
        // Units with blank codes are dropped without being counted. For a repeated code, only the
        // first unit is kept, compared ordinally, and each later copy adds to the duplicate count.
        foreach (var unit in units)
        {
            if (string.IsNullOrWhiteSpace(unit.Code)) continue;
            if (ids.Add(unit.Code)) unique.Add(unit);
            else duplicates++;
        }
        if (duplicates > 0) warnings.Add($"Пропущено повторов кодов: {duplicates}.");
        if (unique.Count == 0) throw new InvalidOperationException("Нет единиц для агрегации.");
        // Mixed mode returns early with one box holding every unique unit, so GroupPack codes,
        // grouping and partial rules never apply. The GTIN is kept only if all units share it.
        if (mixedBox)
        {
            if (kind != AggregateKind.Box || unique.Count > MaxPerAggregate) throw new InvalidOperationException("Смешанный бокс поддерживает не более 10 000 единиц.");
            string first = unique[0].Gtin;
            return new AggregationPlanResult([new PlannedAggregate
            {
                Code = nextBoxCode!(),
                Gtin = unique.All(u => u.Gtin == first) ? first : "смешанный",
                Units = unique.Select(u => u.Code).ToList(),
            }], Array.Empty<string>(), warnings, 0);
        }
        // Group-pack codes are trimmed of blanks and deduplicated, and they keep their input
        // order. A code that matches any unit code aborts the whole plan.
        var availableTg = new Queue<string>();
        if (groupPackCodes is not null)
        {
            var distinct = new HashSet<string>(StringComparer.Ordinal);
            foreach (var code in groupPackCodes.Where(c => !string.IsNullOrWhiteSpace(c)))
            {
                if (ids.Contains(code)) throw new InvalidOperationException("Код ТГ уже используется как код единицы.");
                if (distinct.Add(code)) availableTg.Enqueue(code);
            }
        }
        var planned = new List<PlannedAggregate>();
        var leftover = new List<string>();
        int tgExhausted = 0;
        foreach (var group in unique.GroupBy(u => u.Gtin, StringComparer.Ordinal))
        {
            var list = group.Select(u => u.Code).ToList();
            // oneBoxPerGtin takes precedence, giving one box per GTIN sized to that group.
            // Otherwise a supplied capacities map must contain every GTIN, or the indexer throws.
            int size = oneBoxPerGtin && kind == AggregateKind.Box
                ? list.Count
                : capacities is null ? perAggregate : capacities[group.Key];
            if (size is < 1 or > MaxPerAggregate) throw new InvalidOperationException($"Ёмкость ТУ {group.Key} вне диапазона 1..{MaxPerAggregate}.");
            // Example: 25 units of one GTIN with size 10 gives chunks of 10, 10 and 5. For boxes
            // with allowPartialLast, that makes three boxes with the last marked Partial. For
            // group packs, it makes two aggregates and leaves 5 codes over.
            for (int offset = 0; offset < list.Count; offset += size)
            {
                var chunk = list.Skip(offset).Take(size).ToList();
                bool partial = chunk.Count < size;
                if (partial && (kind == AggregateKind.GroupPack || !allowPartialLast))
                {
                    leftover.AddRange(chunk);
                    continue;
                }
                string code;
                if (kind == AggregateKind.Box) code = nextBoxCode!();
                else if (availableTg.Count > 0) code = availableTg.Dequeue();
                else { tgExhausted++; leftover.AddRange(chunk); continue; }
                planned.Add(new PlannedAggregate { Code = code, Gtin = group.Key, Units = chunk, Partial = partial });
            }
        }
        // Only one leftover warning is added. The code-shortage wording wins for group packs
        // whenever any chunk lacked a code, even if partial chunks also went to leftover.
        if (leftover.Count > 0)
            warnings.Add(kind == AggregateKind.GroupPack && tgExhausted > 0
                ? $"Кодов ТГ не хватило для {tgExhausted} агрегатов; оставлены на производстве: {leftover.Count}."
                : $"Не агрегированы: {leftover.Count} ед." + (kind == AggregateKind.GroupPack ? " Полная ТГ не собралась." : " Последний короб неполный."));
        int partialCount = planned.Count(a => a.Partial);
        if (partialCount > 0 && capacities is not null) warnings.Add($"Неполных агрегатов ТУ: {partialCount}.");
        else if (partialCount > 0) warnings.Add($"Неполных агрегатов ТУ: {partialCount} (полный объём {perAggregate}).");
        // Unused group-pack codes left in the queue are reported, not returned.
        if (availableTg.Count > 0) warnings.Add($"Коды ТГ избыточны: неиспользованы {availableTg.Count}.");
        return new AggregationPlanResult(planned, leftover, warnings, tgExhausted);
    }
}

public sealed record AggregationBatch(IReadOnlyList<int> AggregateIndexes, byte[] Json);

public static class AggregationDocument
{
    /// <summary>
    /// Each batch is cut off at 1000 aggregates or when its estimated serialised size would pass
    /// MaxDocumentBytes, whichever comes first.
    /// </summary>
    public const int MaxAggregatesPerDocument = 1000;
    public const long MaxDocumentBytes = 8_000_000;

    public static List<AggregationBatch> Build(string inn, IReadOnlyList<PlannedAggregate> aggregates, Func<string, string> identify)
    {
        if (string.IsNullOrWhiteSpace(inn)) throw new InvalidOperationException("Не задан ИНН.");
        if (aggregates.Count == 0) throw new InvalidOperationException("Нет агрегатов для документа.");
        var packages = new List<(int Index, string Code, List<string> Units, long Bytes)>();
        var allUnits = new HashSet<string>(StringComparer.Ordinal);
        var allPackages = new HashSet<string>(StringComparer.Ordinal);
        for (int index = 0; index < aggregates.Count; index++)
        {
            var aggregate = aggregates[index];
            // identify is applied to both box codes and unit codes. Its output is what is
            // validated, checked for duplicates across the whole call, and written to the JSON.
            var package = identify(aggregate.Code);
            if (package.Length is < 18 or > 74) throw new InvalidOperationException($"Агрегат #{index + 1}: код упаковки длиной {package.Length} вне 18..74.");
            if (!allPackages.Add(package)) throw new InvalidOperationException($"Повтор кода упаковки: {package}.");
            if (aggregate.Units.Count == 0) throw new InvalidOperationException($"Агрегат #{index + 1} без единиц.");
            var units = new List<string>();
            foreach (var unitCode in aggregate.Units)
            {
                var unit = identify(unitCode);
                if (unit.Length == 0) throw new InvalidOperationException($"Агрегат #{index + 1}: пустой код единицы.");
                if (!allUnits.Add(unit)) throw new InvalidOperationException($"Повтор кода единицы: {unit}.");
                units.Add(unit);
            }
            // Each package's size is measured once as its serialised JSON object so batching can
            // add sizes without re-serialising.
            long bytes = JsonSerializer.SerializeToUtf8Bytes(new { unitSerialNumber = package, usesCode = "204", aggregationUnits = units }).Length;
            packages.Add((index, package, units, bytes));
        }
        // This check runs after all packages are collected, so a box code is compared against unit
        // codes from every aggregate, not just its own.
        if (packages.Any(p => allUnits.Contains(p.Code))) throw new InvalidOperationException("Код коробки совпадает с кодом единицы.");
        var batches = new List<AggregationBatch>();
        // Packages are batched separately per code length, so no document mixes lengths. Within a
        // length, input order is kept.
        foreach (var group in packages.GroupBy(p => p.Code.Length).OrderBy(g => g.Key))
        {
            var current = new List<(int Index, string Code, List<string> Units, long Bytes)>();
            long headerBytes = JsonSerializer.SerializeToUtf8Bytes(new { aggregationUnits = Array.Empty<object>(), sntin = inn }).Length;
            long size = headerBytes;
            foreach (var item in group)
            {
                // The header size plus one package is the smallest possible document. If that
                // already exceeds the limit, no split can help, so the build throws.
                if (headerBytes + item.Bytes > MaxDocumentBytes) throw new InvalidOperationException("Один агрегат превышает лимит размера документа.");
                // The extra byte accounts for the comma between array elements. A non-empty batch
                // is flushed before adding an item that would overflow. Example: 1500 same-length
                // packages yield batches of 1000 and 500.
                if (current.Count >= MaxAggregatesPerDocument || current.Count > 0 && size + item.Bytes + 1 > MaxDocumentBytes)
                {
                    FlushBatch();
                }
                size += item.Bytes + (current.Count > 0 ? 1 : 0);
                current.Add(item);
            }
            FlushBatch();
            // The local function captures current and size, replaces them after serialising, and
            // returns without effect on an empty batch. This lets the final call after the loop be
            // made unconditionally.
            void FlushBatch()
            {
                if (current.Count == 0) return;
                var document = new Dictionary<string, object?>
                {
                    ["sntin"] = inn,
                    ["aggregationUnitsList"] = current.Select(c => new Dictionary<string, object?>
                    {
                        ["unitSerialNumber"] = c.Code,
                        ["usesCode"] = "204",
                        ["aggregationUnits"] = c.Units,
                    }).ToList(),
                };
                batches.Add(new AggregationBatch(current.Select(c => c.Index).ToList(), JsonSerializer.SerializeToUtf8Bytes(document)));
                current = new List<(int Index, string Code, List<string> Units, long Bytes)>();
                size = headerBytes;
            }
        }
        // Batches are reordered by their first aggregate index so output follows the input order
        // rather than the code-length grouping. Every batch is non-empty, so index 0 exists.
        return batches.OrderBy(b => b.AggregateIndexes[0]).ToList();
    }
}
