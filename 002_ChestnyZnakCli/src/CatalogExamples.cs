using ClosedXML.Excel;

namespace ChestnyZnakCli;

/// <summary>
/// Примеры строк и списки выбора для шаблонов карточек Excel. Attribute columns are headed
/// "[id] name" (group workbook), "id|name" (fill template) or CatalogFieldOrder.TypeColumn for the
/// value type; a leading "*" marks a required column.
/// </summary>
public static class CatalogExamples
{
    /// <summary>An example GTIN-14 (the one the templates' hints give).</summary>
    private const string ExampleGtin = "04690433100027";
    /// <summary>The hidden sheet that holds the lists the choice columns offer.</summary>
    private const string ListsSheet = "Значения";
    /// <summary>Choices reach this far down the sheet, as the category choice does.</summary>
    private const int LastChoiceRow = 100001;
    private static readonly string[] CardTypeHeaders = ["Способ формирования карточки", "Card type", CatalogCardType.Column];

    /// <summary>Fill of a header cell: warm for required columns, light blue for the others.</summary>
    public static XLColor HeaderColor(bool required) => XLColor.FromHtml(required ? "#FFF0D2" : "#EEF2FF");

    /// <summary>An example row for headers with no category behind them: only the GTIN is shown.</summary>
    public static IReadOnlyList<string> DefaultRow(List<string> headers) =>
        headers.Select(header => Example(header, null, "", [])).ToList();

    /// <summary>
    /// One example row for a category: the GTIN, the TN VED, the category's name, and for each
    /// attribute its first preset value and first value type.
    /// </summary>
    public static List<IReadOnlyList<string>> ForCategory(List<string> headers, NationalCatalogCategory? category, string tnved,
        List<NationalCatalogAttributeDefinition> fields) =>
        [headers.Select(header => Example(header, category, tnved, fields)).ToList()];

    /// <summary>One example row per card of the group, in the cards' order.</summary>
    public static List<IReadOnlyList<string>> ForGroup(string group, List<string> headers,
        List<(NationalCatalogCategory Category, List<NationalCatalogAttributeDefinition> Fields)> models) =>
        models.Select(model => ForCategory(headers, model.Category, "", model.Fields)[0])
            .Select(row => (IReadOnlyList<string>)headers.Select((header, index) =>
                CardTypeHeaders.Contains(Raw(header)) ? CatalogCardType.Choices(group)[0] : row[index]).ToList())
            .ToList();

    /// <summary>
    /// Adds a choice list to every column whose values are fixed: an attribute's preset values
    /// (named Справочник{column}), its value types (Значения{column}) and, for a group, the card
    /// types. The lists go to a hidden sheet; the names are keyed by the 1-based column number.
    /// </summary>
    public static void AddChoices(IXLWorksheet sheet, IEnumerable<NationalCatalogAttributeDefinition> fields,
        List<(NationalCatalogCategory Category, List<NationalCatalogAttributeDefinition> Fields)>? models, string? group)
    {
        var all = fields.Concat(models?.SelectMany(model => model.Fields) ?? []).DistinctBy(field => field.AttrId).ToList();
        var workbook = sheet.Workbook;
        var lists = workbook.TryGetWorksheet(ListsSheet, out var existing) ? existing : workbook.AddWorksheet(ListsSheet);
        var lastColumn = sheet.Row(1).LastCellUsed()?.Address.ColumnNumber ?? 0;
        for (var column = 1; column <= lastColumn; column++)
        {
            var header = Raw(sheet.Cell(1, column).GetString());
            var (field, isType) = FieldFor(header, all);
            var (name, values) = field is null
                ? CardTypeHeaders.Contains(header) && group is not null ? ("Типы" + column, CatalogCardType.Choices(group)) : (null, null)
                : isType ? ("Значения" + column, field.ValueTypes) : ("Справочник" + column, field.Preset);
            values = values?.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().ToList();
            if (name is null || values is not { Count: > 0 }) continue;
            var listColumn = (lists.LastColumnUsed()?.ColumnNumber() ?? 0) + 1;
            for (var index = 0; index < values.Count; index++)
                lists.Cell(index + 1, listColumn).SetValue(values[index]);
            workbook.DefinedNames.Add(name, lists.Range(1, listColumn, values.Count, listColumn));
            sheet.Range(2, column, LastChoiceRow, column).CreateDataValidation().List("=" + name);
        }
        lists.Hide();
    }

    /// <summary>
    /// Writes the example rows from row 2 on, as text. Cells of attributes the row's card does not
    /// have are shaded, so the row shows which columns it uses.
    /// </summary>
    public static void AddSheet(IXLWorksheet sheet, IEnumerable<IReadOnlyList<string>> rows,
        Func<IReadOnlyList<string>, IEnumerable<NationalCatalogAttributeDefinition>?> fieldsForRow)
    {
        var headers = Enumerable.Range(1, sheet.Row(1).LastCellUsed()?.Address.ColumnNumber ?? 0)
            .Select(column => Raw(sheet.Cell(1, column).GetString())).ToList();
        var rowNumber = 2;
        foreach (var row in rows)
        {
            var own = fieldsForRow(row)?.Select(field => field.AttrId).ToHashSet();
            for (var index = 0; index < row.Count; index++)
            {
                var cell = sheet.Cell(rowNumber, index + 1);
                cell.SetValue(row[index] ?? "");
                if (own is not null && index < headers.Count && AttributeId(headers[index]) is { } id && !own.Contains(id))
                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#E0E0E0");
            }
            rowNumber++;
        }
    }

    private static string Example(string header, NationalCatalogCategory? category, string tnved,
        List<NationalCatalogAttributeDefinition> fields)
    {
        var raw = Raw(header);
        if (raw.Equals("GTIN", StringComparison.OrdinalIgnoreCase)) return ExampleGtin;
        if (raw is "ТНВЭД" or "TN VED EAEU") return tnved;
        if (raw is "Карточка товара оператора" or "Product category") return category?.CatName ?? "";
        var (field, isType) = FieldFor(raw, fields);
        if (field is null) return "";
        return (isType ? field.ValueTypes : field.Preset)?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
    }

    /// <summary>The attribute a column holds, and whether it is that attribute's value-type column.</summary>
    private static (NationalCatalogAttributeDefinition? Field, bool IsType) FieldFor(string raw,
        IEnumerable<NationalCatalogAttributeDefinition> fields)
    {
        foreach (var field in fields)
        {
            if (raw == CatalogFieldOrder.TypeColumn(field)) return (field, true);
            if (raw == $"[{field.AttrId}] {field.AttrName}" || raw == $"{field.AttrId}|{field.AttrName}") return (field, false);
        }
        return (null, false);
    }

    /// <summary>The attribute id of a "[id] name", "id|name" or "id - name-тип" header.</summary>
    private static int? AttributeId(string raw)
    {
        var digits = new string(raw.TrimStart('[').TakeWhile(char.IsAsciiDigit).ToArray());
        var rest = raw.TrimStart('[')[digits.Length..];
        return digits.Length > 0 && (rest.StartsWith("] ") || rest.StartsWith('|') || rest.StartsWith(" - ")) ? int.Parse(digits) : null;
    }

    private static string Raw(string header) => header.TrimStart('*', ' ');
}
