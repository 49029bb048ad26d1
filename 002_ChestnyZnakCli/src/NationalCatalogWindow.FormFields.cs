/*
 * Copies the structured form inputs (article, brand, OKPD 2, TN VED, sizes, colour, gender and
 * others) into the editable attribute rows, sets up those inputs from the catalog attribute
 * definitions, and turns the finished form into one batch draft row per size.
 * ConfigureStructuredFields runs when definitions arrive: it fills the combo choices, the article
 * type list, the size systems and the OKPD 2 options. Input handlers then keep _customSizes up to
 * date and call ApplyStructuredFieldsToAttributes, which overwrites matching rows in _attributes.
 * AddProductToBatchButton_Click reapplies the fields after validation and reads _attributes to
 * build the drafts. _okpdContext and _restrictOkpd carry the OKPD 2 state between ConfigureOkpd
 * and OkpdProblem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static ChestnyZnakCli.CatalogSizeRun;

namespace ChestnyZnakCli;

public partial class NationalCatalogWindow
{
    /// <summary>
    /// Form values always win over what the grid holds for the matched rows. Rows that match no
    /// rule keep their current value.
    /// </summary>
    private void ApplyStructuredFieldsToAttributes()
    {
        // With no rows there is nothing to match, so the grid is not refreshed either.
        if (_attributes.Count == 0) return;
        // Attribute 23768 is overwritten on every call whenever the group profile has a catalog
        // group id.
        if (_groupProfile.CatalogGroupId is int catalogGroupId)
            foreach (var row in _attributes.Where(a => a.AttributeId == 23768))
                row.Value = catalogGroupId.ToString();
        // Only digits are kept, so "6109 10 000 0" becomes "6109100000", and its first four digits
        // "6109" go to attribute 3959, but only while that row is blank.
        var tnved = new string(TnvedTextBox.Text.Where(char.IsDigit).ToArray());
        if (tnved.Length >= 4)
            foreach (var row in _attributes.Where(a => a.AttributeId == 3959 && string.IsNullOrWhiteSpace(a.Value)))
                row.Value = tnved[..4];
        // Outside light industry, rows are matched by the name helper predicates. Rows that no
        // predicate matches are left untouched.
        if (!_isLightIndustry)
        {
            foreach (var row in _attributes)
            {
                var name = row.Name.ToLowerInvariant();
                // The article type comes from the combo's selected item. When nothing is selected
                // it becomes an empty string, not null.
                if (IsArticleAttribute(row.Name)) { row.Value = ArticleTextBox.Text.Trim(); row.ValueType = ArticleTypeCombo.SelectedItem as string ?? ""; }
                else if (IsBrandAttribute(row.Name)) row.Value = BrandTextBox.Text.Trim();
                else if (ContainsAny(row.Name, "общекат")) row.Value = ProductClassifier.ExtractCode(OkpdCombo.Text.Trim());
                else if (IsNameAttribute(row.Name)) row.Value = GoodNameTextBox.Text.Trim();
                else if (IsTnvedAttribute(row.Name)) row.Value = name.Contains("фр1") && tnved.Length >= 4 ? tnved[..4] : tnved;
            }
            // Refresh is needed because the rows are changed in place and the grid would otherwise
            // keep showing the old values.
            AttributesGrid.Items.Refresh();
            return;
        }
        // In the light-industry branch the first matching condition wins, so the order of the
        // checks matters. A name with both "тип" and "цвет" gets the product kind. The
        // "наименование" exclusion keeps "полное наименование" from taking the gender. The general
        // "раздел" clearing runs only after the technical-regulation check has had its turn.
        foreach (var row in _attributes)
        {
            var name = row.Name.ToLowerInvariant();
            // This check comes before every other one, so these rows are never filled from the
            // form.
            if (name.Contains("раздел") && name.Contains("означен"))
            {
                // The value is cleared only when it equals the composition text, ignoring case and
                // spaces at either end. Any other value is kept.
                if (string.Equals(row.Value.Trim(), CompositionTextBox.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                    row.Value = "";
            }
            else if (IsArticleAttribute(name))
            {
                row.Value = ArticleTextBox.Text.Trim();
                row.ValueType = ArticleTypeCombo.SelectedItem as string ?? "";
            }
            else if (IsFormSizeField(row))
            {
                // The size row holds a single value: the first added size, or the text still in
                // the size box when no size has been added yet.
                row.Value = _customSizes.FirstOrDefault() ?? SizeTextBox.Text.Trim();
                // Only attribute 35 also records the chosen size system as its value type.
                if (row.AttributeId == 35) row.ValueType = SelectedSizeSystem;
            }
            else if ((name.Contains("тип") || name.Contains("вид")) &&
                     !name.Contains("изделия для пожилых и инвалидов"))
                row.Value = ProductKindCombo.Text.Trim();
            else if (name.Contains("вид") && name.Contains("изделия для пожилых и инвалидов")) row.Value = "";
            else if (name.Contains("цвет")) row.Value = ColorTextBox.Text.Trim();
            else if ((name.Contains("пол") && !name.Contains("наименование")) || name == "гендерный признак") row.Value = GenderCombo.Text.Trim();
            else if (name.Contains("состав")) row.Value = CompositionTextBox.Text.Trim();
            else if (name.Contains("реквизиты подтверждающего документа") ||
                     name.Contains("основного документа технического регулирования") ||
                     name.Contains("технический") && name.Contains("регламент")) row.Value =
                TechnicalRegulationCombo.SelectedItem?.ToString()?.Trim() ?? "";
            else if (name.Contains("раздел")) row.Value = "";
            else if (name.Contains("общекат")) row.Value = ProductClassifier.ExtractCode(OkpdCombo.Text.Trim());
            else if (name.Contains("бренд")) row.Value = BrandTextBox.Text.Trim();
            else if (name.Contains("передаваемого отдельно") || name.Contains("кпупп с тнвэд")) row.Value = "";
            else if (name.Contains("краткое наименование") || name.Contains("полное наименование")) row.Value =
                GoodNameTextBox.Text.Trim();
            else if (name.Contains("тнвэд") || name.Contains("тн вэд")) row.Value =
                name.Contains("фр1") && tnved.Length >= 4 ? tnved[..4] : tnved;
        }
        AttributesGrid.Items.Refresh();
    }
    
    /// <summary>
    /// Runs for several routed events. The combo check applies only on LostFocus, while the
    /// attributes are reapplied on every call.
    /// </summary>
    private void StructuredField_Changed(object sender, RoutedEventArgs e)
    {
        // The OKPD 2 combo is skipped because OkpdProblem checks it separately. An empty combo
        // raises no error.
        if (e.RoutedEvent == LostFocusEvent
            && sender is ComboBox combo
            && combo != OkpdCombo
            && !NormalizeCatalogCombo(combo)
            && !string.IsNullOrWhiteSpace(combo.Text))
        {
            // The message is set here but never cleared, so it stays until another step overwrites
            // it.
            ValidationErrorText.Text = "Выберите значение из справочника каталога.";
        }

        ApplyStructuredFieldsToAttributes();
    }

    /// <summary>
    /// Snaps free text to the catalog item that matches it ignoring case and surrounding spaces,
    /// and reports whether a match was found.
    /// </summary>
    private static bool NormalizeCatalogCombo(ComboBox combo)
    {
        // When the items are not a string sequence, the combo is left as is and only a current
        // selection counts as valid.
        if (combo.ItemsSource is not IEnumerable<string> values)
            return combo.SelectedItem is not null;
        var match = values.FirstOrDefault(value =>
            string.Equals(value, combo.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        if (match is null)
            return false;
        combo.SelectedItem = match;
        return true;
    }

    /// <summary>
    /// The article attribute is looked up first by id 13914, then by name. The OKPD 2 attribute is
    /// looked up by id 3961, then by a name with "общекат" but not "фр1".
    /// </summary>
    private void ConfigureStructuredFields(IEnumerable<NationalCatalogAttributeDefinition> definitions) {
        var list = definitions.ToList();
        var article = list.FirstOrDefault(x => x.AttrId == 13914) ??
                      list.FirstOrDefault(x => IsArticleAttribute(x.AttrName));
        var articleTypes = article?.ValueTypes ?? new List<string>();
        var previousTypeValue = ArticleTypeCombo.SelectedItem as string;
        ArticleTypeCombo.ItemsSource = articleTypes;
        // Keeps the user's earlier article type when the new list still contains it, otherwise
        // falls back to the first type, or to null when the list is empty.
        ArticleTypeCombo.SelectedItem = articleTypes.FirstOrDefault(x => x == previousTypeValue) ??
                                        articleTypes.FirstOrDefault();
        // The asterisk marks the field as required when the attribute type is ДТХС.
        ArticleLabel.Text = article?.AttrType == "ДТХС" ? "Артикул изготовителя *" : "Артикул изготовителя (если есть)";
        SetArticleFieldVisibility(article != null);
        var okpd = list.FirstOrDefault(x => x.AttrId == 3961) ??
                   list.FirstOrDefault(x => ContainsAny(x.AttrName, "общекат") && !ContainsAny(x.AttrName, "фр1"));
        ConfigureOkpd(okpd);
        _productKindOptions = PresetsFor(list, "тип", "вид", "бытовоеизделие");
        ReplaceChoicesPreservingInput(ProductKindCombo, _productKindOptions);
        _colorOptions = PresetsFor(list, "цвет");
        ReplaceChoicesPreservingInput(ColorTextBox, _colorOptions);
        var genders = PresetsFor(list, "пол", "гендерный признак");
        if (genders.Count > 0) ReplaceChoicesPreservingInput(GenderCombo, genders);
        // Size systems come from the value types of attribute 35 when it is present. Only
        // otherwise are the presets of the size-table attributes merged.
        var sizeSystems = list.FirstOrDefault(f => f.AttrId == 35)?.ValueTypes ??
                          PresetsFor(list, "таблицаразмеров", "таблицаразмераобуви", "таблицаразмеровниток",
                              "таблицаразмеровшляп");
        var previousSystem = SelectedSizeSystem;
        SizeSystemCombo.ItemsSource = sizeSystems;
        // Selection priority: the previous system, then the international system, then the first
        // entry.
        SizeSystemCombo.SelectedItem = sizeSystems.FirstOrDefault(s => s == previousSystem) ??
                                       sizeSystems.FirstOrDefault(s => s == CatalogClothingSize.International) ??
                                       sizeSystems.FirstOrDefault();
        var technicalRegulations = PresetsFor(list, "реквизиты подтверждающего документа",
            "основного документа технического регулирования", "технический регламент");
        ReplaceChoicesPreservingInput(TechnicalRegulationCombo, technicalRegulations);
        // Documents count as required when any ДТХС attribute names 811, 812 or 813. The group is
        // shown either way, and only the instruction text changes.
        _permissionDocumentsRequired = list.Any(x =>
            x.AttrType == "ДТХС" && ContainsAny(x.AttrName, "811", "812", "813"));
        PermissionDocumentsGroup.Visibility = Visibility.Visible;
        PermissionRequirementText.Text = _permissionDocumentsRequired
            ? "Указано наличие документов 811–813: заполните каждый блок и загрузите сканы."
            : "Для документов 811, 812 и 813 выберите «Нет».";
        UpdateSizePreview();
    }

    private void SetArticleFieldVisibility(bool visible) =>
        ArticleLabel.Visibility = ArticlePanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    private void ResetOkpd()
    {
        _okpdContext = null;
        _restrictOkpd = false;
        OkpdCombo.ItemsSource = null;
        OkpdCombo.Text = "";
        OkpdLabel.Visibility = OkpdCombo.Visibility = OkpdHint.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A null field hides the OKPD 2 inputs and clears _okpdContext, so OkpdProblem then reports
    /// nothing.
    /// </summary>
    private void ConfigureOkpd(NationalCatalogAttributeDefinition? field)
    {
        if (field is null)
        {
            ResetOkpd();
            return;
        }
        var tnved = CurrentTnvedInput();
        var category = CategoryCombo.SelectedItem as NationalCatalogCategory;
        var context = (tnved, category?.CatId);
        // Typed text survives only while the TN VED and the category are unchanged. A new context
        // starts with an empty selection.
        var selected = _okpdContext == context ? OkpdCombo.Text : "";
        _okpdContext = context;
        var choices = CatalogOkpd.For(tnved, category?.CatName, field.Preset ?? [],
            field.PresetOnly, ContainsAny(field.AttrName, "фр1"));
        _restrictOkpd = choices.restrict;
        OkpdCombo.ItemsSource = choices.options;
        // The selection is cleared first so an item from the old list cannot stay selected.
        OkpdCombo.SelectedIndex = -1;
        var code = CatalogOkpd.Code(selected);
        var match = choices.options.FirstOrDefault(o => CatalogOkpd.Code(o) == code);
        // Matching is done by code, so a stored code finds its longer "code plus name" option.
        // Without a match, a restricted list drops the text.
        if (match != null) OkpdCombo.SelectedItem = match;
        else OkpdCombo.Text = _restrictOkpd ? "" : selected;
        if (field.PresetOnly && field.Preset?.Count > 0)
        {
            var row = _attributes.FirstOrDefault(row => row.AttributeId == field.AttrId);
            // For preset-only fields the row's allowed values become the option codes joined with
            // ";".
            if (row != null) row.Presets = string.Join(";", choices.options.Select(CatalogOkpd.Code));
        }
        OkpdLabel.Text = field.AttrType == "ДТХС" ? "ОКПД 2 *" : "ОКПД 2 (если применимо)";
        OkpdHint.Text = choices.hint;
        OkpdLabel.Visibility = OkpdCombo.Visibility = OkpdHint.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns null when there is no problem, including when OKPD 2 is hidden or empty.
    /// </summary>
    private string OkpdProblem()
    {
        var text = OkpdCombo.Text.Trim();
        if (_okpdContext == null || text.Length == 0) return null;
        var code = CatalogOkpd.Code(text);
        // The text passes when it is either a bare code or exactly one of the listed items. Free
        // text such as "shirts" has no code and is rejected.
        if (code.Length == 0 || text != code && !OkpdCombo.Items.Contains(text))
            return "Выберите значение ОКПД 2 из справочника каталога.";
        // When the list is restricted, the code must belong to one of the offered options.
        if (_restrictOkpd && !OkpdCombo.Items.Cast<string>().Any(s => CatalogOkpd.Code(s) == code))
            return "ОКПД 2 должен входить в категорию выбранной ТНВЭД.";
        return null;
    }
    
    /// <summary>
    /// Merges the presets of every definition whose name contains any of the parts, drops blank
    /// values, removes duplicates ignoring case and sorts with the default string comparer.
    /// </summary>
    private static List<string> PresetsFor(
        IEnumerable<NationalCatalogAttributeDefinition> definitions,
        params string[] names) => definitions
        .Where(x => ContainsAny(x.AttrName, names))
        .SelectMany(x => x.Preset ?? [])
        .Where(x => !string.IsNullOrWhiteSpace(x))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(x => x)
        .ToList();
    
    /// <summary>
    /// A null or blank value never matches, and neither does an empty list of parts.
    /// </summary>
    private static bool ContainsAny(string value, params string[] parts) =>
        !string.IsNullOrWhiteSpace(value) && parts.Any(x => value.Contains(x, StringComparison.OrdinalIgnoreCase));

    private string SelectedSizeSystem =>
        SizeSystemCombo.SelectedItem as string ?? "";

    private void SizeSystemCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The null check lets the handler run while SizeHintText is not yet assigned. An unknown
        // system gets an empty hint.
        if (SizeHintText != null)
            SizeHintText.Text = SelectedSizeSystem switch
            {
                var value when value == CatalogClothingSize.International =>
                    "Примеры: XXS, XS, S, M, L, XL, XXL, 5XL. Значения будут сохранены латиницей.",
                var value when value == CatalogClothingSize.Russian =>
                    "Примеры: 50-52, 110, 39-40, 4/4. Рост указывается только отдельным полем атрибута.",
                var value when value == CatalogClothingSize.NaN =>
                    "Примеры: 16-170, 36-170, 165/88. Формат проверяется при добавлении строки.",
                _ => ""
            };
        UpdateSizePreview();
    }

    private void SizeOptionsList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        UpdateSizePreview();

    private void AddSizeButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Duplicates are skipped ignoring case, so "m" is not added when "M" is already
            // present.
            foreach (var size in ParseSizes(SizeTextBox.Text, SelectedSizeSystem))
                if (!_customSizes.Contains(size, StringComparer.OrdinalIgnoreCase))
                    _customSizes.Add(size);
            // Clearing happens only after parsing succeeds. On an error the typed text stays in
            // the box for correction.
            SizeTextBox.Clear();
            ValidationErrorText.Text = "";
            ApplyStructuredFieldsToAttributes();
            UpdateSizePreview();
        }
        catch (Exception ex)
        {
            ValidationErrorText.Text = ex.Message;
        }
    }

    private void SizeTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        AddSizeButton_Click(sender, e);
        // Marking the key as handled keeps Enter from being processed further once it has added
        // the sizes.
        e.Handled = true;
    }

    private static List<string> ParseSizes(string input, string system)
    {
        var text = input.Trim();
        if (text.Length == 0) return [];
        // In this system only line breaks separate values, so commas and semicolons stay inside a
        // value, and no duplicates are removed here.
        if (system == CatalogClothingSize.NaN)
            return text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(v => CatalogClothingSize.Normalize(v, system)).ToList();

        var range = Regex.Match(text, @"^\s*(\d+)\s*-\s*(\d+)(?:\s*;\s*(\d+))?\s*$", RegexOptions.IgnoreCase);
        if (range.Success)
        {
            var start = int.Parse(range.Groups[1].Value);
            var end = int.Parse(range.Groups[2].Value);
            // A range typed without a step leaves group 3 empty, so the step defaults to one.
            // Example: "40-50;2" gives 40, 42, 44, 46, 48, 50.
            var step = range.Groups[3].Success ? int.Parse(range.Groups[3].Value) : 1;
            // No more than 101 values are allowed: "1-201" gives (201-1)/1 = 200, which is over
            // 100 and throws, while "1-101" gives 101 values. A reversed range or a step of zero
            // or less also throws.
            if (step <= 0 || end < start || (end - start) / step > 100)
                throw new InvalidOperationException("Проверьте диапазон размеров: начало, конец и шаг.");
            return Enumerable.Range(0, (end - start) / step + 1).Select(i => (start + i * step).ToString()).ToList();
        }

        // "S, M;L" splits into S, M and L. Each value is normalised for the system and then
        // deduplicated ignoring case.
        return Regex.Split(text, @"[,;\r\n]+")
            .Select(value => value.Trim()).Where(value => value.Length > 0)
            .Select(value => CatalogClothingSize.Normalize(value, system))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private void RemoveSizeChip_Click(object sender, RoutedEventArgs e)
    {
        // Chip buttons carry their size in Tag. A button without a string Tag changes nothing, but
        // the attributes and preview are still refreshed.
        if (sender is Button {Tag: string size}) _customSizes.Remove(size);
        ApplyStructuredFieldsToAttributes();
        UpdateSizePreview();
    }

    private void RemoveSizeButton_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied first, so the loop does not depend on any change the removals
        // make to SelectedItems.
        foreach (var size in SizeOptionsList.SelectedItems.Cast<string>().ToList())
            _customSizes.Remove(size);
        ApplyStructuredFieldsToAttributes();
        UpdateSizePreview();
    }

    private void AddProductToBatchButton_Click(
        object sender, RoutedEventArgs e)
    {
        try
        {
            UpdateAutomaticName();
            // Committing the cell edit and then the row edit pushes unsaved grid edits into
            // _attributes before validation reads them.
            AttributesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            AttributesGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // A false result returns without touching the batch or the error text.
            if (!ValidateProductForm()) return;
            // Reapplied after validation so the form fields overwrite whatever the grid edits left
            // in the matched rows.
            ApplyStructuredFieldsToAttributes();
            var axesRow = _isLightIndustry
                ? null
                : _attributes.FirstOrDefault(x => x.IsAxis);
            // Light industry needs at least one selected size. Otherwise the axis row's distinct
            // values are used, and a single empty size when there is no filled axis, which still
            // yields exactly one draft.
            var sizes = _isLightIndustry
                ? SelectedSizes()
                : axesRow is not { IsFilled: true }
                    ? [""]
                    : axesRow.AxisValues.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (_isLightIndustry && sizes.Count == 0) throw new InvalidOperationException("Укажите размер изделия.");
            var baseName = Required(GoodNameTextBox.Text, "краткое наименование");
            var tnved = RequiredCurrentTnved();
            CatalogCardType.Validate(_productGroup, SelectedCardType, tnved, "", SetContentsBox.Text);
            var brand = Required(BrandTextBox.Text, "бренд");
            var technicalRegulation = _isLightIndustry ? SelectedTechnicalRegulation() : "";
            var genderConflict = _isLightIndustry
                ? GenderConflict(tnved, GenderCombo.Text)
                : null;
            if (genderConflict != null) throw new InvalidOperationException(genderConflict);
            var category = CategoryCombo.SelectedItem as NationalCatalogCategory
                           ?? throw new InvalidOperationException("Выберите категорию.");
            // The descriptor comes from another non-permission row whose name contains the
            // "пол|описательный признак" text and starts with the axis name before its first "/".
            var descriptorValue = axesRow == null
                ? ""
                : _attributes.FirstOrDefault(x => x != axesRow && !x.IsPermissionDocument &&
                                                  x.Name.Contains("пол|описательный признак",
                                                      StringComparison.OrdinalIgnoreCase) &&
                                                  x.Name.StartsWith(axesRow.Name.Split('/')[0].Trim(),
                                                      StringComparison.OrdinalIgnoreCase))?.Value.Trim() ?? "";
            // Failing that, the axis value type serves as the descriptor when it names trousers,
            // briefs, shorts or tights.
            if (axesRow != null && descriptorValue.Length == 0 && Regex.IsMatch(
                axesRow.ValueType ?? "", @"трус|брюк|шорты|колготки",
                RegexOptions.IgnoreCase)) descriptorValue = axesRow.ValueType;

            foreach (var size in sizes)
            {
                // Each size gets its own attribute list, because CreateBatchAttribute receives the
                // size. Null results are dropped.
                var attributes = _attributes.Select(x => CreateBatchAttribute(x, size))
                    .Where(x => x != null).Cast<ProductDraftAttribute>().ToList();
                // Name choice: an empty size keeps the base name, no axis row uses the sized name,
                // bicycle axis 15144 uses the bicycle name, and anything else uses the axis name
                // with the descriptor.
                _productBatch.Add(new ProductCardDraftRow
                {
                    GoodName = string.IsNullOrWhiteSpace(size)
                        ? baseName
                        : axesRow == null
                            ? BuildSizedName(baseName, size)
                            : _productGroup == "велосипед" && axesRow.AttributeId == 15144
                                ? BuildBicycleName(baseName, size, sizes.Count, axesRow.ValueType)
                                : BuildAxisName(baseName, axesRow.AxisLabel, size, descriptorValue),
                    Size = size,
                    SizeSystem = _isLightIndustry ? SizeSystemCombo.Text : "",
                    RequiresPrimarySize = FormUsesPrimarySize,
                    Article = ArticleTextBox.Text.Trim(),
                    ArticleType = ArticleTypeCombo.SelectedItem as string ?? "",
                    Gender = GenderCombo.Text,
                    Brand = brand,
                    Tnved = tnved,
                    CategoryId = category.CatId,
                    TechnicalRegulation = technicalRegulation,
                    CardType = SelectedCardType,
                    SetContents = SetContentsBox.Text.Trim(),
                    Unit = PackageUnitCombo.SelectedItem?.ToString() ?? "898",
                    Attributes = attributes,
                    Status = CatalogCardType.Assigned(SelectedCardType) ? "Готово" : "Без категории КТ → ICC"
                });
            }

            // Clears the sizes and the axis value so the next product starts empty. These steps
            // are skipped when anything above throws.
            _customSizes.Clear();
            SizeTextBox.Clear();
            UpdateSizePreview();
            if (axesRow != null) axesRow.Value = "";
        }
        catch (Exception ex)
        {
            // Any failure, including a missing size, name, brand, category or a gender conflict,
            // shows up as the form's error message.
            ValidationErrorText.Text = ex.Message;
        }
    }
}
