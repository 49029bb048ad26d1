/*
 * Loads National Catalog categories and attributes and helps fill in the product card. A TNVED
 * code typed or picked in TnvedTextBox leads LoadCategoriesAsync to fetch categories for that code
 * and keep only active ones that belong to the current product group. LoadCategoryAttributesAsync
 * then fetches the chosen category's attributes. Per-request counters drop responses that arrive
 * after a newer request, and values entered per category are kept as drafts for reuse. The other
 * handlers filter dropdowns without losing typed text, build an automatic name until the user
 * edits it, and pull article, size, colour and gender hints from a free-text name.
 */
using System.Net.Http;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ChestnyZnakCli;

public partial class NationalCatalogWindow : UserControl
{
    async void LoadModelButton_Click(object sender, RoutedEventArgs e) => await LoadCategoriesAsync();

    async Task LoadProductGroupCategoriesAsync()
    {
        // Group categories are fetched once per control, and LoadCategoriesAsync reuses them as
        // its allow-list.
        if (_groupCategoriesLoaded) return;
        // The version is captured but not bumped, so a later LoadCategoriesAsync call makes this
        // request stale without this method cancelling that call.
        var request = _categoryRequestVersion;
        if (_groupProfile.CatalogGroupId is not { } groupId)
        {
            ResultTextBox.Text = $"Профиль «{_groupProfile.DisplayName}» не найден в Каталоге. Проверьте синхронизацию списка профилей.";
            return;
        }
        try
        {
            StatusText.Text = $"Загружаем профили НК для вида «{_groupProfile.DisplayName}»...";
            var categories = await _client.GetCategoriesByProductGroupAsync(groupId, _context.Token);
            if (_context.IsCancellationRequested) return;
            _groupCategories = [.. categories.Where(x => x.Active)];
            _groupCategoriesLoaded = true;
            // The list is cached even when stale, but the combo is filled only if no newer TNVED
            // request started and the user has not already picked a category.
            if (request != _categoryRequestVersion || CategoryCombo.SelectedItem is not null) return;
            // The flag stops CategoryCombo_SelectionChanged from treating this programmatic fill
            // as a user choice.
            _suppressCategoryChange = true;
            CategoryCombo.ItemsSource = _groupCategories;
            CategoryCombo.SelectedIndex = -1;
            _suppressCategoryChange = false;
            _groupCategoriesLoaded = true;
            StatusText.Text = $"Для вида «{_groupProfile.DisplayName}» доступно {CategoryCombo.Items.Count} профилей НК. Выберите профиль или сопоставьте ТНВЭД и нажмите «Определить НК».";
            ResultTextBox.Text = "Выберите профиль НК, заполните обязательные атрибуты и нажмите «Предпросмотр».";
        }
        catch (Exception exception)
        {
            StatusText.Text = "Ошибка загрузки профилей Каталога: " + exception.Message;
        }
    }

    async Task LoadCategoriesAsync()
    {
        string tnved;
        try { tnved = RequiredCurrentTnved(); }
        catch (Exception exception) { ValidationErrorText.Text = exception.Message; return; }
        // A second trigger for the same code while its request is in flight (Enter, then drop-down
        // close) is ignored.
        if (_categoriesLoadingTnved == tnved) return;
        // The code is already loaded, so nothing is refetched. Attributes are retried only when
        // the earlier attribute load did not finish, which leaves _loadedModelCategoryId null.
        if (_lastLoadedCategoriesTnved == tnved && CategoryCombo.Items.Count > 0)
        {
            if (_loadedModelCategoryId is null && CategoryCombo.SelectedItem is NationalCatalogCategory cached)
                await LoadCategoryAttributesAsync(cached);
            return;
        }
        // Each new TNVED request bumps the version, so any earlier pending request returns without
        // touching the UI.
        var request = ++_categoryRequestVersion;
        _categoriesLoadingTnved = tnved;
        // Entered values of the current category are saved before the reset so they can be
        // restored if it is reselected.
        SaveCategoryDraft();
        ResetOkpd();
        // Bumping the model version makes any in-flight attribute load for the old selection
        // discard its result.
        _modelRequestVersion++;
        _lastLoadedCategoriesTnved = string.Empty;
        // Remembers the current category so it can stay selected if the new TNVED list still
        // contains it.
        var selectedId = (CategoryCombo.SelectedItem as NationalCatalogCategory)?.CatId;
        CategoryCombo.IsEnabled = false;
        try
        {
            StatusText.Text = "Загружаем профили НК...";
            if (_groupProfile.CatalogGroupId is not { } groupId) throw new InvalidOperationException("Профиль не найден в справочнике Каталога. Повторите синхронизацию и попробуйте ещё раз, чтобы не создавать карточку не в тот НК.");
            // Covers the case where LoadProductGroupCategoriesAsync has not run or has not
            // finished yet.
            if (!_groupCategoriesLoaded)
            {
                var groupCategories = await _client.GetCategoriesByProductGroupAsync(groupId);
                _groupCategories = [.. groupCategories.Where(x => x.Active)]; _groupCategoriesLoaded = true;
            }
            var categories = await _client.GetCategoriesAsync(tnved);
            // Returns if a newer request started or the typed code changed during the await. The
            // combo stays disabled until the newer request's finally re-enables it.
            if (request != _categoryRequestVersion || CurrentTnvedInput() != tnved) return;
            _suppressCategoryChange = true;
            var allowed = _groupCategories.Select(x => x.CatId).ToHashSet();
            // Only categories that are active and also in the product group's list are offered, so
            // a card cannot be created in another group's category.
            var active = categories.Where(c => c.Active && allowed.Contains(c.CatId)).ToList();
            CategoryCombo.ItemsSource = active;
            // Keeps the earlier category if it is still offered, otherwise auto-selects a lone
            // match. For example, two matches without the earlier id leave no selection.
            CategoryCombo.SelectedItem = active.FirstOrDefault(c => c.CatId == selectedId) ?? (active.Count == 1 ? active[0] : null);
            _suppressCategoryChange = false;
            if (CategoryCombo.Items.Count == 0)
                throw new InvalidOperationException("На такой ТНВЭД Каталог НК ещё не сформирован. Сначала проверьте сайт, спецификации и AI Detect; после этого повторите синхронизацию.");
            _lastLoadedCategoriesTnved = tnved;
            if (CategoryCombo.SelectedItem is NationalCatalogCategory category) await LoadCategoryAttributesAsync(category);
            else
            {
                // With no selection the attribute panel is cleared and hidden.
                _loadedModelCategoryId = null; _attributes.Clear(); CategoryAttributesGroup.Visibility = Visibility.Collapsed;
            }
            if (request == _categoryRequestVersion) StatusText.Text = CategoryCombo.SelectedItem is null ? "Выберите группу товаров." : "Категория выбрана.";
        }
        catch (Exception exception) { if (request == _categoryRequestVersion) StatusText.Text = ValidationErrorText.Text = "Ошибка загрузки категорий: " + exception.Message; }
        finally
        {
            _suppressCategoryChange = false;
            // Only the latest request re-enables the combo and clears the in-flight marker, so a
            // stale finish cannot unlock it during a newer load.
            if (request == _categoryRequestVersion) { CategoryCombo.IsEnabled = true; _categoriesLoadingTnved = null; }
        }
    }

    async void CategoryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Set while the code fills the combo itself, so those changes trigger no loads.
        if (_suppressCategoryChange) return;
        // Clearing the selection saves the draft, invalidates pending attribute loads and empties
        // the attribute list.
        if (CategoryCombo.SelectedItem is not NationalCatalogCategory category) { SaveCategoryDraft(); _modelRequestVersion++; _loadedModelCategoryId = null; _attributes.Clear(); ResetOkpd(); return; }
        await LoadCategoryAttributesAsync(category);
    }

    void SaveCategoryDraft()
    {
        // Only a category whose attributes finished loading has a draft to save.
        if (_loadedModelCategoryId is not { } id) return;
        // Stores value and value type per attribute id, without permission-document rows. If an id
        // repeats, the first row wins.
        _categoryDrafts[id] = _attributes.Where(x => !x.IsPermissionDocument).GroupBy(x => x.AttributeId).ToDictionary(g => g.Key, g => (g.First().Value, g.First().ValueType));
    }

    async Task LoadCategoryAttributesAsync(NationalCatalogCategory category)

    {
        // Saves the previous category's values before the rows are cleared below.
        SaveCategoryDraft();
        var request = ++_modelRequestVersion;
        // The OKPD state is kept only when it was built for the same TNVED and the same category.
        // Otherwise it is reset.
        if (_okpdContext is not { Tnved: var okpdTnved, CategoryId: var okpdCategoryId } || okpdTnved != CurrentTnvedInput() || okpdCategoryId != category.CatId) ResetOkpd();
        // Stays null until the load succeeds, which lets LoadCategoriesAsync retry a failed load.
        _loadedModelCategoryId = null;
        _attributes.Clear();
        CategoryAttributesGroup.Visibility = Visibility.Collapsed;
        StatusText.Text = "Загружаем атрибуты Модели...";
        try
        {
            var definitions = await _client.GetAttributesAsync(string.Empty, category.CatId);
            // Discards the result if another attribute load started or the selection moved to a
            // different category.
            if (request != _modelRequestVersion || (CategoryCombo.SelectedItem as NationalCatalogCategory)?.CatId != category.CatId) return;
            if (definitions.Count == 0) throw new InvalidOperationException("Модель НК не вернула ни одного атрибута для выбранной группы.");
            MergeDefinitions(definitions); ConfigureStructuredFields(definitions);
            if (_categoryDrafts.TryGetValue(category.CatId, out var saved))
                foreach (var row in _attributes)
                    if (saved.TryGetValue(row.AttributeId, out var value)) { row.Value = value.Value; if (row.ValueTypeOptions.Count == 0 || row.ValueTypeOptions.Contains(value.ValueType)) row.ValueType = value.ValueType; }
            ApplyStructuredFieldsToAttributes();
            ApplyDependencies(true);
            // Set only after a full success. This marks which category's rows SaveCategoryDraft
            // may store.
            _loadedModelCategoryId = category.CatId;
            TnvedPromptText.Text = string.Empty;
            CategoryAttributesGroup.Visibility = Visibility.Visible;
            ValidationErrorText.Text = string.Empty;
            StatusText.Text = category.CatName + " загружен.";
            ResultTextBox.Text = StatusText.Text;
        }
        catch (Exception exception) { if (request == _modelRequestVersion) StatusText.Text = ValidationErrorText.Text = "Ошибка загрузки атрибутов Модели: " + exception.Message + ". Повторите попытку."; }
    }

    async void TnvedCombo_DropDownClosed(object sender, EventArgs e)
    {
        // Reacts only to a real user pick, where the text equals the item's code or display name.
        // Closes caused by FilterTnvedChoices are skipped.
        if (!_updatingCatalogChoices && TnvedTextBox.SelectedItem is ProductClassifierItem selected && (TnvedTextBox.Text.Trim() == selected.Code || TnvedTextBox.Text.Trim() == selected.DisplayName))
        {
            // Replaces the display name with the bare code, which RequiredCurrentTnved then reads.
            TnvedTextBox.Text = selected.Code;
            await LoadCategoriesAsync();
        }
    }

    async void TnvedTextBox_KeyUp(object? s, KeyEventArgs e)
    {
        // Enter loads the typed code at once. Tab, Escape and arrow keys do not refilter, so list
        // navigation is not reset.
        if (e.Key is Key.Enter) { TnvedTextBox.IsDropDownOpen = false; await LoadCategoriesAsync(); e.Handled = true; return; }
        if (e.Key is Key.Tab or Key.Escape or Key.Up or Key.Down) return; FilterTnvedChoices();
    }

    void FilterTnvedChoices()
    {
        var query = TnvedTextBox.Text.Trim();
        // The flag lets TnvedCombo_DropDownClosed ignore close events raised by swapping the item
        // list.
        _updatingCatalogChoices = true;
        try
        {
            var results = ProductClassifier.Search(_tnveds, query, 180);
            ReplaceChoicesPreservingInput(TnvedTextBox, results);
            // The list opens only after two characters, so one keystroke does not pop up a large
            // list.
            if (query.Length >= 2) TnvedTextBox.IsDropDownOpen = true;
        }
        finally { _updatingCatalogChoices = false; }
    }

    /// <summary>
    /// Swapping ItemsSource on an editable ComboBox can overwrite its text and caret. This restores
    /// the text, caret and selection from its template text box.
    /// </summary>
    static void ReplaceChoicesPreservingInput(ComboBox combo, IEnumerable choices)
    {
        var text = combo.Text;
        var editable = combo.Template?.FindName("PART_EditableTextBox", combo) as TextBox;
        var caret = editable?.CaretIndex ?? text.Length;
        var selection = editable?.SelectionLength ?? 0;
        combo.ItemsSource = choices;
        combo.Text = text;
        // Caret and selection are clamped to the text length. For example, text length 4, caret 3
        // and selection 5 become Select(3, 1).
        if (editable is not null) { editable.Text = text; editable.Select(Math.Min(caret, text.Length), Math.Min(selection, text.Length - Math.Min(caret, text.Length))); }
    }

    void ProductKindCombo_KeyUp(object? s, KeyEventArgs e)
    {
        if (e.Key is Key.Tab or Key.Enter or Key.Escape or Key.Up or Key.Down) return;
        var query = ProductKindCombo.Text.Trim();
        // Each search word must appear in an option, in any case and order, and at most 150
        // matches are shown. With no words the full list is restored.
        var words = ProductClassifier.SearchWords(query);
        ReplaceChoicesPreservingInput(ProductKindCombo,
            words.Count == 0 ? _productKindOptions! : _productKindOptions!.Where(value => words.All(word => value.Contains(word, StringComparison.OrdinalIgnoreCase))).Take(150).ToList());
        if (query.Length >= 2) ProductKindCombo.IsDropDownOpen = true;
    }

    void ColorCombo_KeyUp(object? s, KeyEventArgs e)
    {
        if (e.Key is Key.Tab or Key.Enter or Key.Escape or Key.Up or Key.Down) return;
        var query = ColorTextBox.Text.Trim();
        // Colours use a single substring match capped at 100 matches, and the list opens after one
        // character.
        ReplaceChoicesPreservingInput(ColorTextBox, string.IsNullOrWhiteSpace(query) ? _colorOptions! : _colorOptions!.Where(x => x.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(100).ToList());
        if (query.Length >= 1) ColorTextBox.IsDropDownOpen = true;
    }

    void GoodNameTextBox_LostFocus(object sender, RoutedEventArgs e) { ApplyStructuredFieldsToAttributes(); UpdateSizePreview(); }
    void GoodNameTextBox_TextChanged(object sender, TextChangedEventArgs e) { if (!_updatingAutoName && GoodNameTextBox.Text != _lastAutoName) _lastAutoName = null; }
    void ProductIdentity_Changed(object? sender, RoutedEventArgs e)
    {
        // On leaving a combo whose text NormalizeCatalogCombo rejects (the call returns false)
        // while the text is not blank, a required-fields message is shown.
        if (sender is ComboBox combo && ReferenceEquals(e.RoutedEvent, UIElement.LostFocusEvent) && !NormalizeCatalogCombo(combo) && !string.IsNullOrWhiteSpace(combo.Text))
            ValidationErrorText.Text = "Заполните все обязательные поля перед отправкой в Каталог.";
        UpdateAutomaticName(); ApplyStructuredFieldsToAttributes();
    }

    void UpdateGroupAutomaticName()
    {
        // Skips while no attributes are loaded or while the name belongs to the user (non-blank
        // with no generated name on record).
        if (_attributes.Count == 0 || _lastAutoName is null && !string.IsNullOrWhiteSpace(GoodNameTextBox.Text)) return;
        if (!string.IsNullOrWhiteSpace(GoodNameTextBox.Text) && GoodNameTextBox.Text != _lastAutoName) return;
        // The purpose is the first required, non-permission attribute whose name (lower-cased, ё
        // as е) contains "назнач", "вид" or "тип".
        var purpose = _attributes.FirstOrDefault(r => r.Required && !r.IsPermissionDocument && Regex.IsMatch((r.Name.ToLowerInvariant().Replace('ё','е')),"назнач|вид|тип"))?.Value.Trim() ?? string.Empty;
        if (purpose.Length == 0) return;
        purpose = char.ToUpper(purpose[0]) + purpose[1..].ToLowerInvariant();
        // The brand comes from an attribute named with "Товарный знак" but not "номер", in lower
        // case.
        var brand = _attributes.FirstOrDefault(r => !r.IsPermissionDocument && r.Name.Contains("Товарный знак", StringComparison.OrdinalIgnoreCase) && !r.Name.Contains("номер", StringComparison.OrdinalIgnoreCase))?.Value.Trim().ToLowerInvariant() ?? string.Empty;
        var brandText = BrandTextBox.Text.Trim();
        var article = ArticleTextBox.Text.Trim(); var kind = ArticleTypeCombo.SelectedItem as string ?? string.Empty;
        var parts = new List<string> { purpose }; if (brand.Length > 0) parts.Add(brand); if (brandText.Length > 0) parts.Add(brandText); if (article.Length > 0) parts.Add(kind.ToLowerInvariant() + " " + article);
        // For purpose "ПЛАТЬЕ", brand attribute "ABC", empty brand box, type "Артикул" and article
        // "A1", the result is "Платье, abc, артикул A1".
        var name = string.Join(", ", parts);
        if (name == GoodNameTextBox.Text) return;
        // The flag keeps GoodNameTextBox_TextChanged from treating this write as a user edit.
        _updatingAutoName = true; GoodNameTextBox.Text = name; _updatingAutoName = false; _lastAutoName = name;
    }
    void UpdateAutomaticName()
    {
        // Other product groups build the name from attributes instead of the light-industry
        // fields.
        if (!_isLightIndustry) { UpdateGroupAutomaticName(); return; }
        if (_lastAutoName is null && !string.IsNullOrWhiteSpace(GoodNameTextBox.Text)) return;
        var kind = ProductKindCombo.Text.Trim(); var article = ArticleTextBox.Text.Trim();
        // The gender text maps to a word in a fixed order. "МУЖ" is tested before "ЖЕН", so
        // "ЖЕНСКИЙ" gives "женский" and "МУЖСКОЙ" gives "мужской".
        var gender = GenderCombo.Text.Trim().ToUpperInvariant(); var target = gender.Contains("МАЛЬЧ") || gender.Contains("МУЖ") ? "мужской" : gender.Contains("ДЕВУШ") || gender.Contains("ЖЕН") ? "женский" : gender.Contains("ДЕТ") ? "детский" : gender.Contains("УНИСЕКС") ? "унисекс" : string.Empty;
        var name = string.Join(" ", new[] { kind, target, article }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
        if (name.Length == 0) return; name = char.ToUpper(name[0]) + name[1..].ToLowerInvariant();
        // Only the first letter is capitalised, so the article's own case is put back at the end.
        // For example, "ФУТБОЛКА", "Женский" and "AB-12" become "Футболка женский AB-12".
        if (!string.IsNullOrWhiteSpace(article) && name.EndsWith(article.ToLowerInvariant(), StringComparison.Ordinal)) name = name[..^article.Length] + article;
        _updatingAutoName = true; GoodNameTextBox.Text = name; _updatingAutoName = false; _lastAutoName = name;
    }

    void ExtractArticleAndSize(string name)
    {
        // First looks for a code after "артикул", "арт" or "модель": 2–41 letters, digits or . _ /
        // - starting with a letter or digit.
        var match = Regex.Match(name, @"(?:артикул|арт\.?|модель)\s*[:№#]?\s*([A-ZА-ЯЁ0-9][A-ZА-ЯЁ0-9._/-]{1,40})", RegexOptions.IgnoreCase);
        if (!match.Success)
            match = Regex.Matches(name, @"\b(?=[A-ZА-ЯЁ0-9._/-]*\d)(?=[A-ZА-ЯЁ0-9._/-]*[A-ZА-ЯЁ])([A-ZА-ЯЁ0-9]+(?:[._/-][A-ZА-ЯЁ0-9]+)+)\b", RegexOptions.IgnoreCase)
                .Cast<Match>().FirstOrDefault(match => !Regex.IsMatch(match.Value, @"\.(?:jpe?g|png|tiff?)$", RegexOptions.IgnoreCase)) ?? Match.Empty;
        // The article is filled only when its box is empty, so a value the user typed is never
        // overwritten. For example, "Платье арт. AB-123" gives "AB-123".
        if (match.Success && string.IsNullOrWhiteSpace(ArticleTextBox.Text)) ArticleTextBox.Text = match.Groups.Count > 1 && match.Groups[1].Success ? match.Groups[1].Value : match.Value;
        var size = Regex.Match(name, @"размер\s*[:№]?\s*([A-ZА-ЯЁ]{1,4}|\d{2,3})", RegexOptions.IgnoreCase);
        // If "размер" is absent, a standalone letter size from XXS to XXXL is tried.
        if (!size.Success) size = Regex.Match(name, @"\b(XXS|XS|S|M|L|XL|XXL|XXXL)\b", RegexOptions.IgnoreCase);
        if (size.Success && string.IsNullOrWhiteSpace(SizeTextBox.Text))
        {
            SizeTextBox.Text = size.Groups[1].Value.ToUpperInvariant();
            // A numeric size such as "44" selects "Европейский", and a letter size such as "M"
            // selects "Российский".
            SizeSystemCombo.SelectedItem = SizeTextBox.Text.All(char.IsDigit) ? "Европейский" : "Российский";
        }
        var lowered = name.ToLowerInvariant().Replace('ё', 'е');
        // Each colour is matched by its stem without the last two letters, so "черн" in "черная"
        // gives "черный".
        _inferredColor = new[] { "белый", "черный", "красный", "синий", "зеленый", "серый", "желтый", "розовый", "бежевый", "коричневый", "фиолетовый", "оранжевый", "голубой" }.FirstOrDefault(color => lowered.Contains(color[..^2])) ?? string.Empty;
        _inferredGender = lowered.Contains("мальчик") || lowered.Contains("муж") ? "Мужской" : lowered.Contains("девоч") || lowered.Contains("жен") ? "Женский" : string.Empty;
        // Inferred colour and gender fill their fields only when the user has not set them.
        if (string.IsNullOrWhiteSpace(ColorTextBox.Text)) ColorTextBox.Text = _inferredColor.ToUpperInvariant();
        if (GenderCombo.SelectedIndex < 0 && !string.IsNullOrWhiteSpace(_inferredGender)) GenderCombo.Text = _inferredGender;
        UpdateSizePreview();
    }
}
