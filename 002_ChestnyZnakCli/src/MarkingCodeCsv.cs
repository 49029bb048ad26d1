namespace ChestnyZnakCli;

/// <summary>Reading pasted or saved lists of marking codes, one code (or CSV row) a line.</summary>
public static class MarkingCodeCsv
{
    /// <summary>
    /// Splits the text into lines at CR LF, LF or CR and drops the blank ones; the lines keep
    /// their text otherwise, since a code carries GS characters and the cells are read later.
    /// </summary>
    public static string[] SplitLines(string text) =>
        text.Split(["\r\n", "\n", "\r"], StringSplitOptions.None)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToArray();
}
