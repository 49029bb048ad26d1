/*
 * Reads several code files through FileBatchImport.Read, which calls
 * ReadMarkingCodesPreservingContent for each path. It gathers the codes, the number of files and
 * one message per failed file. Workbook rows also pass their other columns to a callback, and the
 * helper merges these into one table of file fields. CSV and text files give codes only.
 */
using ChestnyZnakCli;
using ClosedXML.Excel;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The codes table's import of code files as LoadCisCodeFilesAsync runs it: FileBatchImport over
/// ExcelHelper.ReadMarkingCodesPreservingContent, whose edit buffer gives the rows' file fields.
/// </summary>
public class CodesFileImportTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();

    public void Dispose() => _folder.Delete(true);

    /// <summary>
    /// Each file's table is copied into one ordinal dictionary, so a code found in two workbooks
    /// keeps the fields of the later one.
    /// </summary>
    private (FileBatchImport.Result Batch, Dictionary<string, Dictionary<string, string>> Fields) Import(params string[] paths)
    {
        var fields = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        var batch = FileBatchImport.Read(paths,
            path => ExcelHelper.ReadMarkingCodesPreservingContent(path, CancellationToken.None,
                table => { foreach (var (code, values) in table) fields[code] = values; }));
        return (batch, fields);
    }

    [Fact]
    public void Codes_come_from_a_workbook_with_its_columns_as_file_fields_and_from_csv_and_txt_lines()
    {
        var workbookPath = Path.Combine(_folder.FullName, "codes.xlsx");
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.Worksheets.Add("Коды");
            string[][] cells =
            [
                ["No", "Код маркировки", "Статус", "Бренд"],
                ["1", "0104607014000223215KCnWOE\u001d93dGVz", "введён в оборот", " Alfa "],
                ["2", "0104607014000230215ZXcvBN", "", "Beta"],
            ];
            for (var row = 0; row < cells.Length; row++)
                for (var column = 0; column < cells[row].Length; column++)
                    sheet.Cell(row + 1, column + 1).Value = cells[row][column];
            workbook.SaveAs(workbookPath);
        }
        var csvPath = Path.Combine(_folder.FullName, "codes.csv");
        // The three lines are a quoted line with a doubled quote, an empty line and a padded line.
        // The import unquotes the first so one quote stays inside the code, skips the empty line
        // and trims the last.
        File.WriteAllLines(csvPath, ["\"0104607014000247215QW\"\"erTY\"", "", "  0104607014000254215AsdfGH  "]);
        var txtPath = Path.Combine(_folder.FullName, "codes.txt");
        // The first line is a heading, not a code, and must not appear among the values.
        File.WriteAllLines(txtPath, ["Коды маркировки", "0104607014000230215ZXcvBN"]);

        var (batch, fields) = Import(workbookPath, csvPath, txtPath);

        Assert.Empty(batch.Errors);
        Assert.Equal(3, batch.FileCount);
        // The code that is in both the workbook and the text file appears once, so three files
        // give four distinct codes. Order makes the check independent of reading order.
        Assert.Equal(
            new[] { "0104607014000223215KCnWOE\u001d93dGVz", "0104607014000230215ZXcvBN", "0104607014000247215QW\"erTY", "0104607014000254215AsdfGH" }.Order(),
            batch.Values.Order());
        // The fields are keyed as the rows are looked up (ExcelHelper.CodeKey); "No" is not a field.
        var first = fields[ExcelHelper.CodeKey("0104607014000223215KCnWOE\u001d93dGVz")];
        // The brand's padding is trimmed, and the running-number column is left out.
        Assert.Equal(new Dictionary<string, string> { ["Статус"] = "введён в оборот", ["Бренд"] = "Alfa" }, first);
        Assert.Equal("", fields["0104607014000230215ZXcvBN"]["Статус"]);
        // Only the two workbook rows have fields.
        Assert.Equal(2, fields.Count);
    }

    [Fact]
    public void An_unreadable_file_is_reported_by_name_and_the_other_files_are_still_read()
    {
        var brokenPath = Path.Combine(_folder.FullName, "broken.xlsx");
        File.WriteAllText(brokenPath, "this is not a workbook");
        var txtPath = Path.Combine(_folder.FullName, "codes.txt");
        File.WriteAllLines(txtPath, ["0104607014000223215KCnWOE"]);

        var (batch, fields) = Import(brokenPath, txtPath);

        Assert.Equal(["0104607014000223215KCnWOE"], batch.Values);
        // The unreadable file still counts toward FileCount, and its error starts with its file
        // name.
        Assert.Equal(2, batch.FileCount);
        Assert.StartsWith("broken.xlsx: ", Assert.Single(batch.Errors));
        Assert.Empty(fields);
    }
}
