/*
 * Keeps a GTIN-to-barcode dictionary as an indented JSON file under local application data,
 * exchanges it with Excel sheets, and lets the user edit it in a WPF dialog. The dialog collapses
 * incoming rows by normalized GTIN, pre-fills their barcodes from the stored file, and keeps them
 * in one list that the grid, the export and the import all share. Export writes that list to a
 * template. Import copies matching barcodes into the list but writes nothing to disk. Only the
 * save button merges the list into the stored file.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace ChestnyZnakCli;

public static class MarketplaceBarcodeStore
{
    private const string GtinHint = " (с нулём в начале или без)";

    public static string StoragePath => DefaultPath;

    static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MarkBot", "marketplace-barcodes.json");

    public static Dictionary<string, string> Load(string? path = null)
    {
        path ??= DefaultPath;
        // With no file yet the store is simply empty, but a file whose JSON body is null is
        // treated as damaged.
        if (!File.Exists(path)) return new Dictionary<string, string>();
        return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
               ?? throw new InvalidOperationException("Локальный словарь штрихкодов повреждён");
    }

    public static void Save(IEnumerable<MarketplaceBarcodeRow> rows, string? path = null)
    {
        path ??= DefaultPath;
        // Existing entries are loaded first, so GTINs absent from the given rows keep their stored
        // barcodes.
        var stored = Load(path);
        foreach (var row in rows)
        {
            var gtin = LabelCatalogData.NormalizeGtin(row.Gtin);
            // The whole save aborts on the first bad row, before any file is touched, because
            // writing happens only after the loop.
            if (gtin.Length != 14 || !gtin.All(char.IsAsciiDigit)) throw new InvalidOperationException("В строке сохранения указан недопустимый GTIN товара: " + row.Gtin);
            // Barcodes may only hold printable ASCII from space to tilde, up to 80 characters. An
            // all-space barcode passes here and is then removed by the next check.
            if (row.Barcode.Any(c => c is < ' ' or > '~') || row.Barcode.Length > 80) throw new InvalidOperationException("Штрихкод для GTIN " + gtin + " содержит недопустимые символы или длину.");
            // A blank barcode deletes the GTIN from the store instead of saving an empty value.
            if (string.IsNullOrWhiteSpace(row.Barcode)) stored.Remove(gtin);
            else stored[gtin] = row.Barcode;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The old file is kept as .bak and the new content goes to .tmp first, so a failed write
        // leaves the previous file in place rather than a truncated one.
        if (File.Exists(path)) File.Copy(path, path + ".bak", true);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".tmp", path, true);
    }

    public static void Export(string path, IEnumerable<MarketplaceBarcodeRow> rows, bool name)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Штрихкод");
        int columns = name ? 3 : 2;
        // Text format keeps Excel from turning long digit strings into numbers, which the import
        // step would reject.
        sheet.Columns(1, columns).Style.NumberFormat.Format = "@";
        sheet.Cell(1, 1).Value = "Штрихкод";
        sheet.Cell(1, 2).Value = "GTIN";
        sheet.Cell(1, 2).Style.NumberFormat.Format = "0";
        if (name) sheet.Cell(1, 3).Value = "Наименование товара";
        sheet.Range(1, 1, 1, columns).Style.Font.Bold = true;
        int next = 2;
        foreach (var row in rows)
        {
            sheet.Cell(next, 1).Value = row.Barcode;
            sheet.Cell(next, 2).Value = LabelCatalogData.NormalizeGtin(row.Gtin);
            if (name) sheet.Cell(next, 3).Value = row.Name;
            next++;
        }
        sheet.Column(1).Width = 26; sheet.Column(2).Width = 40;
        if (name) sheet.Column(3).AdjustToContents(36, 65);
        sheet.SheetView.FreezeRows(1);
        // The filter spans the header row through the last written row.
        sheet.Range(1, 1, Math.Max(1, next - 1), columns).SetAutoFilter();
        workbook.SaveAs(path);
    }

    public static Dictionary<string, string> Import(string path)
    {
        // Oversized files are refused by byte size before the workbook is opened.
        if (new FileInfo(path).Length > 25_000_000) throw new InvalidOperationException("Файл импорта штрихкодов слишком большой.");
        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheet(1);
        // Headers are matched case-insensitively after trimming. Two identical header texts make
        // ToDictionary throw.
        var columns = sheet.Row(1).CellsUsed().ToDictionary(c => c.GetString().Trim(), c => c.Address.ColumnNumber, StringComparer.OrdinalIgnoreCase);
        // The GTIN column may be titled either way, but the barcode column must be titled as in
        // the exported template.
        if (!(columns.TryGetValue("GTIN", out var gtinColumn) || columns.TryGetValue("GTIN товара", out gtinColumn)) || !columns.TryGetValue("Штрихкод", out var barcodeColumn))
            throw new InvalidOperationException("Файл должен содержать колонки «GTIN» и «Штрихкод».");
        // An empty sheet gives 1, so the loop is skipped and an empty result returns. The limit
        // allows one header plus 100000 data rows.
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 1;
        if (lastRow > 100_001) throw new InvalidOperationException("Файл импорта содержит больше 100000 товаров.");
        var values = new Dictionary<string, string>();
        for (int row = 2; row <= lastRow; row++)
        {
            var gtinCell = sheet.Cell(row, gtinColumn);
            var barcodeCell = sheet.Cell(row, barcodeColumn);
            if (gtinCell.HasFormula || barcodeCell.HasFormula)
                throw new InvalidOperationException($"Строка {row}: формулы Excel запрещены. Вставьте обычные текстовые значения.");
            // Excel keeps only 15 significant digits, so a long barcode stored as a number may
            // already have lost digits. Smaller numbers are read as strings.
            if (barcodeCell.DataType == XLDataType.Number && Math.Abs(barcodeCell.GetDouble()) >= 1e15)
                throw new InvalidOperationException($"Строка {row}: штрихкод сохранён как число. Укажите колонку штрихкода как текст и вставьте значения заново.");
            var gtin = LabelCatalogData.NormalizeGtin(gtinCell.GetString());
            var barcode = barcodeCell.GetString().Trim();
            // Only fully empty rows are skipped. A row with a barcode but no GTIN fails the next
            // check, while a valid GTIN with an empty barcode is kept, and saving it later deletes
            // the stored entry.
            if (gtin.Length == 0 && barcode.Length == 0) continue;
            if (gtin.Length != 14 || !gtin.All(char.IsAsciiDigit)) throw new InvalidOperationException($"Строка {row}: неверный GTIN товара.");
            if (barcode.Length > 80 || barcode.Any(c => c is < ' ' or > '~')) throw new InvalidOperationException($"Строка {row}: штрихкод содержит недопустимые символы или длину.");
            // A repeated GTIN is allowed only when it carries the same barcode.
            if (values.TryGetValue(gtin, out var previous) && previous != barcode) throw new InvalidOperationException($"Строка {row}: для GTIN {gtin} указаны разные штрихкоды.");
            values[gtin] = barcode;
        }
        return values;
    }
}

public sealed class MarketplaceBarcodesWindow : Window
{
    /// <summary>
    /// Holds one row per normalized GTIN. It is the grid's source, and edits, imports and saves all
    /// work on it.
    /// </summary>
    readonly List<MarketplaceBarcodeRow> _rows;

    public MarketplaceBarcodesWindow(IEnumerable<MarketplaceBarcodeRow> rows)
    {
        Title = "Штрихкоды товаров для маркировки и справки Wildberries";
        Width = 950; Height = 600; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var stored = MarketplaceBarcodeStore.Load();
        // Rows whose GTINs normalize to the same value collapse into one, taking the first row's
        // name and Id.
        _rows = rows.GroupBy(r => LabelCatalogData.NormalizeGtin(r.Gtin)).Select(g => { var first = g.First(); return new MarketplaceBarcodeRow { Gtin = g.Key, Name = first.Name, Id = first.Id, Barcode = stored.GetValueOrDefault(g.Key, "") }; }).ToList();
        var canvas = new DockPanel { Margin = new Thickness(12) };
        Content = canvas;
        var bar = new StackPanel(); DockPanel.SetDock(bar, Dock.Top); canvas.Children.Add(bar);
        bar.Children.Add(new TextBlock { Text = "Штрихкод вводят только для товаров с маркировкой. Для каждого GTIN должна быть только одна строка; товары без маркировки не загружайте.", TextWrapping = TextWrapping.Wrap });
        var controls = new WrapPanel(); bar.Children.Add(controls);
        var includeName = new CheckBox { Content = "Добавить наименование товара", IsChecked = true, Margin = new Thickness(8) }; controls.Children.Add(includeName);
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = _rows };
        // Only the barcode column is editable. The name column takes the remaining width.
        foreach (var (header, binding) in new[] { ("Штрихкод", nameof(MarketplaceBarcodeRow.Barcode)), ("GTIN", nameof(MarketplaceBarcodeRow.Gtin)), ("Наименование", nameof(MarketplaceBarcodeRow.Name)), ("Артикул", nameof(MarketplaceBarcodeRow.Id)) })
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(binding), IsReadOnly = binding != nameof(MarketplaceBarcodeRow.Barcode), Width = binding == nameof(MarketplaceBarcodeRow.Name) ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(180) });
        Button(controls, "Скачать шаблон", () => { var sfd = new SaveFileDialog { Filter = "Excel *.xlsx|*.xlsx", FileName = "Штрихкоды маркировки.xlsx" }; if (sfd.ShowDialog(this).GetValueOrDefault()) MarketplaceBarcodeStore.Export(sfd.FileName, _rows, includeName.IsChecked == true); });
        // Matching uses the already normalized row GTIN. Imported GTINs with no row are counted as
        // imported.Count minus the updated rows.
        Button(controls, "Загрузить заполненный шаблон", () => { var ofd = new OpenFileDialog { Filter = "Excel *.xlsx|*.xlsx" }; if (!ofd.ShowDialog(this).GetValueOrDefault()) return; var imported = MarketplaceBarcodeStore.Import(ofd.FileName); int updated = 0; foreach (var row in _rows) if (imported.TryGetValue(row.Gtin, out var value)) { row.Barcode = value; updated++; } grid.Items.Refresh(); MessageBox.Show(this, $"Загружено штрихкодов: {updated}. Товаров в файле без пары: {imported.Count - updated}. Для сохранения нажмите «Сохранить и вернуться»."); });
        // Setting DialogResult closes the dialog and reports success to the caller.
        Button(controls, "Сохранить и вернуться", () => { MarketplaceBarcodeStore.Save(_rows); DialogResult = true; });
        canvas.Children.Add(grid);

        // Pending cell and row edits are committed before each action, so a barcode still being
        // typed is included. Any exception is shown in a message box rather than escaping the
        // click handler.
        void Button(WrapPanel parent, string text, Action action) { var button = new Button { Content = text, Margin = new Thickness(5), Padding = new Thickness(8) }; parent.Children.Add(button); button.Click += (_, _) => { try { grid.CommitEdit(DataGridEditingUnit.Cell, true); grid.CommitEdit(DataGridEditingUnit.Row, true); action(); } catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), "Штрихкод"); } }; }
    }
}
