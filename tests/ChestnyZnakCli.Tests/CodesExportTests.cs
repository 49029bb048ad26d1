/*
 * Exports CisResult rows with ExcelHelper.ExportResultsToExcel and reads the file back as an
 * edited export. ReadMarkingCodesPreservingContent returns the codes in row order and passes its
 * callback a table of each code's other columns, keyed by the full code. Those columns hold the
 * values as they are displayed, not the raw service values. A workbook marked with the results
 * custom property is read by its code column header, wherever that column sits.
 */
using ChestnyZnakCli;
using ClosedXML.Excel;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The codes table exported for editing (ExcelHelper.ExportResultsToExcel) and read back as the
/// "Загрузить изменённый Excel" import reads it.
/// </summary>
public class CodesExportTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();

    public void Dispose() => _folder.Delete(true);

    [Fact]
    public void Exported_results_read_back_as_their_codes_with_the_shown_values_as_file_fields()
    {
        var rows = new List<CisResult>
        {
            new()
            {
                Cis = "0104607014000223215KCnWOE\u001d93dGVz", Gtin = "04607014000223", Status = "INTRODUCED",
                EmissionType = ApiDictionaries.EmissionProduction, Brand = "Alfa", ProducedDate = "2026-03-01",
                StructureValid = true, CatalogColor = "красный",
            },
            new() { Cis = "0104607014000230215ZXcvBN", Gtin = "04607014000230", StructureValid = false, VerificationPassed = false },
        };
        var path = Path.Combine(_folder.FullName, "Коды_2.xlsx");

        ExcelHelper.ExportResultsToExcel(rows, path);
        // This stays null unless the reader hands its field table to the callback, so the NotNull
        // check shows that it did.
        Dictionary<string, Dictionary<string, string>>? fields = null;
        var codes = ExcelHelper.ReadMarkingCodesPreservingContent(path, CancellationToken.None, table => fields = table);

        // The code with its tail after the group separator comes back whole, and the codes keep
        // their row order.
        Assert.Equal(rows.Select(row => row.Cis!), codes);
        Assert.NotNull(fields);
        var first = fields[rows[0].Cis!];
        // Fields hold the display strings, such as StatusDisplay, not the stored status code.
        Assert.Equal(rows[0].StatusDisplay, first["Status"]);
        Assert.Equal(rows[0].EmissionTypeDisplay, first["Emission type"]);
        Assert.Equal(rows[0].ProducedDateDisplay, first["Production date"]);
        // StructureValid true exports as "OK", false as "INVALID", and unset as "skipped", as the
        // next test shows.
        Assert.Equal("OK", first["Structure"]);
        Assert.Equal("красный", first["Colour"]);
        Assert.Equal("Alfa", first["Brand"]);
        // The running number and the dropped licences and attributes columns are not fields.
        Assert.False(first.ContainsKey("No"));
        Assert.False(first.ContainsKey("Licences"));
        Assert.False(first.ContainsKey("Attributes"));
        Assert.Equal(rows[1].VerificationDisplay, fields[rows[1].Cis!]["Verification"]);
        Assert.Equal("INVALID", fields[rows[1].Cis!]["Structure"]);
    }

    [Fact]
    public void A_row_whose_structure_was_not_checked_exports_as_skipped_not_invalid()
    {
        var path = Path.Combine(_folder.FullName, "Коды_1.xlsx");

        ExcelHelper.ExportResultsToExcel([new CisResult { Cis = "0104607014000230215ZXcvBN" }], path);

        // ReadEditedExport returns a nullable table, hence the null-forgiving operator. A
        // structure that was never checked must read as skipped, not as a failed check.
        Assert.Equal("skipped", ExcelHelper.ReadEditedExport(path)!["0104607014000230215ZXcvBN"]["Structure"]);
    }

    [Fact]
    public void A_workbook_exported_from_the_codes_grid_reads_back_by_its_code_column()
    {
        // «Выгрузить в Excel» (ExportCodesView, over the WPF grid: not run here) writes the grid's
        // visible columns under their headers, the code column's being CodeColumnHeader, and marks
        // the workbook as its export.
        const string code = "0104607014000223215KCnWOE";
        var path = Path.Combine(_folder.FullName, "Коды_1.xlsx");
        using (var workbook = new XLWorkbook())
        {
            workbook.CustomProperties.Add("ChestnyZnakResultsV2", "1");
            var sheet = workbook.Worksheets.Add("Коды");
            // The code column is second, behind "Отметка", so the reader has to find it by the
            // CodeColumnHeader text rather than by its position.
            sheet.Cell(1, 1).Value = "Отметка"; sheet.Cell(1, 2).Value = ExcelHelper.CodeColumnHeader; sheet.Cell(1, 3).Value = "Бренд";
            sheet.Cell(2, 1).Value = "False"; sheet.Cell(2, 2).Value = code; sheet.Cell(2, 3).Value = "Alfa";
            workbook.SaveAs(path);
        }
        Dictionary<string, Dictionary<string, string>>? fields = null;

        Assert.Equal([code], ExcelHelper.ReadMarkingCodesPreservingContent(path, CancellationToken.None, table => fields = table));
        // Fields from this workbook are keyed by the workbook's own header text, here the Russian
        // "Бренд".
        Assert.Equal("Alfa", fields![code]["Бренд"]);
    }
}
