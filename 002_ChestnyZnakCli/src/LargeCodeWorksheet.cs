using System.Globalization;
using System.IO.Compression;
using System.Xml;

namespace ChestnyZnakCli;
internal static class LargeCodeWorksheet
{
    private const string RelationshipsNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// Reads the first worksheet of a workbook too large for ClosedXML as a stream, as
    /// ExcelHelper's readers read a small one. By default it gives the marking codes: the column
    /// headed "Код маркировки" in the first used row (that row skipped), else column 1, with an INPUT
    /// column's part appended; values without a digit are dropped and AI parentheses stripped. With
    /// <paramref name="expandComposition"/> every filled cell of the first 50 columns is given
    /// instead. The codes are in sheet order, repeats included. An export's edit buffer (row 1's
    /// headers, keyed by the marking code) goes to <paramref name="editedExportLoaded"/> when it has
    /// one.
    /// </summary>
    public static List<string> Read(string path, CancellationToken cancellationToken = default,
        Action<Dictionary<string, Dictionary<string, string>>>? editedExportLoaded = null, bool expandComposition = false)
    {
        using var archive = ZipFile.OpenRead(path);
        var sheet = FirstSheet(archive) ?? throw new InvalidOperationException("The workbook has no worksheet.");
        var sharedStrings = ReadSharedStrings(archive, cancellationToken);
        var dateStyles = ReadDateStyles(archive);
        var values = new List<string>();

        int? headerRow = null, codeColumn = null, inputColumn = null;
        Dictionary<int, string>? bufferHeaders = null;
        int bufferCodeColumn = 0, bufferInputColumn = 0;
        var buffer = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        foreach (var (rowNumber, cells) in ReadRows(sheet, sharedStrings, dateStyles, cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (expandComposition)
            {
                foreach (var (column, cell) in cells.OrderBy(x => x.Key))
                    if (column <= 50 && cell.Text.Trim() is { Length: > 0 } text)
                        values.Add(text);
                continue;
            }

            if (editedExportLoaded != null)
                AddToEditBuffer(rowNumber, cells);

            // The first used row is the header candidate, as ExcelHelper's small-workbook reader
            // takes it.
            if (headerRow == null)
            {
                if (cells.Values.All(cell => cell.Text.Length == 0)) continue;
                headerRow = rowNumber;
                var ordered = cells.Where(x => x.Value.Text.Length > 0).OrderBy(x => x.Key).ToList();
                codeColumn = ordered.FirstOrDefault(x => x.Value.Text.Contains(ExcelHelper.CodeColumnHeader, StringComparison.OrdinalIgnoreCase)).Key is var code and > 0 ? code : null;
                inputColumn = ordered.FirstOrDefault(x => x.Value.Text.Trim() == "INPUT").Key is var input and > 0 ? input : null;
                if (codeColumn == null && HasResultsMarker(archive))
                    throw new InvalidOperationException("Cannot recognise the marking-code column in this file.");
                if (codeColumn != null) continue;
            }

            var raw = cells.TryGetValue(codeColumn ?? 1, out var codeCell) ? codeCell.Text : "";
            if (inputColumn != null && raw.Length > 0 && cells.TryGetValue(inputColumn.Value, out var inputCell))
                raw += inputCell.Text;
            var value = CodeTextNormalizer.StripAiParentheses(raw.Trim([' ', '\t', '\r', '\n']));
            if (value.Length > 0 && value.Any(char.IsDigit)) values.Add(value);
        }

        if (editedExportLoaded != null && bufferCodeColumn != 0)
            try { editedExportLoaded(buffer); }
            catch (OperationCanceledException) { throw; }
            catch { /* the buffer is best-effort */ }
        return values;

        // The edit buffer as ExcelHelper.ReadEditedExport builds it: headers from row 1 ("No"
        // left out), the row's code under "Код маркировки" (+ INPUT), the other columns' trimmed text,
        // the three date columns' dates as yyyy-MM-dd; a repeated code keeps its last row.
        void AddToEditBuffer(int rowNumber, Dictionary<int, Cell> cells)
        {
            if (rowNumber == 1)
            {
                bufferHeaders = cells.Select(x => (x.Key, Header: x.Value.Text.Trim()))
                    .Where(x => x.Header.Length > 0 && x.Header != "No")
                    .ToDictionary(x => x.Key, x => x.Header);
                bufferCodeColumn = bufferHeaders.FirstOrDefault(x => x.Value == ExcelHelper.CodeColumnHeader).Key;
                bufferInputColumn = bufferHeaders.FirstOrDefault(x => x.Value == "INPUT").Key;
                return;
            }
            if (bufferHeaders == null || bufferCodeColumn == 0) return;
            var code = ExcelHelper.CodeKey(cells.TryGetValue(bufferCodeColumn, out var codeCell) ? codeCell.Text : "");
            if (code.Length == 0) return;
            if (bufferInputColumn != 0)
                code += ExcelHelper.CodeKey(cells.TryGetValue(bufferInputColumn, out var inputCell) ? inputCell.Text : "");
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (column, header) in bufferHeaders)
            {
                if (column == bufferCodeColumn) continue;
                cells.TryGetValue(column, out var cell);
                fields[header] = header is "Production date" or "Expiration date" or "Emission date" && cell.IsDate
                    && double.TryParse(cell.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial)
                    ? DateTime.FromOADate(serial).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : (cell.Text ?? "").Trim();
            }
            buffer[code] = fields;
        }
    }

    /// <summary>A cell's text (a shared string resolved) and whether its style shows a date.</summary>
    private readonly record struct Cell(string Text, bool IsDate);

    /// <summary>The sheet's rows in order, each as its cells by column number (1 for A).</summary>
    private static IEnumerable<(int Row, Dictionary<int, Cell> Cells)> ReadRows(ZipArchiveEntry sheet, List<string> sharedStrings,
        List<bool> dateStyles, CancellationToken cancellationToken)
    {
        using var stream = sheet.Open();
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, IgnoreComments = true });
        var rowNumber = 0;
        Dictionary<int, Cell>? cells = null;
        var column = 0;
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element) continue;
            if (reader.LocalName == "row")
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (cells != null) yield return (rowNumber, cells);
                rowNumber = int.TryParse(reader.GetAttribute("r"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) ? r : rowNumber + 1;
                cells = [];
                column = 0;
            }
            else if (reader.LocalName == "c" && cells != null)
            {
                column = ColumnNumber(reader.GetAttribute("r")) ?? column + 1;
                var type = reader.GetAttribute("t");
                var isDate = int.TryParse(reader.GetAttribute("s"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var style)
                    && style < dateStyles.Count && dateStyles[style];
                string? value = null;
                if (!reader.IsEmptyElement)
                {
                    var depth = reader.Depth;
                    while (reader.Read() && reader.Depth > depth)
                    {
                        if (reader.NodeType != XmlNodeType.Element) continue;
                        if (reader.LocalName == "v") value = reader.ReadString();
                        else if (reader.LocalName == "is") value = ReadText(reader);
                    }
                }
                if (value == null) continue;
                if (type == "s")
                    value = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
                        && index >= 0 && index < sharedStrings.Count ? sharedStrings[index] : "";
                cells[column] = new Cell(value, isDate && type is null or "n");
            }
        }
        if (cells != null) yield return (rowNumber, cells);
    }

    /// <summary>"AB12" → 28; null when the reference has no column letters.</summary>
    private static int? ColumnNumber(string? reference)
    {
        if (string.IsNullOrEmpty(reference)) return null;
        var number = 0;
        foreach (var c in reference)
        {
            if (c is >= 'A' and <= 'Z') number = number * 26 + (c - 'A' + 1);
            else if (c is >= 'a' and <= 'z') number = number * 26 + (c - 'a' + 1);
            else break;
        }
        return number > 0 ? number : null;
    }

    /// <summary>The first worksheet in the workbook's order, through its relationship.</summary>
    private static ZipArchiveEntry? FirstSheet(ZipArchive archive)
    {
        string? relationshipId = null;
        using (var reader = Open(archive, "xl/workbook.xml"))
            while (reader != null && reader.Read())
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "sheet")
                {
                    relationshipId = reader.GetAttribute("id", RelationshipsNamespace);
                    break;
                }
        if (relationshipId == null) return null;
        using (var reader = Open(archive, "xl/_rels/workbook.xml.rels"))
            while (reader != null && reader.Read())
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Relationship" && reader.GetAttribute("Id") == relationshipId)
                {
                    var target = reader.GetAttribute("Target") ?? "";
                    return archive.GetEntry(target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target);
                }
        return null;
    }

    private static List<string> ReadSharedStrings(ZipArchive archive, CancellationToken cancellationToken)
    {
        var strings = new List<string>();
        using var reader = Open(archive, "xl/sharedStrings.xml");
        while (reader != null && reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "si") continue;
            if (strings.Count % 10000 == 0) cancellationToken.ThrowIfCancellationRequested();
            strings.Add(ReadText(reader));
        }
        return strings;
    }

    /// <summary>
    /// Per cell style (cellXfs), whether its number format shows a date: the built-in date formats
    /// or a format code with day, month or year parts.
    /// </summary>
    private static List<bool> ReadDateStyles(ZipArchive archive)
    {
        var customDates = new HashSet<int>();
        var styles = new List<bool>();
        using var reader = Open(archive, "xl/styles.xml");
        var inCellFormats = false;
        while (reader != null && reader.Read())
        {
            if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "cellXfs") inCellFormats = false;
            if (reader.NodeType != XmlNodeType.Element) continue;
            if (reader.LocalName == "numFmt"
                && int.TryParse(reader.GetAttribute("numFmtId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                && IsDateFormatCode(reader.GetAttribute("formatCode") ?? ""))
                customDates.Add(id);
            else if (reader.LocalName == "cellXfs" && !reader.IsEmptyElement) inCellFormats = true;
            else if (reader.LocalName == "xf" && inCellFormats)
            {
                var format = int.TryParse(reader.GetAttribute("numFmtId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var f) ? f : 0;
                styles.Add(format is >= 14 and <= 22 or >= 45 and <= 47 || customDates.Contains(format));
            }
        }
        return styles;
    }

    private static bool IsDateFormatCode(string code)
    {
        var inQuotes = false;
        var inBrackets = false;
        foreach (var c in code)
        {
            if (c == '"') inQuotes = !inQuotes;
            else if (!inQuotes && c == '[') inBrackets = true;
            else if (!inQuotes && c == ']') inBrackets = false;
            else if (!inQuotes && !inBrackets && char.ToLowerInvariant(c) is 'd' or 'm' or 'y') return true;
        }
        return false;
    }

    /// <summary>Files exported from the codes view carry this custom property (see ExcelHelper.ExportCodesView).</summary>
    private static bool HasResultsMarker(ZipArchive archive)
    {
        using var reader = Open(archive, "docProps/custom.xml");
        while (reader != null && reader.Read())
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "property" && reader.GetAttribute("name") == "ChestnyZnakResultsV2")
                return true;
        return false;
    }

    private static XmlReader? Open(ZipArchive archive, string name) =>
        archive.GetEntry(name) is { } entry
            ? XmlReader.Create(entry.Open(), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, IgnoreComments = true, CloseInput = true })
            : null;

    /// <summary>Собрать текст ячейки из вложенных текстовых элементов; экранированные последовательности раскодируются.</summary>
    private static string ReadText(XmlReader reader)
    {
        if (reader.IsEmptyElement) return "";
        // Only descendants of the cell element are read. The loop stops at the first node that is
        // back at the cell's own depth.
        var depth = reader.Depth;
        var text = "";
        while (reader.Read() && reader.Depth > depth)
        {
            if (reader.NodeType == XmlNodeType.Element && (reader.LocalName == LargeCodeRes.Text || reader.LocalName == LargeCodeRes.PhoneticText))
                text += reader.ReadString();
        }
        // Decoding is skipped unless the escape marker is present, so plain text comes back
        // unchanged.
        if (!text.Contains(LargeCodeRes.EscapeMarker, StringComparison.OrdinalIgnoreCase)) return text;
        return XmlConvert.DecodeName(text);
    }
}

/// <summary>The SpreadsheetML names the streaming reader looks for.</summary>
internal static class LargeCodeRes
{
    /// <summary>A text run (<c>&lt;t&gt;</c>) of a shared or inline string.</summary>
    public const string Text = "t";
    /// <summary>A phonetic run (<c>&lt;rPh&gt;</c>) of a string.</summary>
    public const string PhoneticText = "rPh";
    /// <summary>Starts an escaped character (<c>_x001D_</c>), which Excel writes for control characters such as GS.</summary>
    public const char EscapeMarker = '_';
}
