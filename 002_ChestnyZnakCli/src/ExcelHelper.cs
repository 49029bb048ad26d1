/*
 * Reads marking codes, GTINs, code pairs and catalogue cards from XLSX, CSV or plain text, and
 * writes result, document, code-list and catalogue-template workbooks with ClosedXML. The XLSX
 * readers other than ReadEditedExport(string) first run ValidateXlsxArchive, which checks entry
 * count, entry sizes, total uncompressed size and compression ratio. The two code readers switch
 * to LargeCodeWorksheet once a workbook's uncompressed size passes 128 MB. Most readers stop at
 * MaximumInputGtins or MaximumInputMarkingCodes and throw when a file goes past it. A codes export
 * writes CodeColumnHeader and the ChestnyZnakResultsV2 property, and the readers use both, so an
 * edited export can be read back.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.VisualBasic.FileIO;

namespace ChestnyZnakCli;

public static class ExcelHelper
{
    /// <summary>
    /// 50 MB, which is 52,428,800 bytes. ReadTableRows, ReadMarkingCodePairs, ReadGtinsFromFile and
    /// ReadCatalogRows check it before parsing. The marking-code readers use their own limits of
    /// 128 MB for text and 256 MB for workbooks.
    /// </summary>
    private const long MaximumInputFileBytes = 50L * 1024 * 1024;
    /// <summary>
    /// A cap of 100,000 that applies to rows in ReadTableRows, pairs in ReadMarkingCodePairs,
    /// distinct GTINs in ReadGtinsFromFile and non-blank data rows in ReadCatalogRows.
    /// </summary>
    private const int MaximumInputGtins = 100000;
    /// <summary>
    /// A cap of 1,000,000. ReadPopulatedCodeCells counts sheet rows against it, while
    /// ReadMarkingCodesPreservingContent counts collected codes before they are deduplicated.
    /// </summary>
    internal const int MaximumInputMarkingCodes = 1000000;
    /// <summary>
    /// The code column's header: the codes grid shows it (so «Выгрузить в Excel» writes it), the
    /// other code exports write it and the imports find the code column by it.
    /// </summary>
    internal const string CodeColumnHeader = "Код маркировки";

    /// <summary>
    /// This is an iterator, so nothing here runs until the caller starts enumerating, including the
    /// existence check. It yields trimmed formatted text for each used cell in the first 50 columns
    /// of the first sheet. A cell that holds only spaces therefore comes out as an empty string.
    /// </summary>
    public static IEnumerable<string> ReadPopulatedCodeCells(string path)
    {
        if (!new FileInfo(path).Exists)
            throw new FileNotFoundException("File not found.", path);
        // Large workbooks are streamed with composition expansion on. No cancellation token or
        // edit-buffer callback is passed on this path.
        if (UseLargeCodeReader(path))
        {
            foreach (var value in LargeCodeWorksheet.Read(path, expandComposition: true))
                yield return value;
            yield break;
        }
        // Inside an iterator, the using disposes the workbook when enumeration finishes or when
        // the caller disposes the enumerator early.
        using var workbook = new XLWorkbook(path);
        var processed = 0;
        foreach (var row in workbook.Worksheets.First().RowsUsed())
        {
            // The limit counts rows, not cells. Values from earlier rows have already reached the
            // caller by the time the 1,000,001st row throws.
            if (++processed > MaximumInputMarkingCodes)
                throw new InvalidOperationException("The file contains more than " + $"{MaximumInputMarkingCodes:N0}" + " marking codes. Split it into several files.");
            foreach (var cell in row.CellsUsed())
            {
                // Cells past column 50 are skipped without any error, even when they hold text.
                if (cell.Address.ColumnNumber > 50) continue;
                yield return cell.GetFormattedString().Trim();
            }
        }
    }

    /// <summary>
    /// Returns each non-blank row as exactly maximumColumns trimmed strings. With maximumColumns 3,
    /// the CSV line "a;b" gives ["a","b",""] and "a;b;c;d" gives ["a","b","c"].
    /// </summary>
    public static List<List<string>> ReadTableRows(string path, int maximumColumns = 10)
    {
        // The column range is checked before the file is touched, so a bad argument fails even for
        // a missing path.
        if (maximumColumns is < 1 or > 500)
            throw new ArgumentOutOfRangeException("Maximum column count must be from 1 to 500.");
        var file = new FileInfo(path);
        if (!file.Exists)
            throw new FileNotFoundException("File not found.", path);
        if (file.Length > MaximumInputFileBytes)
            throw new InvalidOperationException("Input file is larger than 50 MB. Split it into smaller files.");
        var rows = new List<List<string>>();
        // Only the .xlsx extension, in any case, goes through ClosedXML. Every other extension,
        // .csv and .txt included, is parsed as delimited text.
        if (Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            ValidateXlsxArchive(path);
            using var workbook = new XLWorkbook(path);
            foreach (var row in workbook.Worksheets.First().RowsUsed())
            {
                // Cells are read by position from 1 to maximumColumns, not from the used range, so
                // cells after the last used one become "".
                var values = Enumerable.Range(1, maximumColumns)
                    .Select(i => row.Cell(i).GetFormattedString().Trim()).ToList();
                // A row is dropped when its first maximumColumns cells are all empty, even if
                // later columns hold data.
                if (values.Any(v => v.Length > 0)) rows.Add(values);
                // The loop stops one row past the cap. This lets the check after the loop tell an
                // over-limit file apart from one with exactly 100,000 rows.
                if (rows.Count > MaximumInputGtins) break;
            }
        }
        else
        {
            foreach (var line in File.ReadLines(path, Encoding.UTF8))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // The separator is chosen per line: tab if the line has one, otherwise ';' when it
                // has at least as many semicolons as commas. "a,b;c" ties at 1:1 and splits on
                // ';'. A line with neither character becomes a single field.
                var separator = line.Contains('\t') ? '\t'
                    : line.Count(c => c == ';') >= line.Count(c => c == ',') ? ';' : ',';
                // Take, then pad with blanks, then Take again: long lines are cut and short ones
                // padded to the same width.
                rows.Add(ReadCsvFields(line, separator).Take(maximumColumns)
                    .Concat(Enumerable.Repeat("", maximumColumns)).Take(maximumColumns).ToList());
                if (rows.Count > MaximumInputGtins) break;
            }
        }
        // The throw discards everything read so far; no partial list is returned.
        if (rows.Count > MaximumInputGtins)
            throw new InvalidOperationException("The file contains more than " + $"{MaximumInputGtins:N0}" + " rows. Split it into several files.");
        return rows;
    }

    // Marking codes are not identifiers: the exact cell bytes, including leading zeroes, are preserved.
    public static List<string> ReadMarkingCodesPreservingContent(string path, CancellationToken cancellationToken = default,
        Action<Dictionary<string, Dictionary<string, string>>>? editedExportLoaded = null)
    {
        var file = new FileInfo(path);
        if (!file.Exists)
            throw new FileNotFoundException("File not found.", path);
        // Codes are collected in file order with duplicates. The ordinal Distinct at the end keeps
        // the first occurrence of each.
        var values = new List<string>();
        if (Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            // A large workbook returns straight from the streaming reader, deduplicated here. The
            // header detection, INPUT joining and digit filter below do not run on that path.
            if (UseLargeCodeReader(path))
                return LargeCodeWorksheet.Read(path, cancellationToken, editedExportLoaded, expandComposition: false)
                    .Distinct(StringComparer.Ordinal).ToList();
            using var workbook = new XLWorkbook(path);
            var sheet = workbook.Worksheets.First();
            // The edit buffer is read from the same sheet before the codes. Any failure other than
            // cancellation is swallowed, so a sheet that is not an export still imports its codes.
            if (editedExportLoaded != null)
                try
                {
                    var editedBuffer = ReadEditedExport(sheet);
                    if (editedBuffer != null) editedExportLoaded(editedBuffer);
                }
                catch (OperationCanceledException) { throw; }
                catch { /* the buffer is best-effort */ }
            // The header candidates are the used cells of the first used row. A cell counts as the
            // code column when its text equals or contains CodeColumnHeader, ignoring case. The
            // first such cell wins.
            var firstRow = sheet.FirstRowUsed()?.CellsUsed().ToList();
            var codeColumn = firstRow?.FirstOrDefault(cell =>
                cell.GetString().Trim().Equals(CodeColumnHeader, StringComparison.OrdinalIgnoreCase) ||
                cell.GetString().Contains(CodeColumnHeader, StringComparison.OrdinalIgnoreCase))
                ?.Address.ColumnNumber;
            // In header mode, the found column is scanned and its header row skipped. Otherwise
            // column A is scanned and every row, the first one included, is a candidate code.
            var headerMode = codeColumn != null;
            // A workbook with the export marker but no recognisable header throws, rather than
            // falling back to column A.
            if (!headerMode && workbook.CustomProperties.Any(p => p.Name == "ChestnyZnakResultsV2"))
                // A prior Export file without recognisable headers: we cannot tell which column holds the codes.
                throw new InvalidOperationException("Cannot recognise the marking-code column in this file.");
            var scanColumn = codeColumn ?? 1;
            // INPUT is looked up in the first row whether or not a code header was found. It must
            // match exactly after trimming.
            var inputColumn = firstRow?.FirstOrDefault(cell => cell.GetString().Trim() == "INPUT")?.Address.ColumnNumber;
            foreach (var row in sheet.RowsUsed())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // firstRow cannot be null or empty here, because headerMode is true only when a
                // cell was found in it.
                if (headerMode && row.RowNumber() == firstRow![0].Address.RowNumber) continue;
                // The code cell is read with its number format applied. The INPUT cell is read as
                // plain text and appended only when the code cell is non-empty.
                var raw = row.Cell(scanColumn).GetFormattedString();
                if (inputColumn != null && raw.Length > 0)
                    raw += row.Cell(inputColumn.Value).GetString();
                AddFullMarkingCode(values, raw);
                // The loop stops one past the cap, so the check after it can throw instead of
                // returning a truncated list.
                if (values.Count > MaximumInputMarkingCodes) break;
            }
        }
        else if (file.Length > 128L * 1024 * 1024)
        {
            throw new InvalidOperationException("This text file is larger than 128 MB. Save it as XLSX or import in smaller parts.");
        }
        else foreach (var rawLine in File.ReadLines(path, Encoding.UTF8))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each line is one whole code and is never split on separators. A line wrapped in
            // quotes is unwrapped with doubled quotes collapsed, so "01""x" becomes 01"x.
            var line = rawLine.Trim([' ', '\t', '\r', '\n']);
            if (line.Length >= 2 && line[0] == '"' && line[^1] == '"')
                line = line[1..^1].Replace("\"\"", "\"");
            AddFullMarkingCode(values, line);
            if (values.Count > MaximumInputMarkingCodes) break;
        }
        // Because counting happens before Distinct, a file with over 1,000,000 lines throws even
        // if many of them are duplicates.
        if (values.Count > MaximumInputMarkingCodes)
            throw new InvalidOperationException("The file contains more than " + $"{MaximumInputMarkingCodes:N0}" + " marking codes. Split it into several files.");
        return values.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The value is trimmed, then passed through CodeTextNormalizer.StripAiParentheses. It is
    /// dropped when empty or when it has no digit, so a header word such as "Code" never becomes a
    /// code.
    /// </summary>
    private static void AddFullMarkingCode(List<string> values, string value)
    {
        value = CodeTextNormalizer.StripAiParentheses(value.Trim([' ', '\t', '\r', '\n']));
        if (value.Length == 0) return;
        if (value.Any(char.IsDigit)) values.Add(value);
    }

    /// <summary>
    /// PreviousCode is "" when a row carried only one code.
    /// </summary>
    public record MarkingCodePair(string PreviousCode, string NewCode);
    /// <summary>
    /// Column 1 is read as the previous code and column 2 as the new one. In text files the
    /// separator is tab when present, otherwise ';'; a comma never splits a line.
    /// </summary>
    public static List<MarkingCodePair> ReadMarkingCodePairs(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists)
            throw new FileNotFoundException("File not found.", path);
        if (file.Length > MaximumInputFileBytes)
            throw new InvalidOperationException("Input file is larger than 50 MB. Split it into smaller files.");
        var rows = new List<MarkingCodePair>();
        // Only .xlsx, in any case, is treated as a workbook.
        if (Path.GetExtension(path).ToLowerInvariant() == ".xlsx")
        {
            ValidateXlsxArchive(path);
            using var workbook = new XLWorkbook(path);
            foreach (var row in workbook.Worksheets.First().RowsUsed())
            {
                var first = row.Cell(1).GetFormattedString().Trim();
                var second = row.Cell(2).GetFormattedString().Trim();
                AddCodePair(rows, first, second);
                // The loop stops one past the cap so the check after it can throw.
                if (rows.Count > MaximumInputGtins) break;
            }
        }
        else
        {
            foreach (var line in File.ReadLines(path, Encoding.UTF8))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var separator = line.Contains('\t') ? '\t' : ';';
                var fields = ReadCsvFields(line, separator);
                AddCodePair(rows, fields.ElementAtOrDefault(0) ?? "", fields.ElementAtOrDefault(1) ?? "");
                if (rows.Count > MaximumInputGtins) break;
            }
        }
        if (rows.Count > MaximumInputGtins)
            throw new InvalidOperationException("The file contains more than " + $"{MaximumInputGtins:N0}" + " rows. Split it into several files.");
        return rows;
    }

    /// <summary>
    /// Both fields empty means the row is skipped. With only the first filled, it becomes ("",
    /// first) if it has a digit. Otherwise the second must contain a digit while the first is kept
    /// as is. So the header ("Old","New") is skipped and ("","123") gives ("","123").
    /// </summary>
    private static void AddCodePair(List<MarkingCodePair> rows, string first, string second)
    {
        first = CodeTextNormalizer.StripAiParentheses(first.Trim());
        second = CodeTextNormalizer.StripAiParentheses(second.Trim());
        if (first.Length == 0 && second.Length == 0) return;
        if (second.Length == 0)
        {
            if (!first.Any(char.IsDigit)) return;
            rows.Add(new MarkingCodePair("", first));
            return;
        }
        if (!second.Any(char.IsDigit)) return;
        rows.Add(new MarkingCodePair(first, second));
    }

    // Normalises a code taken from an export: the shown group separator marks and
    // surrounding spaces are removed.
    public static string CodeKey(string code) =>
        (code ?? "").Replace("␝", "").Replace("<GS>", "").Trim();

    // Reads the edit buffer an earlier export left behind. Key is the Label code, the value
    // holds every other column of that row as it was or as the user edited it.
    public static Dictionary<string, Dictionary<string, string>>? ReadEditedExport(string path)
    {
        // Selection is by file name only. The first sheet is read with no archive check and no row
        // cap.
        if (!path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) return null;
        using var workbook = new XLWorkbook(path);
        return ReadEditedExport(workbook.Worksheets.First());
    }

    /// <summary>
    /// Returns null for an empty sheet or one without a code column. Otherwise each row's key is
    /// its code, plus its INPUT text when present.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>>? ReadEditedExport(IXLWorksheet sheet)
    {
        var used = sheet.RangeUsed();
        if (used == null) return null;
        // The header is always read from row 1 across the used range's width, even when the used
        // range starts lower.
        var lastColumn = used.LastColumn().ColumnNumber();
        var lastRow = used.LastRow().RowNumber();
        var headers = new Dictionary<int, string>();
        for (var col = 1; col <= lastColumn; col++)
        {
            var header = sheet.Cell(1, col).GetString().Trim();
            // Empty headers and "No" are left out. Two columns with the same header are both kept,
            // and the later column overwrites the earlier in each row's dictionary.
            if (header.Length > 0 && header != "No") headers[col] = header;
        }
        // The match is exact and case-sensitive after trimming, unlike the containment test in
        // ReadMarkingCodesPreservingContent. A missing header gives the default pair, and since
        // columns are 1-based, Key 0 means absent.
        var codeColumn = headers.FirstOrDefault(x => x.Value == CodeColumnHeader).Key;
        // Without a label code column the sheet is not an export.
        if (codeColumn == 0) return null;
        var inputColumn = headers.FirstOrDefault(x => x.Value == "INPUT").Key;
        var buffer = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        // Data starts at row 2. Rows with an empty code are skipped, and when a code repeats, the
        // last row wins.
        for (var row = 2; row <= lastRow; row++)
        {
            var code = CodeKey(sheet.Cell(row, codeColumn).GetString());
            if (code.Length == 0) continue;
            // The INPUT text goes through CodeKey separately and is appended to the code to form
            // the key.
            if (inputColumn != 0) code += CodeKey(sheet.Cell(row, inputColumn).GetString());
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (col, header) in headers)
            {
                if (col == codeColumn) continue;
                var cell = sheet.Cell(row, col);
                // The three date headers give yyyy-MM-dd when the cell is typed as a date. Every
                // other cell, "Introduction date" included, gives trimmed text.
                values[header] = header is "Production date" or "Expiration date" or "Emission date" && cell.DataType == XLDataType.DateTime
                    ? cell.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : cell.GetString().Trim();
            }
            buffer[code] = values;
        }
        return buffer;
    }
    /// <summary>
    /// Writes the visible grid columns in display order, reading each cell from rows by reflection.
    /// The sheet gets the ChestnyZnakResultsV2 property, a bold frozen header row and an
    /// auto-filter.
    /// </summary>
    public static void ExportCodesView(System.Windows.Controls.DataGrid grid,
        IReadOnlyList<object?> rows,
        string sheetName, string path)
    {
        // Columns without header text are left out, so they cannot be read back by header.
        var columns = grid.Columns.Where(c => c.Visibility == System.Windows.Visibility.Visible && !string.IsNullOrEmpty(c.Header?.ToString()))
            .OrderBy(c => c.DisplayIndex).ToList();
        if (columns.Count == 0)
            throw new InvalidOperationException("Select at least one visible column.");
        using var workbook = new XLWorkbook();
        workbook.CustomProperties.Add("ChestnyZnakResultsV2", "1");
        // When an INPUT column is exported, the code column holds the Gs1Display from
        // MarkingCodeStructure.Split instead of the raw Cis value.
        var splitSourceValues = columns.Any(c => c.Header.ToString() == "INPUT");
        var worksheet = workbook.Worksheets.Add(sheetName);
        for (var col = 0; col < columns.Count; col++)
        {
            var column = columns[col];
            var header = column.Header?.ToString() ?? "";
            worksheet.Cell(1, col + 1).Value = header;
            // ClipboardContentBinding takes precedence over a bound column's Binding.
            var bindingBase = column.ClipboardContentBinding ?? (column as System.Windows.Controls.DataGridBoundColumn)?.Binding;
            var binding = bindingBase as System.Windows.Data.Binding;
            // A "No" column bound through a RelativeSource gets the 1-based row index instead of a
            // property value.
            var rowNumber = binding?.RelativeSource != null && header == "No";
            // The path comes from the Binding, falling back to SortMemberPath. The property is
            // looked up once on the first row's runtime type and reused for every row.
            var propertyName = binding?.Path?.Path ?? column.SortMemberPath;
            var property = rows.Count == 0 || rowNumber ? null : rows[0]?.GetType().GetProperty(propertyName);
            // A missing property throws before anything is saved. With zero rows no lookup
            // happens, and only the header row is written.
            if (rows.Count > 0 && !rowNumber && property == null)
                throw new InvalidOperationException("Property not found: " + header + ".");
            for (var i = 0; i < rows.Count; i++)
            {
                var cell = worksheet.Cell(i + 2, col + 1);
                var value = rowNumber ? i + 1 : property!.GetValue(rows[i]);
                if (propertyName == nameof(CisResult.Cis) && rows[i] is CisResult source && splitSourceValues)
                    cell.Value = MarkingCodeStructure.Split(source.Cis, source.StructureProductGroup).Gs1Display;
                else if (value is int number)
                    cell.Value = number;
                else if (value is DateTime date)
                {
                    // In Excel format codes, mm between yyyy and dd reads as month.
                    cell.Value = date;
                    cell.Style.DateFormat.Format = "yyyy-mm-dd";
                }
                else if (header is "Production date" or "Expiration date")
                    WriteDate(cell, value?.ToString() ?? "");
                else cell.Value = value?.ToString() ?? "";
            }
        }
        worksheet.Row(1).Style.Font.Bold = true;
        // Widths are measured over the first 201 rows at most to bound the cost. With 5 rows that
        // is rows 1 to 6; with 10,000 rows it is rows 1 to 201.
        worksheet.Columns().AdjustToContents(1, Math.Min(201, rows.Count + 1));
        // Widths are capped at 80 so long codes or names do not make columns unreadably wide.
        foreach (var column in worksheet.ColumnsUsed()) column.Width = Math.Min(column.Width, 80);
        worksheet.SheetView.FreezeRows(1);
        worksheet.RangeUsed()?.SetAutoFilter();
        workbook.SaveAs(path);
    }
    /// <summary>
    /// Writes 34 fixed columns per result, then removes Licences and Attributes and inserts a
    /// running No column, leaving 33 columns.
    /// </summary>
    public static void ExportResultsToExcel(IEnumerable<CisResult> results, string path)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Results");
        var headers = new[] { CodeColumnHeader, "Status", "Extended status", "Gtin", "Emission date", "Production date",
            "Expiration date", "Introduction date", "Emission type", "TN VED EAEU", "Mark withdraw",
            "Package type", "Product name", "Brand", "Owner", "Owner INN", "Producer", "Producer INN",
            "Certificates", "Licences", "Attributes", "Verification", "Transfer document",
            "Transfer document ID", "Structure", "Structure error", "Article", "Composition", "Kind", "Colour", "Size",
            "Size type", "Gender", "Target country" };
        // The header order must match the column numbers used in the loop below, one for one.
        for (var i = 0; i < headers.Length; i++) { var c = sheet.Cell(1, i + 1); c.Value = headers[i]; c.Style.Font.Bold = true; }
        var row = 2;
        foreach (var result in results)
        {
            // row starts at 2 and ends one past the last data row. The numbering loop after the
            // deletions depends on that.
            sheet.Cell(row, 1).Value = result.Cis ?? "";
            sheet.Cell(row, 2).Value = result.StatusDisplay;
            sheet.Cell(row, 3).Value = result.StatusExDisplay;
            sheet.Cell(row, 4).Value = result.Gtin ?? "";
            sheet.Cell(row, 5).Value = result.EmissionDateDisplay;
            // Production and expiration dates go through WriteDate, so they are stored as dates
            // only when they parse.
            WriteDate(sheet.Cell(row, 6), result.ProducedDateDisplay);
            WriteDate(sheet.Cell(row, 7), result.ExpirationDateDisplay);
            sheet.Cell(row, 8).Value = result.IntroducedDateDisplay;
            sheet.Cell(row, 9).Value = result.EmissionTypeDisplay;
            sheet.Cell(row, 10).Value = result.TnVedEaes ?? "";
            sheet.Cell(row, 11).Value = result.MarkWithdrawDisplay;
            sheet.Cell(row, 12).Value = result.PackageTypeDisplay;
            sheet.Cell(row, 13).Value = result.ProductName ?? "";
            sheet.Cell(row, 14).Value = result.Brand ?? "";
            sheet.Cell(row, 15).Value = result.OwnerName ?? "";
            sheet.Cell(row, 16).Value = result.OwnerInn ?? "";
            sheet.Cell(row, 17).Value = result.ProducerName ?? "";
            sheet.Cell(row, 18).Value = result.ProducerInn ?? "";
            sheet.Cell(row, 19).Value = result.CertDocuments ?? "";
            sheet.Cell(row, 20).Value = result.Licences ?? "";
            sheet.Cell(row, 21).Value = result.CatalogAttributes ?? "";
            sheet.Cell(row, 22).Value = result.VerificationDisplay;
            sheet.Cell(row, 23).Value = result.TransferDocumentInfo ?? "";
            sheet.Cell(row, 24).Value = result.TransferDocumentId ?? "";
            // StructureValid is tri-state: true gives OK, false gives INVALID and null gives
            // skipped.
            sheet.Cell(row, 25).Value = result.StructureValid == true ? "OK" : result.StructureValid == false ? "INVALID" : "skipped";
            sheet.Cell(row, 26).Value = result.StructureError ?? "";
            sheet.Cell(row, 27).Value = result.CatalogArticle ?? "";
            sheet.Cell(row, 28).Value = result.CatalogComposition ?? "";
            sheet.Cell(row, 29).Value = result.CatalogKind ?? "";
            sheet.Cell(row, 30).Value = result.CatalogColor ?? "";
            sheet.Cell(row, 31).Value = result.CatalogSize ?? "";
            sheet.Cell(row, 32).Value = result.CatalogSizeType ?? "";
            sheet.Cell(row, 33).Value = result.CatalogGender ?? "";
            sheet.Cell(row, 34).Value = result.CatalogCountry ?? "";
            row++;
        }
        // The licences and attributes columns are dropped; a running number column goes first.
        sheet.Column(21).Delete();
        sheet.Column(20).Delete();
        // Inserting before column 1 shifts all data one column right and frees column A for the
        // row numbers.
        sheet.Column(1).InsertColumnsBefore(1);
        sheet.Cell(1, 1).Value = "No";
        sheet.Cell(1, 1).Style.Font.Bold = true;
        // n runs from 2 to row - 1, so the numbers are 1 to the result count. Three results give
        // 1, 2 and 3 in A2 to A4.
        for (var n = 2; n < row; n++) sheet.Cell(n, 1).Value = n - 1;
        // Unlike ExportCodesView, this measures every row.
        sheet.Columns().AdjustToContents();
        foreach (var column in sheet.ColumnsUsed())
        {
            if (column.Width > 80) column.Width = 80;
        }
        sheet.SheetView.FreezeRows(1);
        sheet.RangeUsed()?.SetAutoFilter();
        workbook.SaveAs(path);
    }

    /// <summary>
    /// Stores a real date only when the text matches "yyyy-MM-dd HH:mm:ss" exactly under the
    /// invariant culture. Anything else, such as a value with no time part or an empty string, is
    /// stored as the given text.
    /// </summary>
    private static void WriteDate(IXLCell cell, string display)
    {
        if (DateTime.TryParseExact(display, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date))
        {
            cell.Value = date;
            cell.Style.DateFormat.Format = "yyyy-MM-dd HH:mm:ss";
        }
        else cell.Value = display;
    }

    /// <summary>
    /// Writes 13 fixed columns, one row per document, filled from the display properties.
    /// </summary>
    public static void ExportDocumentsToExcel(IEnumerable<TrueApiDocument> documents, string path)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Documents");
        var headers = new[] { "Direction", "Document date", "Received", "Type name", "Status", "Sender",
            "Sender INN", "Receiver", "Receiver INN", "Invoice", "Number", "Related ID", "Errors" };
        for (var i = 0; i < headers.Length; i++)
        {
            sheet.Cell(1, i + 1).Value = headers[i];
            sheet.Cell(1, i + 1).Style.Font.Bold = true;
        }
        var row = 2;
        foreach (var document in documents)
        {
            sheet.Cell(row, 1).Value = document.DirectionDisplay;
            sheet.Cell(row, 2).Value = document.DocDateDisplay;
            sheet.Cell(row, 3).Value = document.ReceivedAtDisplay;
            sheet.Cell(row, 4).Value = document.TypeDisplay;
            sheet.Cell(row, 5).Value = document.StatusDisplay;
            sheet.Cell(row, 6).Value = document.SenderName ?? "";
            sheet.Cell(row, 7).Value = document.SenderInn ?? "";
            sheet.Cell(row, 8).Value = document.ReceiverName ?? "";
            sheet.Cell(row, 9).Value = document.ReceiverInn ?? "";
            sheet.Cell(row, 10).Value = document.InvoiceNumber ?? "";
            sheet.Cell(row, 11).Value = document.Number ?? "";
            sheet.Cell(row, 12).Value = document.RelatedDocId ?? "";
            sheet.Cell(row, 13).Value = document.ErrorsDisplay;
            row++;
        }
        // Widths are measured over all rows, then capped at 80.
        sheet.Columns().AdjustToContents();
        foreach (var column in sheet.ColumnsUsed())
        {
            if (column.Width > 80) column.Width = 80;
        }
        sheet.SheetView.FreezeRows(1);
        sheet.RangeUsed()?.SetAutoFilter();
        workbook.SaveAs(path);
    }

    /// <summary>
    /// Unlike ExportCodesView, visible columns without a header are kept, and no marker property is
    /// written. Only NationalCatalogCardRow items are exported, so any other object in grid.Items
    /// is skipped.
    /// </summary>
    public static void ExportNationalCatalogCardsToExcel(System.Windows.Controls.DataGrid grid, string path)
    {
        var columns = grid.Columns.Where(c => c.Visibility == System.Windows.Visibility.Visible).OrderBy(c => c.DisplayIndex).ToList();
        if (columns.Count == 0)
            throw new InvalidOperationException("Select at least one visible column.");
        var rows = grid.Items.OfType<NationalCatalogCardRow>().ToList();
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Catalogue cards");
        for (var col = 0; col < columns.Count; col++)
        {
            var column = columns[col];
            var header = column.Header?.ToString() ?? "";
            sheet.Cell(1, col + 1).Value = header;
            var bindingBase = column.ClipboardContentBinding ?? (column as System.Windows.Controls.DataGridBoundColumn)?.Binding;
            // A column with no Binding gets an empty path, which fails the property lookup and
            // throws.
            var propertyPath = (bindingBase as System.Windows.Data.Binding)?.Path?.Path ?? "";
            // A property path beginning with "Attributes[" is treated as a dynamic attribute
            // column, and its value is looked up by the header text.
            if (propertyPath.StartsWith(nameof(NationalCatalogCardRow.Attributes) + "[", StringComparison.Ordinal))
            {
                // Each row's value comes from AttributeValue using the column header, not the
                // binding path.
                for (var i = 0; i < rows.Count; i++) sheet.Cell(i + 2, col + 1).Value = rows[i].AttributeValue(header);
                continue;
            }
            // Properties are looked up on NationalCatalogCardRow itself, so the export throws
            // before saving when a bound path does not exist.
            var property = typeof(NationalCatalogCardRow).GetProperty(propertyPath)
                ?? throw new InvalidOperationException("Property not found: " + header + ".");
            // These three columns are formatted as text before being filled, so Excel keeps their
            // values as text and does not parse them as numbers or dates.
            if (propertyPath is nameof(NationalCatalogCardRow.IndicatorTime) or nameof(NationalCatalogCardRow.EstimatedDate)
                or nameof(NationalCatalogCardRow.UtilisationReportDate))
            {
                sheet.Column(col + 1).Style.NumberFormat.Format = "@";
            }
            for (var i = 0; i < rows.Count; i++)
            {
                var value = property.GetValue(rows[i]);
                // int values stay numeric; everything else is written through ToString, with null
                // as "".
                if (value is int number) sheet.Cell(i + 2, col + 1).Value = number;
                else sheet.Cell(i + 2, col + 1).Value = value?.ToString() ?? "";
            }
        }
        // The styled header range covers exactly the exported columns.
        var head = sheet.Range(1, 1, 1, columns.Count);
        head.Style.Font.Bold = true;
        head.Style.Fill.BackgroundColor = XLColor.LightBlue;
        sheet.SheetView.FreezeRows(1);
        sheet.RangeUsed()?.SetAutoFilter();
        // Widths are measured over the first 201 rows at most and capped at 70.
        sheet.Columns().AdjustToContents(1, Math.Min(201, rows.Count + 1));
        foreach (var column in sheet.ColumnsUsed()) column.Width = Math.Min(column.Width, 70);
        workbook.SaveAs(path);
    }

    /// <summary>
    /// Writes one code per row. When product is given, it is called once per code and its two
    /// values fill columns 2 and 3; without it, both stay blank.
    /// </summary>
    public static void ExportSuzCodesToExcel(IEnumerable<string> codes, string path,
        Func<string, (string Name, string Gtin)>? product = null)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("SUZ list");
        sheet.Cell(1, 1).Value = CodeColumnHeader;
        sheet.Cell(1, 2).Value = "Product name";
        sheet.Cell(1, 3).Value = "TN VED";
        sheet.Range(1, 1, 1, 3).Style.Font.Bold = true;
        sheet.Range(1, 1, 1, 3).Style.Fill.BackgroundColor = XLColor.LightBlue;
        var row = 2;
        foreach (var code in codes)
        {
            // With no callback, the null-conditional call yields null and the pair falls back to
            // two empty strings.
            var name = product?.Invoke(code) ?? ("", "");
            sheet.Cell(row, 1).Value = code; sheet.Cell(row, 2).Value = name.Name; sheet.Cell(row, 3).Value = name.Gtin;
            // Columns 1 and 3 are formatted as text cell by cell, so digit strings are not turned
            // into numbers when the file is edited.
            sheet.Cell(row, 1).Style.NumberFormat.Format = "@";
            sheet.Cell(row, 3).Style.NumberFormat.Format = "@";
            row++;
        }
        sheet.SheetView.FreezeRows(1);
        sheet.RangeUsed()?.SetAutoFilter();
        // Widths are fixed and no contents are measured, so the cost does not grow with the number
        // of codes.
        sheet.Column(1).Width = 70; sheet.Column(2).Width = 60; sheet.Column(3).Width = 14;
        workbook.SaveAs(path);
    }
    /// <summary>
    /// Reads only the first column or field and returns distinct normalised GTINs in first-seen
    /// order.
    /// </summary>
    public static List<string> ReadGtinsFromFile(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists)
            throw new FileNotFoundException("File not found.", path);
        if (file.Length > MaximumInputFileBytes)
            throw new InvalidOperationException("Input file is larger than 50 MB. Split it into smaller files.");
        var extension = Path.GetExtension(path).ToLowerInvariant();
        var result = new List<string>();
        var unique = new HashSet<string>(StringComparer.Ordinal);
        // A value that does not normalise as a GTIN is parsed as a marking code, and that code's
        // GTIN is normalised instead. If both fail, the value is dropped without error. Duplicates
        // are compared after normalisation.
        void AddGtin(string value)
        {
            if (!InputValidation.TryNormalizeGtin(value, out var gtin))
            {
                // Recognition-rule files may list a marking code (or an AI 01 prefix) in the GTIN column.
                var markingCode = MarkingCodeStructure.Parse(value);
                if (markingCode.Gtin.Length == 0 || !InputValidation.TryNormalizeGtin(markingCode.Gtin, out gtin)) return;
            }
            if (!unique.Add(gtin)) return;
            // The check follows the Add, so the 100,001st distinct GTIN throws. Repeated values
            // never count.
            if (unique.Count > MaximumInputGtins)
                throw new InvalidOperationException("The file contains more than " + $"{MaximumInputGtins:N0}" + " rows. Split it into several files.");
            result.Add(gtin);
        }
        // .xlsx reads column A and .csv reads the first field of each line. Any other extension is
        // taken as one value per line.
        if (extension == ".xlsx")
        {
            ValidateXlsxArchive(path);
            using var workbook = new XLWorkbook(path);
            foreach (var row in workbook.Worksheets.First().RowsUsed())
            {
                var value = row.Cell(1).GetFormattedString().Trim();
                if (value.Length > 0) AddGtin(value);
            }
        }
        else if (extension == ".csv")
        {
            foreach (var line in File.ReadLines(path, Encoding.UTF8))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // ';' is chosen only when there are strictly more semicolons than commas;
                // ReadTableRows picks ';' on a tie. A line with neither character uses ','.
                var separator = line.Count(c => c == ';') > line.Count(c => c == ',') ? ';' : ',';
                var first = ReadFirstCsvField(line, separator);
                if (first.Length > 0) AddGtin(first);
            }
        }
        else // Plain text: one value per line.
        {
            // The whole trimmed line is the value. Separators are not looked at.
            foreach (var line in File.ReadLines(path, Encoding.UTF8))
            {
                var candidate = line.Trim();
                if (candidate.Length > 0) AddGtin(candidate);
            }
        }
        return result;
    }

    // Catalogue import template: one row = one card.
    public sealed record CatalogTemplateColumn(string Header, bool IsMain = false, string? Hint = null);
    /// <summary>
    /// Writes a Template sheet with headers, column hints and example rows, plus an Instructions
    /// sheet. Required headers get a '*' prefix and the required colour from
    /// CatalogExamples.HeaderColor. Unlike WriteCatalogFillTemplate, no _FieldCatalog sheet is
    /// added.
    /// </summary>
    public static void WriteCatalogTemplate(string path, IReadOnlyList<CatalogTemplateColumn> columns,
        IReadOnlyList<string>? exampleRow, List<NationalCatalogAttributeDefinition>? fields = null,
        string? cardTypeGroup = null)
    {
        // A null or empty schema throws before any workbook is created.
        if (columns == null || columns.Count == 0) throw new ArgumentException("No catalogue schema columns were available.", nameof(columns));
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Template");
        for (var i = 0; i < columns.Count; i++)
        {
            var cell = sheet.Cell(1, i + 1);
            cell.Value = (columns[i].IsMain ? "*" : "") + columns[i].Header;
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = CatalogExamples.HeaderColor(columns[i].IsMain);
            // Hints longer than 800 characters are cut and end in an ellipsis; a 1,000-character
            // hint keeps its first 800.
            if (!string.IsNullOrWhiteSpace(columns[i].Hint))
                cell.GetComment().AddText(columns[i].Hint!.Length > 800 ? columns[i].Hint![..800] + "…" : columns[i].Hint);
        }
        sheet.SheetView.FreezeRows(1);
        sheet.Row(1).SetAutoFilter();
        sheet.Columns().AdjustToContents();
        foreach (var column in sheet.ColumnsUsed()) if (column.Width > 60) column.Width = 60;
        // The default example is always computed but is used only when exampleRow is null.
        var example = CatalogExamples.DefaultRow(columns.Select(c => c.Header).ToList());
        // Choice lists are added only when attribute definitions are supplied.
        if (fields != null) CatalogExamples.AddChoices(sheet, fields, null, cardTypeGroup);
        // The example sheet gets a single row, and the delegate returns the same field list
        // whatever its argument.
        CatalogExamples.AddSheet(sheet, [exampleRow ?? example], _ => fields);
        var guide = workbook.AddWorksheet("Instructions");
        guide.Cell(1, 1).Value = "Fill one catalogue card per row. Required headers are marked with *. Leave optional cells empty.";
        guide.Cell(2, 1).Value = "TrueAPI assigns the catalogue ID; repeated cards are reported in the result file.";
        guide.Column(1).Width = 100;
        workbook.SaveAs(path);
    }

    /// <summary>
    /// A fixed 15-column template with three required columns: GTIN, TN VED EAEU and Product
    /// category. No attribute definitions are passed, so no choice lists are added.
    /// </summary>
    public static void WriteUniversalCatalogTemplate(string path)
    {
        var columns = new List<CatalogTemplateColumn>
        {
            new("GTIN", true, "GTIN is an AI-01 identifier: digits only, 14 characters — a shorter code is left-padded with zeroes. Example: 04690433100027."),
            new("Gtin", false, "Catalogue commodity group, for example shoes, perfumery, tobacco."),
            new("TN VED EAEU", true, null),
            new("Product category", true, null),
            new("Product short description", false, "Free text, TrueAPI truncates it to 255 characters."),
            new("Product description", false, "Free text of up to 1000 characters."),
            new("Product assembly country", false),
            new("Article", false),
            new("Colour", false),
            new("Gender", false),
            new("Size", false),
            new("Composition", false),
            new("Target country", false, "Country ISO 3166-1 alpha-2, for example RU, CN; several countries are comma separated."),
            new("Products certificates available", false, "Yes, No or Processing"),
            new("Products certificates expiration date", false, "Date in DD.MM.YYYY format; needed when the previous field is Yes.")
        };
        WriteCatalogTemplate(path, columns, null);
    }
    // Catalogue fill template for one category: each attribute becomes a column headed by its ID and name.
    public static void WriteCatalogFillTemplate(string path, string productGroup, string tnved,
        NationalCatalogCategory? category, IReadOnlyList<NationalCatalogAttributeDefinition> definitions,
        bool industrial = false, string? cardTypeGroup = null)
    {
        // The category's attribute order drives the attribute columns, the Options sheet and the
        // example rows below.
        var ordered = CatalogFieldOrder.ForCategory(definitions);
        // Five required base columns come first. The attribute columns and the trailing optional
        // ones are appended after them.
        var columns = new List<CatalogTemplateColumn>
        {
            new("GTIN", true, "GTIN is an AI-01 identifier: digits only, 14 characters — a shorter code is left-padded with zeroes. Example: 04690433100027."),
            new("TN VED EAEU", true, null),
            new("Product category", true, null),
            new("Product short description", true, "Free text, TrueAPI truncates it to 255 characters."),
            new("Trademark", true, null),
        };
        // Card type columns appear only when a card type group is given. Contents cards is added
        // only when at least one of that group's choices has contents.
        if (cardTypeGroup != null)
        {
            // Which parts of the card this GTIN carries; empty means the whole card.
            columns.Add(new("Card type", false, "Choice: see the Card type sheet; empty = the whole card"));
            if (CatalogCardType.Choices(cardTypeGroup).Any(CatalogCardType.HasContents))
                columns.Add(new("Contents cards", false, "Choice: see the Card type sheet; empty = one item"));
        }
        // Only attributes for which CatalogFieldOrder.MainColumn returns null get a column of
        // their own.
        foreach (var field in ordered.Where(f => CatalogFieldOrder.MainColumn(f.AttrId) == null))
        {
            // The hint lists at most the first 60 preset values, joined by " | ". Without a
            // preset, it names the group dictionary and the value types.
            var preset = field.Preset is { Count: > 0 }
                ? "only from the category preset: " + string.Join(" | ", field.Preset.Take(60))
                : "from the group dictionary " + (field.GroupName ?? "catalogue") + ": " + string.Join(", ", field.ValueTypes ?? []) + ".";
            // Parent attribute values under which this attribute applies.
            var values = string.Join(" | ", ordered.SelectMany(parent => (parent.DependentAttributes ?? [])
                .Where(rule => rule.Atters?.Any(a => a.AttrId == field.AttrId) == true)
                .Select(rule => parent.AttrName + " → " + rule.Value)));
            // When the field has types, a type column goes just before the attribute column. It
            // shares the attribute's required flag.
            if (CatalogFieldOrder.HasTypes(field))
                columns.Add(new(CatalogFieldOrder.TypeColumn(field), field.AttrType == "multyselect", "Choice: see the Options sheet"));
            // The header is "id|name", which CatalogImportColumn turns into the import's form.
            // AttrId 12 named Colour gives "12|Colour", read back as "Атрибут 12: Colour". A
            // multyselect attribute is marked required and so gets a '*'.
            columns.Add(new($"{field.AttrId}|{field.AttrName}", field.AttrType == "multyselect",
                CatalogFieldOrder.Status(field.AttrType) + ". " + values + " Allowed values: " + preset));
        }
        columns.AddRange([
            new("Target country", false, "Country ISO 3166-1 alpha-2, for example RU, CN; several countries are comma separated."),
            new("Products certificates available", false, null),
            new("Products certificates expiration date", false, "Date in DD.MM.YYYY format; needed when the previous field is Yes."),
        ]);
        // Required columns stay first.
        columns = [.. columns.OrderByDescending(c => c.IsMain)];
        {
        // The surrounding braces scope the workbook; it is disposed at the end of the block, after
        // SaveAs.
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Template");
        for (var i = 0; i < columns.Count; i++)
        {
            var cell = sheet.Cell(1, i + 1);
            // The '*' goes into the cell text only. The headers list keeps the bare name, and both
            // forms end up in _FieldCatalog.
            cell.Value = (columns[i].IsMain ? "*" : "") + columns[i].Header;
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.FromHtml("#005CAB");
            cell.Style.Fill.BackgroundColor = CatalogExamples.HeaderColor(columns[i].IsMain);
            cell.Style.Alignment.WrapText = true;
            // Hints are written in full here, unlike the 800-character cut in
            // WriteCatalogTemplate.
            if (!string.IsNullOrWhiteSpace(columns[i].Hint)) cell.GetComment().AddText(columns[i].Hint!);
        }
        // Row 2 is pre-filled in column A and in the short description column. That column is
        // always in the list, so FindIndex cannot return -1.
        sheet.Cell(2, 1).SetValue(tnved);
        sheet.Cell(2, columns.FindIndex(c => c.Header == "Product short description") + 1).SetValue(category?.CatName ?? "");
        // This must run after row 1 is written, because AddFieldCatalog copies the starred header
        // text from those cells.
        AddFieldCatalog(sheet, columns.Select(c => c.Header).ToList());
        // Every value is typed as text so that leading zeroes survive.
        sheet.Columns(1, columns.Count).Style.NumberFormat.Format = "@";
        sheet.SheetView.FreezeRows(1);
        // The auto-filter spans rows 1 to 2 only, covering the header and the pre-filled row.
        sheet.Range(1, 1, 2, columns.Count).SetAutoFilter();
        sheet.Columns().AdjustToContents();
        // Widths are clamped to between 14 and 48 so that narrow choice columns stay usable and
        // long attribute names wrap.
        foreach (var column in sheet.ColumnsUsed())
        {
            if (column.Width < 14) column.Width = 14;
            if (column.Width > 48) column.Width = 48;
        }
        sheet.Row(1).Height = 34;

        // The guide is written by fixed cell addresses rather than in row order. Rows 15 to 16 are
        // filled only in the branch below, so gaps can remain.
        var guide = workbook.Worksheets.Add("Instructions");
        guide.Cell("A1").Value = "How to fill the GTIN catalogue card";
        guide.Cell("A1").Style.Font.Bold = true;
        guide.Cell("A1").Style.Font.FontSize = 16;
        guide.Cell("A3").Value = "Product group";
        guide.Cell("B3").Value = productGroup;
        guide.Cell("A4").Value = "GTIN";
        guide.Cell("B4").Value = tnved;
        guide.Cell("A5").Value = "Product category";
        guide.Cell("B5").Value = category?.DisplayName ?? "ready category";
        guide.Cell("A6").Value = "1. Keep the sheet with headers in row 1 and the product row in row 2 when uploading.";
        guide.Cell("A7").Value = "2. Add one GTIN per row and one row per physical product variant.";
        guide.Cell("A8").Value = "3. GTIN: AI-01 format, 14 controlled digits.";
        guide.Cell("A9").Value = "4. TN VED EAEU: the value is 10 digits; cells are text, so leading zeroes are kept.";
        guide.Cell("A10").Value = "5. Hovering a cell header shows the accepted values.";
        guide.Cell("A11").Value = "Required columns are highlighted like this cell.";
        guide.Cell("A12").Value = "6. Dates are entered as DD.MM.YYYY.";
        guide.Cell("A11").Style.Fill.BackgroundColor = CatalogExamples.HeaderColor(true);
        guide.Cell("A13").Value = "Optional columns are highlighted like this cell.";
        guide.Cell("A14").Value = "7. Sheet Options lists every value accepted by preset fields.";
        guide.Cell("A13").Style.Fill.BackgroundColor = CatalogExamples.HeaderColor(false);
        guide.Cell("A18").Value = "8. Send the product for moderation after uploading the file (TrueAPI product tab).";
        if (ordered.Any(f => f.AttrId == 35))
        {
            guide.Cell("A15").Value = "Attribute-specific choices are on the Options sheet.";
            guide.Cell("A16").Value = "Card type: 0 whole card, 1 package, 2 consumer unit; 3/4/5 additionally contain 1/2 packages, 6/7/8 additionally consumer units.";
            guide.Cell("A16").Style.Alignment.WrapText = true;
            guide.Row(16).Height = 54;
        }
        guide.Cell("A20").Value = "YES on the Options sheet is a prebuilt switch: set it to Yes to reveal that optional section.";
        guide.Columns("A:B").AdjustToContents();
        guide.Column("A").Width = Math.Min(guide.Column("A").Width, 105);
        // The Options sheet exists only when some field has a preset. It lists every preset value,
        // one row per field and value, without the 60-value cut used in the hints.
        if (ordered.Any(f => f.Preset is { Count: > 0 }))
        {
            var options = workbook.Worksheets.Add("Options");
            options.Cell(1, 1).Value = "Attribute ID";
            options.Cell(1, 2).Value = "Attribute";
            options.Cell(1, 3).Value = "Allowed value";
            options.Range(1, 1, 1, 3).Style.Font.Bold = true;
            options.Range(1, 1, 1, 3).Style.Fill.BackgroundColor = XLColor.FromHtml("#E3F2FD");
            var row = 2;
            foreach (var field in ordered.Where(x => x.Preset is { Count: > 0 }))
            {
                foreach (var value in field.Preset!)
                {
                    options.Cell(row, 1).Value = field.AttrId;
                    options.Cell(row, 2).Value = field.AttrName ?? "";
                    options.Cell(row, 3).Value = value;
                    row++;
                }
            }
            options.SheetView.FreezeRows(1);
            options.RangeUsed()?.SetAutoFilter();
            options.Columns().AdjustToContents();
            foreach (var column in options.ColumnsUsed()) if (column.Width > 60) column.Width = 60;
        }
        // Example rows are built from the final ordered headers, so they line up with the columns
        // written above.
        var rowsToFill = CatalogExamples.ForCategory(columns.Select(c => c.Header).ToList(), category, tnved, ordered);
        CatalogExamples.AddChoices(sheet, ordered, null, cardTypeGroup);
        CatalogExamples.AddSheet(sheet, rowsToFill, _ => ordered);
        guide.Cell("A22").Value = "Fill one catalogue card per row. Required headers are marked with *. Leave optional cells empty.";
        workbook.SaveAs(path);
        }
    }
    /// <summary>
    /// Writes the hidden _FieldCatalog sheet through which ReadCatalogRows reads a template: each
    /// header shown in the template's row 1 (column A) beside the column's name as the catalog
    /// import reads it (column B), under the ATTRIBUTE mark in D1.
    /// </summary>
    internal static void AddFieldCatalog(IXLWorksheet template, IReadOnlyList<string> headers)
    {
        // The mapping sheet is named _FieldCatalog and carries ATTRIBUTE in D1; ReadCatalogRows
        // looks for both before using it.
        var keys = template.Workbook.AddWorksheet("_FieldCatalog");
        keys.Cell(1, 4).Value = "ATTRIBUTE";
        for (var i = 0; i < headers.Count; i++)
        {
            // Row i+1 pairs template column i+1's shown text in A with its import name in B. The
            // first pair shares row 1 with the D1 mark. Column E, where ReadCatalogRows looks for
            // CAT marks, is not written here.
            keys.Cell(i + 1, 1).SetValue(template.Cell(1, i + 1).GetString());
            keys.Cell(i + 1, 2).SetValue(CatalogImportColumn(headers[i]));
        }
        // The sheet is hidden so that people filling the template do not edit it.
        keys.Hide();
    }

    /// <summary>
    /// A template's header in the catalog import's words: "[id] name" and "id|name" become
    /// "Атрибут id: name", the templates' names of the import's base columns become its own, and
    /// any other header stays as it is.
    /// </summary>
    internal static string CatalogImportColumn(string header)
    {
        // Leading '*' and spaces are removed first, so a required and an optional header map the
        // same way.
        var raw = header.TrimStart('*', ' ');
        // Either "[digits] " or "digits|" is accepted, and only one of the two groups matches, so
        // concatenating them gives the ID. "*[7] Colour" gives "Атрибут 7: Colour" and "12|Size"
        // gives "Атрибут 12: Size".
        var attribute = Regex.Match(raw, @"^(?:\[(\d+)\] |(\d+)\|)");
        if (attribute.Success) return "Атрибут " + attribute.Groups[1].Value + attribute.Groups[2].Value + ": " + raw[attribute.Length..];
        // Base column names are matched exactly and case-sensitively. Any other header comes back
        // without its '*'.
        return raw switch
        {
            "ТНВЭД" or "TN VED EAEU" => "ТН ВЭД",
            "Карточка товара оператора" or "Product category" => "Категория",
            "Product short description" => "Наименование товара",
            "Trademark" => "Товарный знак",
            "Способ формирования карточки" or "Card type" => CatalogCardType.Column,
            "Содержимое карточки" or "Contents cards" => "Условный набор",
            _ => raw,
        };
    }

    /// <summary>
    /// Returns the header row and the non-blank data rows, each padded or cut to the header count.
    /// A value under a missing or empty header throws with its row and column.
    /// </summary>
    public static (List<string> Headers, List<List<string>> Rows) ReadCatalogRows(string path)
    {
        // A header narrower than two columns or wider than 500 is refused, in both the XLSX and
        // the CSV path.
        void CheckWidth(int columns)
        {
            if (columns < 2) throw new InvalidOperationException("The catalogue card file must contain a header row and at least one product row.");
            if (columns > 500) throw new InvalidOperationException("The file contains more than 500 catalogue columns.");
        }
        if (new FileInfo(path).Length > MaximumInputFileBytes)
            throw new InvalidOperationException("The selected file is larger than 50 MB.");
        var headers = new List<string>();
        var rows = new List<List<string>>();
        if (Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            ValidateXlsxArchive(path);
            using var workbook = new XLWorkbook(path);
            // Prefer the sheet named "Template"; a workbook with only guidance sheets is refused.
            var sheet = workbook.Worksheets.FirstOrDefault(s => s.Name.Equals("Template", StringComparison.OrdinalIgnoreCase));
            // A workbook with no Template sheet but an Instructions sheet, in either language, is
            // refused. Otherwise the first sheet is used.
            if (sheet == null && workbook.Worksheets.Any(s => s.Name is "Инструкция" or "Instructions"))
                throw new InvalidOperationException("This workbook has no Template sheet to import.");
            sheet ??= workbook.Worksheets.First();
            // The header width is the last used cell in row 1. Data past it is later rejected by
            // AddRow.
            var headerWidth = sheet.Row(1).LastCellUsed()?.Address.ColumnNumber ?? 0;
            CheckWidth(headerWidth);
            headers = Values(sheet.Row(1), headerWidth);
            var ignored = new HashSet<string>(StringComparer.Ordinal);
            // With a marked _FieldCatalog, each header is looked up without its '*', ignoring
            // case, and replaced by its import name. A header with no entry stays as it is. Two
            // column-A entries that are equal under those rules make ToDictionary throw.
            if (workbook.TryGetWorksheet("_FieldCatalog", out var keys) && keys.Cell(1, 4).GetString() == "ATTRIBUTE")
            {
                var labels = keys.Column(1).CellsUsed().ToDictionary(c => c.GetString().TrimStart('*', ' '),
                    c => keys.Cell(c.Address.RowNumber, 2).GetString(), StringComparer.OrdinalIgnoreCase);
                headers = headers.Select(h => labels.GetValueOrDefault(h.TrimStart('*', ' '), h)).ToList();
                // Column B names in rows marked CAT in column E become columns whose placeholder
                // values are blanked.
                foreach (var cell in keys.Column(5).CellsUsed().Where(c => c.GetString() == "CAT"))
                    ignored.Add(keys.Cell(cell.Address.RowNumber, 2).GetString());
            }
            var originalRows = new List<List<string>>();
            var prefixIndex = -1;
            // A hidden _Source sheet holds the generated rows. They are reordered to the current
            // headers so unchanged rows can be recognised and skipped.
            if (workbook.TryGetWorksheet("_Source", out var generatedGuide) && generatedGuide.Visibility != XLWorksheetVisibility.Visible)
            {
                var originalWidth = generatedGuide.Row(1).LastCellUsed()?.Address.ColumnNumber ?? 0;
                CheckWidth(originalWidth);
                var originalHeaders = Values(generatedGuide.Row(1), originalWidth);
                // prefixIndex is where _Source's first header sits in the current headers. A value
                // of -1 turns the skip test off.
                prefixIndex = headers.IndexOf(originalHeaders[0]);
                // Each current header maps to its index in _Source. Headers missing there get ""
                // in the reordered rows.
                var order = headers.Select(h => originalHeaders.IndexOf(h)).ToArray();
                foreach (var raw in generatedGuide.RowsUsed().Skip(1))
                {
                    var original = Values(raw, originalWidth);
                    originalRows.Add(order.Select(i => i >= 0 ? original[i] : "").ToList());
                }
            }
            foreach (var rowData in sheet.RowsUsed().Where(row => row.RowNumber() > 1))
            {
                // Rows are read at least as wide as the header, and wider when they have more
                // cells, so stray values reach AddRow and are reported.
                var width = rowData.LastCellUsed()?.Address.ColumnNumber ?? 0;
                var data = Values(rowData, Math.Max(width, headers.Count));
                // Placeholder values in the CAT columns are blanked.
                for (var c = 0; c < headers.Count; c++)
                    if (ignored.Contains(headers[c]) && (data[c] is "Mixed" or "x" or "X"))
                        data[c] = "";
                // A row is skipped when its prefix cell has the comment "***" and its values,
                // after the CAT blanking above, equal some _Source row.
                if (prefixIndex >= 0)
                {
                    var prefixCell = rowData.Cell(prefixIndex + 1);
                    if (prefixCell.HasComment && prefixCell.GetComment().Text == "***"
                        && originalRows.Any(row => row.SequenceEqual(data)))
                        continue;
                }
                // A column headed exactly "Card type" after mapping is always emptied, whatever
                // the row holds.
                var directTypeIndex = headers.IndexOf("Card type");
                if (directTypeIndex >= 0) data[directTypeIndex] = "";
                // A "0" in a prefix column headed Gtin becomes empty.
                if (prefixIndex >= 0 && headers[prefixIndex] == "Gtin" && data[prefixIndex] == "0")
                    data[prefixIndex] = "";
                // The spreadsheet row number is passed so errors name the row the user sees.
                AddRow(data, headers, rowData.RowNumber());
            }
            return (headers, rows);
        }
        else if (Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase))
        {
            // The reader detects a byte-order mark. Blank lines before the header are skipped, and
            // a file with nothing else throws.
            using var stream = new StreamReader(path, Encoding.UTF8, true);
            string? first;
            do { first = stream.ReadLine(); } while (first != null && string.IsNullOrWhiteSpace(first));
            if (first == null) throw new InvalidOperationException("The CSV file is empty.");
            // The separator is whichever of ';', ',' or tab splits the header into the most
            // fields; MaxBy keeps the first on a tie. "a;b,c" splits into 2, 2 and 1 fields, so
            // ';' is used.
            var separator = new[] { ';', ',', '\t' }.MaxBy(d => ReadCsvFields(first, d).Count);
            headers = ReadCsvFields(first, separator);
            CheckWidth(headers.Count);
            // The parser continues on the same reader after the header line. Data lines are not
            // trimmed, and no _FieldCatalog mapping or placeholder blanking applies.
            using var parser = new TextFieldParser(stream);
            parser.SetDelimiters(separator.ToString());
            // The parser's LineNumber starts at 1 on the line after the header, so adding one
            // gives the line number counted from the header line.
            try { while (!parser.EndOfData) { var lineNumber = parser.LineNumber + 1; var values = parser.ReadFields(); if (values != null) AddRow(values.ToList(), headers, lineNumber); } }
            catch (MalformedLineException exception) { throw new InvalidOperationException($"Malformed CSV line {exception.LineNumber + 1}.", exception); }
            return (headers, rows);
        }
        else throw new InvalidOperationException("Only .xlsx and .csv catalogue files are supported.");
        // Non-empty values under no header throw first. Blank rows are then skipped, and the
        // 100,001st non-blank row throws because the check comes before the Add.
        void AddRow(List<string> values, List<string> headers, long number)
        {
            for (var i = 0; i < values.Count; i++)
                if (values[i].Length > 0 && (i >= headers.Count || headers[i].Length == 0))
                    throw new InvalidOperationException($"Row {number} has a value at spreadsheet column {i + 1} without a catalogue header.");
            if (!values.Any(v => v.Length > 0)) return;
            if (rows.Count >= MaximumInputGtins)
                throw new InvalidOperationException($"The file contains more than {MaximumInputGtins:N0} catalogue rows. Split it into several files.");
            // Cutting at the header count drops only empty extras, since non-empty ones have
            // already thrown. Padding fills short CSV lines up to the header width.
            rows.Add(values.Take(headers.Count).Concat(Enumerable.Repeat("", Math.Max(0, headers.Count - values.Count))).ToList());
        }
        // Reads exactly width cells. Error cells throw with their address, date cells become
        // yyyy-MM-dd, and others give trimmed formatted text.
        List<string> Values(IXLRow row, int width) => Enumerable.Range(1, width).Select(i =>
        {
            var cell = row.Cell(i);
            if (cell.DataType == XLDataType.Error) throw new InvalidOperationException(
                $"Cell {cell.Address} contains an error value.");
            if (cell.DataType == XLDataType.DateTime) return cell.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return cell.GetFormattedString().Trim();
        }).ToList();
    }
    /// <summary>
    /// Writes six columns per result. Gtin and Feed ID are text-formatted, and the Status cell
    /// turns dark red for error rows.
    /// </summary>
    public static void WriteCatalogImportResults(string path, IEnumerable<CatalogImportResultRow> rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Catalogue import");
        var headers = new[] { "No", "Gtin", "Product name", "Status", "Feed ID", "Result" };
        for (var i = 0; i < headers.Length; i++)
        {
            sheet.Cell(1, i + 1).Value = headers[i];
            sheet.Cell(1, i + 1).Style.Font.Bold = true;
            sheet.Cell(1, i + 1).Style.Fill.BackgroundColor = XLColor.LightBlue;
        }
        var row = 2;
        foreach (var item in rows)
        {
            sheet.Cell(row, 1).Value = item.Number;
            sheet.Cell(row, 2).Value = item.Gtin;
            sheet.Cell(row, 2).Style.NumberFormat.Format = "@";
            sheet.Cell(row, 3).Value = item.GoodName;
            sheet.Cell(row, 4).Value = item.Status;
            sheet.Cell(row, 5).Value = item.FeedId;
            sheet.Cell(row, 5).Style.NumberFormat.Format = "@";
            sheet.Cell(row, 6).Value = item.Result;
            if (item.IsError) sheet.Cell(row, 4).Style.Font.FontColor = XLColor.DarkRed;
            row++;
        }
        sheet.SheetView.FreezeRows(1);
        sheet.RangeUsed()?.SetAutoFilter();
        sheet.Columns().AdjustToContents();
        foreach (var column in sheet.ColumnsUsed()) if (column.Width > 90) column.Width = 90;
        workbook.SaveAs(path);
    }

    // Workbooks whose uncompressed size exceeds 128 MB are read by the streaming reader.
    private static bool UseLargeCodeReader(string path)
    {
        // A file over 256 MB on disk (268,435,456 bytes) is refused. Otherwise the streaming
        // reader is chosen when the validated uncompressed total exceeds 128 MB (134,217,728
        // bytes); a 20 MB workbook that expands to 150 MB qualifies.
        var sourceBytes = new FileInfo(path).Length;
        if (sourceBytes > 268435456)
            throw new InvalidOperationException("This workbook is larger than 256 MB. Save markings as CSV or TXT and import in smaller parts.");
        return ValidateXlsxArchive(path, true) > 134217728;
    }
    /// <summary>
    /// Checks the sizes from the ZIP directory without extracting anything and returns the total
    /// uncompressed bytes. The limits are 20,000 entries, 100 MB per entry and 200 MB in total. For
    /// code sheets, shared strings and worksheet XML may reach 1 GB each and the total 1.5 GB.
    /// </summary>
    private static long ValidateXlsxArchive(string path, bool markingCodeSheet = false)
    {
        using var archive = ZipFile.OpenRead(path);
        if (archive.Entries.Count > 20000) throw new InvalidOperationException("This XLSX has too many ZIP entries.");
        var extractedBytes = 0L;
        foreach (var entry in archive.Entries)
        {
            var limitedXml = markingCodeSheet && (entry.FullName == "xl/sharedStrings.xml"
                || (entry.FullName.StartsWith("xl/worksheets/", StringComparison.Ordinal) && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)));
            if (entry.Length > (limitedXml ? 1024L : 100) * 1024 * 1024)
                throw new InvalidOperationException("This XLSX contains an oversized internal file.");
            // checked turns a total overflow into an OverflowException instead of a wrapped
            // negative sum.
            extractedBytes = checked(extractedBytes + entry.Length);
            if (extractedBytes > (markingCodeSheet ? 1536L : 200) * 1024 * 1024)
                throw new InvalidOperationException("This XLSX has an excessive uncompressed size.");
            // A ratio above 1000 to 1 throws: 5 KB compressed expanding to 6,000 KB is 1,200.
            // Entries with a compressed length of 0 skip the test.
            if (entry.CompressedLength > 0 && (double)entry.Length / entry.CompressedLength > 1000)
                throw new InvalidOperationException("This XLSX has an excessive compression ratio.");
        }
        return extractedBytes;
    }
    /// <summary>
    /// Collects characters up to the first separator outside quotes and trims the result. Quotes
    /// toggle quoting and are not kept, and a doubled quote inside quotes gives one quote, so
    /// "12;3";x gives 12;3.
    /// </summary>
    private static string ReadFirstCsvField(string line, char separator)
    {
        var quoted = false;
        var value = new StringBuilder();
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { value.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (c == separator && !quoted) break;
            else value.Append(c);
        }
        return value.ToString().Trim();
    }


    /// <summary>
    /// Splits on separators outside quotes and trims each field, with the same quote rules as
    /// ReadFirstCsvField. The result always has at least one element, and a trailing separator adds
    /// an empty field: a;"b""c"; gives a, b"c and "".
    /// </summary>
    private static List<string> ReadCsvFields(string line, char separator)
    {
        var result = new List<string>();
        var value = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { value.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (c == separator && !quoted)
            {
                result.Add(value.ToString().Trim());
                value.Clear();
            }
            else value.Append(c);
        }
        result.Add(value.ToString().Trim());
        return result;
    }
}
