namespace ChestnyZnakCli;

/// <summary>
/// What an aggregate is: a box with a generated SSCC (KITU), or a group pack whose code is a
/// scanned code of the pack's GTIN. Stored by value in the aggregation drafts.
/// </summary>
public enum AggregateKind
{
    Box,
    GroupPack
}

/// <summary>One scanned unit offered to the planner: its code and the GTIN parsed from it.</summary>
public sealed record AggregateUnit(string Code, string Gtin);

/// <summary>
/// One planned aggregate of a draft: the package code, the GTIN of its units ("" or "смешанный"
/// for a mixed box) and the unit codes it holds. Partial marks a box that holds fewer units than
/// its capacity.
/// </summary>
public sealed class PlannedAggregate
{
    public string Code { get; set; } = "";
    public string Gtin { get; set; } = "";
    public List<string> Units { get; set; } = [];
    public bool Partial { get; set; }
}

/// <summary>
/// Outcome of the checks before an aggregation document is sent: problems block sending, warnings
/// only ask for confirmation.
/// </summary>
public sealed record AggregationCheckResult(IReadOnlyList<string> Problems, IReadOnlyList<string> Warnings)
{
    public bool CanSend => Problems.Count == 0;
}

/// <summary>
/// Checks the cises/info answers for the units of a plan (and for a group pack plan, the pack
/// codes) against what an aggregation document needs: every code known to True API, owned by the
/// participant, of the window's product group, applied but not withdrawn, and not packed yet.
/// </summary>
public static class AggregationChecks
{
    public static AggregationCheckResult Evaluate(AggregateKind kind, List<CisInfoEntry> units,
        List<CisInfoEntry>? packs, string inn, string group)
    {
        var problems = new List<string>();
        var warnings = new List<string>();
        CheckCodes(units, "Кодов товара", inn, group, problems);
        // A unit still EMITTED has not been applied to the product (no utilisation report yet), so
        // it cannot be put into a package.
        var emitted = Known(units).Count(info => info.Status == ApiDictionaries.StatusEmitted);
        if (emitted > 0)
            problems.Add($"Кодов товара без нанесения (статус «{CisStatuses.ToRu(ApiDictionaries.StatusEmitted)}»): {emitted}. Сначала передайте отчёт о нанесении.");
        // Units in different statuses can be aggregated, but the introduction step then cannot
        // confirm one common status.
        var statuses = Known(units).Select(info => info.Status ?? "").Distinct().ToList();
        if (statuses.Count > 1)
            warnings.Add("Коды товара в разных статусах: " + string.Join(", ", statuses.Select(s => CisStatuses.ToRu(s))) + ".");
        if (kind == AggregateKind.GroupPack && packs is not null)
        {
            CheckCodes(packs, "Кодов упаковок", inn, group, problems);
            // A pack code that already holds codes was aggregated before.
            var filled = Known(packs).Count(info => info.Child is { Count: > 0 });
            if (filled > 0) problems.Add($"Кодов упаковок, в которые уже вложены коды: {filled}.");
        }
        return new AggregationCheckResult(problems, warnings);
    }

    private static IEnumerable<CisInfoDetail> Known(List<CisInfoEntry> entries) =>
        entries.Where(e => e.CisInfo is not null && string.IsNullOrWhiteSpace(e.ErrorMessage)).Select(e => e.CisInfo!);

    private static void CheckCodes(List<CisInfoEntry> entries, string what, string inn, string group, List<string> problems)
    {
        var failed = entries.Where(e => e.CisInfo is null || !string.IsNullOrWhiteSpace(e.ErrorMessage)).ToList();
        if (failed.Count > 0)
            problems.Add($"{what} не найдено в «Честном знаке» или не проверено: {failed.Count}"
                + (failed.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.ErrorMessage))?.ErrorMessage is { } error ? $" ({error.Trim()})." : "."));
        var known = Known(entries).ToList();
        var foreign = known.Count(info => !string.Equals((info.OwnerInn ?? "").Trim(), inn.Trim(), StringComparison.Ordinal));
        if (foreign > 0) problems.Add($"{what} другого владельца (не ИНН {inn.Trim()}): {foreign}.");
        var otherGroup = known.Count(info => !string.IsNullOrWhiteSpace(info.ProductGroup)
            && !string.Equals(info.ProductGroup.Trim(), group, StringComparison.OrdinalIgnoreCase));
        if (otherGroup > 0) problems.Add($"{what} другой товарной группы (не «{ProductGroups.ToRu(group)}»): {otherGroup}.");
        var withdrawn = known.Count(info => info.Status == RawStatuses.Retired || info.MarkWithdraw == true);
        if (withdrawn > 0) problems.Add($"{what}, выведенных из оборота: {withdrawn}.");
        var packed = known.Count(info => !string.IsNullOrWhiteSpace(info.Parent));
        if (packed > 0) problems.Add($"{what}, уже вложенных в другую упаковку: {packed}.");
    }
}
