/*
 * Round-trips marketplace barcodes through the Excel template and the JSON store, with GTINs
 * compared after padding to 14 digits. The first test exports two products with a name column and
 * fills one blank barcode in the workbook as a user would. It then imports the sheet back into a
 * GTIN-to-barcode map and saves it twice, to show that an empty barcode deletes its entry. The
 * second test exports one GTIN in both its 13- and 14-digit spellings with different barcodes and
 * expects the import to refuse it.
 */
using ChestnyZnakCli;
using ClosedXML.Excel;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The marketplace barcode store: the Excel template goes out with the products' barcodes and
/// comes back filled in, and the store keeps one barcode per GTIN.
/// </summary>
public class MarketplaceBarcodeStoreTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "marketplace-barcodes-tests-" + Guid.NewGuid().ToString("N"));

    public MarketplaceBarcodeStoreTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Template_exported_with_names_is_imported_back_and_saved_by_gtin()
    {
        var template = Path.Combine(_folder, "Штрихкоды маркировки.xlsx");
        MarketplaceBarcodeStore.Export(template,
        [
            new MarketplaceBarcodeRow { Gtin = "4600000000017", Name = "Кроссовки беговые", Barcode = "2000000000015" },
            new MarketplaceBarcodeRow { Gtin = "04650000000012", Name = "Туфли", Barcode = "" },
        ], name: true);

        using (var book = new XLWorkbook(template))
        {
            var sheet = book.Worksheet(1);
            Assert.Equal("Наименование товара", sheet.Cell(1, 3).GetString());
            Assert.Equal("Кроссовки беговые", sheet.Cell(2, 3).GetString());
            // The user fills in the second product's barcode.
            sheet.Cell(3, 1).Value = "OZN123456789";
            book.Save();
        }

        var imported = MarketplaceBarcodeStore.Import(template);
        // The 13-digit 4600000000017 comes back as 04600000000017: the import pads GTINs to 14
        // digits, so keys match however the GTIN was written.
        Assert.Equal(new Dictionary<string, string> { ["04600000000017"] = "2000000000015", ["04650000000012"] = "OZN123456789" }, imported);

        var store = Path.Combine(_folder, "marketplace-barcodes.json");
        MarketplaceBarcodeStore.Save(imported.Select(x => new MarketplaceBarcodeRow { Gtin = x.Key, Barcode = x.Value }), store);
        // An empty barcode removes its GTIN; the others are kept.
        MarketplaceBarcodeStore.Save([new MarketplaceBarcodeRow { Gtin = "4600000000017", Barcode = "" }], store);
        Assert.Equal(new Dictionary<string, string> { ["04650000000012"] = "OZN123456789" }, MarketplaceBarcodeStore.Load(store));
    }

    [Fact]
    public void A_template_giving_one_gtin_two_barcodes_is_refused()
    {
        var template = Path.Combine(_folder, "template.xlsx");
        MarketplaceBarcodeStore.Export(template,
        [
            new MarketplaceBarcodeRow { Gtin = "04600000000017", Barcode = "A1" },
            new MarketplaceBarcodeRow { Gtin = "4600000000017", Barcode = "A2" },
        ], name: false);

        var error = Assert.Throws<InvalidOperationException>(() => MarketplaceBarcodeStore.Import(template));
        // Both rows pad to 04600000000017 but carry A1 and A2, and the error names the padded
        // form.
        Assert.Contains("04600000000017", error.Message);
    }
}
