using ClosedXML.Excel;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The order's codes saved as a workbook (the order window's "Сохранить на диск":
/// ExcelHelper.ExportSuzCodesToExcel with the catalog's name and TN VED of each code's GTIN) and
/// read back as the program imports a file of codes.
/// </summary>
public class SuzOrderExportTests : IDisposable
{
    private const string Gs = "\u001d";
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();

    public void Dispose() => _folder.Delete(true);

    [Fact]
    public void Exported_order_codes_read_back_as_the_same_codes_with_each_product_s_name_and_tn_ved()
    {
        string[] codes =
        [
            "0104600000000017215AAAAAAAAAAAA1" + Gs + "93Ab1+",
            "0104600000000017215AAAAAAAAAAAA2" + Gs + "93Ab2+",
            "0104600000000024215BBBBBBBBBBBB1" + Gs + "93Bb1+",
        ];
        var products = new Dictionary<string, (string Name, string Tnved)>
        {
            ["04600000000017"] = ("Кроссовки беговые", "6404110000"),
        };
        var path = Path.Combine(_folder.FullName, "codes-order.xlsx");

        ExcelHelper.ExportSuzCodesToExcel(codes, path,
            code => products.TryGetValue(code.Substring(2, 14), out var product) ? product : ("", ""));

        Assert.Equal(codes, ExcelHelper.ReadMarkingCodesPreservingContent(path));
        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheet(1);
        Assert.Equal(["Код маркировки", "Product name", "TN VED"], sheet.Row(1).Cells(1, 3).Select(cell => cell.GetString()));
        Assert.Equal(["Кроссовки беговые", "6404110000"], sheet.Row(3).Cells(2, 3).Select(cell => cell.GetString()));
        Assert.Equal(["", ""], sheet.Row(4).Cells(2, 3).Select(cell => cell.GetString()));
    }
}
