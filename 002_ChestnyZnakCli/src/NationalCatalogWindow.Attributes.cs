/*
 * Rebuilds the window's attribute rows from catalog definitions, keeping entered values and
 * manually added permission-document rows, then recomputes blocked and required flags from
 * dependent rules and applies guide ordering before the editors are rebuilt. Button handlers
 * validate locally, add or remove rows, check a permission document against the server and add it
 * as a row, and submit the card as one feed or as one feed per size. A single submitted feed is
 * then polled in the background under a cancellation token source kept in a field, and each new
 * poll replaces the previous one.
 */
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.VisualBasic;

namespace ChestnyZnakCli;

public partial class NationalCatalogWindow
{
    /// <summary>
    /// Replaces every row with one row per definition, in the order given by
    /// CatalogFieldOrder.ForCategory, and carries over each attribute's current value by
    /// AttributeId. A definition with no earlier row starts with an empty value.
    /// </summary>
    private void MergeDefinitions(IEnumerable<NationalCatalogAttributeDefinition> definitions)
    {
        // A repeating attribute comes back as several rows sharing one
        // AttributeId, so starting values are taken from the first occurrence.
        var startValueById = _attributes.GroupBy(a => a.AttributeId).ToDictionary(g => g.Key, g => g.First().Value);
        // Permission-document rows are not part of the definitions, so they are set aside here and
        // re-added after the rebuild.
        var manualRows = _attributes.Where(a => a.IsPermissionDocument).ToList();
        _attributes.Clear();
        foreach (var definition in CatalogFieldOrder.ForCategory(definitions))
        {
            // A preset list such as ["a","b"] becomes "a; b". A null or empty list becomes "".
            var preset = definition.Preset is { Count: > 0 } ? string.Join("; ", definition.Preset) : "";
            var row = new NationalCatalogAttributeRow(
                definition.AttrId,
                definition.AttrName ?? $"Атрибут {definition.AttrId}",
                definition.GroupName ?? "",
                startValueById.GetValueOrDefault(definition.AttrId, ""),
                definition.ValueTypes?.FirstOrDefault() ?? "",
                definition.AttrType == "REQUIRED",
                preset,
                false,
                null,
                definition.FieldType ?? "",
                definition.PresetOnly,
                definition.Multiplicity)
            {
                ValueTypeOptions = definition.ValueTypes?.Where(v => !string.IsNullOrWhiteSpace(v)).ToList() ?? new List<string>(),
                BaseRequired = definition.AttrType == "REQUIRED",
                FirstLayer = definition.FirstLayer,
                SecondLayer = definition.SecondLayer,
                OriginallyBlocked = definition.AttrType == "BLOCKED",
                IsBlocked = definition.AttrType == "BLOCKED",
                DependentRules = definition.DependentAttributes ?? new()
            };
            _attributes.Add(row);
        }
        // A kept permission-document row is dropped if a definition row already uses its
        // AttributeId.
        foreach (var row in manualRows.Where(d => !_attributes.Any(a => a.AttributeId == d.AttributeId)))
            _attributes.Add(row);
        // Order matters: flags first, then guide labels and order, then one editor rebuild. That
        // is why rebuild is false here.
        ApplyDependencies(rebuild: false);
        ApplyGroupGuide();
        RebuildAttributeEditors();
    }
    /// <param name="rebuild">false when the caller rebuilds the attribute
    /// editors itself.</param>
    private void ApplyDependencies(bool rebuild = true)
    {
        // Fingerprint of every flagged row's id and flags. Comparing it before and after lets the
        // method skip the editor rebuild when no flag changed.
        string Signature() => string.Join("|", _attributes.Where(r => r.IsBlocked || r.Required || r.ContextRequired || r.ContextBlocked)
            .Select(r => $"{r.AttributeId}{(r.IsBlocked ? "BLOCKED" : "")}{(r.ContextBlocked ? "contextBlocked" : "")}{(r.Required ? "REQUIRED" : "")}{(r.ContextRequired ? "contextRequired" : "")}"));
        if (_attributes.Count == 0)
            return;
        var signatureBefore = Signature();
        // Rule targets are looked up among catalog rows only. Rows with id 0 (manually added) and
        // permission documents are excluded. For a repeating attribute, only its first row
        // receives the flags.
        var byId = _attributes.Where(r => r.AttributeId > 0 && !r.IsPermissionDocument)
            .GroupBy(r => r.AttributeId)
            .ToDictionary(g => g.Key, g => g.First());
        // Every recomputation must start from the gateway flags: constraints
        // are transitive and reversible (a value can stop being chosen), so an
        // attribute needed only by a now-deselected value has to lose that
        // requirement again.
        foreach (var row in _attributes)
        {
            row.IsBlocked = row.OriginallyBlocked;
            row.Required = row.BaseRequired;
        }
        // Rules of an attribute that is itself blocked are not applied. The
        // cascade iterates to a fixed point, bounded by the attribute count.
        for (var pass = 0; pass < _attributes.Count; pass++)
        {
            var changed = false;
            // The filter is evaluated as the list is walked, so a source unblocked earlier in the
            // same pass is already included.
            foreach (var source in _attributes.Where(r => r.DependentRules.Count > 0 && !r.IsBlocked))
            {
                // A multiple-value attribute like "red; blue" yields {"red","blue"}. A single
                // value is only trimmed. Rule values match case-insensitively.
                var sourceValues = source.Multiplicity
                    ? source.Value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    : new[] { source.Value.Trim() };
                foreach (var rule in source.DependentRules.Where(r =>
                    !string.IsNullOrWhiteSpace(r.Value) &&
                    sourceValues.Contains(r.Value.Trim(), StringComparer.OrdinalIgnoreCase)))
                {
                    foreach (var targetRef in rule.Atters ?? new List<NationalCatalogDependentAttributeRef>())
                    {
                        if (!byId.TryGetValue(targetRef.AttrId, out var target))
                            continue;
                        // A reference whose type is "REQUIRED", or has no type, makes its target
                        // required. Any other type only unblocks the target.
                        var needsValue = targetRef.AttrType is "REQUIRED" or null;
                        // changed is set only when a flag actually flips. This is what lets the
                        // cascade reach its fixed point.
                        if (target.IsBlocked || needsValue && !target.Required)
                            changed = true;
                        target.IsBlocked = false;
                        if (needsValue)
                            target.Required = true;
                    }
                }
            }
            if (!changed)
                break;
        }
        if (rebuild && signatureBefore != Signature())
        {
            RebuildAttributeEditors();
            UpdateRequiredCounter();
        }
    }

    private void ApplyGroupGuide()
    {
        // The guide template is chosen from the TN VED input and the selected category name. Light
        // industry, or no template, gets no variation axis.
        var cardType = (CategoryCombo.SelectedItem as NationalCatalogCategory)?.CatName;
        var template = GroupGuide.ForTnved(CurrentTnvedInput(), cardType);
        var axis = template == null || _isLightIndustry ? null : GroupGuide.AxisFor(template);
        foreach (var attr in _attributes)
        {
            // Guide attributes are matched by name. Permission-document rows never receive guide
            // data.
            var guideAttr = template == null || attr.IsPermissionDocument ? null : GroupGuide.Find(template, attr.Name);
            // Only the attribute that is the axis attribute itself, by reference, gets the axis
            // label.
            var axisLabel = axis != null && guideAttr != null && ReferenceEquals(guideAttr, axis.Attribute)
                ? axis.Label
                : null;
            // For group "lp", attribute 15144 always gets the unit-selectable label and every
            // other row gets none. A non-15144 row that was the unit-selectable axis also loses
            // its guide data.
            if (_productGroup == "lp")
            {
                if (attr.AttributeId != 15144)
                {
                    if (axisLabel == VariativeGuidance.UnitSelectableLabel) guideAttr = null;
                }
                axisLabel = attr.AttributeId == 15144
                    ? VariativeGuidance.UnitSelectableLabel
                    : null;
            }
            // A row without guide data gets the fixed order 1000.
            attr.ApplyGuide(guideAttr, guideAttr == null || template == null
                ? 1000
                : GroupGuide.OrderOf(template, guideAttr),
                axisLabel);
        }
    }



    private void ValidateButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Commits any cell still being edited, so validation sees the typed values.
            AttributesGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // ValidateDescription reports a failure by throwing, which leads to the warning dialog
            // below.
            ValidateDescription(true);
            ResultTextBox.Text = "Локальная проверка пройдена. Сервер проверит всё при применении карточки.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(OwnerWindow, AppErrorLog.ForUser(ex), "Клиентская проверка", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void AddAttributeButton_Click(object sender, RoutedEventArgs e)
    {
        // New rows have id 0 and are not required. Rows with id 0 are ignored by the dependency
        // rules.
        _attributes.Add(new NationalCatalogAttributeRow(0, "Новый атрибут", "Технические", "", "", false, "", false, null, "", false, false));
        AttributesGrid.SelectedIndex = _attributes.Count - 1;
        AttributesGrid.ScrollIntoView(AttributesGrid.SelectedItem);
    }

    private void RemoveAttributeButton_Click(object sender, RoutedEventArgs e)
    {
        if (AttributesGrid.SelectedItem is not NationalCatalogAttributeRow row)
            return;
        // Removing a permission-document row also removes its document from _documents, keeping
        // the two collections in step.
        _attributes.Remove(row);
        if (row.IsPermissionDocument && row.PermissionDocument is not null)
            _documents.Remove(row.PermissionDocument);
    }

    private async void CheckPermissionButton_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Проверяю документ в НСИ", async () =>
        {
            var type = PermissionTypeCombo.SelectedItem as PermissionDocumentType ?? throw new InvalidOperationException("Выберите вид документа.");
            var number = Required(PermissionNumberTextBox.Text, "Введите номер документа.");
            var date = PermissionDatePicker.SelectedDate ?? throw new InvalidOperationException("Выберите дату документа.");
            var found = await _client.FindPermissionDocumentsAsync(type.AttributeId, number);
            if (found.Count == 0)
                throw new InvalidOperationException("Документ не найден или недоступен.");
            // Prefers a result whose number matches the entry, ignoring case and surrounding
            // spaces, and otherwise takes the first result. The stored number comes from the
            // server's result.
            var suggestion = found.FirstOrDefault(x => string.Equals(x.Number?.Trim(), number.Trim(), StringComparison.OrdinalIgnoreCase)) ?? found[0];
            var actualNumber = suggestion.Number ?? number;
            var dates = suggestion.Dates?.Select(x => x.DateFrom).Where(x => !string.IsNullOrWhiteSpace(x)).ToList() ?? new List<string>();
            // The date is checked only when the server returned dates. For example, a picked 05.03
            // passes if any DateFrom parses to that same day, whatever its time part.
            if (dates.Count > 0 && !dates.Any(x => DateTime.TryParse(x, out var validityDate) && validityDate.Date == date.Date))
                throw new InvalidOperationException("Выбранная дата не совпадает с совместимыми датами документа: " + string.Join(", ", dates));
            var document = new PermissionDocumentRow(type, actualNumber, date);
            _documents.Add(document);
            // The row is flagged as a permission document and linked to its document. Its value
            // reads like "123 от 05.03.2024".
            _attributes.Add(new NationalCatalogAttributeRow(type.AttributeId, type.Name, "Исходя из бизнес-требований НО СЗ «ЧЗ»",
                $"{actualNumber} от {date:dd.MM.yyyy}", "", false, "", true, document, "", false, false));
            PermissionNumberTextBox.Clear();
            ResultTextBox.Text = $"Документ проверен: {document}{Environment.NewLine}Замечания перед отправкой + нужно обработать вручную.";
        });
    }

    private async void SaveDraftButton_Click(object sender, RoutedEventArgs e)
    {
        // Declared outside RunAsync so that the ids collected are still available after it
        // returns, for the polling decision below.
        var submittedFeedIds = new List<string>();
        await RunAsync("Отправляю карточку в НСИ", async () =>
        {
            AttributesGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // Values from the structured fields are copied into the attribute rows before any feed
            // is built.
            ApplyStructuredFieldsToAttributes();
            var sizes = SelectedSizes();
            // The card type is validated only for a new card, not while an
            // existing one (with a good id) is being edited.
            var editing = ParseGoodId() is not null;
            if (!editing)
                CatalogCardType.Validate(_productGroup, SelectedCardType, RequiredCurrentTnved(), GtinTextBox.Text.Trim(), SetContentsBox.Text);
            // With zero or one size, a single feed is sent. With more sizes, one feed is sent per
            // size.
            if (sizes.Count <= 1)
            {
                // A GTIN is generated only for a new card of a type without assigned GTINs, and
                // only when the box is empty.
                if (!CatalogCardType.Assigned(SelectedCardType)
                    && ParseGoodId() is null
                    && string.IsNullOrWhiteSpace(GtinTextBox.Text))
                    GtinTextBox.Text = (await _client.GenerateGtinsAsync(1))[0];
                ValidateDescription(!CatalogCardType.Assigned(SelectedCardType) || ParseGoodId() is not null || !string.IsNullOrWhiteSpace(GtinTextBox.Text));
                var feedId = await _client.SubmitFeedAsync(BuildFeed());
                submittedFeedIds.Add(feedId);
                FeedIdTextBox.Text = feedId;
            }
            else
            {
                // Each size variant becomes its own card, so variants can't be
                // released while an existing card is being edited.
                if (ParseGoodId() is not null)
                    throw new InvalidOperationException("В режиме редактирования ГОМ вариант(ы) по размерам нельзя выпустить: GTIN вариантов неизменяем и ГОМ со всеми вариантами уже существует.");
                ValidateDescription(false);
                // Assigned card types send an empty GTIN for each size. Otherwise one GTIN is
                // generated per size, so index i pairs gtins[i] with sizes[i].
                var gtins = CatalogCardType.Assigned(SelectedCardType)
                    ? Enumerable.Repeat("", sizes.Count).ToList()
                    : await _client.GenerateGtinsAsync(sizes.Count);
                // Feeds are sent one by one. If a later send throws, the ids already sent remain
                // in submittedFeedIds.
                for (var index = 0; index < sizes.Count; index++)
                {
                    submittedFeedIds.Add(await _client.SubmitFeedAsync(BuildFeed(gtins[index], sizes[index])));
                }
                FeedIdTextBox.Text = string.Join(Environment.NewLine, submittedFeedIds);
            }
            ResultTextBox.Text = $"Принимается НСИ: {submittedFeedIds.Count}{Environment.NewLine}" +
                string.Join(Environment.NewLine, submittedFeedIds) +
                $"{Environment.NewLine}Карточка будет опубликована после приема.";
        });
        // Only a single-feed submission is monitored. Multi-size submissions are not polled.
        if (submittedFeedIds.Count == 1)
            StartFeedPolling(submittedFeedIds[0]);
    }

    private void StartFeedPolling(string feedId)
    {
        // Stops any earlier monitor first, so that only one poll at a time updates the status.
        CancelFeedPolling();
        _feedPollingCts = new CancellationTokenSource();
        // Fire-and-forget. MonitorFeedAsync handles its own errors.
        _ = MonitorFeedAsync(feedId, _feedPollingCts.Token);
    }

    private async Task MonitorFeedAsync(string feedId, CancellationToken cancellationToken)
    {
        try
        {
            // Progress<T> captures the UI synchronization context when it is constructed here, so
            // status messages are posted back to the UI thread.
            var progress = new Progress<string>(message => StatusText.Text = message);
            var result = await _client.WaitForFeedAsync(feedId, progress,
                waitAfterAccepted: TimeSpan.FromMinutes(10),
                cancellationToken: cancellationToken);
            // A poll cancelled after the wait completes must not overwrite text belonging to a
            // newer submission.
            if (cancellationToken.IsCancellationRequested)
                return;
            ResultTextBox.Text = result.IsTerminal ? result.RawStatus : $"Карточка ещё обрабатывается.{Environment.NewLine}feedId: {feedId}{Environment.NewLine}{result.RawStatus}";
            StatusText.Text = result.IsRejected ? "Заявка отклонена" : result.IsTerminal ? "Заявка выполнена" : "Заявка ещё обрабатывается";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors raised after cancellation are ignored for the same reason.
            if (!cancellationToken.IsCancellationRequested)
                StatusText.Text = "Мониторинг не выполнен: " + ex.Message;
        }
    }

    private void CancelFeedPolling()
    {
        // Cancel, dispose and clear the field, so that a repeated call, or a call with no poll
        // running, does nothing.
        _feedPollingCts?.Cancel();
        _feedPollingCts?.Dispose();
        _feedPollingCts = null;
    }

    private async void GenerateGtinButton_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Создаю GTIN", async () =>
        {
            // GTIN generation is refused for card types whose GTIN is assigned.
            if (CatalogCardType.Assigned(SelectedCardType))
                throw new InvalidOperationException("Этап 3.0 не поддерживает разрешительные документы для собственной упаковки.");
            var values = await _client.GenerateGtinsAsync(1);
            GtinTextBox.Text = values[0];
            ResultTextBox.Text = $"GTIN создан: {values[0]}{Environment.NewLine}Сохраните номер до отправки карточки.";
        });
    }

    private async void FeedStatusButton_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Проверяю статус заявки", async () =>
        {
            // Shows the raw status text for the feed id typed in the box. An empty box is rejected
            // by Required.
            ResultTextBox.Text = await _client.GetFeedStatusAsync(Required(FeedIdTextBox.Text, "Укажите feedId заявки."));
        });
    }

    private void BulkImportButton_Click(object sender, RoutedEventArgs e)
    {
        // Opens the bulk import window modally, with this window's client and identity values.
        new CatalogImportWindow(_client, _ownerInn, _thumbprint, _productGroup) { Owner = OwnerWindow }.ShowDialog();
    }

    /// <summary>
    /// Double-click and the button both open the selected card through the same path.
    /// </summary>
    private async void ViewCardGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => await ViewSelectedCardAsync();
    private async void ViewCardButton_Click(object sender, RoutedEventArgs e) => await ViewSelectedCardAsync();

    private async void ModerateSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        // Sends only the rows currently selected in the grid.
        await SubmitRowsAsync(CardsGrid.SelectedItems.OfType<NationalCatalogCardRow>());
    }

    private async void ModerateAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Sends every row enumerated by the cards view.
        await SubmitRowsAsync(_cardsView!.Cast<NationalCatalogCardRow>());
    }
}
