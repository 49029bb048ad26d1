/*
 * Distributes incoming marking codes over set targets and computes component demand and shortage.
 * Assign fills each target up to its part quantities, skipping codes already reserved or existing.
 * Required totals the needed quantity per GTIN across sets, and Missing subtracts what is
 * available. The comment helpers tag and find component orders by workflow id.
 */
namespace ChestnyZnakCli;

public sealed record SetCodeTarget(string Id, IReadOnlyList<SetCatalogPart> Parts, IReadOnlyList<string> Existing);

public static class SetCodeDistribution
{
    public static Dictionary<string, List<string>> Assign(IReadOnlyList<SetCodeTarget> targets, IEnumerable<string> incoming, IEnumerable<string> reserved)
    {
        // Seeded with reserved and existing ids, then extended as codes are assigned. Duplicate
        // incoming codes and already-used codes are therefore skipped.
        var found = new HashSet<string>(reserved.Concat(targets.SelectMany(t => t.Existing)).Select(EaeuExport.Id), StringComparer.Ordinal);
        // ToDictionary throws if two targets share an Id.
        var result = targets.ToDictionary(t => t.Id, _ => new List<string>());
        foreach (var code in incoming)
        {
            var id = EaeuExport.Id(code);
            if (found.Contains(id)) continue;
            var gtin = MarkingCodeStructure.Parse(code).Gtin;
            // Takes the first target whose matching part still has fewer codes than its Quantity,
            // counting existing plus already assigned codes. With Quantity 2 and one existing
            // code, one incoming code is accepted and the next goes to a later target. If no
            // target has room, the code is dropped.
            var target = targets.FirstOrDefault(t => t.Parts.Any(p => p.Gtin == gtin && p.Quantity > t.Existing.Concat(result[t.Id]).Count(c => MarkingCodeStructure.Parse(c).Gtin == gtin)));
            if (target is not null) { result[target.Id].Add(code); found.Add(id); }
        }
        return result;
    }
}

public static class SetCompositionCalculator
{
    public static string ComponentOrderComment(string workflowId) => $"Ручная пометка: {workflowId}";

    public static IReadOnlyList<string> ExistingComponentOrderIds(IReadOnlyDictionary<string, string> comments, string workflowId)
    {
        var expected = ComponentOrderComment(workflowId);
        // Keeps keys whose comment equals the tag exactly. Blank keys are removed, and the rest
        // are deduplicated and sorted ordinally so the result is stable.
        return comments.Where(x => string.Equals(x.Value, expected, StringComparison.Ordinal)).Select(x => x.Key).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList();
    }

    public static Dictionary<string, int> Required(IEnumerable<(int Count, IEnumerable<(string Gtin, int Quantity)> Components)> sets)
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var set in sets)
        {
            if (set.Count < 0) throw new ArgumentOutOfRangeException(nameof(sets), "Количество наборов не может быть отрицательным.");
            foreach (var component in set.Components)
            {
                if (component.Quantity < 0) throw new ArgumentOutOfRangeException(nameof(sets), "Количество компонента не может быть отрицательным.");
                // Entries with a blank GTIN or a zero count or quantity are skipped. Totals
                // accumulate per GTIN, so 2 sets of 3 plus 1 set of 1 gives 7, and overflow throws
                // OverflowException.
                if (!string.IsNullOrWhiteSpace(component.Gtin) && component.Quantity != 0 && set.Count != 0) result[component.Gtin] = checked(result.GetValueOrDefault(component.Gtin) + (set.Count * component.Quantity));
            }
        }
        return result;
    }

    public static Dictionary<string, int> Missing(IReadOnlyDictionary<string, int> required, Func<string, int> available)
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (gtin, needed) in required)
        {
            // Negative availability counts as zero. With 7 needed and 5 available the shortage is
            // 2, and GTINs with no shortage are omitted.
            var shortage = needed - Math.Max(0, available(gtin));
            if (shortage > 0) result[gtin] = shortage;
        }
        return result;
    }
}
