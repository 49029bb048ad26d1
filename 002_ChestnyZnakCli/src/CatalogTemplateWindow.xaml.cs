/*
 * A window for one product group that takes a ten-digit ТНВЭД code, fetches the matching catalog
 * categories and attribute definitions through NationalCatalogClient, previews them in a grid and
 * saves an Excel fill template. It also builds a group-wide workbook from every active category of
 * the group. Editing the code text resets the loaded schema through a value-changed hook. Load
 * fetches categories and then definitions, and Save writes from the last loaded _definitions and
 * _loadedTnved. SetBusy wraps every async call, and the _busy flag it sets blocks re-entry and
 * resets. _suppressCategoryEvent keeps programmatic combo changes from starting a second load. The
 * static group-template path fetches all category fields first, then builds the workbook with
 * ClosedXML on a worker thread.
 */
using System.IO;
using System.Linq;
using System.Windows;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace ChestnyZnakCli;

public partial class CatalogTemplateWindow : Window
{
    private readonly NationalCatalogClient _client;
    private readonly string _productGroupCode;
    private readonly string _productGroupName;
    /// <summary>
    /// The code whose schema is loaded, or empty when nothing is loaded. LoadDefinitionsAsync
    /// passes it to the attribute request and Save puts it in the file name, so it must be set
    /// before definitions are fetched.
    /// </summary>
    private string _loadedTnved = "";
    /// <summary>
    /// Replaced whole by LoadDefinitionsAsync and cleared on every reset. SetBusy uses its count to
    /// decide whether Save ends up enabled.
    /// </summary>
    private List<NationalCatalogAttributeDefinition> _definitions = [];
    /// <summary>
    /// True while a load or workbook build runs. Click handlers return early on it, and so does
    /// ResetSchema, so a text change while busy does not wipe the state being loaded.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Raised around programmatic assignments to CategoryCombo so its SelectionChanged handler does
    /// not start a second load.
    /// </summary>
    private bool _suppressCategoryEvent;

    public CatalogTemplateWindow(
        NationalCatalogClient client,
        string productGroupCode,
        string productGroupName,
        string initialTnved = "")
    {
        InitializeComponent();
        _client = client;
        _productGroupCode = productGroupCode;
        _productGroupName = productGroupName;
        ProductGroupText.Text = productGroupName;
        StatusText.Text = "Выберите ТНВЭД из списка или найдите его по коду, артикулу или наименованию.";
        // Only ten-digit classifier entries are offered, which matches the ExactCode rule. The
        // items are display names, and InputCode extracts the code back from them.
        TnvedTextBox.ItemsSource = ProductClassifier.ForGroup(productGroupCode)
            .Where(x => x.Code.Length == 10)
            .Select(x => x.DisplayName)
            .ToList();
        // Hooking TextProperty fires for typing, pasting and list selection alike, so any edit
        // invalidates the loaded schema.
        System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(System.Windows.Controls.ComboBox.TextProperty, typeof(System.Windows.Controls.ComboBox))
            .AddValueChanged(TnvedTextBox, InputChanged);
        // AddValueChanged holds a strong reference to the handler, so it is removed on Closed to
        // let the window be released.
        Closed += (_, _) => System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(System.Windows.Controls.ComboBox.TextProperty, typeof(System.Windows.Controls.ComboBox))
            .RemoveValueChanged(TnvedTextBox, InputChanged);
        // Setting the text may fire InputChanged. ResetSchema is still called explicitly, because
        // an empty initial code leaves the text unchanged and raises no event.
        TnvedTextBox.Text = initialTnved;
        ResetSchema();
        // Focus is deferred to Loaded because controls cannot take focus before the window is
        // shown.
        Loaded += (_, _) => TnvedTextBox.Focus();
    }

    /// <summary>
    /// When the text equals the selected display name, the code is extracted from that name.
    /// Otherwise the typed text is trimmed and used as is, so " 6403990000 " becomes "6403990000".
    /// </summary>
    private string InputCode => TnvedTextBox.SelectedItem is string selected && selected == TnvedTextBox.Text
        ? ProductClassifier.ExtractCode(selected)
        : TnvedTextBox.Text.Trim();

    /// <summary>
    /// Requires exactly ten ASCII digits. For example, "64039900" or "640399000A" fail and keep
    /// Load disabled.
    /// </summary>
    private bool ExactCode => InputCode.Length == 10 && InputCode.All(char.IsAsciiDigit);

    private void InputChanged(object? sender, EventArgs e) => ResetSchema();

    private void ResetSchema()
    {
        if (_busy) return;
        _loadedTnved = "";
        _definitions.Clear();
        FieldsGrid.ItemsSource = null;
        CategoryCombo.ItemsSource = null;
        CategoryPanel.Visibility = Visibility.Collapsed;
        CountText.Text = "Схема не загружена";
        SaveButton.IsEnabled = false;
        // Load is only enabled for a complete code, and Save stays off until definitions are
        // loaded again.
        LoadButton.IsEnabled = ExactCode;
        StatusText.Text = ExactCode
            ? "Код определён. Нажмите «Загрузить»."
            : "Введите, выберите или вставьте полный 10-значный код ТНВЭД.";
    }

    private async void LoadButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!ExactCode)
        {
            ResetSchema();
            return;
        }

        // The code is read once, so the category request, the attribute request and the later file
        // name all use the same value.
        var tnved = InputCode;
        SetBusy(true, "Загрузка атрибутов карточки…");
        try
        {
            // Set before any request because LoadDefinitionsAsync reads the field rather than
            // taking the code as a parameter.
            _loadedTnved = tnved;
            _definitions.Clear();
            FieldsGrid.ItemsSource = null;
            SaveButton.IsEnabled = false;
            var groupId = ProductGroups.ToId(_productGroupCode);
            // An unknown group number becomes an exception, which the catch below reports to the
            // user.
            if (groupId == null) throw new InvalidOperationException("Неизвестный номер товарной группы.");
            // Keeps only categories that are active both for the group and for the code. For
            // example, group categories {10, 20} and code categories {20, 30} leave only 20, which
            // takes the single-card path and loads at once.
            var allowedCatIds = (await _client.GetCategoriesByProductGroupAsync(groupId.Value))
                .Where(c => c.Active).Select(c => c.CatId).ToHashSet();
            var categories = new List<NationalCatalogCategory>(
                (await _client.GetCategoriesAsync(tnved)).Where(x => x.Active && allowedCatIds.Contains(x.CatId)));
            // With no match, _definitions stays empty, so SetBusy(false) in finally leaves Save
            // disabled.
            if (categories.Count == 0)
            {
                CategoryPanel.Visibility = Visibility.Collapsed;
                StatusText.Text = "Для этого ТНВЭД нет активной карточки в товарной группе. Используйте общий шаблон выше.";
                return;
            }
            if (categories.Count == 1)
            {
                // The suppression flag stops the assignment and selection below from re-entering
                // the load through SelectionChanged.
                _suppressCategoryEvent = true;
                CategoryCombo.ItemsSource = categories;
                CategoryCombo.SelectedIndex = 0;
                _suppressCategoryEvent = false;
                CategoryPanel.Visibility = Visibility.Visible;
                await LoadDefinitionsAsync(categories[0]);
            }
            else
            {
                _suppressCategoryEvent = true;
                CategoryCombo.ItemsSource = categories;
                // Index -1 leaves no card selected, so the user has to choose one, and the
                // selection handler then loads its fields.
                CategoryCombo.SelectedIndex = -1;
                _suppressCategoryEvent = false;
                CategoryPanel.Visibility = Visibility.Visible;
                StatusText.Text = $"Для кода {categories.Count} карточек. Выберите карточку товара: у каждой свой набор обязательных полей.";
            }
        }
        catch (Exception ex)
        {
            // Any failure in the category or attribute requests lands here, and finally still
            // clears the busy state.
            StatusText.Text = "Не удалось загрузить схему. Проверьте код и токен.";
            MessageBox.Show(this, AppErrorLog.ForUser(ex), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false); }
    }

    private async void CategoryCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Returns on programmatic changes, during a load, or when the selection is null, for
        // example after ItemsSource is reset.
        if (_suppressCategoryEvent || _busy || CategoryCombo.SelectedItem is not NationalCatalogCategory category) return;
        // Cleared before the request so that a failed load leaves nothing that Save could write.
        _definitions.Clear();
        FieldsGrid.ItemsSource = null;
        SetBusy(true, "Загрузка полей выбранной карточки…");
        try { await LoadDefinitionsAsync(category); }
        catch (Exception ex)
        {
            StatusText.Text = "Не удалось загрузить поля выбранной карточки.";
            MessageBox.Show(this, AppErrorLog.ForUser(ex), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false); }
    }

    private async Task LoadDefinitionsAsync(NationalCatalogCategory? category)
    {
        // A null category passes a null category id to the attribute request.
        _definitions = await _client.GetAttributesAsync(_loadedTnved, category?.CatId);
        // Rows follow CatalogFieldOrder.ForCategory order. Missing group or attribute names get
        // placeholder text. The value column shows the first 12 preset values when there are
        // presets, and the value types otherwise.
        var rows = CatalogFieldOrder.ForCategory(_definitions).Select(x => new CatalogTemplatePreviewRow(
            CatalogFieldOrder.Status(x.AttrType),
            x.GroupName ?? "Атрибуты товара",
            x.AttrName ?? $"Атрибут {x.AttrId}",
            x.Preset is { Count: > 0 }
                ? string.Join(", ", x.Preset.Take(12))
                : string.Join(", ", x.ValueTypes ?? [])))
            .ToList();
        FieldsGrid.ItemsSource = rows;
        // Counts definitions of type Choice, shown as the number of variants.
        var choice = _definitions.Count(x => x.AttrType == "Choice");
        CountText.Text = $"Полей: {rows.Count}; варианты: {choice}";
        StatusText.Text = "Заполните поля, затем сохраните готовый шаблон.";
        // SetBusy(false), which runs after this in the caller, re-evaluates the button from
        // _definitions.
        SaveButton.IsEnabled = rows.Count > 0;
    }

    private async void GroupTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true, "Формирование общего шаблона…");
        try
        {
            await SaveGroupTemplateAsync(this, _client, _productGroupCode, _productGroupName,
                text => StatusText.Text = text);
        }
        catch (Exception ex) { StatusText.Text = AppErrorLog.ForUser(ex); }
        finally { SetBusy(false); }
    }

    internal static async Task SaveGroupTemplateAsync(
        Window owner,
        NationalCatalogClient client,
        string group,
        string name,
        Action<string> status)
    {
        // Characters not allowed in file names are replaced with '_' in the group name, so "A/B"
        // becomes "A_B".
        var dialog = new SaveFileDialog
        {
            Filter = "Таблица Excel|*.xlsx",
            FileName = $"Фактические поля {new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray())}.xlsx"
        };
        // Cancelling reports the cancellation and writes no file.
        if (dialog.ShowDialog(owner) != true)
        {
            status("Формирование общего шаблона отменено.");
            return;
        }
        await WriteGroupTemplateAsync(client, group, name, dialog.FileName, status);
        status("Шаблон сохранён: " + dialog.FileName);
    }

    internal static async Task WriteGroupTemplateAsync(
        NationalCatalogClient client,
        string group,
        string name,
        string path,
        Action<string> status)
    {
        // An unknown group throws before any request is made.
        var groupId = ProductGroups.ToId(group) ?? throw new InvalidOperationException("Неизвестный номер товарной группы.");
        // Active categories are de-duplicated by CatId. An empty result throws, which guarantees
        // the non-empty model list that WriteGroupWorkbook's unseeded Aggregate needs.
        var categories = (await client.GetCategoriesByProductGroupAsync(groupId))
            .Where(c => c.Active).DistinctBy(c => c.CatId).ToList();
        if (categories.Count == 0) throw new InvalidOperationException("В этой товарной группе нет активной карточки товара.");
        var models = new List<(NationalCatalogCategory Category, List<NationalCatalogAttributeDefinition> Fields)>();
        foreach (var category in categories)
        {
            status($"Загрузка карточки {models.Count + 1} из {categories.Count}: {category.CatName}");
            // Categories are fetched one after another with a progress message. Each request
            // passes an empty code together with the category id.
            var fields = await client.GetAttributesAsync(string.Empty, category.CatId);
            models.Add((category, fields));
        }

        // The workbook is built on a worker thread so the window stays responsive. The status
        // callback is not used inside it.
        await Task.Run(() => WriteGroupWorkbook(group, name, path, models));
    }

    /// <summary>
    /// Builds a card sheet, a hints sheet and a hidden lists sheet. The header list is settled
    /// first: fixed columns, then per-category fields, with starred columns moved to the front.
    /// Examples, validations and named ranges are then added against the final column positions.
    /// After that, row 1 is overwritten with explanatory text, and the plain headers are kept on
    /// the lists sheet.
    /// </summary>
    internal static void WriteGroupWorkbook(
        string group,
        string name,
        string path,
        List<(NationalCatalogCategory Category, List<NationalCatalogAttributeDefinition> Fields)> models)
    {
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Шаблон карточек");
        var guide = book.AddWorksheet("Подсказки");
        guide.Cell(1, 1).Value = name;
        var headers = new List<string>
        {
            "ТНВЭД", "Наименование товара", "Товарный знак", "Артикул (код товара)", "Идентификационный номер налогоплательщика",
            "Карточка товара оператора", "Способ формирования карточки"
        };
        // headerSet stops a field shared by several categories from producing a duplicate column.
        var headerSet = new HashSet<string>(headers);
        foreach (var model in models)
            foreach (var f in CatalogFieldOrder.ForCategory(ShortFields(model.Fields)))
            {
                var main = CatalogFieldOrder.MainColumn(f.AttrId);
                var header = main ?? $"[{f.AttrId}] {f.AttrName}";
                if (main == null && CatalogFieldOrder.HasTypes(f) && headerSet.Add(CatalogFieldOrder.TypeColumn(f)))
                    headers.Add(CatalogFieldOrder.TypeColumn(f));
                if (main == null && headerSet.Add(header)) headers.Add(header);
            }
        // A column is starred only when every category requires it as a Choice. For example, if A
        // requires [5] X and [7] Y and B requires [5] X, only "[5] X" is starred. IntersectWith
        // mutates the first set, which is acceptable because each set is built fresh here.
        var sharedRequired = models.Select(m => m.Fields
                .Where(f => f.AttrType == "Choice" && CatalogFieldOrder.MainColumn(f.AttrId) == null)
                .SelectMany(f => !CatalogFieldOrder.HasTypes(f)
                    ? new[] { $"[{f.AttrId}] {f.AttrName}" }
                    : new[] { CatalogFieldOrder.TypeColumn(f), $"[{f.AttrId}] {f.AttrName}" }).ToHashSet())
            .Aggregate((all, next) => { all.IntersectWith(next); return all; });
        // OrderByDescending is stable, so starred columns move to the front while the columns in
        // each part keep their relative order.
        headers = headers.Select(h => sharedRequired.Contains(h) ? $"*{h}" : h)
            .OrderByDescending(h => h.StartsWith('*'))
            .ToList();
        headers.Remove("Способ формирования карточки");
        // The card formation method is forced into the first column whatever the sorting did.
        headers.Insert(0, "Способ формирования карточки");
        var cardTypes = CatalogCardType.Choices(group);
        headers.Add("Создать карточку");
        // The contents column is added only when at least one card type of the group has contents.
        if (cardTypes.Any(CatalogCardType.HasContents)) headers.Add("Содержимое карточки");
        headers.AddRange(["AI-формулировки", "AI-статус", "AI-сообщение"]);
        for (var i = 0; i < headers.Count; i++)
        {
            var cell = sheet.Cell(1, i + 1);
            cell.Value = headers[i];
            cell.Style.Fill.BackgroundColor = CatalogExamples.HeaderColor(headers[i].StartsWith('*'));
            cell.Style.Alignment.WrapText = true;
            // The text format "@" keeps codes with leading zeros as text. The width is the header
            // length plus 4, clamped to 16–55: a length of 8 gives 16, and a length of 60 gives
            // 55.
            sheet.Column(i + 1).Style.NumberFormat.Format = "@";
            sheet.Column(i + 1).Width = Math.Clamp(headers[i].Length + 4, 16, 55);
        }

        sheet.Row(1).Height = 42;
        sheet.Row(1).Style.Font.Bold = true;
        sheet.SheetView.FreezeRows(1);
        guide.Column(1).Width = 94;
        guide.ShowGridLines = false;
        guide.Cell(1, 1).Style.Font.Bold = true;
        guide.Cell(1, 1).Style.Font.FontSize = 16;
        guide.RowsUsed().Style.Alignment.WrapText = true;
        // Examples are computed from the final header order, so every column change must happen
        // before this line.
        var examples = CatalogExamples.ForGroup(group, headers, models);
        var categoryColumn = headers.IndexOf("Карточка товара оператора");
        CatalogExamples.AddChoices(sheet, models.SelectMany(m => m.Fields), models, group);
        // Each example row is matched to a model by the category name in its card column. First
        // throws when no category has that name.
        CatalogExamples.AddSheet(sheet, examples, row => models.First(
            m => m.Category.CatName == row[categoryColumn]).Fields);
        guide.Cell(2, 1).Value = "Цена — из карточки Электронная Коммерция → Карточки товаров → Задачи на внесение цен.";
        guide.Cell(3, 1).Value =
            "Артикул = идентификатор товара как в каталоге; новый артикул создаст запись, существующий — только перепривяжет код.";
        guide.Cell(4, 1).Value =
            "GTIN при привязке указывается явно. При создании можно указать GTIN или попросить его сформировать.";
        guide.Cell(5, 1).Value = "Колонки с * обязательны для реально создаваемых карточек товара.";
        guide.Rows(2, 5).Height = 34;
        guide.Rows(2, 5).Style.Alignment.WrapText = true;
        // Non-blank, distinct, sorted names go into column C of the lists sheet as the range
        // "Карточки". Rows 2–100001 of the card column validate against it.
        var categoryNames = models.Select(m => m.Category.CatName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct().Order().ToList();
        var lists = book.AddWorksheet("Списки");
        lists.Cell(1, 4).Value = "Карточки товара";
        if (categoryNames.Count > 0)
        {
            lists.Cell(1, 3).InsertData(categoryNames);
            book.DefinedNames.Add("Карточки", lists.Range(1, 3, categoryNames.Count, 3));
            sheet.Range(2, categoryColumn + 1, 100001, categoryColumn + 1).CreateDataValidation().List("=Карточки");
        }
        // The loop below checks defined names and row-2 validations that the calls above create,
        // so it must stay after them.
        AddOkpdLists(book, sheet, headers, models, group);
        var labels = headers.Select(ShortLabel).ToList();
        // If two headers reduce to the same short label, ignoring stars and case, both keep their
        // full header. For example, two different attributes both named "Цвет" would both stay as
        // "[id] Цвет".
        var ambiguous = labels.GroupBy(v => v.TrimStart('*', ' '), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < headers.Count; i++)
        {
            var label = ambiguous.Contains(labels[i].TrimStart('*', ' ')) ? headers[i] : labels[i];
            var raw = headers[i].TrimStart('*', ' ');
            // Finds the first field in any category whose "[id] name" or type column equals the
            // unstarred header.
            var field = models.SelectMany(m => m.Fields).FirstOrDefault(f => raw
                == $"[{f.AttrId}] {f.AttrName}" || raw == CatalogFieldOrder.TypeColumn(f));
            // A field counts as shared when some category has it as a Choice, or when any
            // dependency rule lists it as a child.
            var shared = field != null
                         && (models.Any(m => m.Fields.Any(f => f.AttrId == field.AttrId && f.AttrType == "Choice"))
                             || models.SelectMany(m => m.Fields).Any(f =>
                                 f.DependentAttributes?.Any(rule => rule.Atters?.Any(child =>
                                     child.AttrId == field.AttrId) == true) == true));
            // Starred columns and the card column are mandatory. Shared fields and the formation
            // method are constant. Everything else is described as applying to all cards.
            var kind = headers[i].StartsWith('*') || raw == "Карточка товара оператора" ? "обязательное"
                : shared || raw == "Способ формирования карточки" ? "постоянное" : "для всех карточек";
            // The example is taken from row 2 as written by AddSheet. It is shown only when it has
            // 1 to 42 characters and is not a formula.
            var example = sheet.Cell(2, i + 1).GetString();
            var hasHint = sheet.Cell(2, i + 1).HasDataValidation;
            var entry = raw == "Способ формирования карточки"
                ? "Способ формирования карточки. Выберите значение из списка."
                : (kind == "обязательное"
                      ? "Обязательное поле: " + label.TrimStart('*', ' ') + ", "
                      : label + ", " + kind + " — ")
                  + (hasHint ? "выберите значение из списка (пояснение в строке 2)." : "укажите значение.")
                  + (example.Length > 0 && example.Length <= 42 && !example.StartsWith("=")
                      ? " Пример: " + example : "");
            if (raw == "Создать карточку") entry = raw + ". Оставьте пустым или укажите Да.";
            if (raw == "Содержимое карточки") entry = raw + ". Изменяемые атрибуты и исходные значения ограничены выбранной карточкой.";
            if (raw == "AI-сообщение") entry = raw + ". Сервис записывает причину и очередной источник проверки; заполняется после AI-проверки.";
            var cell = sheet.Cell(1, i + 1);
            // When a "Справочник" name exists for this column, the pointer to row 2 is dropped
            // from the text.
            if (book.DefinedNames.Any(n => n.Name == $"Справочник{i + 1}"))
                entry = entry.Replace("выберите значение из списка (пояснение в строке 2).", "выберите значение из списка.");
            if (book.DefinedNames.Any(n => n.Name == $"Разрешено{i + 1}")) entry += " Если пусто, разрешены оба значения.";
            // This colour replaces the star-based fill set earlier in the header pass.
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml(kind == "обязательное" ? "#FFF0D2"
                : kind == "постоянное" ? "#EEF2FF" : "#F5F7FA");
            sheet.Column(i + 1).Width = Math.Max(sheet.Column(i + 1).Width, raw == "Способ формирования карточки" ? 36 : 26);
            lists.Cell(i + 1, 1).Value = entry;
            // Column A keeps the explanation and column B the real header, because row 1 of the
            // card sheet is overwritten with the explanation below.
            lists.Cell(i + 1, 2).Value = headers[i];
            if (book.DefinedNames.Any(n => n.Name == $"Значения{i + 1}") || raw.StartsWith("ОКПД2"))
                lists.Cell(i + 1, 5).Value = "одна строка";
            sheet.Cell(1, i + 1).Value = entry;
        }

        // The taller row fits the explanation text that now fills row 1.
        sheet.Row(1).Height = 110;
        ExcelHelper.AddFieldCatalog(sheet, headers);
        guide.Cell(2, 1).Value = "Пояснения по обязательным полям справочника — в строке 2 подсказок.";
        guide.Cell(3, 1).Value = "Спецификации SS, COC и DoC больше не синхронизируются в Честном знаке; колонки оставлены только для внутренних данных.";
        guide.Cell(4, 1).Value = "По упаковке создаётся только основная карточка. Выбор упаковки сохраняется внутри файла и не создаёт отдельную вторую карточку.";
        guide.Cell(5, 1).Value = "Список ТНВЭД на листе «Подсказки»: B — код ТНВЭД, C — откуда подставлена позиция. Пустая строка не допускается.";
        lists.Hide();

        // The price note is added only when some category includes attribute id 35.
        if (models.Any(m => m.Fields.Any(f => f.AttrId == 35)))
        {
            guide.Cell(6, 1).Value = "Цена — из отдельной задачи карточки. Формат: копейки / рубли и остаток.";
            guide.Cell(6, 1).Style.Alignment.WrapText = true;
            guide.Row(6).Height = 48;
        }
        book.SaveAs(path);
    }

    /// <summary>
    /// Adds a hidden sheet of code lists for the first column whose unstarred header starts with
    /// "ОКПД2", and returns without a sheet if there is none. Column A lists category names in
    /// model order, column B their set id, and column C the code lists. Each list is exposed as the
    /// name "ОКПД_{set}_{tnved}".
    /// </summary>
    private static void AddOkpdLists(
        XLWorkbook book,
        IXLWorksheet cards,
        List<string> headers,
        List<(NationalCatalogCategory Category, List<NationalCatalogAttributeDefinition> Fields)> models,
        string group)
    {
        var column = headers.FindIndex(h => h.TrimStart('*', ' ').StartsWith("ОКПД2")) + 1;
        if (column == 0) return;
        var sheet = book.AddWorksheet("Справочники");
        var tnveds = ProductClassifier.ForGroup(group).Select(t => t.Code)
            .Where(t => t.Length == 10).Distinct().ToList();
        // The row part of these addresses is relative, so each validated row reads its own ТНВЭД
        // and card cells.
        var tnvedCell = "$" + XLHelper.GetColumnLetterFromNumber(headers.IndexOf("ТНВЭД") + 1) + "2";
        var cardCell = "$" + XLHelper.GetColumnLetterFromNumber(headers.IndexOf("Карточка товара оператора") + 1) + "2";
        var keys = new Dictionary<string, int>();
        var slices = new Dictionary<string, IXLRange>();
        var row = 1;
        for (var modelIndex = 0; modelIndex < models.Count; modelIndex++)
        {
            var model = models[modelIndex];
            sheet.Cell(modelIndex + 1, 1).Value = model.Category.CatName;
            var field = model.Fields.FirstOrDefault(x => x.AttrId == 3961);
            // A category without attribute 3961 leaves column B empty. The built name then matches
            // nothing, and the validation falls back to the permission note.
            if (field == null) continue;
            var fixedOnly = field.AttrName?.Contains("фиксированн", StringComparison.OrdinalIgnoreCase) == true;
            // Categories with the same flag and the same preset list share one set id, so the code
            // lists are computed once. For example, two categories with an identical preset both
            // get set 1.
            var key = fixedOnly + "|" + string.Join(", ", field.Preset ?? []);
            if (!keys.TryGetValue(key, out var setId))
            {
                keys[key] = setId = keys.Count + 1;
                foreach (var tnved in tnveds)
                {
                    var codes = CatalogOkpd.For(tnved, null, field.Preset ?? [], field.PresetOnly, fixedOnly).Item1;
                    if (codes.Count == 0) continue;
                    var reusedKey = string.Join(", ", codes);
                    // Identical code lists reuse one range, so several names can point at the same
                    // cells.
                    if (!slices.TryGetValue(reusedKey, out var range))
                    {
                        sheet.Cell(row, 3).InsertData(codes);
                        range = sheet.Range(row, 3, row + codes.Count - 1, 3);
                        slices.Add(reusedKey, range);
                        row += codes.Count;
                    }
                    book.DefinedNames.Add($"ОКПД_{setId}_{tnved}", range);
                }
            }
            sheet.Cell(modelIndex + 1, 2).Value = setId;
        }
        // The row order here matches model order, and the card-name lookup in the formula relies
        // on that.
        book.DefinedNames.Add("ОКПД_НаборПоКарточке", sheet.Range(1, 1, models.Count, 2));
        sheet.Cell(1, 4).Value = "пусто — разрешены все варианты карточки; значение — только вариант этого ТНВЭД";
        book.DefinedNames.Add("ОКПД_Разрешения", sheet.Cell(1, 4).AsRange());
        var rule = cards.Range(2, column, 100001, column).CreateDataValidation();
        // Finds the set id of the row's card, then appends "_" and the row's ТНВЭД. For example,
        // card set 2 and code 6403990000 give the name ОКПД_2_6403990000.
        var formula = "INDEX(ОКПД_НаборПоКарточке,MATCH(" + cardCell + ",INDEX(ОКПД_НаборПоКарточке,0,1),0),2)&\"_\"&" + tnvedCell;
        // A name that is not defined makes the list fall back to the single permission-note cell.
        rule.List($"=IF(ISREF(INDIRECT(\"ОКПД_\"&{formula})),INDIRECT(\"ОКПД_\"&{formula}),ОКПД_Разрешения)");
        rule.IgnoreBlanks = false;
        rule.ShowErrorMessage = true;
        rule.ErrorMessage = "Выбранный ОКПД2 недоступен для этой карточки и ТНВЭД.";
        sheet.Hide();
    }

    /// <summary>
    /// Keeps Choice fields and rule children whose type is null or Choice. It then keeps adding the
    /// parents of any needed child until nothing new is added. For example, if child C makes parent
    /// P needed and P is itself a child of Q, the next pass adds Q. The loop ends because the set
    /// only grows and is bounded by the field ids.
    /// </summary>
    private static List<NationalCatalogAttributeDefinition> ShortFields(List<NationalCatalogAttributeDefinition> fields)
    {
        var needed = fields.Where(f => f.AttrType == "Choice").Select(f => f.AttrId).ToHashSet();
        var deps = fields.SelectMany(parent => (parent.DependentAttributes ?? [])
            .SelectMany(rule => (rule.Atters ?? []).Select(child => (
                Parent: parent.AttrId,
                Child: child.AttrId,
                Choice: child.AttrType is null or "Choice")))).ToList();
        foreach (var d in deps.Where(l => l.Choice)) needed.Add(d.Child);
        int count;
        do
        {
            count = needed.Count;
            foreach (var d in deps)
                if (needed.Contains(d.Child)) needed.Add(d.Parent);
        } while (needed.Count != count);
        return fields.Where(f => needed.Contains(f.AttrId)).ToList();
    }

    /// <summary>
    /// Headers that start with neither "[" nor "(" after stars come back unchanged. "[id] name"
    /// becomes the name, and a star is kept, so "*[5] Цвет" becomes "*Цвет". "(" headers map three
    /// prefixes to single words and dimension prefixes to "Высота", "Ширина" or "Длина". Any other
    /// "(" header keeps its text after "]", or its whole text when there is no "]", and gets ", с
    /// единицей измерения" appended.
    /// </summary>
    private static string ShortLabel(string header)
    {
        var raw = header.TrimStart('*', ' ');
        var isCode = raw.StartsWith("(");
        if (!isCode && !raw.StartsWith('['))
        {
            return header;
        }
        var label = raw[(raw.IndexOf(']') + 1)..].Trim();
        if (!isCode)
        {
            var prefix = raw[..(raw.IndexOf(']') + 1)];
            label = prefix switch
            {
                "(Файл подпись)" => "Ссылка на документ подтверждения",
                "(Ссылка на файл подтверждения категории)" => "Ссылка на файл подтверждения",
                "(Файл подтверждения категории)" => "Файл подтверждения",
                _ => label,
            };
        }
        if (isCode)
        {
            if (raw.StartsWith("(Материал упаковки)") || raw.StartsWith("(Элементы оборудования)")
                || raw.StartsWith("(Производившее карточку предприятие)"))
            {
                return (header.StartsWith('*') ? "*" : "")
                    + (raw.StartsWith("(Материал упаковки)") ? "Материал" : raw.StartsWith("(Элементы оборудования)") ? "Элемент" : "GS1");
            }
        }
        if (isCode)
        {
            label = raw.StartsWith("(Высота, мм)") ? "Высота"
                : raw.StartsWith("(Ширина, см)") ? "Ширина"
                : raw.StartsWith("(Длина, см)") ? "Длина"
                : raw.StartsWith("(Длина, мм)") ? "Длина"
                : label + ", с единицей измерения";
        }
        return header.StartsWith('*') ? "*" + label : label;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_definitions.Count == 0) return;
        // The selected card may be null and is passed through as is.
        var card = CategoryCombo.SelectedItem as NationalCatalogCategory;
        var safe = new string(_productGroupName.Select(c =>
            Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        var dialog = new SaveFileDialog
        {
            Filter = "Таблица Excel|*.xlsx",
            FileName = $"Шаблон {safe} ТНВЭД {_loadedTnved}.xlsx"
        };
        if (dialog.ShowDialog(this) != true) return;
        // Saving runs synchronously, so no busy state is set, and Excel errors get their own
        // message box.
        try
        {
            ExcelHelper.WriteCatalogFillTemplate(dialog.FileName, _productGroupName + " (номер " + _productGroupCode + ")",
                _loadedTnved, card, _definitions,
                NationalCatalogProductGroupProfile.For(_productGroupCode).IsIndustrialMarking, _productGroupCode);
            StatusText.Text = "Шаблон сохранён: " + dialog.FileName;
            MessageBox.Show(this,
                "Атрибуты товара учтены. Видимые пояснения помогут контроллеру выбрать каждое значение.",
                "Шаблон готов", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, AppErrorLog.ForUser(ex), "Ошибка Excel", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Save is disabled first and re-enabled only when leaving the busy state with definitions
    /// loaded. Load is re-evaluated against ExactCode. A null Cursor restores the default pointer.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        TnvedTextBox.IsEnabled = !busy;
        LoadButton.IsEnabled = !busy && ExactCode;
        CategoryCombo.IsEnabled = !busy;
        SaveButton.IsEnabled = false;
        if (!busy) SaveButton.IsEnabled = _definitions.Count > 0;
        Cursor = busy ? System.Windows.Input.Cursors.Wait : null;
        if (status != null) StatusText.Text = status;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
