namespace ChestnyZnakCli;

/// <summary>How labels are laid out in PDF files.</summary>
public enum PdfSaveMode
{
    /// <summary>All labels in one file.</summary>
    SingleFile,
    /// <summary>A folder for each product, one file in it.</summary>
    SeparateFolders,
    /// <summary>Folders and files by the chosen columns.</summary>
    FoldersAndFiles,
    /// <summary>A folder for each product, files in it by the chosen column.</summary>
    SeparateFilesAndCharacteristics,
}

public static class ChestnyZnakService
{
    /// <summary>Added to a name that stands for labels of several products.</summary>
    public const string MixedSuffix = " и др";
}

/// <summary>Folder and file names of a PDF save.</summary>
public static class PdfSavePlan
{
    private const string PdfExtension = ".pdf";
    private const string NoValue = "Без значения";
    private const int MaximumNameLength = 100;

    /// <summary>A product's name for files and folders: name, size and GTIN, blanks left out.</summary>
    public static string BaseName(string? name, string? size, string? gtin)
        => Clean(string.Join(" ", new[] { name, size, gtin }.Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part!.Trim())));

    /// <summary>The product's name when all items are of one product, else the first one's with the suffix.</summary>
    public static string SingleFileBaseName<T>(IReadOnlyList<T> items, Func<T, string> product, string mixedSuffix)
    {
        var names = items.Select(product).Distinct(StringComparer.Ordinal).ToList();
        if (names.Count == 0) return "Этикетки";
        return names.Count == 1 ? names[0] : Clean(names[0] + mixedSuffix);
    }

    /// <summary>
    /// The files to write, in the items' order of first appearance. One file holds the items that
    /// share a folder and a file value; without a file split the file is named after its folder,
    /// and with neither split all labels go to one file named "Этикетки" with the suffix. In the
    /// single-file mode the last argument is the file's base name.
    /// </summary>
    public static List<PdfSaveEntry<T>> Build<T>(IReadOnlyList<T> items, PdfSaveMode mode, Func<T, string>? folder, Func<T, string>? file, string nameOrSuffix)
    {
        if (items.Count == 0) return [];
        if (mode == PdfSaveMode.SingleFile)
            return [new PdfSaveEntry<T>("", Clean(nameOrSuffix) + PdfExtension, items)];
        // Names are compared ignoring case, as Windows does, so "Shoes" and "shoes" are one folder.
        return items
            .Select(item =>
            {
                var folderName = folder is null ? "" : Value(folder(item));
                var fileName = file is not null ? Value(file(item)) : folder is not null ? folderName : Clean("Этикетки" + nameOrSuffix);
                return (Item: item, Folder: folderName, File: fileName);
            })
            .GroupBy(entry => entry.Folder + "\\" + entry.File, StringComparer.OrdinalIgnoreCase)
            .Select(group => new PdfSaveEntry<T>(group.First().Folder, group.First().File + PdfExtension, group.Select(entry => entry.Item).ToList()))
            .ToList();
    }

    private static string Value(string? value) => string.IsNullOrWhiteSpace(value) ? NoValue : Clean(value);

    /// <summary>
    /// Characters Windows does not allow in names become underscores; trailing dots and spaces
    /// are dropped and the name is cut to 100 characters.
    /// </summary>
    private static string Clean(string value)
    {
        var invalid = "<>:\"/\\|?*";
        var text = new string(value.Select(c => c < 32 || invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        if (text.Length > MaximumNameLength) text = text[..MaximumNameLength];
        text = text.TrimEnd('.', ' ');
        return text.Length == 0 ? NoValue : text;
    }
}
