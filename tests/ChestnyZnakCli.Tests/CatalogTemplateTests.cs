using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The category template the template window saves (ExcelHelper.WriteCatalogFillTemplate), read
/// back as the catalog import reads a chosen file (ExcelHelper.ReadCatalogRows).
/// </summary>
public class CatalogTemplateTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();

    public void Dispose() => _folder.Delete(true);

    [Fact]
    public void A_category_template_reads_back_under_the_import_columns()
    {
        var category = new NationalCatalogCategory { CatId = 7001, CatName = "Игрушки мягкие", Active = true };
        var definitions = new List<NationalCatalogAttributeDefinition>
        {
            new() { AttrId = 2478, AttrName = "Полное наименование товара", AttrType = "m" },
            new() { AttrId = 2504, AttrName = "Товарный знак", AttrType = "m" },
            new() { AttrId = 13933, AttrName = "Код ТНВЭД", AttrType = "m" },
            new() { AttrId = 9001, AttrName = "Материал", AttrType = "m", Preset = ["Текстиль", "Пластик"], PresetOnly = true },
            new() { AttrId = 9002, AttrName = "Вес", AttrType = "o", ValueTypes = ["г", "кг"] },
        };
        var path = Path.Combine(_folder.FullName, "Шаблон игрушки ТНВЭД 9503004100.xlsx");

        ExcelHelper.WriteCatalogFillTemplate(path, "Игрушки (номер toys)", "9503004100", category, definitions, false, "toys");
        var (headers, rows) = ExcelHelper.ReadCatalogRows(path);

        // The columns the import requires, its optional ones and the category's attributes, in the
        // import's own words; the attributes read from base columns have no column of their own.
        foreach (var column in new[] { "ТН ВЭД", "Наименование товара", "Товарный знак", "GTIN", "Категория", "Тип карточки", "Условный набор",
                     "Атрибут 9001: Материал", "Атрибут 9002: Вес", CatalogFieldOrder.TypeColumn(definitions[4]) })
            Assert.Contains(column, headers);
        Assert.DoesNotContain(headers, header => header.StartsWith("Атрибут 2478") || header.StartsWith("Атрибут 13933"));
        Assert.Equal(headers.Count, headers.Distinct(StringComparer.OrdinalIgnoreCase).Count());

        // The example row comes back as one card row, its values under their columns.
        var row = Assert.Single(rows);
        string Value(string column) => row[headers.IndexOf(column)];
        Assert.Equal("9503004100", Value("ТН ВЭД"));
        Assert.Equal("Игрушки мягкие", Value("Категория"));
        Assert.Equal("Текстиль", Value("Атрибут 9001: Материал"));
        Assert.Equal("г", Value(CatalogFieldOrder.TypeColumn(definitions[4])));
        Assert.Equal("", Value("Наименование товара"));
    }
}
