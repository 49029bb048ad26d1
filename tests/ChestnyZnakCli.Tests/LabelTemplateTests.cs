using System.Text;
using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// Label layouts through the program's own readers and writers, in a folder of the test's own:
/// the template exchange file (the layout store itself writes only under the user's data folder
/// and takes no path, so it is not run here), a text element's fields as the label shows them and
/// the MXL import as the template window calls it.
/// </summary>
public sealed class LabelTemplateTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "label-tests-" + Guid.NewGuid().ToString("N"));

    public LabelTemplateTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void A_layout_exported_to_a_template_file_comes_back_with_its_elements()
    {
        var layout = new LabelLayoutSettings { Name = "Обувь 58×40", SourceGtin = "04607014000223", CustomText = "Сделано в России" };
        var care = new LabelElementSetting("careSymbol", "Стирка при 40 °C", true, "", 30, 30, 6, 6, 0) { Symbol = CareSymbols.All[4].Code };
        var text = new LabelElementSetting(LabelRenderSettings.StaticText, "Состав", true, "", 26, 2, 10, 20, 7)
        {
            TextTemplate = "Артикул {{Article}}, {{Цвет}}",
            TextFields = new() { ["Цвет"] = "catalogField+gv:Цвет" },
        };
        // Turned a quarter: the box's width and height change places.
        text.SetRotation(90);
        layout.Elements.Add(care);
        layout.Elements.Add(text);
        var path = Path.Combine(_folder, "Обувь" + LabelTemplateExchange.Extension);

        LabelTemplateExchange.Export(path, layout);
        var read = LabelTemplateExchange.Import(path);

        Assert.Equal(layout.Name, read.Name);
        Assert.Equal((58d, 40d), (read.WidthMm, read.HeightMm));
        Assert.Equal("04607014000223", read.SourceGtin);
        Assert.Equal("Сделано в России", read.CustomText);
        Assert.Equal(layout.Elements.Select(e => (e.Key, e.Name, e.Visible, e.XMm, e.YMm, e.WidthMm, e.HeightMm)),
            read.Elements.Select(e => (e.Key, e.Name, e.Visible, e.XMm, e.YMm, e.WidthMm, e.HeightMm)));
        // The default label's DataMatrix is the factory's code element.
        Assert.Equal(LabelElementKind.Dm, read.Elements[0].Key);
        Assert.True(read.Elements[0].IsSquare);
        var readText = read.Elements[^1];
        Assert.Equal((90, 20d, 10d), (readText.Rotation, readText.WidthMm, readText.HeightMm));
        Assert.True(readText.IsQuarterTurn);
        Assert.Equal("Артикул {{Article}}, {{Цвет}}", readText.TextTemplate);
        Assert.Equal("catalogField+gv:Цвет", readText.TextFields!["Цвет"]);
        Assert.Equal(CareSymbols.All[4].Code, read.Elements[^2].Symbol);
    }

    [Fact]
    public void A_layout_with_an_element_past_the_label_edge_is_not_exported()
    {
        var layout = new LabelLayoutSettings { Name = "Узкая" };
        layout.Elements.Add(new LabelElementSetting(LabelRenderSettings.ProductName, "Наименование товара", true, "", 50, 2, 20, 5, 7));
        var path = Path.Combine(_folder, "Узкая" + LabelTemplateExchange.Extension);

        var error = Assert.Throws<InvalidOperationException>(() => LabelTemplateExchange.Export(path, layout));

        Assert.Contains("«Наименование товара» выходит за границы", error.Message);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void A_designer_field_token_named_after_its_title_is_expanded_on_the_label()
    {
        // The designer's text with fields names a group field's token after its title and keeps
        // the token's source in the element's fields.
        var text = new LabelElementSetting(LabelRenderSettings.StaticText, "Текст с полями", true, "", 2, 2, 30, 8, 7)
        {
            TextTemplate = "Цвет: {{Цвет из группы}}, {{Article}}",
            TextFields = new() { ["Цвет из группы"] = "catalogField+gv:Цвет" },
        };
        var item = new LabelCodeItem { Article = "AB-12", GroupValues = new() { ["Цвет"] = "Черный" } };

        Assert.Equal("Цвет: Черный, AB-12", LabelVisualFactory.DisplayText(item, new LabelLayoutSettings(), text));
    }

    /// <summary>
    /// A 1С print form: the {MXLCL} signature, then the document group with two section sizes
    /// (20 and 40 rows), text cells (16, column, text) each followed by its row, and the marking
    /// code's barcode object.
    /// </summary>
    private string WriteMxl(string name, string signature = "{MXLCL}")
    {
        var path = Path.Combine(_folder, name + ".mxl");
        File.WriteAllText(path, signature + "\n{{0},1,2,20,{0},1,2,40,\n"
            + "{16,1,{\"ru\",\"ProductName\"}},3,\n"
            + "{16,1,{\"ru\",\"Размер\"}},12,\n"
            + "{16,2,{\"ru\",\"[Размер]\"}},12,\n"
            + "{16,1,{\"ru\",\"TNVED\"}},24,\n"
            + "{1,\"ПечатныйКодЧЗ_ШИ\",0}}\n", Encoding.UTF8);
        return path;
    }

    [Fact]
    public async Task An_mxl_print_form_becomes_a_layout_of_the_factorys_elements()
    {
        var path = WriteMxl("Этикетка ЛП");

        var result = await LabelTemplateImporter.ImportAsync(path, CancellationToken.None, () => (58, 40));

        var layout = result.Layout;
        Assert.Equal(("Этикетка ЛП", 58d, 40d), (layout.Name, layout.WidthMm, layout.HeightMm));
        Assert.Equal(
            new[] { LabelElementKind.Dm, LabelRenderSettings.ProductName, LabelRenderSettings.StaticText, "catalogField" },
            layout.Elements.Select(e => e.Key));
        // The caption and its bracketed value cell are one fixed text; TNVED reads the card's field.
        Assert.Equal("Размер: [Размер]", layout.Elements[2].StaticText);
        Assert.Equal(LabelDocument.Keys.Tnved, layout.Elements[3].FieldKey);
        // Rows map onto the label's height by the second section's 40 rows: row 12 is 11 mm down.
        Assert.Equal(11, layout.Elements[2].YMm, 6);
        Assert.All(layout.Elements, e => Assert.True(e.XMm + e.WidthMm <= 58 && e.YMm + e.HeightMm <= 40));
        Assert.Equal(MxlLabelImporter.Describe(1, true), result.Description);
    }

    [Fact]
    public async Task An_mxl_print_form_for_a_label_of_the_smallest_side_keeps_its_code_inside()
    {
        var path = WriteMxl("Этикетка 10 мм");

        var result = await LabelTemplateImporter.ImportAsync(path, CancellationToken.None, () => (10, 10));

        var code = result.Layout.Elements[0];
        Assert.Equal(LabelElementKind.Dm, code.Key);
        Assert.Equal((8d, 8d), (code.WidthMm, code.HeightMm));
    }

    [Fact]
    public void A_catalog_card_gives_the_label_its_size_and_not_its_cost()
    {
        var item = new LabelCodeItem { Size = "старый" };
        var card = new ProductCardInfo
        {
            GoodAttrs = [new() { AttrId = 1, AttrName = "Стоимость", AttrValue = "1500" }, new() { AttrId = 35, AttrName = "Размер", AttrValue = "42" }],
        };

        LabelCatalogData.Apply(item, card);

        Assert.Equal("42", item.Size);
    }

    [Fact]
    public async Task A_file_without_the_mxl_signature_is_refused()
    {
        var path = WriteMxl("Чужой файл", signature: "{MOXCEL}");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => LabelTemplateImporter.ImportAsync(path, CancellationToken.None, () => (58, 40)));

        Assert.Contains("{MXLCL}", error.Message);
    }
}
