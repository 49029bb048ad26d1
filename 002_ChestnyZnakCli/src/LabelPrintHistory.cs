namespace ChestnyZnakCli;

/// <summary>
/// Codes whose labels were printed or saved to PDF, kept in the label folder one code a line, so
/// a repeated print can be asked about. A code counts by its identification part (GTIN and
/// serial), so the same code with or without its crypto tail is one code.
/// </summary>
public static class LabelPrintHistory
{
    private static readonly object Gate = new();
    private static HashSet<string>? _printed;

    private static string HistoryPath => Path.Combine(LabelLayoutStore.ProfileDirectory, "printed.txt");

    private static string Key(string code) => MarkingCodeStructure.Split(code.CodeComparisonForm()).Id;

    /// <summary>Read once and kept; callers hold <see cref="Gate"/>.</summary>
    private static HashSet<string> Printed() => _printed ??= File.Exists(HistoryPath)
        ? File.ReadLines(HistoryPath).Where(line => line.Length > 0).ToHashSet(StringComparer.Ordinal)
        : new HashSet<string>(StringComparer.Ordinal);

    public static int CountPreviouslyPrinted(IEnumerable<LabelCodeItem> items) => CountPrintedCodes(items.Select(item => item.Code));

    /// <summary>How many of the distinct codes were printed before.</summary>
    public static int CountPrintedCodes(IEnumerable<string> codes)
    {
        var keys = codes.Where(code => !string.IsNullOrWhiteSpace(code)).Select(Key).Distinct(StringComparer.Ordinal).ToList();
        lock (Gate)
        {
            var printed = Printed();
            return keys.Count(printed.Contains);
        }
    }

    /// <summary>Adds the items' codes; safe to call from several threads.</summary>
    public static void Record(IEnumerable<LabelCodeItem> items)
    {
        var keys = items.Select(item => item.Code).Where(code => !string.IsNullOrWhiteSpace(code)).Select(Key).ToList();
        lock (Gate)
        {
            var printed = Printed();
            var added = keys.Where(printed.Add).ToList();
            if (added.Count == 0) return;
            Directory.CreateDirectory(LabelLayoutStore.ProfileDirectory);
            File.AppendAllLines(HistoryPath, added);
        }
    }
}
