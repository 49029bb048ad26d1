/*
 * Builds a spreadsheet template for entering catalog cards and saves it to a file the user picks.
 * It may first fetch one of the account's own products as a sample card. It then takes the TNVED
 * code and category from the UI, falling back to that sample. Next it loads the category's
 * attribute definitions and turns them into columns after nine fixed leading columns. A sample
 * card in the matching category supplies the example row; otherwise CatalogExamples generates one.
 * Main columns are moved ahead of the rest, one or two trailing columns are appended, and
 * ExcelHelper writes the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ChestnyZnakCli;

public partial class NationalCatalogWindow : UserControl
{
    /// <summary>
    /// Returns the first attribute whose name contains any of the given names (case-insensitive)
    /// and whose value is not blank, or null if none does; a null name is replaced by a fallback
    /// before matching.
    /// </summary>
    private static ProductAttribute? FindAttribute(string[] names, IEnumerable<ProductAttribute> attrs) => attrs.FirstOrDefault(item => names.Any(name => (item.AttrName ?? j.daltedor.ple()).Contains(name, StringComparison.OrdinalIgnoreCase)) && !string.IsNullOrWhiteSpace(item.AttrValue));

    private sealed record SideAttribute(string Group, string Name, string Value, Visibility GroupVisibility);

    /// <summary>
    /// Throws InvalidOperationException when no TNVED code can be found, or when the category is
    /// missing, non-positive or absent from _groupCategories. Returns without writing anything if
    /// the save dialog is cancelled.
    /// </summary>
    private async Task ExportCatalogTemplateAsync()
    {
        ProductCardInfo? sampleCard = null;
        // Any failure while fetching the sample is swallowed, so the template is still built, just
        // without a sample-based example row.
        try
        {
            string? gtin = (await _client.GetOwnProductsAsync(null, null, j.daltedor.svy())).Goods?.FirstOrDefault(g => !string.IsNullOrWhiteSpace(g.Gtin))?.Gtin;
            if (gtin != null)
            {
                sampleCard = (await _client.GetProductInfoAsync(new string[1] { gtin })).FirstOrDefault();
            }
        }
        catch
        {
        }
        string tnvedInput = CurrentTnvedInput();
        if (tnvedInput.Length == 0)
        {
            // An empty UI input falls back to the sample card's TNVED code.
            tnvedInput = sampleCard?.Tnved ?? j.daltedor.ple();
        }
        if (tnvedInput.Length == 0)
        {
            throw new InvalidOperationException(j.daltedor.abrm());
        }
        string tnved = RequiredDigits(tnvedInput, j.daltedor.qjg(), 4, 10);
        // The category picked in the combo box wins; the sample card's first category is used only
        // when nothing is selected.
        long? categoryId = ((CategoryCombo.SelectedItem as NationalCatalogCategory)?.CatId ?? sampleCard?.Categories?.FirstOrDefault()?.CatId);
        if (!categoryId.HasValue || categoryId.GetValueOrDefault() <= 0 || !_groupCategories.Any(c => c.CatId == categoryId))
        {
            throw new InvalidOperationException(j.daltedor.abrn());
        }
        // A sample from another category is dropped so its values never end up in this category's
        // example row.
        if (!(sampleCard?.Categories?.Any(c => c.CatId == categoryId) ?? false))
        {
            sampleCard = null;
        }
        List<NationalCatalogAttributeDefinition> attributes = await _client.GetAttributesAsync(tnved, categoryId, j.daltedor.zts());
        List<ExcelHelper.CatalogTemplateColumn> columns = new List<ExcelHelper.CatalogTemplateColumn>
        {
            new ExcelHelper.CatalogTemplateColumn(j.daltedor.qjg(), IsMain: true),
            new ExcelHelper.CatalogTemplateColumn(j.daltedor.rht(), IsMain: true),
            new ExcelHelper.CatalogTemplateColumn(j.daltedor.ppl(), IsMain: true),
            new ExcelHelper.CatalogTemplateColumn(j.daltedor.rfu(), IsMain: true),
            new ExcelHelper.CatalogTemplateColumn(j.daltedor.rim(), IsMain: false, j.daltedor.abro()),
            new ExcelHelper.CatalogTemplateColumn(j.daltedor.rfw(), IsMain: false, j.daltedor.abrp()),
            new ExcelHelper.CatalogTemplateColumn(j.daltedor.rgl(), IsMain: false, j.daltedor.tyc()),
            new ExcelHelper.CatalogTemplateColumn(j.daltedor.rjb(), IsMain: false),
            new ExcelHelper.CatalogTemplateColumn(j.daltedor.rjc(), IsMain: false, j.daltedor.tye())
        };
        // Attributes that CatalogFieldOrder maps to a main column are skipped here and get no
        // extra column.
        foreach (NationalCatalogAttributeDefinition item in CatalogFieldOrder.ForCategory(attributes).Where((NationalCatalogAttributeDefinition f) => CatalogFieldOrder.MainColumn(f.AttrId) == null))
        {
            List<string> preset = item.Preset;
            // When a preset list exists, at most its first 60 values are joined into the column's
            // group text.
            string groupName = ((preset != null && preset.Count > 0) ? (j.daltedor.tyn() + string.Join(j.daltedor.rxu(), item.Preset.Take(60))) : (item.GroupName ?? j.daltedor.ple()));
            if (CatalogFieldOrder.HasTypes(item))
            {
                // The type column goes right before its value column and shares the value column's
                // IsMain flag.
                columns.Add(new ExcelHelper.CatalogTemplateColumn(CatalogFieldOrder.TypeColumn(item), item.AttrType == j.daltedor.tyo(), null));
            }
            columns.Add(new ExcelHelper.CatalogTemplateColumn($"{j.daltedor.qfk()}{item.AttrId}{j.daltedor.qfm()}{item.AttrName}", item.AttrType == j.daltedor.tyo(), (!string.IsNullOrWhiteSpace(groupName)) ? groupName : null));
        }
        List<string>? example = null;
        if (sampleCard != null)
        {
            // Sample values are grouped by attribute id, and repeated ids are joined into one
            // string; ids of zero or below are ignored.
            Dictionary<int, string> sampleValuesById = (from a in sampleCard.GoodAttrs ?? new List<ProductAttribute>()
                where a.AttrId > 0
                group a by a.AttrId).ToDictionary((IGrouping<int, ProductAttribute> g) => g.Key, (IGrouping<int, ProductAttribute> g) => string.Join(j.daltedor.rxu(), g.Select((ProductAttribute a) => a.AttrValue)));
            example = new List<string>
            {
                sampleCard.Tnved ?? tnved,
                sampleCard.Gtin ?? j.daltedor.ple(),
                sampleCard.GoodName ?? j.daltedor.ple(),
                sampleCard.BrandName ?? j.daltedor.ple(),
                (sampleCard.Categories?.FirstOrDefault()?.CatId.ToString()) ?? j.daltedor.ple(),
                j.daltedor.rfx(),
                j.daltedor.ple(),
                j.daltedor.ple(),
                j.daltedor.ple()
            };
            // Uses the same filter and order as the column loop, so each example entry lines up
            // with its column.
            foreach (NationalCatalogAttributeDefinition definition in CatalogFieldOrder.ForCategory(attributes).Where((NationalCatalogAttributeDefinition f) => CatalogFieldOrder.MainColumn(f.AttrId) == null))
            {
                if (CatalogFieldOrder.HasTypes(definition))
                {
                    example.Add(string.Join(j.daltedor.rxu(), from a in sampleCard.GoodAttrs ?? new List<ProductAttribute>()
                        where a.AttrId == definition.AttrId
                        select a.AttrValueType));
                }
                example.Add(sampleValuesById.GetValueOrDefault(definition.AttrId, j.daltedor.ple()));
            }
        }
        SaveFileDialog dialog = new SaveFileDialog
        {
            Filter = j.daltedor.rif(),
            FileName = j.daltedor.abrq() + tnved + j.daltedor.qjk()
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // OrderByDescending is a stable sort, so main columns move first and keep their relative
        // order. For example, flags [main, not, main] give indices [0, 2, 1].
        List<int> columnOrder = Enumerable.Range(0, columns.Count).OrderByDescending(index => columns[index].IsMain).ToList();
        List<ExcelHelper.CatalogTemplateColumn> orderedColumns = columnOrder.Select(index => columns[index]).ToList();
        IReadOnlyList<string> orderedExample;
        if (example != null)
        {
            // The example row was built in the same order as columns (nine fixed entries, then an
            // optional type value and a value per attribute), so every index in columnOrder exists in
            // it.
            orderedExample = columnOrder.Select(index => example[index]).ToList();
        }
        else
        {
            // Takes the first row CatalogExamples generates; First throws if it yields none.
            orderedExample = CatalogExamples.ForCategory(orderedColumns.Select((ExcelHelper.CatalogTemplateColumn c) => c.Header).ToList(), _groupCategories.First(c => c.CatId == categoryId), tnved, attributes).First();
        }
        // These columns are appended after the reordering, so they always come after the attribute
        // columns.
        orderedColumns.Add(new ExcelHelper.CatalogTemplateColumn(j.daltedor.rgk(), IsMain: false, j.daltedor.abrr()));
        List<string> templateValues = orderedExample.ToList();
        templateValues.Add(j.daltedor.rda());
        // The extra column and its placeholder value are added only when some card type choice for
        // the product group has contents.
        if (CatalogCardType.Choices(_productGroup).Any(CatalogCardType.HasContents))
        {
            orderedColumns.Add(new ExcelHelper.CatalogTemplateColumn(j.daltedor.rkj(), IsMain: false, j.daltedor.tyk()));
            templateValues.Add(j.daltedor.ple());
        }
        ExcelHelper.WriteCatalogTemplate(dialog.FileName, orderedColumns, templateValues, attributes, _productGroup);
        // columns.Count excludes the trailing columns appended above.
        ResultTextBox.Text = j.daltedor.abrs() + dialog.FileName + j.daltedor.rmc() + j.daltedor.abrt() + columns.Count + j.daltedor.abru() + (attributes.Count((NationalCatalogAttributeDefinition x) => x.AttrType == j.daltedor.tyo()) + 4) + j.daltedor.xwl() + j.daltedor.rlr();
    }
}
