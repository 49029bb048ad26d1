namespace ChestnyZnakCli;

/// <summary>
/// The remarking document's rules: the reasons (document types 08–14) a product group may give,
/// the rows that need the code they replace, and the state a new code must be in.
/// </summary>
internal static class RemarkRequirements
{
    // Reasons 09 and 10 (secondary, tertiary and large packaging): fish and seafood, poultry
    // products, birds.
    private static readonly HashSet<string> PackagingGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        ProductGroups.Fish, ProductGroups.Poultry, ProductGroups.Birds
    };

    // Reason 11 (consumer packaging): the groups of the reason's text that have a code here.
    private static readonly HashSet<string> ConsumerPackageGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        ProductGroups.Fish, Gr.Shoes, "beer", Gr.Milk, Gr.Cigarettes, Gr.Pharmaceuticals, Gr.WaterProcessing,
        ProductGroups.PhotoGoods, Gr.Chemicals, ProductGroups.Fur, Gr.Wheelchairs, Gr.Antiseptics, Gr.Bicycles,
        Gr.Tires, ProductGroups.Lp
    };

    // Reason 13 (sheet polymer labels).
    private static readonly HashSet<string> LabelGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        Gr.Cigarettes, Gr.WaterProcessing, Gr.Antiseptics, Gr.Wheelchairs
    };

    // Reason 14 (the batch set's package).
    private static readonly HashSet<string> BatchSetGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        Gr.Bicycles, Gr.Pharmaceuticals
    };

    /// <summary>
    /// Whether the group may give the reason, as the reasons' texts say: 08 for every group but
    /// those numbered 31 and 16, 12 for every group, the others for the groups they name.
    /// </summary>
    public static bool AllowsReason(string productGroup, string reasonCode) => reasonCode switch
    {
        "08" => ProductGroups.ToId(productGroup) is not (31 or 16),
        "09" or "10" => PackagingGroups.Contains(productGroup),
        "11" => ConsumerPackageGroups.Contains(productGroup),
        "12" => true,
        "13" => LabelGroups.Contains(productGroup),
        "14" => BatchSetGroups.Contains(productGroup),
        _ => false
    };

    /// <summary>
    /// A row needs the code it replaces for repackaging (reason 09), for natural fur (its old
    /// codes go over to the new ones) and when the new code marks a package rather than a unit.
    /// </summary>
    public static bool RequiresOldCode(string productGroup, string reasonCode, string? newPackageType) =>
        reasonCode == "09"
        || string.Equals(productGroup, ProductGroups.Fur, StringComparison.OrdinalIgnoreCase)
        || newPackageType is { Length: > 0 } && newPackageType != ApiDictionaries.PackageUnit;

    /// <summary>
    /// Null when the new code can mark the goods: it is issued or applied and not yet in
    /// circulation. A code the service did not find (null) is a problem too.
    /// </summary>
    public static string? NewCodeProblem(CisInfoDetail? newCode) => newCode?.Status switch
    {
        _ when newCode is null => "новый код не найден в ГИС МТ",
        ApiDictionaries.StatusEmitted or ApiDictionaries.StatusApplied or ApiDictionaries.StatusNotYetEmitted
            or ApiDictionaries.StatusAppliedPaid => null,
        null or "" => "статус нового кода неизвестен",
        var status => "новый код уже использован: " + CisStatuses.ToRu(status)
    };
}

/// <summary>The message that stops sending while the code check has remarks.</summary>
internal static class RemarkValidationMessages
{
    // Remarks shown at most; the rest are only counted.
    private const int MaximumLines = 20;

    public static string Build(List<string> lines)
    {
        if (lines.Count == 0)
            return "Коды не прошли предварительную проверку: нажмите «Проверить коды» и исправьте замечания.";
        var text = "Документ не создан: исправьте замечания проверки кодов." + Environment.NewLine
                   + string.Join(Environment.NewLine, lines.Take(MaximumLines));
        return lines.Count > MaximumLines ? text + Environment.NewLine + $"…и ещё замечаний: {lines.Count - MaximumLines}" : text;
    }
}
