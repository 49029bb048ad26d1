/*
 * Validates the product form and manages the batch of draft product cards built from it.
 * Validation clears old red highlights, checks each field, outlines bad controls in red and lists
 * the messages. CreateBatchAttribute turns one attribute row into a draft attribute for a given
 * size, or returns null to leave it out. The grid handlers remove, renumber, summarise and inspect
 * draft rows, paste GTIN columns into them and fill missing GTINs from the client. The state
 * shared across these members is _productBatch, _attributes and _isLightIndustry.
 */
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ChestnyZnakCli;

public partial class NationalCatalogWindow : UserControl
{
    // ── Product form validation ──────────────────────────────────────────────

    private bool ValidateProductForm()
    {
        // ClearValue returns each border to its style or default value, so highlights from an
        // earlier run are gone before this run adds new ones.
        ValidationErrorText.Text = string.Empty;
        CategoryAttributesGroup.ClearValue(Control.BorderBrushProperty);
        CategoryAttributesGroup.ClearValue(Control.BorderThicknessProperty);
        foreach (var control in new Control[]
        {
            TnvedTextBox, CategoryCombo, OkpdCombo, CardTypeCombo, BrandTextBox, ArticleTypeCombo, ArticleTextBox,
            ProductKindCombo, ColorTextBox, GenderCombo, SizeSystemCombo, SizeTextBox,
            CompositionTextBox, TechnicalRegulationCombo,
            GoodNameTextBox, PermissionDocumentsGroup
        })
        {
            control.ClearValue(Control.BorderBrushProperty);
            control.ClearValue(Control.BorderThicknessProperty);
        }

        var errors = new List<string>();
        var tnved = CurrentTnvedInput();
        // Only 10 digits pass in either mode. A 4-digit "6201" fails the first test in light
        // industry; elsewhere it passes the first test and then fails the second. The two modes
        // differ only in the message shown.
        if ((tnved.Length != 10 && (_isLightIndustry || tnved.Length != 4))
            || !tnved.All(char.IsDigit))
            Invalid(TnvedTextBox, _isLightIndustry ? "Введите 10-значный Код ТН ВЭД ЕАЭС; для справки допустим 4-значный заголовок" : "Введите полный 10-значный Код ТН ВЭД ЕАЭС");
        else if (tnved.Length != 10)
            Invalid(TnvedTextBox, "Нужен 10-значный Код ТН ВЭД ЕАЭС");
        // The category must still be the one whose attributes were loaded, and the code must match
        // the one used to load categories. Otherwise the attribute editors describe a different
        // product.
        if (CategoryCombo.SelectedItem is not NationalCatalogCategory category)
            Invalid(CategoryCombo, "Выберите категорию");
        else if (_loadedModelCategoryId != category.CatId || _lastLoadedCategoriesTnved != tnved)
            Invalid(CategoryCombo, "Обновите характеристики: ТН ВЭД или категория изменились");
        if (CardTypeCombo.SelectedItem is null) Invalid(CardTypeCombo, "Обязательное поле");
        var okpdProblem = OkpdProblem();
        if (okpdProblem != null) Invalid(OkpdCombo, okpdProblem);
        if (string.IsNullOrWhiteSpace(BrandTextBox.Text)) Invalid(BrandTextBox, "Обязательное поле");
        // The article box is required only when some required, unblocked attribute maps to the
        // article field.
        if (_attributes.Any(x => x.Required && !x.IsBlocked && IsArticleAttribute(x.Name))
            && string.IsNullOrWhiteSpace(ArticleTextBox.Text))
            Invalid(ArticleTextBox, "Обязательное поле");
        if (_isLightIndustry)
        {
            if (!NormalizeCatalogCombo(ProductKindCombo)) Invalid(ProductKindCombo, "Обязательное поле");
            if (!NormalizeCatalogCombo(ColorTextBox)) Invalid(ColorTextBox, "Обязательное поле");
            if (GenderCombo.SelectedItem is null) Invalid(GenderCombo, "Обязательное поле");
            // An empty size list is reported here. ValidateSizeSelection reports other size
            // problems by throwing InvalidOperationException, and that message is shown on the
            // same box.
            if (_customSizes.Count == 0) Invalid(SizeTextBox, "Обязательное поле");
            try { ValidateSizeSelection(); }
            catch (InvalidOperationException ex) { Invalid(SizeTextBox, ex.Message); }
            if (string.IsNullOrWhiteSpace(CompositionTextBox.Text)) Invalid(CompositionTextBox, "Обязательное поле");
            if (TechnicalRegulationCombo.SelectedItem is null) Invalid(TechnicalRegulationCombo, "Обязательное поле");
        }
        // Attribute editors are generated, so a missing value outlines the whole attribute group
        // rather than one control. The missing names are joined into a single message.
        var missingRequired = _attributes
            .Where(x => x.HasMissingRequiredValue)
            .Select(x => x.Name)
            .ToList();
        if (missingRequired.Count > 0)
        {
            CategoryAttributesGroup.BorderBrush = new SolidColorBrush(Color.FromRgb(198, 40, 40));
            CategoryAttributesGroup.BorderThickness = new Thickness(1.5);
            errors.Add("Не заполнено обязательное: " + string.Join(", ", missingRequired));
        }
        // TypedValues is called only as a check here and its result is thrown away. An
        // InvalidOperationException from it becomes a form error. Empty, blocked and untyped
        // attributes are skipped.
        foreach (var attribute in _attributes.Where(x => !x.IsBlocked && x.Value.Length > 0 && x.ValueTypeOptions.Count > 0))
        {
            try
            {
                CatalogFieldOrder.TypedValues(new NationalCatalogAttributeDefinition
                {
                    AttrId = attribute.AttributeId,
                    AttrName = attribute.Name,
                    ValueTypes = attribute.ValueTypeOptions,
                    Multiplicity = attribute.Multiplicity
                }, attribute.Value, attribute.ValueType, true);
            }
            catch (InvalidOperationException ex) { errors.Add(ex.Message); }
        }
        if (_attributes.Any(x => x.HasBlockingProblem))
        {
            CategoryAttributesGroup.BorderBrush = new SolidColorBrush(Color.FromRgb(198, 40, 40));
            CategoryAttributesGroup.BorderThickness = new Thickness(1.5);
            // Only the first blocked attribute is named, even when several are blocked.
            var blocked = _attributes.First(x => x.HasBlockingProblem);
            errors.Add(blocked is null ? "Есть отклонённый атрибут" : $"{blocked.Name}: {blocked.Problem}");
        }
        if (_attributes.Any(x => !x.HasValidPresetValue))
        {
            CategoryAttributesGroup.BorderBrush = new SolidColorBrush(Color.FromRgb(198, 40, 40));
            CategoryAttributesGroup.BorderThickness = new Thickness(1.5);
            errors.Add("Проверьте выбранные значения справочника советника НКТ");
        }
        if (string.IsNullOrWhiteSpace(GoodNameTextBox.Text)) Invalid(GoodNameTextBox, "Обязательное поле");
        if (_permissionDocumentsRequired && _documents.Count == 0)
            Invalid(PermissionDocumentsGroup, "Прикрепите необходимые документы о разрешении");

        // Distinct shows repeated messages such as "Обязательное поле" once. The return value
        // still tests the full list, which has the same emptiness.
        ValidationErrorText.Text = string.Join(Environment.NewLine, errors.Distinct());
        return errors.Count == 0;

        // This local function shares the errors list of the enclosing method. It both highlights
        // the control and records the reason.
        void Invalid(Control control, string reason)
        {
            control.BorderBrush = new SolidColorBrush(Color.FromRgb(198, 40, 40));
            control.BorderThickness = new Thickness(1.5);
            errors.Add(reason);
        }
    }

    /// <summary>
    /// Returns null when the row should not be sent. For light industry, size fields take the
    /// normalised size and article fields take the form's article text and type. Attributes whose
    /// names mark a group, kind or type are dropped. Other product groups only substitute the size
    /// into axis attributes.
    /// </summary>
    private ProductDraftAttribute? CreateBatchAttribute(NationalCatalogAttributeRow row, string size)
    {
        if (row.IsBlocked || (row.ContextBlocked && !row.Required)) return null;
        var name = row.Name.ToLowerInvariant();
        var value = row.Value.Trim();
        var valueType = row.ValueType;
        if (!_isLightIndustry)
        {
            if (row.IsBlocked) return null;
            if (row.IsAxis && size.Length > 0) value = size;
            return string.IsNullOrWhiteSpace(value) ? null
                : new ProductDraftAttribute(row.AttributeId, row.Name, value, valueType, row.Required, row.Multiplicity);
        }
        // Clearing the value makes the final check return null, so rows with these names are never
        // sent for light industry. Names that contain "артикул" are exempt from the "типа" rule.
        if (name.Contains("группы") || name.Contains("вида") || (name.Contains("предметная") && name.Contains("принадлеж")) ||
            (name.Contains("типа") && !name.Contains("артикул")))
            value = string.Empty;
        else if (IsFormSizeField(row))
        {
            value = CatalogClothingSize.Normalize(size, SelectedSizeSystem);
            // For attribute 35 the chosen size system is sent as the value type, next to the
            // normalised size.
            if (row.AttributeId == 35) valueType = SelectedSizeSystem;
        }
        else if (IsArticleAttribute(name))
        {
            value = ArticleTextBox.Text.Trim();
            valueType = ArticleTypeCombo.SelectedItem as string ?? string.Empty;
        }
        return string.IsNullOrWhiteSpace(value) || row.IsBlocked ? null
            : new ProductDraftAttribute(row.AttributeId, row.Name, value, valueType, row.Required, row.Multiplicity);
    }

    private void RemoveBatchRowsButton_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied with ToList first. Removing rows from the grid's own collection
        // while enumerating SelectedItems would change that enumeration mid-loop.
        foreach (var row in ProductBatchGrid.SelectedItems.Cast<ProductCardDraftRow>().ToList())
            _productBatch.Remove(row);
    }

    private void RenumberBatch()
    {
        // Numbers are 1-based and follow the current collection order.
        for (var index = 0; index < _productBatch.Count; index++) _productBatch[index].Number = index + 1;
    }

    private void UpdateBatchSummary()
    {
        // Rows that are already successful and rows that are only sent are counted together.
        var sent = _productBatch.Count(x => x.IsSuccess || x.IsSent);
        var waiting = _productBatch.Count(x => x.IsWaiting);
        var failed = _productBatch.Count(x => x.IsError);
        BatchStatusText.Text = $"отправлено/успешно: {sent}; ждут подтверждения: {waiting}; ошибки: {failed}";
        EmptyBatchHint.Visibility = _productBatch.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // All three buttons are enabled only when the batch has rows.
        RemoveBatchButton.IsEnabled = CheckBatchButton.IsEnabled = SaveBatchDraftsButton.IsEnabled = _productBatch.Count > 0;
    }

    private void BatchStatusButton_Click(object sender, RoutedEventArgs e)
    {
        // The button sits inside a grid row, so its DataContext is that row's draft.
        if (sender is Button { DataContext: ProductCardDraftRow row })
            ShowBatchDetails(row);
    }

    private void ShowBatchDetails(ProductCardDraftRow row)
    {
        // Falls back to the short status when there are no details.
        var details = string.IsNullOrWhiteSpace(row.Details) ? row.Status : row.Details;
        MessageBox.Show(
            OwnerWindow,
            $"{row.GoodName}\nGTIN: {row.Gtin}\n\n{details}",
            "Статус карточки",
            MessageBoxButton.OK,
            row.IsError ? MessageBoxImage.Error : MessageBoxImage.Information);
    }

    private void ProductBatchGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl+V is intercepted. Every other key reaches the grid unchanged.
        if (e.Key != Key.V || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        string[] pasted;
        try
        {
            // Splitting on line breaks, tabs and semicolons accepts a column copied from a
            // spreadsheet or a list in one line. A clipboard failure returns without handling the
            // key, so the grid's normal paste still runs.
            pasted = ClipboardCodes.GetText()
                .Split(['\r', '\n', '\t', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        catch { return; }
        // A single value is left to the grid's normal cell paste.
        if (pasted.Length <= 1) return;
        // Filling starts at the selected row, or at the first row. With row 2 selected, five
        // values and four rows, values 0 and 1 go to rows 2 and 3 and the rest are dropped.
        var targetIndex = ProductBatchGrid.SelectedItem is ProductCardDraftRow selected ? _productBatch.IndexOf(selected) : 0;
        var applied = 0;
        for (var offset = 0; offset < pasted.Length && targetIndex + offset < _productBatch.Count; offset++)
        {
            // Non-digits are removed, so "460-1234-567890" becomes 13 digits and is accepted. A
            // value of any other length leaves its row unchanged but still uses up that row, so
            // later values keep their positions.
            var candidate = new string(pasted[offset].Where(char.IsDigit).ToArray());
            if (candidate.Length is 8 or 12 or 13)
            {
                _productBatch[targetIndex + offset].Gtin = candidate;
                applied++;
            }
        }
        // The key is marked handled only when at least one GTIN was written. Otherwise the default
        // paste runs.
        if (applied <= 0) return;
        e.Handled = true;
        UpdateBatchSummary();
    }

    private void ShowBatchErrorButton_Click(object sender, RoutedEventArgs e) => ShowSelectedBatchError();

    private void ProductBatchGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ShowSelectedBatchError();
    }

    private void ShowSelectedBatchError()
    {
        if (ProductBatchGrid.SelectedItem is not ProductCardDraftRow row)
        {
            MessageBox.Show(OwnerWindow, "Сначала выберите позицию в таблице пакета.", "Ошибка создания",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var message = $"Размер: {row.Size}\nGTIN: {row.Gtin}\nArtId карточки: {row.FeedId}\n\n{row.Details}\n{row.Status}";
        // Both the dialog and the clipboard get the same text.
        try { Clipboard.SetText(message); }
        catch { /* Сообщение останется в окне, даже если буфер занят другой программой. */ }
        MessageBox.Show(OwnerWindow, message + "\n\nОшибка скопирована в буфер обмена.", "Ошибка создания карточки",
            MessageBoxButton.OK, row.IsError ? MessageBoxImage.Error : MessageBoxImage.Information);
    }

    /// <summary>
    /// Used as the card type whenever nothing is selected in the combo.
    /// </summary>
    private string SelectedCardType => CardTypeCombo.SelectedItem as string ?? "ПРОДАЖА НАПРЯМУЮ";

    private void CardTypeChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading and the panel is not yet
        // created.
        if (SetContentsPanel is null) return;
        SetContentsPanel.Visibility = CatalogCardType.HasContents(SelectedCardType) ? Visibility.Visible : Visibility.Collapsed;
        // Contents typed for a set are cleared when the chosen type has none, so they are not kept
        // under a type that ignores them.
        if (!CatalogCardType.HasContents(SelectedCardType)) SetContentsBox.Clear();
    }

    private async void GenerateBatchGtinsButton_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Создание GTIN...", async () =>
        {
            // Only rows whose card type is not Assigned and that have no GTIN yet get one. Rows
            // that already have a GTIN are never overwritten.
            var pending = _productBatch.Where(x => !CatalogCardType.Assigned(x.CardType) && string.IsNullOrWhiteSpace(x.Gtin)).ToList();
            if (pending.Count == 0) throw new InvalidOperationException("Все позиции уже отправлены");
            // The number of codes requested equals the number of pending rows, so codes are given
            // to rows by position.
            var gtins = await _client.GenerateGtinsAsync(pending.Count);
            for (var index = 0; index < pending.Count; index++)
            {
                pending[index].Gtin = gtins[index];
                pending[index].Status = "GTIN создан";
            }
            BatchStatusText.Text = $"GTIN созданы: {pending.Count}";
        });
    }

    private void ValidateBatchButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _productBatch)
        {
            var error = ValidateBatchRow(row);
            // ValidateBatchRow returns null for a valid row and a message otherwise. The message
            // is kept in Details for the status dialog.
            row.Details = error ?? "Позиция готова к отправке.";
            // A failed row with no GTIN and a card type that is not Assigned is marked as needing
            // a GTIN. Any other failure is a plain check error.
            row.Status = error is null
                ? "проверено"
                : string.IsNullOrWhiteSpace(row.Gtin) && !CatalogCardType.Assigned(row.CardType)
                    ? "требуется GTIN"
                    : "ошибка проверки";
        }
        UpdateBatchSummary();
    }

    private void ConfigureProductGroupForm()
    {
        ProductGroupContextText.Text = "НКТ: " + _groupProfile.DisplayName;
        CategoryAttributesTitleText.Text = _groupProfile.TemplateTitle;
        TnvedPromptText.Text = _groupProfile.TnvedPrompt;
        BatchDescriptionText.Text = _groupProfile.SupportsSizeVariants
            ? "Основная карточка создаётся из формы слева. Ниже можно указать размерный ряд: для объединенной карточки вариант размера создаётся под одним GTIN, иначе — отдельная карточка для каждого размера."
            : "Эта НКТ не использует размер как вариант размерного ряда.";
        var lightIndustryVisibility = _isLightIndustry ? Visibility.Visible : Visibility.Collapsed;
        // Light-industry fields (kind, colour, gender, size, regulation, composition) are shown
        // only for that group, matching the checks made during validation.
        SetArticleFieldVisibility(_isLightIndustry);
        foreach (var element in new FrameworkElement[] { ProductKindLabel, ProductKindCombo, ColorLabel, ColorTextBox,
                                                        GenderLabel, GenderCombo, SizeLabel, SizePanel, TechnicalRegulationLabel, TechnicalRegulationCombo,
                                                        CompositionLabel, CompositionTextBox })
            element.Visibility = lightIndustryVisibility;
        // The attribute group stays hidden until attributes are loaded for a category.
        CategoryAttributesGroup.Visibility = Visibility.Collapsed;
        // This replaces the profile's prompt whenever the cached code list is not empty.
        if (_tnveds.Count > 0) TnvedPromptText.Text = "Справочник ЕНС найден в кэше. Можно выбрать код из списка или оставить обязательный поиск по ключевым словам.";
    }

    /// <summary>
    /// Null becomes "". For example, " Торговая Марка " becomes "торговая марка", and "ё" is
    /// matched as "е".
    /// </summary>
    private static string AttributeKey(string? name) =>
        (name ?? "").Trim().ToLowerInvariant().Replace('ё', 'е');

    private static bool IsArticleAttribute(string? name)
    {
        var key = AttributeKey(name);
        return key is "артикул" or "артикул/код" or "артикул (код)" or "артикул модели" or "артикул поставщика" or "атрибут (артикул)";
    }

    private static bool IsBrandAttribute(string? name)
    {
        var key = AttributeKey(name);
        return key is "бренд" or "торговая марка" or "товарная марка";
    }

    private static bool IsNameAttribute(string? name)
    {
        var key = AttributeKey(name);
        return key is "наименование" or "наименование модели" or "нкт группа товаров - наименование";
    }

    private static bool IsTnvedAttribute(string? name)
    {
        var key = AttributeKey(name);
        return key is "тнвэд" or "код тн вэд" or "код тн вэд еаэс" or "код тнвэд" or "код товара тнвэд" or "код товара тн вэд";
    }

    private bool IsMappedMainField(NationalCatalogAttributeRow row)
    {
        var name = row.Name.ToLowerInvariant();
        // These attribute ids are filled from the main form fields, so they never get their own
        // editor. Id 35 counts only for light industry.
        if (row.AttributeId == 23768 || (_isLightIndustry && row.AttributeId == 35)) return true;
        return IsBrandAttribute(name) || IsNameAttribute(name) ||
               IsArticleAttribute(name) || IsTnvedAttribute(name) ||
               ContainsAny(name, "код окпд") || row.AttributeId == 3959;
    }

    private void RebuildAttributeEditors()
    {
        // Both lists are emptied first, so a rebuild never mixes editors from an earlier category.
        _requiredEditorAttributes.Clear();
        _optionalEditorAttributes.Clear();
        // Permission documents, blocked rows, mapped main fields and optional rows blocked by
        // context are never given editors.
        var editorAttributes = _attributes
            .Where(row => !row.IsPermissionDocument && !row.IsBlocked &&
                          (!row.ContextBlocked || row.Required) && !IsMappedMainField(row))
            .ToList();

        // For this group, each dimension attribute gets its unit attribute as a paired editor. The
        // unit is attached only if it has presets, holds a single value and has the same required
        // flags. Once attached it is removed from the list, so it is not shown a second time.
        if (_productGroup == "Шубы")
        {
            foreach (var (dimensionId, unitId) in new[] { (23852, 23851), (23854, 23853) })
            {
                var dimension = editorAttributes.FirstOrDefault(r => r.AttributeId == dimensionId);
                if (dimension is null) continue;
                var unit = editorAttributes.FirstOrDefault(r => r.AttributeId == unitId && r.HasPresets && !r.Multiplicity &&
                                                                r.Required == dimension.Required &&
                                                                r.ContextRequired == dimension.ContextRequired);
                dimension.MeasurementUnit = unit;
                if (unit != null) editorAttributes.Remove(unit);
            }
        }

        // Sorting on the bool puts preset-only rows that have presets first. OrderByDescending is
        // stable, so the other rows keep their original order.
        foreach (var attribute in editorAttributes.Where(row => row.Required || row.ContextRequired)
                     .OrderByDescending(row => row.PresetOnly && row.HasPresets))
            _requiredEditorAttributes.Add(attribute);
        // Rows that are neither required nor required by context go to the optional list. The
        // expander is hidden when that list is empty.
        foreach (var attribute in editorAttributes.Where(row => !row.Required && !row.ContextRequired))
            _optionalEditorAttributes.Add(attribute);
        OptionalAttributesExpander.Visibility = _optionalEditorAttributes.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void SaveBatchDraftsButton_Click(object sender, RoutedEventArgs e)
    {
        // Both send buttons use SendBatchAsync. This one leaves moderate at its default, and the
        // moderation button passes true.
        await SendBatchAsync();
    }

    private async void SendBatchModerationButton_Click(object sender, RoutedEventArgs e)
    {
        await SendBatchAsync(moderate: true);
    }
}
