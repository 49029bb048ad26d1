/*
 * Reads a product-card Excel template, checks every row against category models fetched through
 * NationalCatalogClient, then submits rows as feed entries, polls their status, sends drafts to
 * moderation and signs them. LoadPreview builds the column map and resolves each row's category
 * and attribute model, caching models per TN VED and category. It turns each row into a
 * PreviewProduct and a matching CatalogImportResultRow in _rows. RunButton_Click copies the
 * preview into the _loaded* fields and hands row indexes to SubmitRowsAsync, which runs
 * BuildEntryAsync, SubmitFeedAsync, RefreshFeedAsync and ModerateAsync for each row in turn.
 * SignAllButton_Click fetches signing documents, signs them with the selected thumbprint and sends
 * them in batches. SetBusy keeps the _busy re-entrancy flag and recomputes the badge and every
 * button's state from _rows.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ChestnyZnakCli;

public partial class CatalogImportWindow : Window
{
    /// <summary>
    /// Header names as they look after BuildColumnMap strips surrounding spaces and leading
    /// asterisks; every lookup through the map ignores case.
    /// </summary>
    private const string ColTnved = "ТН ВЭД";
    private const string ColGtin = "GTIN";
    private const string ColName = @"Наименование товара";
    private const string ColBrand = "Товарный знак";
    private const string ColCategory = "Категория";
    private const string ColUnit = "Ед. изм.";
    private const string ColPermitType = "Вид разрешительного документа";
    private const string ColPermitNumber = "Номер разрешительного документа";
    private const string ColPermitDate = "Дата разрешительного документа";
    /// <summary>
    /// Columns handled by dedicated code: BuildEntryAsync skips them when turning the remaining
    /// headers into attributes, and the preview labels them as template fields rather than product
    /// details.
    /// </summary>
    private static readonly string[] BaseColumns = [ColTnved, ColGtin, ColName, ColBrand, ColCategory, ColUnit, "Тип карточки", "Условный набор", ColPermitType, ColPermitNumber, ColPermitDate];

    private readonly NationalCatalogClient _client;
    private readonly ObservableCollection<CatalogImportResultRow> _rows = [];
    private readonly string _ownerInn;
    private readonly string? _thumbprint;
    /// <summary>
    /// Re-entrancy guard written only by SetBusy; handlers that start long async work return early
    /// while it is true, so two loads or submissions never interleave.
    /// </summary>
    private bool _busy;
    private readonly NationalCatalogProductGroupProfile _profile;
    /// <summary>
    /// Active category ids of the profile's catalog group, fetched lazily on first category lookup
    /// and reset to null on every file load.
    /// </summary>
    private HashSet<long>? _groupCategoryIds;

    /// <summary>
    /// Snapshot taken when Run is pressed. Indexes into _loadedDataRows match indexes into _rows,
    /// which SubmitRowsAsync and RetryErrorsButton_Click rely on; an empty list means nothing has
    /// been submitted yet, which SetBusy uses to enable Run and Retry.
    /// </summary>
    private List<string> _loadedHeaders = [];
    private List<List<string>> _loadedDataRows = [];
    private Dictionary<string, int> _loadedMap = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Message of the last failed file load; while non-empty, SetBusy shows the file-error badge
    /// ahead of any other state.
    /// </summary>
    private string _fileError = "";
    /// <summary>
    /// Categories are cached per TN VED code; models and name lookups are cached per
    /// "tnved|categoryId". ResolveCategoryAndAttributesAsync writes _models and _attributeNameCache
    /// together, so a key present in one is present in the other.
    /// </summary>
    private readonly Dictionary<string, List<NationalCatalogCategory>> _categoriesCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<NationalCatalogAttributeDefinition>> _models = [];
    private readonly Dictionary<string, Dictionary<string, int>> _attributeNameCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled only after a file has loaded without a file-level error; RunButton_Click reads them
    /// and SetBusy uses their count to decide whether Run is possible.
    /// </summary>
    private List<string> _previewHeaders = [];
    private List<List<string>> _previewRows = [];

    /// <summary>
    /// The profile chosen from productGroup supplies the window title, the catalog group id used to
    /// filter categories and the code used for templates and card-type validation. A null or blank
    /// thumbprint leaves signing disabled.
    /// </summary>
    public CatalogImportWindow(NationalCatalogClient client, string ownerInn, string? thumbprint = null, string productGroup = "")
    {
        InitializeComponent();
        _client = client;
        _profile = NationalCatalogProductGroupProfile.For(productGroup);
        Title = "Импорт карточек товаров в наш каталог: " + _profile.DisplayName;
        _ownerInn = ownerInn;
        _thumbprint = thumbprint;
        SignAllButton.ToolTip = string.IsNullOrWhiteSpace(_thumbprint)
            ? "Выберите сертификат ЭП в верхней части окна."
            : "Подпись будет выполнена сертификатом, выбранным в верхней части окна.";
        TemplateButton.ToolTip = "Стандартный обязательный набор полей шаблона НК: тип карточки, GTIN, категория и обязательные поля категории.";
        // Binding the ObservableCollection means rows added or cleared here appear in the grid
        // without rebinding.
        ResultsGrid.ItemsSource = _rows;
        StatusText.Text = "Выберите файл шаблона ХЗ.";
    }

    /// <summary>
    /// The button is disabled for the whole save so a second click cannot start a parallel save;
    /// any failure is shown in the status line instead of escaping the async void handler.
    /// </summary>
    private async void TemplateButton_Click(object sender, RoutedEventArgs e)
    {
        TemplateButton.IsEnabled = false;
        try
        {
            await CatalogTemplateWindow.SaveGroupTemplateAsync(this, _client, _profile.Code, _profile.DisplayName, text => StatusText.Text = text);
        }
        catch (Exception ex)
        {
            StatusText.Text = AppErrorLog.ForUser(ex);
        }
        finally
        {
            TemplateButton.IsEnabled = true;
        }
    }

    private void CategoryTemplate_Click(object sender, RoutedEventArgs e)
    {
        // Opens the template window modally for the current product group with an empty category
        // argument.
        new CatalogTemplateWindow(_client, _profile.Code, _profile.DisplayName, "") { Owner = this }.ShowDialog();
    }

    private async void ChooseFileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Шаблон Honest Sign (*.xlsx)|*.xlsx|Все файлы|*.*",
            Title = "Выбор шаблона для импорта",
        };
        // ShowDialog returns a nullable bool; only an explicit true continues, so cancelling or
        // closing the dialog leaves the current state untouched.
        if (dialog.ShowDialog() is not true) return;
        await LoadPreview(dialog.FileName);
    }

    /// <summary>
    /// Reads the workbook and builds the preview. Every row is checked and annotated rather than
    /// rejected, so one bad row does not stop the others; only file-level problems (missing
    /// columns, duplicate headers, no rows, read errors) end up in _fileError.
    /// </summary>
    private async Task LoadPreview(string path)
    {
        // A second load while a submission or signing runs is ignored rather than queued.
        if (_busy) return;
        _fileError = "";
        SetBusy(true, "Проверка файла…");
        // The path box is cleared first and filled only at the end, so after a failed load it
        // stays empty and RunButton_Click refuses to run.
        FilePathBox.Text = "";
        _rows.Clear();
        // Clearing the snapshot marks the window as not yet submitted, which SetBusy needs to
        // enable Run again for the new file.
        _loadedDataRows.Clear();
        _previewRows = [];
        _previewHeaders = [];
        PreviewDetails.ItemsSource = null;
        PreviewProducts.ItemsSource = null;
        ImportTabs.SelectedIndex = 0;
        SummaryText.Text = "";
        FeedLogBox.Clear();
        StatusText.Text = "Чтение файла и подготовка шаблонов…";
        try
        {
            // The workbook is read on a thread-pool thread; the await resumes on the dispatcher,
            // so the rest of the method can touch controls.
            var (headers, dataRows) = await Task.Run(() => ExcelHelper.ReadCatalogRows(path));
            // Throws InvalidOperationException for a duplicated column; the catch below shows that
            // message as the file error.
            var map = BuildColumnMap(headers, out var missing);
            if (missing.Count > 0)
            {
                throw new InvalidOperationException("В файле нет обязательных столбцов: " + string.Join(", ", missing) + ".");
            }
            if (dataRows.Count == 0)
            {
                throw new InvalidOperationException("В файле нет строк карточек товаров.");
            }

            // Кэши категорий и моделей относятся к предыдущему файлу, поэтому каждый выбор файла начинается без них.
            _models.Clear();
            _categoriesCache.Clear();
            _attributeNameCache.Clear();
            _groupCategoryIds = null;

            // Remembers per (TN VED, category) pair why category lookup failed, so later rows with
            // the same pair reuse the message instead of calling the service again.
            var failures = new Dictionary<(string Tnved, string Category), string>();
            var products = new List<PreviewProduct>();
            // Leading zeros are removed before grouping, so "0012345678905" and "12345678905"
            // count as the same GTIN; blank GTINs are ignored.
            var repeatedGtins = dataRows.Select(r => Get(r, map, ColGtin).TrimStart('0')).Where(g => g.Length > 0).GroupBy(g => g).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
            // Rows are grouped by Fingerprint, so a row counts as repeated only when every cell
            // matches after trimming and upper-casing.
            var repeatedRows = dataRows.GroupBy(Fingerprint).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
            foreach (var row in dataRows)
            {
                var tnved = Get(row, map, ColTnved);
                var category = Get(row, map, ColCategory);
                var fields = new Dictionary<string, PreviewField>(StringComparer.OrdinalIgnoreCase);
                // Missing required columns are added to the field list; Get returns an empty
                // string for them, so they show as empty required fields.
                foreach (var header in map.Keys.Concat(missing))
                {
                    // At this level only TN VED, name and brand are required; other base columns
                    // are labelled as template fields and everything else as product details,
                    // which is checked against the model further down.
                    var required = new[] { ColTnved, ColName, ColBrand }.Contains(header, StringComparer.OrdinalIgnoreCase);
                    fields[header] = new(header, Get(row, map, header), required ? "Обязательное" : BaseColumns.Contains(header) ? "Из шаблона" : "Сведения товара", required);
                }
                var issues = new List<string>();
                var hasCategory = false;
                try
                {
                    // A cached failure is rethrown here, so the row gets the same message without
                    // another network call.
                    if (failures.TryGetValue((tnved, category), out var failure)) throw new InvalidOperationException(failure);
                    // The format check comes before any service call, so a malformed code never
                    // reaches the category lookup.
                    if (!tnved.All(char.IsAsciiDigit) || tnved.Length != 10) throw new InvalidOperationException("Укажите код товара по ТН ВЭД из 10 цифр.");
                    var (categoryId, attributeIds) = await ResolveCategoryAndAttributesAsync(tnved, category);
                    hasCategory = true;
                    // Состав обязательных столбцов берётся из модели категории, выбранной в строке.
                    var model = _models[tnved + "|" + categoryId];
                    foreach (var (field, raw, enabled, required) in CategoryValues(model, map, row))
                    {
                        // Attributes tied to a template column are shown under that column's name;
                        // the others use the attribute name, or "Атрибут" plus the id when the
                        // name is null.
                        var label = CatalogFieldOrder.MainColumn(field.AttrId) ?? field.AttrName ?? "Атрибут " + field.AttrId;
                        // Drops the combined "Атрибут id: name" entry created from the headers, so
                        // the attribute appears only once, under its label.
                        fields.Remove("Атрибут " + field.AttrId + ": " + field.AttrName);
                        // An attribute fed from a template column already shown as a base field is
                        // skipped, so the base field keeps its own kind and required flag.
                        if (CatalogFieldOrder.MainColumn(field.AttrId) is not null && fields.ContainsKey(label)) continue;
                        var issue = ValueIssue(field, raw, tnved);
                        // For attribute 35, a required empty value gets the message from
                        // CatalogClothingSize instead of the generic one.
                        if (field.AttrId == 35 && required && raw.Length == 0) issue = CatalogClothingSize.RequiredOrConvertibleMessage;
                        // Typed attributes have a companion type column. TypedValues is called
                        // here only to validate; its result is thrown away and only its exception
                        // matters.
                        if (CatalogFieldOrder.HasTypes(field))
                        {
                            var typeColumn = CatalogFieldOrder.TypeColumn(field);
                            var typeRaw = Get(row, map, typeColumn);
                            var typeIssue = "";
                            try
                            {
                                CatalogFieldOrder.TypedValues(field, raw, typeRaw, map.ContainsKey(typeColumn));
                            }
                            catch (InvalidOperationException error)
                            {
                                // For attribute 35, when the type column holds one of the field's
                                // allowed types, the error is charged to the value itself rather
                                // than to the type column.
                                if (field.AttrId == 35 && field.ValueTypes.Contains(typeRaw, StringComparer.OrdinalIgnoreCase))
                                {
                                    issue = error.Message;
                                }
                                else
                                {
                                    typeIssue = error.Message;
                                    issues.Add(typeIssue);
                                }
                            }
                            // The type column counts as required only when the value is filled and
                            // the column exists in the file.
                            fields[typeColumn] = new(typeColumn, typeRaw, raw.Length > 0 ? "Тип значения" : "Из шаблона", raw.Length > 0 && map.ContainsKey(typeColumn), typeIssue);
                        }
                        if (issue.Length > 0) issues.Add(issue);
                        // Kind order: error first, then required. Fields required by their own
                        // "String" type read "Обязательное"; fields required only through a
                        // dependency read "Обязательное по условию". Otherwise it is a used
                        // template field or an unused one.
                        fields[label] = new(label, raw, issue.Length > 0 ? "Ошибка" : required ? field.AttrType == "String" ? "Обязательное" : "Обязательное по условию" : enabled ? "Из шаблона" : "Не используется", required, issue);
                        // For free-entry attributes a value outside the preset list is allowed but
                        // marked for review; PreviewProduct.Check turns this kind into the
                        // "Проверьте выбранные данные" state.
                        if (!field.PresetOnly && !field.Multiplicity && raw.Length > 0 && field.Preset is { Count: > 0 } && !field.Preset.Contains(raw, StringComparer.OrdinalIgnoreCase) && issue.Length == 0) fields[label] = fields[label] with { Kind = "Проверьте значение" };
                        // A value in an attribute the chosen category does not use is reported
                        // here; BuildEntryAsync would reject it later through
                        // ValidateCategoryValues.
                        if (!enabled && raw.Length > 0)
                        {
                            var unusedValue = "В атрибуте «" + label + "» указано значение, но атрибут не используется в выбранной категории.";
                            issues.Add(unusedValue);
                            fields[label] = fields[label] with { Issue = unusedValue };
                        }
                    }
                }
                catch (Exception error)
                {
                    // Trim caps the message at 500 characters so long service responses fit the
                    // grid.
                    var compact = Trim(error.Message);
                    issues.Add(compact);
                    // Failures are remembered only while no model for this TN VED is cached. Once
                    // one exists, later errors such as conflicting column values from
                    // CategoryValues depend on the row, so caching them would wrongly apply to
                    // other rows.
                    if (!_models.Keys.Any(k => k.StartsWith(tnved + "|", StringComparison.Ordinal))) failures[(tnved, category)] = compact;
                }
                // The offline checks also mark the matching field, so the preview highlights the
                // column that caused each message.
                foreach (var (column, message) in LocalIssues(row, map))
                {
                    issues.Add(message);
                    if (fields.TryGetValue(column, out var field)) fields[column] = field with { Issue = message };
                }
                // A fully repeated row is reported instead of the weaker repeated-GTIN message,
                // never both.
                if (repeatedRows.Contains(Fingerprint(row))) issues.Add("В загружаемом файле есть полностью повторяющаяся карточка.");
                else if (repeatedGtins.Contains(Get(row, map, ColGtin).TrimStart('0'))) issues.Add("GTIN повторяется в загружаемом файле у разных карточек.");
                // Заполненный столбец, которого нет в модели выбранной категории, в карточку не попадёт.
                foreach (var item in fields.Where(f => f.Value.Kind == "Сведения товара" && f.Value.Value.Length > 0).ToList())
                {
                    // Without a resolved category there is no model to compare against, so unknown
                    // columns are not flagged for that row.
                    if (item.Key.Equals("Вид товара", StringComparison.OrdinalIgnoreCase) || !hasCategory) continue;
                    var unknownField = "Столбец «" + item.Key + "» не относится к выбранной категории и не будет загружен.";
                    issues.Add(unknownField);
                    fields[item.Key] = item.Value with { Issue = unknownField };
                }
                // Distinct removes messages that several checks produce identically, such as the
                // TN VED format message raised in the try block and again by LocalIssues.
                var rowError = string.Join(Environment.NewLine, issues.Distinct());
                // Invalid fields sort first, then required ones, so problems sit at the top of the
                // detail list.
                var preview = new PreviewProduct(products.Count + 1, Get(row, map, ColName), fields.Values.OrderByDescending(f => f.Invalid).ThenByDescending(f => f.Required).ToList(), rowError);
                products.Add(preview);
                // A row is an error when it has any issue or an empty required field; otherwise it
                // needs review or is ready. RunButton stays disabled while any row reports
                // IsError.
                _rows.Add(new() { Number = preview.Number, GoodName = preview.Name, Gtin = Get(row, map, ColGtin), Status = rowError.Length > 0 || preview.MissingCount > 0 ? "Ошибка" : preview.Check == "Проверьте выбранные данные" ? "Проверьте выбранные данные" : "Готово", Result = rowError.Length > 0 ? rowError : preview.MissingCount > 0 ? $"Не заполнено полей: {preview.MissingCount}" : preview.Check == "Проверьте выбранные данные" ? "Проверьте выбранные значения перед загрузкой." : "Карточка готова к загрузке." });
                // Every 100 rows the loop yields at background priority, so input and rendering
                // are handled during long files.
                if (products.Count % 100 == 0) await Dispatcher.Yield(DispatcherPriority.Background);
            }
            PreviewProducts.ItemsSource = products;
            // Selects the first row with a problem, or the first row when all are fine; -1 only
            // for an empty list.
            PreviewProducts.SelectedIndex = products.Count == 0 ? -1 : Math.Max(0, products.FindIndex(p => p.MissingCount > 0 || p.Error.Length > 0));
            // Preview data is stored only after the whole loop succeeds, so a failed load never
            // leaves a half-built preview for Run.
            _previewHeaders = headers;
            _previewRows = dataRows;
            FilePathBox.Text = path;
            StatusText.Text = $"Файл готов: карточек {products.Count}, ошибок {_rows.Count(r => r.IsError)}.";
        }
        catch (InvalidOperationException error)
        {
            // InvalidOperationException carries messages written for the user in this class, so
            // they are shown as-is; other exceptions go through AppErrorLog.ForUser.
            _fileError = StatusText.Text = error.Message;
        }
        catch (Exception error)
        {
            _fileError = StatusText.Text = AppErrorLog.ForUser(error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void PreviewSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Shows the selected product's fields and its joined issues; clearing the selection
        // empties both panels.
        var product = PreviewProducts.SelectedItem as PreviewProduct;
        PreviewDetails.ItemsSource = product?.Fields;
        SummaryText.Text = product?.Error ?? "";
    }

    private async void RunButton_Click(object sender, RoutedEventArgs e)
    {
        // The results tab is selected before the busy check, so clicking during work still
        // switches to the results view.
        ImportTabs.SelectedIndex = 1;
        if (_busy) return;
        if (FilePathBox.Text.Trim().Length == 0)
        {
            MessageBox.Show(this, "Сначала выберите файл-шаблон Excel (.xlsx).", "Проверка данных");
            return;
        }
        // The map is rebuilt from the stored headers and checked again, so Run never works on a
        // preview that lacks required columns or rows.
        var headers = _previewHeaders;
        var rows = _previewRows;
        var map = BuildColumnMap(headers, out var missing);
        if (missing.Count > 0)
        {
            MessageBox.Show(this, "В таблице не хватает обязательных столбцов: " + string.Join(", ", missing) + ".", "Проверка файла", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (rows.Count == 0)
        {
            MessageBox.Show(this, "Выбранный файл не содержит строк с товарами.", "Проверка файла");
            return;
        }
        // The preview becomes the submission snapshot; from here on _loadedDataRows is non-empty,
        // which disables Run and enables Retry in SetBusy.
        _loadedHeaders = headers;
        _loadedDataRows = rows;
        _loadedMap = map;
        var moderate = DraftAndModerationRadio.IsChecked == true;
        _rows.Clear();
        // Preview rows are replaced by fresh pending rows numbered from 1 in file order, keeping
        // index i of _rows tied to data row i.
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            _rows.Add(new() { Number = index + 1, Gtin = Get(row, map, ColGtin), GoodName = Get(row, map, ColName), Status = "Ожидает отправки" });
        }
        await SubmitRowsAsync(Enumerable.Range(0, rows.Count).ToList(), moderate);
    }

    private async void RetryErrorsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _loadedDataRows.Count == 0) return;
        // Retries every row whose CanRetry is true, using the moderation choice that is selected
        // now rather than the one used at the first run.
        var indexes = Enumerable.Range(0, _rows.Count).Where(i => _rows[i].CanRetry).ToList();
        if (indexes.Count > 0) await SubmitRowsAsync(indexes, DraftAndModerationRadio.IsChecked == true);
    }

    /// <summary>
    /// Processes the given indexes one at a time, awaiting each request; each row's failure is
    /// written to that row and never stops the loop. Progress moves by one per row.
    /// </summary>
    private async Task SubmitRowsAsync(List<int> indexes, bool moderate)
    {
        SetBusy(true, "Выполняется загрузка…");
        Progress.Minimum = 0;
        Progress.Maximum = indexes.Count;
        Progress.Value = 0;
        FeedLogBox.Clear();
        try
        {
            foreach (var index in indexes)
            {
                var row = _rows[index];
                // Progress.Value counts rows already done, so adding one gives the position of the
                // current row.
                SummaryText.Text = $"Загружается строка {Progress.Value + 1} из {indexes.Count}…";
                // A row that only has moderation outstanding is not submitted again; only the
                // moderation request is repeated.
                if (row.ModerationOutstanding)
                {
                    await ModerateAsync(row);
                    Progress.Value++;
                    continue;
                }
                // Result, feed id and lookup error are cleared before the attempt so the row does
                // not show values from an earlier try.
                row.Status = "Отправка данных";
                row.Result = "";
                row.FeedId = "";
                row.StatusLookupError = "";
                row.RequestModeration = moderate;
                try
                {
                    // BuildEntryAsync may generate a GTIN and write it into the loaded row, so a
                    // retry of the same row reuses it instead of requesting another.
                    var entry = await BuildEntryAsync(_loadedDataRows[index], _loadedHeaders, _loadedMap);
                    // Card types whose GTIN is assigned by the service have a null GTIN in the
                    // entry, which becomes an empty string here.
                    row.Gtin = entry.Gtin ?? "";
                    row.FeedId = await _client.SubmitFeedAsync(entry);
                    row.Status = "В обработке";
                    // For technical GTIN or set cards the GTIN is expected in the feed status, so
                    // the first poll waits up to 30 seconds; other rows are checked once without
                    // waiting.
                    row.WaitForGtin = entry.IsTechGtin == true || entry.IsSim == true;
                    await RefreshFeedAsync(row, row.WaitForGtin ? TimeSpan.FromSeconds(30) : TimeSpan.Zero);
                    // ModerationOutstanding is read after the refresh, which is when the row's
                    // final status is known.
                    if (row.ModerationOutstanding) await ModerateAsync(row);
                }
                catch (Exception error)
                {
                    row.Status = "Ошибка";
                    row.Result = Trim(error.Message);
                }
                finally
                {
                    Progress.Value++;
                }
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Polls one feed and updates the row. Lookup failures go to StatusLookupError and leave Status
    /// unchanged, so the row can be checked again later with CheckFeedsButton.
    /// </summary>
    private async Task RefreshFeedAsync(CatalogImportResultRow row, TimeSpan wait, bool showLog = false)
    {
        NationalCatalogFeedPollResult result;
        try
        {
            result = await _client.WaitForFeedAsync(row.FeedId, wait: wait);
        }
        catch (Exception error)
        {
            row.StatusLookupError = "Статус пока не получен: " + Trim(error.Message);
            if (showLog) FeedLogBox.AppendText($"Фид {row.FeedId}: {row.Result}{Environment.NewLine}");
            return;
        }
        row.StatusLookupError = "";
        if (showLog) FeedLogBox.AppendText($"Фид {row.FeedId}: {result.RawStatus}{Environment.NewLine}");
        // A rejection overrides any current status and stores the raw response as the row result.
        if (result.IsRejected)
        {
            row.Status = "Ошибка";
            row.Result = Trim(result.RawStatus);
        }
        else if (row.Status == "В обработке")
        {
            // The GTIN is parsed from the raw status only for rows that wait for an assigned GTIN.
            var gtin = row.WaitForGtin ? NationalCatalogClient.AssignedGtin(result.RawStatus) : null;
            // An unfinished feed, or a finished one still without the expected GTIN, keeps the row
            // in processing so the next status check can complete it.
            if (!result.IsTerminal || (row.WaitForGtin && gtin is null))
            {
                row.Result = "Ответ от ГИС пока не содержит готовый результат.";
            }
            else
            {
                // Технический GTIN выпущен в этом же задании фида.
                if (gtin is not null) row.Gtin = gtin;
                row.Status = row.RequestModeration ? "Отправлено на модерацию" : "Черновик создан";
                row.Result = row.RequestModeration ? "Черновик создан и отправлен на модерацию." : "Черновик успешно создан.";
            }
        }
    }

    /// <summary>
    /// Sends the draft identified by the row's GTIN to moderation under the owner INN; failures are
    /// stored on the row and never rethrown.
    /// </summary>
    private async Task ModerateAsync(CatalogImportResultRow row)
    {
        try
        {
            await _client.SendToModerationAsync(gtin: row.Gtin, ownerInn: _ownerInn);
            row.Status = "Черновик создан";
            row.Result = "Черновик создан и направлен на модерацию.";
        }
        catch (Exception error)
        {
            row.Status = "Модерация не выполнена";
            row.Result = "Черновик создан, но модерацию нужно повторить. " + Trim(error.Message);
        }
    }

    private async void SignAllButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Signing needs a certificate thumbprint; without one the user is told to pick it and
        // nothing is sent.
        if (string.IsNullOrWhiteSpace(_thumbprint))
        {
            MessageBox.Show(this, "Сначала выберите сертификат подписи в верхней части окна.", "Нет токена");
            return;
        }
        // Only rows that reached an OK state, have a GTIN and are not yet signed are signed.
        var candidates = _rows.Where(r => r.IsOk && r.Gtin.Length > 0 && !r.Signed).ToList();
        if (candidates.Count == 0) return;
        // The confirmation defaults to No, so pressing Enter does not start signing.
        if (MessageBox.Show(this, $"Подписать и передать черновики: {candidates.Count}?\n" + "Перед подписанием будет проверена актуальная версия карточки.\nУбедитесь, что вам передали данные ИС РНПТ для формирования текста согласия на включение карточки в РНПТ.", "Подписание данных", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        var agreement = PublicationAgreementCheckBox.IsChecked == true;
        SetBusy(true);
        Progress.Minimum = 0;
        // The first loop advances one step per candidate; the second advances by the number of
        // signed documents, which matches the candidate count only when each row yields exactly
        // one document.
        Progress.Maximum = candidates.Count * 2;
        Progress.Value = 0;
        var signed = 0;
        // Подписи передаются пакетами до десяти документов.
        var pending = new List<(NationalCatalogSignature Signature, CatalogImportResultRow Row)>();
        var failed = 0;
        foreach (var row in candidates)
        {
            row.Status = "Проверка версии";
            try
            {
                // Signing documents are fetched fresh for each row, which is where the current
                // card version is checked; the agreement flag is passed with every request.
                var documents = await _client.GetSigningDocumentsAsync(null, row.Gtin, agreement);
                if (documents.Count == 0) throw new InvalidOperationException("ГИС не вернула документ для подписи.");
                foreach (var document in documents)
                {
                    var bytes = Encoding.UTF8.GetBytes(document.Xml);
                    // The XML is UTF-8 encoded once; those same bytes are base64-encoded for
                    // sending and passed to Signing.SignBytes, so the signature covers exactly
                    // what is sent.
                    pending.Add((new() { GoodId = document.GoodId, Base64Xml = Convert.ToBase64String(bytes), Signature = Signing.SignBytes(_thumbprint, bytes, true) }, row));
                }
            }
            catch (Exception error)
            {
                row.Status = "Ошибка";
                row.Result = "Подпись не выполнена. " + Trim(error.Message);
                failed++;
            }
            finally
            {
                Progress.Value++;
            }
        }
        // Chunk(10) splits the pending signatures into groups of at most ten; for example 23
        // signatures go out as 10, 10 and 3.
        foreach (var batch in pending.Chunk(10))
        {
            // Maps GoodId to its row for matching response entries; when one GoodId appears twice
            // in a batch, the first row wins.
            var byGoodId = batch.GroupBy(static x => x.Signature.GoodId).ToDictionary(static g => g.Key, g => g.First().Row);
            try
            {
                var result = await _client.SubmitSignaturesAsync(batch.Select(static x => x.Signature).ToList());
                // Signed ids absent from this batch's map are ignored, so a response cannot change
                // rows from other batches.
                foreach (var goodId in result.Signed ?? [])
                {
                    if (!byGoodId.TryGetValue(goodId, out var row)) continue;
                    row.Status = "Подписано и передано";
                    row.Signed = true;
                    signed++;
                }
                foreach (var error in result.Errors ?? [])
                {
                    // Errors without a GoodId, or with one not in this batch, cannot be tied to a
                    // row and are skipped.
                    if (error.GoodId is null || !byGoodId.TryGetValue(error.GoodId.Value, out var row)) continue;
                    row.Status = "Ошибка";
                    row.Result = "Подпись не выполнена. " + Trim(error.Message ?? "Доступ запрещён.");
                    failed++;
                }
            }
            catch (Exception error)
            {
                // When the whole batch request fails, each affected row is marked once, even if it
                // had several documents in the batch.
                foreach (var row in byGoodId.Values.Distinct())
                {
                    row.Status = "Ошибка";
                    row.Result = "Подпись не выполнена. " + Trim(error.Message);
                    failed++;
                }
            }
            finally
            {
                Progress.Value += batch.Length;
            }
        }
        SetBusy(false);
        SummaryText.Text = $"Подписано: {signed}, ошибок: {failed}.";
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_rows.Count == 0) return;
        // The default file name carries the current local time to the minute, so repeated exports
        // do not suggest the same name.
        var dialog = new SaveFileDialog { Filter = "Таблица Excel (*.xlsx)|*.xlsx", FileName = $"Результат_загрузки_карточек_{DateTime.Now:yyyyMMdd_HHmm}.xlsx" };
        if (dialog.ShowDialog() is not true) return;
        try
        {
            ExcelHelper.WriteCatalogImportResults(dialog.FileName, _rows);
            MessageBox.Show(this, "Результат сохранён: " + dialog.FileName, "Готово");
        }
        catch (Exception error)
        {
            MessageBox.Show(this, AppErrorLog.ForUser(error), "Ошибка сохранения", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void CheckFeedsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true, "Обновляется статус заданий…");
        FeedLogBox.Clear();
        try
        {
            // Every row that has a feed id is polled once without waiting and with logging, one
            // after another.
            foreach (var row in _rows.Where(r => r.FeedId.Length > 0)) await RefreshFeedAsync(row, TimeSpan.Zero, true);
            FeedLogBox.ScrollToHome();
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Maps normalized header names to zero-based column indexes. For example "  *ТН ВЭД " becomes
    /// "ТН ВЭД". "Код ТН ВЭД" is ignored, "Вид товара" is treated as the category column, empty
    /// headers are skipped and a repeated name throws with both one-based positions.
    /// </summary>
    private static Dictionary<string, int> BuildColumnMap(List<string> headers, out List<string> missing)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < headers.Count; index++)
        {
            var name = headers[index].Trim().TrimStart('*').Trim();
            if (name == "Код ТН ВЭД") continue;
            if (name.Equals("Вид товара", StringComparison.OrdinalIgnoreCase)) name = ColCategory;
            if (name.Length > 0 && !map.TryAdd(name, index)) throw new InvalidOperationException($"Столбец «{name}» указан дважды: в столбцах {map[name] + 1} и {index + 1}.");
        }
        // Only TN VED, name and brand are reported as missing; all other columns are optional at
        // file level.
        missing = (new[] { ColTnved, ColName, ColBrand }).Where(c => !map.ContainsKey(c)).ToList();
        return map;
    }

    /// <summary>
    /// An unmapped column, or a row shorter than the column index, yields an empty string, so
    /// callers never need bounds checks.
    /// </summary>
    private static string Get(List<string> row, Dictionary<string, int> map, string column) => map.TryGetValue(column, out var i) && i < row.Count ? row[i].Trim() : "";

    /// <summary>
    /// Builds the feed entry for one row on the strict path: unlike the preview, it throws on the
    /// first problem so SubmitRowsAsync can store it as the row result.
    /// </summary>
    private async Task<NationalCatalogFeedEntry> BuildEntryAsync(List<string> row, List<string> headers, Dictionary<string, int> map)
    {
        // FirstOrDefault on an empty sequence of tuples gives a default tuple whose Message is
        // null, which means no offline issue.
        var rowIssue = LocalIssues(row, map).FirstOrDefault().Message;
        if (rowIssue is not null) throw new InvalidOperationException(rowIssue);
        var gtin = Get(row, map, ColGtin);
        var tnved = Digits(Get(row, map, ColTnved), ColTnved, 10, 10);
        var (categoryId, attrs) = await ResolveCategoryAndAttributesAsync(tnved, Get(row, map, ColCategory));
        var model = _models[tnved + "|" + categoryId];
        // ValidateCategoryValues raises the first value, required or unused-attribute problem
        // before any attribute is built.
        ValidateCategoryValues(model, map, row);
        // Typed fields are validated for every attribute in the model, including ones whose values
        // come from template columns.
        foreach (var field in CategoryValues(model, map, row).Where(x => CatalogFieldOrder.HasTypes(x.Field)))
        {
            var typeColumn = CatalogFieldOrder.TypeColumn(field.Field);
            CatalogFieldOrder.TypedValues(field.Field, field.Raw, Get(row, map, typeColumn), map.ContainsKey(typeColumn));
        }
        var name = NotEmpty(Get(row, map, ColName), "Наименование товара");
        var brand = NotEmpty(Get(row, map, ColBrand), "Товарный знак");
        // A blank unit defaults to "шт".
        var unit = Get(row, map, ColUnit); if (unit.Length == 0) unit = "шт";
        var attributes = new List<NationalCatalogFeedAttribute>();
        // Every non-base header is matched, lowercased, against the model's names. An unknown
        // "Атрибут …" header with a value is an error; other unknown headers are ignored here.
        for (var i = 0; i < headers.Count; i++)
        {
            var name2 = headers[i].Trim().TrimStart('*').Trim();
            if (name2.Length == 0 || BaseColumns.Any(c => string.Equals(c, name2, StringComparison.OrdinalIgnoreCase))) continue;
            int attrId;
            if (!attrs.TryGetValue(name2.ToLowerInvariant(), out attrId))
            {
                if (name2.StartsWith("Атрибут ") && i < row.Count && !string.IsNullOrWhiteSpace(row[i])) throw new InvalidOperationException("В атрибуте «" + name2 + "» указано значение, но такого атрибута нет в модели выбранной категории.");
                continue;
            }
            var value = i < row.Count ? row[i].Trim() : "";
            // Attributes tied to template columns are skipped here and added once in the next
            // loop, so they are never sent twice.
            if (value.Length > 0 && CatalogFieldOrder.MainColumn(attrId) is null)
            {
                var field = model.First(f => f.AttrId == attrId);
                var typeColumn = CatalogFieldOrder.TypeColumn(field);
                // Values of attribute 3961 are passed through CatalogOkpd.Code before typing.
                if (attrId == 3961) value = CatalogOkpd.Code(value);
                attributes.AddRange(CatalogFieldOrder.TypedValues(field, value, Get(row, map, typeColumn), map.ContainsKey(typeColumn)));
            }
        }
        // DistinctBy keeps one model entry per attribute id, so a template column feeds each
        // attribute only once; attribute 3959 is never added here.
        foreach (var setting in model.DistinctBy(f => f.AttrId).ToList())
        {
            if (setting.AttrId == 3959) continue;
            if (CatalogFieldOrder.MainColumn(setting.AttrId) is { } column)
            {
                attributes.Add(new() { AttributeId = setting.AttrId, Value = Get(row, map, column) });
            }
        }
        var permit = ReadPermit(row, map);
        if (permit is not null) attributes.Add(permit);
        // The flag tells the check whether attribute 35 is required for this row after
        // dependencies are applied.
        CatalogClothingSize.ValidatePrimary(
            attributes,
            CategoryValues(model, map, row).Any(x => x.Field.AttrId == 35 && x.Required));
        var type = ReadCardType(row, map);
        // Validate returns the set contents, which Apply needs to finish the entry for the card
        // type.
        var contents = CatalogCardType.Validate(_profile.Code, type, tnved, gtin, Get(row, map, "Условный набор"));
        var assigned = CatalogCardType.Assigned(type);
        // For card types that need their own GTIN, a blank GTIN gets one generated code, written
        // back into the loaded row so retries keep it.
        if (!assigned && gtin.Length == 0)
        {
            gtin = (await _client.GenerateGtinsAsync(1))[0];
            Set(row, map, ColGtin, gtin);
        }
        // Card types whose GTIN is assigned by the service skip the 8–14 digit check; their entry
        // carries no GTIN at all.
        if (!assigned) gtin = Digits(gtin, ColGtin, 8, 14);
        // The entry is sent with Moderation set to 0; moderation is requested separately by
        // ModerateAsync. IdentifiedBy pairs the GTIN with the unit.
        return CatalogCardType.Apply(new()
        {
            Gtin = assigned ? null : gtin,
            GoodName = name,
            Tnved = tnved,
            Brand = brand,
            Categories = categoryId is { } id ? [id] : null,
            Moderation = 0,
            IdentifiedBy = assigned ? null : [new() { Value = gtin, Unit = unit }],
            Attributes = attributes,
        }, _profile.Code, type, contents);
    }

    // Возвращает категорию строки и словарь названий атрибутов её модели; модели кэшируются по паре ТН ВЭД и категории.
    private async Task<(long? CategoryId, Dictionary<string, int> AttributeIds)> ResolveCategoryAndAttributesAsync(string tnved, string categoryRaw)
    {
        // A TN VED code's category list is fetched once, reduced to active categories inside the
        // profile's group, and cached only when non-empty.
        if (!_categoriesCache.TryGetValue(tnved, out var categories))
        {
            var all = await _client.GetCategoriesAsync(tnved);
            var active = all.Where(c => c.Active).ToList();
            var groupId = _profile.CatalogGroupId ?? throw new InvalidOperationException("Для выбранного вида продукции не задан код группы каталога.");
            // ??= fetches the group's active category ids only on the first lookup after a file
            // load.
            _groupCategoryIds ??= (await _client.GetCategoriesByProductGroupAsync(groupId)).Where(c => c.Active).Select(c => c.CatId).ToHashSet();
            categories = active.Where(c => _groupCategoryIds.Contains(c.CatId)).ToList();
            if (categories.Count == 0) throw new InvalidOperationException($"Для ТН ВЭД {tnved} в выбранной группе продукции нет действующих категорий НК.");
            _categoriesCache[tnved] = categories;
        }
        long? id = null;
        if (categoryRaw.Length > 0)
        {
            // A value made only of digits is read as a category id; any other character, as in
            // "12a", makes it a name, compared case-insensitively with the trimmed category name.
            var numeric = new string(categoryRaw.Where(char.IsDigit).ToArray());
            if (numeric.Length == categoryRaw.Length && numeric.Length > 0)
            {
                // A numeric value too large for long, or not among the allowed categories, is
                // rejected with the same message.
                if (!long.TryParse(numeric, out var requested) || categories.All(c => c.CatId != requested)) throw new InvalidOperationException("Указанное число не является действующей категорией.");
                id = requested;
            }
            else
            {
                var wanted = categories.FirstOrDefault(c => string.Equals(c.CatName?.Trim(), categoryRaw, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException($"В столбце «{ColCategory}» указано «{categoryRaw}», но такой категории нет для ТН ВЭД {tnved}.");
                id = wanted.CatId;
            }
        }
        else if (categories.Count == 1)
        {
            id = categories[0].CatId;
        }
        else if (categories.Count > 1)
        {
            throw new InvalidOperationException($"Для ТН ВЭД {tnved} доступно несколько категорий. Выберите её в столбце «{ColCategory}».");
        }
        var key = tnved + "|" + id;
        if (!_attributeNameCache.TryGetValue(key, out var names))
        {
            // The model is requested for this TN VED and category with isProducer passed as the
            // string "false".
            var attributes = await _client.GetAttributesAsync(tnved, id, isProducer: "false");
            names = new(StringComparer.Ordinal);
            foreach (var a in attributes)
            {
                // Each attribute is reachable by its lowercased combined "атрибут id: name" label
                // and by its lowercased name alone; BuildEntryAsync lowercases headers before
                // looking them up.
                names[$"Атрибут {a.AttrId}: {a.AttrName}".Trim().ToLowerInvariant()] = a.AttrId;
                if (!string.IsNullOrWhiteSpace(a.AttrName)) names[a.AttrName.Trim().ToLowerInvariant()] = a.AttrId;
            }
            _models[key] = attributes;
            _attributeNameCache[key] = names;
        }
        return (id, names);
    }

    // Значения категории с признаками: используется ли атрибут и обязателен ли он с учётом зависимых атрибутов.
    internal static IEnumerable<(NationalCatalogAttributeDefinition Field, string Raw, bool Enabled, bool Required)> CategoryValues(List<NationalCatalogAttributeDefinition> model, Dictionary<string, int> map, List<string> row)
    {
        var enabled = model.Where(f => f.AttrType != "No").Select(f => f.AttrId).ToHashSet();
        var required = model.Where(f => f.AttrType == "String").Select(f => f.AttrId).ToHashSet();
        // Template-column attributes are read from that column; a combined-label column may exist
        // too but must hold the same value. Other attributes use the combined-label column if the
        // file has it, otherwise the column named after the attribute.
        string RawValue(NationalCatalogAttributeDefinition f)
        {
            var label = "Атрибут " + f.AttrId + ": " + f.AttrName;
            var column = CatalogFieldOrder.MainColumn(f.AttrId);
            if (column is not null)
            {
                var mainValue = Get(row, map, column);
                if (f.AttrId == 3959)
                {
                    // Attribute 3959 keeps at most the first four characters of its column, so
                    // "ABCDEF" becomes "ABCD"; the combined-label column is not consulted for it.
                    return mainValue.Length < 4 ? mainValue : mainValue[..4];
                }
                var joined = Get(row, map, label);
                if (joined.Length > 0 && joined != mainValue)
                    throw new InvalidOperationException("В столбцах «" + column + "» и «" + label + "» указаны разные значения одного атрибута. Оставьте его в одном месте.");
                return mainValue;
            }
            return map.ContainsKey(label) ? Get(row, map, label) : Get(row, map, f.AttrName ?? "");
        }
        // Выбранные значения могут включать зависимые атрибуты; повторяем, пока набор не перестанет меняться.
        while (model
            .Where(f => enabled.Contains(f.AttrId) && f.DependentAttributes?.Count > 0)
            .Any(f =>
            {
                var values = RawValue(f).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var changed = false;
                foreach (var rule in f.DependentAttributes.Where(r => values.Contains(r.Value, StringComparer.OrdinalIgnoreCase)))
                    foreach (var reference in rule.Atters ?? [])
                    {
                        changed |= enabled.Add(reference.AttrId);
                        if (reference.AttrType is null or "String") required.Add(reference.AttrId);
                    }
                return changed;
            })) { }
        // Because this is an iterator, the dependency loop and RawValue exceptions run only when
        // the caller enumerates, not when the method is called.
        foreach (var field in model)
        {
            yield return (field, RawValue(field), enabled.Contains(field.AttrId), required.Contains(field.AttrId));
        }
    }

    private static string ValueIssue(NationalCatalogAttributeDefinition field, string raw, string tnved)
    {
        // An empty value is never an issue here; required-ness is checked by the callers.
        if (raw.Length == 0) return "";
        if (field.AttrId == 3961)
        {
            // CatalogOkpd.For supplies the allowed codes and whether the list is strict; the last
            // argument depends on a substring of the attribute name.
            var (allowed, _, strict) = CatalogOkpd.For(tnved, null, field.Preset ?? [], field.PresetOnly, field.AttrName?.Contains("сдушк", StringComparison.OrdinalIgnoreCase) == true);
            // The value fails when CatalogOkpd.Code cannot extract a code, or when the list is
            // strict and the value matches neither an allowed entry nor that entry's code.
            return CatalogOkpd.Code(raw).Length == 0 || strict && !allowed.Any(s => s == raw || CatalogOkpd.Code(s) == raw)
                ? "Код ОКПД2 не соответствует коду ТН ВЭД " + tnved + "."
                : "";
        }
        // Многозначный атрибут вводится через «;» — проверяется каждое значение.
        foreach (var value in field.Multiplicity ? raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : [raw])
        {
            var element = value.Split(";", StringSplitOptions.None)[0].Trim();
            // For attribute 13886 a value outside the preset must parse as a number above zero,
            // with a comma accepted as decimal point: "1,5" passes, "0" and "abc" fail.
            if (field.AttrId == 13886 && field.Preset?.Contains(element) != true)
            {
                if (!decimal.TryParse(element.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number) || number <= 0)
                    return "В атрибуте «" + field.AttrName + "» должно быть положительное целое измерение.";
            }
            // Preset-only attributes accept only listed values, ignoring case; the first offending
            // element ends the check.
            if (field.PresetOnly &&
            field.Preset is { Count: > 0 } &&
            !field.Preset.Contains(element, StringComparer.OrdinalIgnoreCase))
            {
                return "В атрибуте «" + field.AttrName + "» выбрано «" + element + "», которого нет в допускаемых значениях к введению.";
            }
        }
        return "";
    }

    /// <summary>
    /// Runs the same value checks as the preview but throws on the first problem, which
    /// BuildEntryAsync turns into the row's error.
    /// </summary>
    private static void ValidateCategoryValues(List<NationalCatalogAttributeDefinition> model, Dictionary<string, int> map, List<string> row)
    {
        foreach (var attribute in CategoryValues(model, map, row))
        {
            var issue = ValueIssue(attribute.Field, attribute.Raw, Get(row, map, ColTnved));
            if (issue.Length > 0) throw new InvalidOperationException(issue);
            if (attribute.Required && attribute.Raw.Length == 0) throw new InvalidOperationException(attribute.Field.AttrId == 35 ? CatalogClothingSize.RequiredOrConvertibleMessage : "Не заполнено обязательное поле «" + attribute.Field.AttrName + "».");
            if (!attribute.Enabled && attribute.Raw.Length > 0) throw new InvalidOperationException("В атрибуте «" + attribute.Field.AttrName + "» указано значение, но атрибут не используется в выбранной категории.");
        }
    }

    /// <summary>
    /// The three permit columns must be all filled or all empty; all empty gives null. The short
    /// names "декларация" and "сертификат" are expanded to full names before lookup.
    /// </summary>
    private static NationalCatalogFeedAttribute? ReadPermit(List<string> row, Dictionary<string, int> map)
    {
        var kind = Get(row, map, ColPermitType);
        var number = Get(row, map, ColPermitNumber);
        var date = Get(row, map, ColPermitDate);
        if (kind.Length == 0 && number.Length == 0 && date.Length == 0) return null;
        if (kind.Length == 0 || number.Length == 0 || date.Length == 0) throw new InvalidOperationException("Для разрешительного документа нужны вид, номер и дата.");
        var canonicalKind = kind.ToLowerInvariant() switch
        {
            "декларация" => "Декларация о соответствии",
            "сертификат" => "Сертификат соответствия",
            _ => kind,
        };
        // The document type's AttributeId becomes the feed attribute id, so only types listed in
        // PermissionDocumentType.All can be sent.
        var type = PermissionDocumentType.All.FirstOrDefault(x => x.Name.Equals(canonicalKind, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Вид разрешительного документа не поддерживается НСИ.");
        // Both day.month.year and ISO dates are accepted; the value is always sent as number, a
        // semicolon, then the date in yyyy-MM-dd.
        if (!DateTime.TryParseExact(date, ["dd.MM.yyyy", "yyyy-MM-dd"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) throw new InvalidOperationException("Дата разрешительного документа должна быть в формате ДД.ММ.ГГГГ.");
        return new NationalCatalogFeedAttribute { AttributeId = type.AttributeId, Value = $"{number};{parsed:yyyy-MM-dd}" };
    }

    /// <summary>
    /// A blank card type column, or a file without one, means CatalogCardType.Simple.
    /// </summary>
    private static string ReadCardType(List<string> row, Dictionary<string, int> map) => Get(row, map, "Тип карточки") is { Length: > 0 } type ? type : CatalogCardType.Simple;

    /// <summary>
    /// Checks that need no network call, each yielded with the column it belongs to. They are
    /// shared by the preview, which marks every one, and BuildEntryAsync, which throws the first.
    /// </summary>
    private IEnumerable<(string Column, string Message)> LocalIssues(List<string> row, Dictionary<string, int> map)
    {
        var gtin = Get(row, map, ColGtin);
        string? cardTypeError = null;
        try { CatalogCardType.Validate(_profile.Code, ReadCardType(row, map), Get(row, map, ColTnved), gtin, Get(row, map, "Условный набор")); }
        catch (InvalidOperationException error) { cardTypeError = error.Message; }
        if (cardTypeError is not null) yield return ("Тип карточки", cardTypeError);
        // A filled GTIN must be all ASCII digits, accepted by InputValidation.TryNormalizeGtin and
        // not all zeros.
        if (gtin.Length > 0 && (!gtin.All(char.IsAsciiDigit) || !InputValidation.TryNormalizeGtin(gtin, out _) || gtin.All(c => c == '0'))) yield return (ColGtin, "GTIN должен быть корректным кодом из 8, 12, 13 или 14 цифр.");
        string? permitError = null;
        try { ReadPermit(row, map); }
        catch (InvalidOperationException error) { permitError = error.Message; }
        // A permit error is attached to all three permit columns, since any of them may be the
        // cause.
        if (permitError is not null) foreach (var column in new[] { ColPermitType, ColPermitNumber, ColPermitDate }) yield return (column, permitError);
        var tnved = Get(row, map, ColTnved);
        if (tnved.Length != 10 || !tnved.All(char.IsAsciiDigit)) yield return (ColTnved, "Укажите код товара по ТН ВЭД из 10 цифр.");
        if (Get(row, map, ColName).Length == 0) yield return (ColName, "Укажите наименование товара.");
        if (Get(row, map, ColBrand).Length == 0) yield return (ColBrand, "Укажите товарный знак.");
    }

    /// <summary>
    /// Writes back into the row only when the column exists and is within the row, mirroring Get.
    /// </summary>
    private static void Set(List<string> row, Dictionary<string, int> map, string column, string value) { if (map.TryGetValue(column, out var i) && i < row.Count) row[i] = value; }
    /// <summary>
    /// Checks the value exactly as given, without trimming: only ASCII digits, with length from min
    /// to max inclusive.
    /// </summary>
    private static string Digits(string value, string name, int min, int max)
    {
        var text = value;
        if (!text.All(char.IsAsciiDigit) || text.Length < min || text.Length > max) throw new InvalidOperationException($"В столбце «{name}» должно быть от {min} до {max} цифр, указано «{value}».");
        return text;
    }
    private static string NotEmpty(string value, string name)
    {
        if (value.Length == 0) throw new InvalidOperationException("Не заполнено: " + name + ".");
        return value;
    }
    /// <summary>
    /// Messages over 500 characters are cut to 500 and end with an ellipsis.
    /// </summary>
    private static string Trim(string message) => message.Length > 500 ? message[..500] + "…" : message;

    /// <summary>
    /// Colors are set as resource references, so they follow theme changes; an empty text hides the
    /// badge.
    /// </summary>
    private void ShowResultBadge(string text, string foreground, string background)
    {
        ResultBadge.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        ResultBadgeText.Text = text;
        ResultBadgeText.SetResourceReference(TextBlock.ForegroundProperty, foreground);
        ResultBadge.SetResourceReference(Border.BackgroundProperty, background);
    }

    /// <summary>
    /// Toggles _busy and the controls. When work ends, it picks one badge in fixed priority: file
    /// error, errors, processing, moderation, rows to review, ready to load, all signed.
    /// </summary>
    private void SetBusy(bool busy, string activity = "Обработка…")
    {
        _busy = busy;
        DraftOnlyRadio.IsEnabled = DraftAndModerationRadio.IsEnabled = !busy;
        ChooseFileButton.IsEnabled = !busy;
        if (busy)
        {
            ShowResultBadge(activity, "AccentFill", "AccentSubtle");
        }
        else
        {
            // NeedsAttention rows count as errors and are excluded from every other count.
            var errors = _rows.Count(r => r.NeedsAttention);
            var done = _rows.Count(r => !r.NeedsAttention && r.Status is "В обработке" or "Проверка версии");
            var draft = _rows.Count(r => !r.NeedsAttention && r.Status == "Отправлено на модерацию");
            // Counts rows that are OK or signed; the all-signed badge appears only when this count
            // covers every row and each row is signed.
            var signed = _rows.Count(r => !r.NeedsAttention && (r.IsOk || r.Signed));
            if (_fileError.Length > 0)
                ShowResultBadge("Ошибка файла", "DangerFill", "DangerSubtle");
            else if (errors > 0)
                ShowResultBadge($"Найдены ошибки: {errors}", "DangerFill", "DangerSubtle");
            else if (done > 0)
                ShowResultBadge($"Передано на проверку: {done}", "AccentFill", "AccentSubtle");
            else if (draft > 0)
                ShowResultBadge($"На модерации: {draft}", "AccentFill", "AccentSubtle");
            else if (_rows.Any(r => r.Status == "Проверьте выбранные данные"))
                ShowResultBadge("Данные проверены", "AccentFill", "AccentSubtle");
            else if (_previewRows.Count > 0 && _loadedDataRows.Count == 0)
                ShowResultBadge("Данные готовы к загрузке", "GreenText", "GreenSubtle");
            else if (signed > 0 && signed == _rows.Count && _rows.All(r => r.Signed))
                ShowResultBadge($"Подписаны и переданы: {signed}", "GreenText", "GreenSubtle");
            else
                ShowResultBadge("", "AccentFill", "AccentSubtle");
            // The per-run summary is shown only once a submission has started; before that
            // SummaryText holds preview messages.
            if (_loadedDataRows.Count > 0)
            {
                var summary = $"Строк в файле: {_rows.Count}; загружено: {signed}; ошибок: {errors}" +
                    (done > 0 ? $"; передано на проверку: {done}, статус уточняется" : "") +
                    (draft > 0 ? $"; отправлено на модерацию: {draft}, ожидается решение" : "");
                SummaryText.Text = summary;
            }
        }
        // Run is possible once per loaded file: a preview must exist, nothing may have been
        // submitted yet, and no row may report an error.
        RunButton.IsEnabled = !busy && _previewRows.Count > 0 && _loadedDataRows.Count == 0 && !_rows.Any(r => r.IsError);
        ExportButton.IsEnabled = !busy && _rows.Count > 0;
        CheckFeedsButton.IsEnabled = !busy && _rows.Any(r => r.FeedId.Length > 0);
        // Retry needs a prior submission, because it reads the snapshot in _loadedDataRows.
        RetryErrorsButton.IsEnabled = !busy && _rows.Any(r => r.CanRetry) && _loadedDataRows.Count > 0;
        SignAllButton.IsEnabled = !busy && !string.IsNullOrWhiteSpace(_thumbprint) && _rows.Any(r => r.IsOk && r.Gtin.Length > 0 && !r.Signed);
        Cursor = busy ? Cursors.Wait : null;
    }

    // Строка целиком, а не только GTIN: у повторяющихся строк с пустым GTIN срабатывала бы ложная проверка.
    internal static string Fingerprint(List<string> r) => System.Text.Json.JsonSerializer.Serialize(r.Select(v => v.Trim().ToUpperInvariant()));

    /// <summary>
    /// A field counts as missing only when required and blank; Invalid adds any issue text, and the
    /// grid shows "Не заполнено" in place of an empty required value.
    /// </summary>
    private sealed record PreviewField(string Label, string Value, string Kind, bool Required, string Issue = "")
    {
        public bool Missing => Required && string.IsNullOrWhiteSpace(Value);
        public bool Invalid => Missing || Issue.Length > 0;
        public string DisplayValue => Missing ? "Не заполнено" : Value;
    }

    /// <summary>
    /// Check gives missing fields priority over row errors, then values to review; the row status
    /// built in LoadPreview uses the same order.
    /// </summary>
    private sealed record PreviewProduct(int Number, string Name, List<PreviewField> Fields, string Error)
    {
        public int MissingCount => Fields.Count(f => f.Missing);
        public string Check => MissingCount > 0
            ? $"Не заполнено полей: {MissingCount}"
            : Error.Length > 0
                ? "Ошибка"
                : Fields.Any(f => f.Kind == "Проверьте значение")
                    ? "Проверьте выбранные данные"
                    : "Готово";
    }
}
