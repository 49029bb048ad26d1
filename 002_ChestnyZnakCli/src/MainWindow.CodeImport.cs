/*
 * Loads marking codes from one or more spreadsheet files into the shared results table, checks
 * chosen codes through the organisation client, and prints label sheets for the codes that parse
 * as valid. Import reads files and builds rows on worker tasks, then swaps the table on the UI
 * thread, merges each file's extra columns into matching rows, and enables buttons according to
 * the connected clients and the row count. Long operations pair BeginOperation with EndOperation
 * for a cancellation token and compare a captured _connectionVersion, so results that arrive after
 * the connection changed are dropped. ApplyCodeStructure parses each code against a product group,
 * and verification and printing both use only the rows it marks valid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;
using FileDialog = Microsoft.Win32.OpenFileDialog;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ClosedXML.Excel;
using Media = System.Windows.Media;

namespace ChestnyZnakCli;

public partial class MainWindow : Window
{
    /// <summary>
    /// Replaces the table with the codes found in fileNames. A code repeated within or across files
    /// yields one row, at its first position. A per-file failure is collected in batch.Errors and
    /// shown after the table is filled, without aborting the import.
    /// </summary>
    private async Task LoadCisCodeFilesAsync(string[] fileNames)
    {
        CodesFileNameText.Text = "\u041a\u043e\u0434\u044b: " + string.Join("; ", fileNames.Select(Path.GetFileName));
        CodesFileNameText.ToolTip = string.Join(Environment.NewLine, fileNames);
        // The token is checked by the progress handler, by both worker tasks and after them, so
        // cancelling it at any stage ends in the OperationCanceledException branch.
        var importOperation = BeginOperation();
        var importToken = importOperation.Token;
        try
        {
            // Captured before the first await; each later comparison returns early if the
            // connection changed meanwhile, and the finally block still re-enables the button and
            // ends the operation.
            var version = _connectionVersion;
            LoadCisCodesButton.IsEnabled = false;
            var fileCount = fileNames.Length;
            SearchStatusText.Text = $"\u0427\u0438\u0442\u0430\u044e \u0444\u0430\u0439\u043b\u044b: 0 \u0438\u0437 {fileCount}";
            StatusBarText.Text = $"\u0427\u0438\u0442\u0430\u044e \u0444\u0430\u0439\u043b\u044b: 0 \u0438\u0437 {fileCount}";
            var progress = new Progress<int>(done =>
            {
                // Progress<T> posts to the UI thread, so a report can arrive after cancellation;
                // it is dropped then, keeping the stale count from overwriting the cancel message.
                if (importToken.IsCancellationRequested) return;
                SearchStatusText.Text = StatusBarText.Text = $"\u0427\u0438\u0442\u0430\u044e \u0444\u0430\u0439\u043b\u044b: {done} \u0438\u0437 {fileCount}";
            });
            // Keys come from the reader's tables and are looked up later with
            // ExcelHelper.CodeKey(row.Cis), so they match only when the reader keys its tables in
            // that form.
            var fileFieldsByCode = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            var batch = await Task.Run(() => FileBatchImport.Read(fileNames,
                path => ExcelHelper.ReadMarkingCodesPreservingContent(path, importToken,
                    table =>
                    {
                        // Plain indexer assignment: when several files carry the same code, the
                        // table reported last supplies that code's columns.
                        foreach (var (code, values) in table) fileFieldsByCode[code] = values;
                    }), progress, importToken), importToken);
            var codes = batch.Values;
            if (version != _connectionVersion) return;
            SearchStatusText.Text = StatusBarText.Text = $"\u0424\u0430\u0439\u043b\u044b \u043f\u0440\u043e\u0447\u0438\u0442\u0430\u043d\u044b: {codes.Count:N0}. \u0421\u043e\u0437\u0434\u0430\u044e \u0441\u0442\u0440\u043e\u043a\u0438...";
            var rows = await Task.Run(() =>
            {
                // Removes duplicates within this batch while keeping order: codes [A, B, A] give
                // rows A and B, so added is 2.
                var existing = new HashSet<string>(Array.Empty<string>(), StringComparer.Ordinal);
                var addedRows = new List<CisResult>();
                foreach (var code in codes)
                {
                    // Checked per code so a long list stops promptly once the operation is
                    // cancelled.
                    importToken.ThrowIfCancellationRequested();
                    if (!existing.Add(code)) continue;
                    addedRows.Add(new CisResult { Cis = code, Gtin = LabelPrintWindow.ExtractGtin(code) });
                }
                return addedRows;
            }, importToken);
            if (version != _connectionVersion) return;
            // Task.Run can finish its work even if cancellation came late; this check keeps a
            // cancelled import from replacing the table.
            importToken.ThrowIfCancellationRequested();
            var added = rows.Count;
            SearchStatusText.Text = StatusBarText.Text = $"\u0412\u0441\u0442\u0430\u0432\u043b\u044f\u044e \u0441\u0442\u0440\u043e\u043a\u0438 \u0432 \u0442\u0430\u0431\u043b\u0438\u0446\u0443: {added:N0}...";
            _results.ReplaceAll(rows);
            var merged = 0;
            // Merging runs after the rows are in the table; merged counts rows that found file
            // columns, each row at most once.
            if (fileFieldsByCode.Count > 0)
            {
                foreach (var row in _results)
                {
                    if (fileFieldsByCode.TryGetValue(ExcelHelper.CodeKey(row.Cis), out var values))
                    {
                        ApplyFileFields(row, values);
                        merged++;
                    }
                }
            }
            CisInfoButton.IsEnabled = _orgClient != null && _results.Count > 0;
            CatalogInfoButton.IsEnabled = _orgAuth != null && _results.Count > 0;
            ExportExcelButton.IsEnabled = _results.Count > 0;
            FindTransferDocumentsButton.IsEnabled = _orgClient != null && _results.Count > 0;
            // Clears any table filter so every imported row is visible.
            ResetCodesTableFilterButton_Click(this, new RoutedEventArgs());
            UpdateCisInfoNotice();
            SearchStatusText.Text = $"\u0424\u0430\u0439\u043b\u043e\u0432: {batch.FileCount}. \u0417\u0430\u0433\u0440\u0443\u0436\u0435\u043d\u043e \u043a\u043e\u0434\u043e\u0432: {added} (\u0432\u0441\u0435\u0433\u043e {_results.Count}). \u041e\u0448\u0438\u0431\u043e\u043a: {batch.Errors.Count}." + (merged > 0 ? $" \u041f\u043e\u0434\u0445\u0432\u0430\u0447\u0435\u043d\u044b \u043f\u043e\u043b\u044f: {merged:N0}." : "");
            // Redraws the grid only when file columns changed some rows, so merged values appear
            // in the existing rows.
            if (merged > 0) ResultsGrid.Items.Refresh();
            StatusBarText.Text = $"\u0424\u0430\u0439\u043b\u043e\u0432: {batch.FileCount}. \u0417\u0430\u0433\u0440\u0443\u0436\u0435\u043d\u043e \u043a\u043e\u0434\u043e\u0432: {added:N0}.";
            if (batch.Errors.Count > 0)
                new GeneratedDocumentPreviewWindow("\u0412\u0430\u0436\u043d\u043e\u0435 \u043f\u0440\u0435\u0434\u0443\u043f\u0440\u0435\u0436\u0434\u0435\u043d\u0438\u0435 \u0437\u0430\u0433\u0440\u0443\u0437\u043a\u0438", string.Join(Environment.NewLine, batch.Errors)) { Owner = this }.ShowDialog();
            // BeginInvoke queues the info fetch behind the current UI work; there are no more
            // awaits, so the finally block ends the import operation before the fetch starts its
            // own.
            if (added > 0 && AutoFetchCisInfoCheckBox.IsChecked == true && _orgClient != null)
                Dispatcher.BeginInvoke(new Action(() => CisInfoButton_Click(CisInfoButton, new RoutedEventArgs())));
        }
        catch (OperationCanceledException)
        {
            SearchStatusText.Text = StatusBarText.Text = "\u0427\u0442\u0435\u043d\u0438\u0435 \u0444\u0430\u0439\u043b\u043e\u0432 \u043e\u0442\u043c\u0435\u043d\u0435\u043d\u043e.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, AppErrorLog.ForUser(ex), "\u041e\u0448\u0438\u0431\u043a\u0430 \u0447\u0442\u0435\u043d\u0438\u044f \u0444\u0430\u0439\u043b\u0430", MessageBoxButton.OK, MessageBoxImage.Error); 
        }
        finally
        {
            // Runs on every exit path, including the early returns taken when the connection
            // changed.
            LoadCisCodesButton.IsEnabled = true;
            EndOperation(importOperation);
        }
    }
    /// <summary>
    /// Cancels the running operation first, then empties the rows and disables every button that
    /// needs rows.
    /// </summary>
    private void ClearCodesTableButton_Click(object sender, RoutedEventArgs e)
    {
        _operationCts?.Cancel();
        _results.Clear();
        CodesFileNameText.Text = "";
        CodesFileNameText.ToolTip = null;
        UpdateCisInfoNotice();
        RefreshCodesTableFilter();
        CisInfoButton.IsEnabled = CatalogInfoButton.IsEnabled = ExportExcelButton.IsEnabled = FindTransferDocumentsButton.IsEnabled = false;
        SearchStatusText.Text = "\u0422\u0430\u0431\u043b\u0438\u0446\u0430 \u043e\u0447\u0438\u0449\u0435\u043d\u0430.";
    }
    /// <summary>
    /// Works on the selected rows, or on all visible rows when none are selected. A first pass gets
    /// a pass flag for each distinct code; a second pass fetches details per identification code,
    /// and rows left without details lose their flag.
    /// </summary>
    private async void VerifyCisCodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_orgClient == null)
        {
            MessageBox.Show(this, "\u041fIN/ОМС-операции проверки доступны только в режиме ПИН/ОМС.", "Проверка КИЗ");
            return;
        }
        
        var selectedRows = ResultsGrid.SelectedItems.Cast<CisResult>().ToList();
        if (selectedRows.Count == 0) selectedRows = GetVisibleCodeRows().ToList();
        foreach (var row in selectedRows)
            if (!string.IsNullOrWhiteSpace(row.Cis)) ApplyCodeStructure(row, true);
        var validTargets = selectedRows.Where(x => x.StructureValid == true && !string.IsNullOrWhiteSpace(x.Cis)).ToList();
        // Rows with the same code share one request entry and receive the same result.
        var codes = validTargets.Select(x => x.Cis).Distinct(StringComparer.Ordinal).ToList();
        
        if (codes.Count == 0)
        {
            MessageBox.Show(this, "Выберите строки с КИЗ для проверки.", "Проверка КИЗ");
            return;
        }
        // The 100 000 limit is checked before any request is sent.
        if (codes.Count > 100_000)
        {
            MessageBox.Show(this, "Проверка поддерживает не более 100 000 КИЗ. Разделите файл перед отправкой.", "Проверка КИЗ");
            return;
        }
        
        // The client is captured so that both requests of this run go through the same client.
        var client = _orgClient;
        var version = _connectionVersion;
        var operation = BeginOperation();
        VerifyCisCodesButton.IsEnabled = false;
        StatusBarText.Text = "Проверка КИЗ в ИС МП выполняется...";
        
        try
        {
            // Shared by both passes, so the counter starts again for the info pass while the total
            // stays codes.Count.
            var progress = new Progress<int>(count => SearchStatusText.Text = $"Проверка КИЗ: {count} из {codes.Count}");
            var verificationResults = await client.VerifyCodesAsync(codes, progress, operation.Token);
            foreach (var row in validTargets)
            {
                // A code missing from the results gets the dictionary's default value; the error
                // is cleared until the info pass decides.
                row.VerificationPassed = verificationResults.GetValueOrDefault(row.Cis);
                row.VerificationError = null;
            }
            ResultsGrid.Items.Refresh();
            SearchStatusText.Text = $"Проверка {codes.Count} КИЗ выполнена. Заполняю сведения...";
            var identificationCodes = validTargets.Select(x => x.IdentificationCode).Distinct(StringComparer.Ordinal).ToList();
            var infoResults = await client.GetCisInfoBatchAsync(identificationCodes, null, progress, operation.Token, null, true);
            if (version != _connectionVersion) return;
            // Entries are keyed by the first part of MarkingCodeStructure.Split on the requested
            // code (or the returned one), the same form as IdentificationCode; for duplicate keys
            // the first entry wins.
            var infoByProductCode = infoResults
                .Where(x => x.CisInfo != null)
                .GroupBy(x => MarkingCodeStructure.Split(x.CisInfo!.RequestedCis ?? x.CisInfo.Cis).Item1, StringComparer.Ordinal)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);
            foreach (var row in validTargets)
            {
                infoByProductCode.TryGetValue(row.IdentificationCode, out var entry);
                // Without details the earlier pass flag is reset to null and an explanatory error
                // is stored.
                if (entry == null)
                {
                    row.VerificationError = "ИС МП не вернула сведения для GTIN/КП этого КИЗ. Отметка проверки снята.";
                    row.VerificationPassed = null;
                    continue;
                }
                row.VerificationError = entry?.ErrorMessage;
                if (entry?.CisInfo != null)
                    ApplyCisInfo(row, entry.CisInfo);
                // A non-empty error message overrides any pass flag from the first pass and sets
                // it to false.
                if (!string.IsNullOrWhiteSpace(entry?.ErrorMessage))
                {
                    row.VerificationPassed = false;
                    row.VerificationError = entry.ErrorMessage;
                }
            }
            ResultsGrid.Items.Refresh();
            RefreshCodesTableFilter();
            CisInfoButton.IsEnabled = true;
            CatalogInfoButton.IsEnabled = true;
            ExportExcelButton.IsEnabled = true;
            FindTransferDocumentsButton.IsEnabled = true;
            SearchStatusText.Text = $"Проверка КИЗ выполнена: проверено {validTargets.Count}, найдено {validTargets.Count(x => x.VerificationPassed == true)}.";
        }
        catch (OperationCanceledException) when (!operation.IsCancellationRequested)
        {
            SearchStatusText.Text = "Проверка КИЗ превысила время ожидания.";
            MessageBox.Show(this, "Проверка не завершилась вовремя. Повторите запрос или разделите файл на части до 1000 КИЗ.", "Проверка КИЗ", MessageBoxButton.OK, MessageBoxImage.Warning); 
        }
        catch (OperationCanceledException)
        {
            SearchStatusText.Text = "Проверка КИЗ отменена.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, AppErrorLog.ForUser(ex), "Проверка КИЗ", MessageBoxButton.OK, MessageBoxImage.Error); 
        }
        finally
        {
            // Status and filter are refreshed only while the same connection is active.
            if (version == _connectionVersion)
            {
                StatusBarText.Text = "Готово";
                RefreshCodesTableFilter();
            }
            EndOperation(operation);
        }
    }
    /// <summary>
    /// Checks the structure of all visible rows using the default group lookup. If any are invalid,
    /// it asks whether to print only the valid ones, with No as the default answer.
    /// </summary>
    private void PrintLoadedCodesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var codes = GetVisibleCodeRows().ToList();
            foreach (var row in codes) ApplyCodeStructure(row);
            var invalid = codes.Count(x => x.StructureValid != true);
            ResultsGrid.Items.Refresh();
            if (invalid > 0 && MessageBox.Show(this, $"Некорректных КИЗ для маркировочных листов: {invalid} из {codes.Count}.\nПечатать только корректные?", "Маркировочные листы", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            // Article and size fall back to FindCatalogValue on the CatalogAttributes summary when
            // the catalog fields are blank.
            var items = codes.Where(x => x.StructureValid == true).Select(x => new LabelCodeItem { Code = x.Cis, ProductGroup = (ProductGroupCombo.SelectedItem as ProductGroupItem)?.Code, Gtin = x.Gtin ?? LabelPrintWindow.ExtractGtin(x.Cis), MarketplaceBarcode = x.MarketplaceBarcode, ProductName = x.ProductName ?? "", Brand = x.Brand ?? "", Article = !string.IsNullOrWhiteSpace(x.CatalogArticle) ? x.CatalogArticle : FindCatalogValue(x.CatalogAttributes, "\u0430\u0440\u0442\u0438\u043a\u0443\u043b", "\u043c\u043e\u0434\u0435\u043b\u044c"), Size = !string.IsNullOrWhiteSpace(x.CatalogSize) ? x.CatalogSize : FindCatalogValue(x.CatalogAttributes, "\u0440\u0430\u0437\u043c\u0435\u0440"), GroupValues = CodeGroupValues(x) }).ToList();
            if (items.Count == 0) throw new InvalidOperationException("\u0412 \u0442\u0430\u0431\u043b\u0438\u0446\u0435 \u043d\u0435\u0442 \u0432\u0430\u043b\u0438\u0434\u043d\u044b\u0445 \u043a\u043e\u0434\u043e\u0432.");
            // A national catalog client exists only when _orgAuth is set; cards already loaded on
            // rows are passed along without duplicates.
            var nationalClient = _orgAuth == null ? null : CreateNationalCatalogClient();
            var prefetchedCards = _results.Select(row => row.CatalogCard).OfType<ProductCardInfo>().Distinct();
            new LabelPrintWindow(items, nationalClient, false, null, prefetchedCards) { Owner = this }.ShowDialog();
        }
        catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), "\u0412\u043e\u043f\u0440\u043e\u0441", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    /// <summary>
    /// Builds the field set for one label. Fixed keys come first, then any file column overwrites a
    /// key of the same name, and a non-blank catalog colour is written back last. Example: file
    /// "Цвет" = "red", CatalogColor = "blue" gives "blue".
    /// </summary>
    private static Dictionary<string, string> CodeGroupValues(CisResult x)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ТН ВЭД EAEU"] = x.TnVedEaes ?? "",
            ["Наименование товара"] = x.ProductName ?? "",
            ["Бренд"] = x.Brand ?? "",
            ["Артикул"] = x.CatalogArticle ?? "",
            ["Цвет"] = x.CatalogColor ?? "",
            ["Размер"] = x.CatalogSize ?? "",
            ["Состав"] = x.CatalogComposition ?? ""
        };
        if (x.FileFields != null) foreach (var (name, value) in x.FileFields) values[name] = value;
        if (!string.IsNullOrWhiteSpace(x.CatalogColor)) values["Цвет"] = x.CatalogColor;
        return values;
    }

    /// <summary>
    /// Descriptive fields are taken from any file column that is present; an empty cell sets them
    /// to "". Status and registry fields come from the file only while the row has no requested
    /// info.
    /// </summary>
    private static void ApplyFileFields(CisResult row, Dictionary<string, string> values)
    {
        row.FileFields = values;
        // The "ТНВЭД, EAEU" column is used before "ТН ВЭД EAEU".
        if ((Read("ТНВЭД, EAEU") ?? Read("ТН ВЭД EAEU")) is { } tnVed)
            row.TnVedEaes = tnVed;

        // The name is taken only when non-empty and not one of these header words, so a cell that
        // holds a header word is ignored.
        if (Read("Наименование товара") is { Length: > 0 } productName and not "Модель" and not "Артикул" and not "Цвет" and not "Состав")
            row.ProductName = productName;

        if (Read("Бренд") is { } brand)
            row.Brand = brand;

        if (Read("Артикул") is { } article)
            row.CatalogArticle = article;

        // English headers are read before the Russian ones, for colour and for size.
        if ((Read("Color") ?? Read("Цвет")) is { } color)
            row.CatalogColor = color;

        if ((Read("Size") ?? Read("Размер")) is { } size)
            row.CatalogSize = size;

        // After info has been requested for the row, its service values are kept and only the
        // descriptive fields above come from the file.
        if (row.InfoRequested)
            return;

        // Read returns "" for a present but empty cell, so plain text fields are cleared by it;
        // ReadDate and ReadDay turn an empty cell into null and keep the old value.
        row.Status = Read("Статус") ?? row.Status;
        row.StatusEx = Read("Статус выбытия") ?? Read("Доп статус") ?? row.StatusEx;
        row.EmissionDate = ReadDate("Дата эмиссии") ?? row.EmissionDate;
        row.IntroducedDate = ReadDate("Введен в оборот") ?? row.IntroducedDate;
        row.ProducedDate = ReadDay("Произведен") ?? row.ProducedDate;
        row.ExpirationDate = ReadDay("Годен до") ?? ReadDay("Срок годности") ?? row.ExpirationDate;
        row.EmissionType = Read("Тип эмиссии") ?? row.EmissionType;
        row.PackageType = Read("Тип упаковки") ?? row.PackageType;
        row.OwnerName = Read("Владелец") ?? row.OwnerName;
        row.OwnerInn = Read("ИНН владельца") ?? row.OwnerInn;
        row.ProducerName = Read("Производитель") ?? row.ProducerName;
        row.ProducerInn = Read("ИНН производителя") ?? row.ProducerInn;
        row.CertDocuments = Read("Документ") ?? Read("Документы") ?? row.CertDocuments;
        row.TransferDocumentInfo = Read("Транспортный документ") ?? row.TransferDocumentInfo;
        row.TransferDocumentId = Read("ID документа") ?? row.TransferDocumentId;
        row.CatalogComposition = Read("Состав") ?? Read("Composition") ?? row.CatalogComposition;
        row.CatalogKind = Read("Вид номенклатуры") ?? row.CatalogKind;
        row.CatalogSizeType = Read("Тип размера") ?? row.CatalogSizeType;
        row.CatalogGender = Read("Пол") ?? row.CatalogGender;
        row.CatalogCountry = Read("Страна") ?? row.CatalogCountry;

        // A column of the file by its header: null when the file has no such column, else the
        // cell's trimmed text (an empty cell gives "").
        string? Read(string name) => values.TryGetValue(name, out var value) ? value.Trim() : null;

        // A date and time column, kept as the row keeps the service's dates (ISO, read back by the
        // *Display members): a date in the table's own form (dd.MM.yyyy HH:mm:ss, dd.MM.yyyy) or an
        // export's yyyy-MM-dd is turned into ISO local time, other text is kept as it is. An empty
        // cell reads as no value.
        string? ReadDate(string name) =>
            Read(name) is { Length: > 0 } text
                ? TryReadFileDate(text, out var date) ? date.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) : text
                : null;

        // A date column (production, expiry): the same forms, kept as the date alone (yyyy-MM-dd).
        string? ReadDay(string name) =>
            Read(name) is { Length: > 0 } text
                ? TryReadFileDate(text, out var date) ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : text
                : null;
    }

    /// <summary>
    /// Each pattern must match the whole text under the invariant culture; text in no listed form
    /// returns false and is kept unchanged by the callers.
    /// </summary>
    private static bool TryReadFileDate(string text, out DateTime date) =>
        DateTime.TryParseExact(text, [DateFormat.DateTimePattern, DateFormat.DatePattern, "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Scans the ';'-separated parts in order and returns the trimmed text after the first colon of
    /// the first part that contains any of the names, ignoring case. "Color: red; Size: 42" with
    /// "size" gives "42"; a matching part without a colon is skipped, and a blank summary gives "".
    /// </summary>
    private static string FindCatalogValue(string summary, params string[] names)
    {
        if (string.IsNullOrWhiteSpace(summary)) return "";
        foreach (var part in summary.Split(';', StringSplitOptions.RemoveEmptyEntries))
            foreach (var name in names)
                if (part.Contains(name, StringComparison.CurrentCultureIgnoreCase))
                {
                    var index = part.IndexOf(':');
                    if (index >= 0) return part[(index + 1)..].Trim();
                }
        return "";
    }
    private void ApplyCodeStructure(CisResult row, bool mixedLookup = false)
    {
        // Without mixedLookup the group is the row's registry group, or the combo's selection when
        // the row has none.
        row.StructureProductGroup = mixedLookup ? MarkingCodeStructure.LookupFormatGroup(row.Cis, row.RegistryGroup) : row.RegistryGroup ?? (ProductGroupCombo.SelectedItem as ProductGroupItem)?.Code;
        var parsed = MarkingCodeStructure.Parse(row.Cis, row.StructureProductGroup);
        row.StructureValid = parsed.IsValid;
        row.StructureError = parsed.Error;
        // GTIN is filled only from a 14-character parse result and never replaces a GTIN the row
        // already has.
        if (parsed.Gtin.Length == 14) row.Gtin ??= parsed.Gtin;
    }
}
