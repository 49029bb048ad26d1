/*
 * Loads the national catalog card list and full card details, filters the card grid and keeps its
 * counters, numbering and bulk-action buttons in step, and handles side-panel and clipboard
 * actions. ReloadCatalogAsync allows one run at a time through _allDetailsCts and may call
 * LoadDirectoryAsync to sync the directory first. It then fetches product info in batches by
 * 14-digit GTIN, writing each card into the caches and matching rows and adding attribute columns
 * as new names appear. Filter handlers refresh _cardsView and then call UpdateCardsCount, so
 * counts and numbering always reflect the current filter; CardMatchesFilters is the per-item
 * predicate.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace ChestnyZnakCli;

public partial class NationalCatalogWindow : UserControl
{
    /// <summary>
    /// With full false only the directory list is synced. With full true and no filters active, the
    /// list is synced and then details are fetched for every visible card. With filters active, the
    /// sync is skipped and details are fetched only for the filtered rows.
    /// </summary>
    async Task ReloadCatalogAsync(bool full)
    {
        // A second call while a load runs returns silently; the field is cleared only in the
        // innermost finally.
        if (_allDetailsCts != null) return;
        // Linked to the window context token, so either the cancel button or the context cancels
        // the load; the source is disposed when the method exits.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_context.Token);
        _allDetailsCts = cts;
        SetBusy(true);
        CancelCatalogLoad.IsEnabled = true;
        CancelCatalogLoad.Visibility = Visibility.Visible;
        bool dirty = false;
        try
        {
            // Compares each filter with its reset default, matching SetDefaultCardDates, so a To
            // date of yesterday instead of today counts as an active filter.
            var filtersActive = _quickFilter.Length > 0
                || CatalogGroupFilter.SelectedIndex > 0
                || ListStatusCombo.SelectedIndex > 0
                || DetailedStatusCombo.SelectedIndex > 0
                || !string.IsNullOrWhiteSpace(CardSearchTextBox.Text)
                || !string.IsNullOrWhiteSpace(TnvedFilterTextBox.Text)
                || !string.IsNullOrWhiteSpace(BrandFilterTextBox.Text)
                || CardsFromDatePicker.SelectedDate != new DateTime(2010, 1, 1)
                || CardsToDatePicker.SelectedDate != DateTime.Today;
            if (!full || !filtersActive)
            {
                StatusText.Text = RussianText.Text.AppCatalogLoadingProductList;
                await LoadDirectoryAsync(cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                if (!full)
                {
                    StatusText.Text = RussianText.Text.AppCatalogProductListLoaded;
                    return;
                }
            }
            // Takes GTINs from the filtered view, so only visible cards are fetched; padding makes
            // "4601234567890" and "04601234567890" one key before Distinct.
            var gtins = _cardsView!.Cast<NationalCatalogCardRow>()
                .Where(card => !string.IsNullOrWhiteSpace(card.Gtin))
                .Select(card => card.Gtin.PadLeft(14, '0'))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (gtins.Count == 0)
            {
                StatusText.Text = RussianText.Text.AppCatalogLoadNoGtinCards;
                return;
            }
            // A lookup because several directory rows can share a GTIN; keys are padded the same
            // way as returned cards so they match.
            var rows = _directory.Rows
                .Where(row => !string.IsNullOrWhiteSpace(row.Gtin))
                .ToLookup(row => row.Gtin.PadLeft(14, '0'), StringComparer.Ordinal);
            var done = 0;
            StatusText.Text = $"{RussianText.Text.AppCatalogLoadingProductCardsProgress}{gtins.Count}{RussianText.Text.AppCatalogRetailNumberingHint}";
            // The callback runs once per returned batch; setting dirty inside it means batches
            // already received are saved in finally even after cancellation or an error.
            await _client.GetProductInfoAsync(gtins, null, cts.Token, true, batch =>
            {
                foreach (var card in batch.Where(c => !string.IsNullOrWhiteSpace(c.Gtin)))
                {
                    var gtin = card.Gtin.PadLeft(14, '0');
                    // Cache and load time are keyed by the padded GTIN, and each row sharing that
                    // GTIN gets the same card and timestamp.
                    _detailsCache[gtin] = card;
                    _detailsLoadedAt[gtin] = DateTime.Now;
                    foreach (var row in rows[gtin]) row.StoreFullCard(card, _detailsLoadedAt[gtin]);
                    foreach (var attr in card.GoodAttrs ?? [])
                    {
                        // Each unseen attribute name gets a column, whose binding index is fixed
                        // by the order names are first met.
                        if (!string.IsNullOrWhiteSpace(attr.AttrName) && !_attributeNames.Contains(attr.AttrName))
                            AddAttributeColumn(attr.AttrName);
                    }
                }
                dirty = true;
                done += batch.Count;
                StatusText.Text = $"{RussianText.Text.AppCatalogLoadingProductCardsCountProgress}{done}{RussianText.Text.AppCatalogShownInGridMiddle}{gtins.Count}{RussianText.Text.AppCatalogRetailNumberingHint}";
            });
            StatusText.Text = $"{RussianText.Text.AppCatalogProductCardsLoadedFormat}{done}{RussianText.Text.AppCatalogChangesListStillFromSuz}";
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            StatusText.Text = RussianText.Text.AppCatalogLoadCancelled;
        }
        catch (Exception exception) { StatusText.Text = RussianText.Text.AppCatalogLoadError + AppErrorLog.ForUser(exception); }
        finally
        {
            try
            {
                if (dirty)
                {
                    // The snapshot is taken on the calling thread and only the save runs in the
                    // background; the grid is then redisplayed and its saved column layout
                    // reapplied.
                    var snapshot = _directory.Snapshot();
                    await Task.Run(() => _directory.SaveSnapshot(snapshot));
                    ShowDirectory();
                    ColumnChooser.RestoreLayout(CardsGrid, RussianText.Text.AppCatalogCardsColumnsLayoutKey);
                }
            }
            catch (Exception saveEx)
            {
                // A save failure replaces the load status message, but the inner finally still
                // unlocks the window.
                StatusText.Text = RussianText.Text.AppCatalogLoadCacheSaveError + AppErrorLog.ForUser(saveEx);
            }
            finally
            {
                // Clearing the field lets the next reload start; it sits in its own finally so it
                // happens even when saving throws.
                _allDetailsCts = null;
                CancelCatalogLoad.Visibility = Visibility.Collapsed;
                SetBusy(false);
            }
        }
    }

    /// <summary>Добавляет колонку в конец DataGrid (кроме фиксированных).</summary>
    void AddAttributeColumn(string name)
    {
        // The name is recorded before the fixed-column check, so fixed names still take an index.
        // The binding uses Count - 1, so the third name binds Attributes[2], and rows must fill
        // Attributes in the same order.
        _attributeNames.Add(name);
        if (FixedAttributeColumns.Contains(name)) return;
        CardsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = name,
            Binding = new Binding($"{nameof(NationalCatalogCardRow.Attributes)}[{_attributeNames.Count - 1}]"),
            Width = DataGridLength.Auto,
            MinWidth = 110, MaxWidth = 320
        });
    }

    /// <summary>Скачивает список карточек.</summary>
    private async void LoadCardsButton_Click(object sender, RoutedEventArgs e)
    {
        // ReloadCatalogAsync catches its own exceptions and reports them in the status text, so
        // this async void handler does not rethrow them.
        await ReloadCatalogAsync(false);
    }

    /// <summary>Скачивает справочник карточек. Первая загрузка начинается с 2010 года;
    /// следующая — со дня, предшествующего последней успешной загрузке.</summary>
    async Task LoadDirectoryAsync(CancellationToken token)
    {
        // Неполный прогресс сохраняется в кэше и продолжается при следующем запуске.
        if (!_directory.LoadLock.Wait(0))
            throw new InvalidOperationException(RussianText.Text.AppCatalogDownloadInProgress);
        try
        {
            // Any row without UpdatedAt marks the directory as incomplete: the saved checkpoint is
            // dropped and the sync restarts from 2010.
            var firstRun = _directory.Rows.Any(row => string.IsNullOrWhiteSpace(row.Source.UpdatedAt));
            if (firstRun) _directory.Pending = null;
            // Otherwise the sync overlaps one day: a last success on the 15th at 10:00 gives a
            // start of the 14th at 00:00.
            var from = firstRun || !_directory.LastSuccessfulSync.HasValue
                ? new DateTime(2010, 1, 1)
                : _directory.LastSuccessfulSync.Value.Date.AddDays(-1);
            // The end is today at 23:59:59.
            var to = DateTime.Today.AddDays(1).AddSeconds(-1);
            // An existing checkpoint is kept, so an interrupted download resumes its remaining
            // periods; a new one holds a single period covering the whole range.
            _directory.Pending ??= new CatalogListCheckpoint
            {
                Remaining = [new CatalogListPeriod(from, to, null, 0)]
            };
            try
            {
                // Received pages are merged into the directory, and the callback saves progress in
                // the background so the checkpoint survives a crash or cancel.
                await _client.GetOwnProductsAsync(from, to, null, null, token, _directory.DirectoryMerger(),
                    _directory.Pending, () => Task.Run(_directory.Save));
                // The last-success time is the checkpoint's start time, not the completion time.
                _directory.LastSuccessfulSync = _directory.Pending.StartedAt;
                _directory.Pending = null;
                _directory.Complete = true;
                await Task.Run(_directory.Save);
            }
            finally { ShowDirectory(); }
            ResultTextBox.Text = $"{RussianText.Text.AppCatalogRowsCountPrefix}{_cards.Count}{RussianText.Text.AppCatalogRowsCountSuffix}";
        }
        finally
        {
            // Reached only after Wait(0) acquired the lock; the failed-wait path throws before
            // this try.
            _directory.LoadLock.Release();
        }
    }

    /// <summary>
    /// Both filter handlers only re-run the local predicate; nothing is requested from the server
    /// here.
    /// </summary>
    void LocalFilter_Changed(object? sender, EventArgs e)
    {
        _cardsView?.Refresh();
        UpdateCardsCount();
    }

    void ServerFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        _cardsView?.Refresh();
        UpdateCardsCount();
    }

    /// <summary>
    /// Each check returns false as soon as it fails, so a card is shown only when it passes all of
    /// them.
    /// </summary>
    bool CardMatchesFilters(object value)
    {
        if (value is not NationalCatalogCardRow card) return false;
        if (CatalogGroupFilter.SelectedItem is ProductGroupItem group && group.Code.Length > 0
            && !MatchesGroup(card, group.Code)) return false;
        if (_quickFilter.Length > 0 && card.StatusKind != _quickFilter) return false;
        if ((ListStatusCombo.SelectedItem as CatalogStatusOption)?.Code is { } exact
            && card.StatusKind != exact) return false;
        // Cards whose UpdatedAt does not parse skip the date range and stay visible.
        if (DateTime.TryParse(card.UpdatedAt, out var updated))
        {
            if (CardsFromDatePicker?.SelectedDate is { } from && updated.Date < from.Date) return false;
            if (CardsToDatePicker?.SelectedDate is { } to && updated.Date > to.Date) return false;
        }
        var search = CardSearchTextBox?.Text.Trim() ?? "";
        if (search.Length > 0)
        {
            // A digits-only query also matches by normalized GTIN key, so a differing count of
            // leading zeros still finds the card. Any query also matches as a case-insensitive
            // substring of GTIN, name, brand, TN VED or id.
            var digitsOnly = search.All(char.IsDigit);
            var exactGtin = digitsOnly ? InputValidation.ToGtinKey(search) : null;
            var text = exactGtin != null
                && string.Equals(InputValidation.ToGtinKey(card.Gtin), exactGtin, StringComparison.Ordinal)
                || new[] { card.Gtin, card.GoodName, card.BrandName, card.Tnved,
                    card.GoodId.ToString() }.Any(x => x?.Contains(
                        search, StringComparison.OrdinalIgnoreCase) == true);
            if (!text) return false;
        }
        var tnved = TnvedFilterTextBox?.Text.Trim() ?? "";
        if (tnved.Length > 0 && card.Tnved?.Contains(
            tnved, StringComparison.OrdinalIgnoreCase) != true) return false;
        var brand = BrandFilterTextBox?.Text.Trim() ?? "";
        if (brand.Length > 0 && card.BrandName?.Contains(
            brand, StringComparison.OrdinalIgnoreCase) != true) return false;
        // An option with a null code means any detailed status; otherwise one of the card's
        // statuses must equal it, ignoring case.
        if (DetailedStatusCombo?.SelectedItem is CatalogStatusOption selected
            && selected.Code != null && !card.DetailedStatuses.Any(x =>
                string.Equals(x, selected.Code, StringComparison.OrdinalIgnoreCase))) return false;
        return true;
    }

    /// <summary>
    /// The quick status filter is left as it is; only the combos, text boxes and dates return to
    /// defaults.
    /// </summary>
    void ResetFiltersButton_Click(object sender, RoutedEventArgs e)
    {
        CatalogGroupFilter.SelectedIndex = 0;
        CardSearchTextBox.Clear();
        TnvedFilterTextBox.Clear();
        BrandFilterTextBox.Clear();
        ListStatusCombo.SelectedIndex = 0;
        DetailedStatusCombo.SelectedIndex = 0;
        SetDefaultCardDates();
        _cardsView?.Refresh();
        UpdateCardsCount();
    }

    private void SetDefaultCardDates()
    {
        CardsFromDatePicker.SelectedDate = new DateTime(2010, 1, 1);
        CardsToDatePicker.SelectedDate = DateTime.Today;
    }

    void UpdateCardsCount()
    {
        if (CardsCountText is null) return;
        // Falls back to all cards when the view is not created yet.
        var visible = _cardsView?.Cast<NationalCatalogCardRow>().ToList() ?? _cards.ToList();
        // DataGrid привязан к изменяемому свойству Number, чтобы нумеровать именно видимые строки.
        for (var index = 0; index < visible.Count; index++) visible[index].Number = index + 1;
        // The grid rereads the changed numbers here.
        CardsGrid?.Items.Refresh();
        CardsCountText.Text = _cards.Count == 0
            ? RussianText.Text.AppCatalogNoCardsLoadedYet
            : $"{RussianText.Text.AppCatalogShownInGridPrefix}{visible.Count}{RussianText.Text.AppCatalogShownInGridMiddle}{_cards.Count}";
        if (ModerateAllButton != null)
        {
            // Bulk buttons count only visible rows and stay disabled while a submission is
            // running.
            var moderationCandidates = visible.Count(c => c.CanSubmitForModeration);
            ModerateAllButton.IsEnabled = !_submitting && moderationCandidates > 0;
            ModerateAllButton.Content = $"{RussianText.Text.AppCatalogModerateVisibleCandidates}{moderationCandidates}{RussianText.Text.AppCatalogModeratePostfix}";
        }
        if (SignVisibleButton != null)
        {
            // Signing also needs a positive GoodId, so cards without one are not counted.
            var signCandidates = visible.Count(c =>
                c.StatusKind == AppText.AppCatalogSignRequiredStatus && c.GoodId > 0);
            SignVisibleButton.IsEnabled = !_submitting && signCandidates > 0;
            SignVisibleButton.Content = $"{RussianText.Text.AppCatalogSignVisibleCandidates}{signCandidates}{RussianText.Text.AppCatalogModeratePostfix}";
        }
        // Счетчики быстрых фильтров считаются по всем загруженным карточкам.
        if (QuickNotSigned != null) QuickNotSigned.Content =
            $"{RussianText.Text.AppCatalogQuickNotSigned}{_cards.Count(c => c.StatusKind == AppText.AppCatalogSignRequiredStatus)}";
        if (QuickAll != null)
        {
            QuickAll.Content = $"{RussianText.Text.AppCatalogQuickAllWithCount}{_cards.Count}";
            QuickPublished.Content = $"{RussianText.Text.AppCatalogQuickPublished}{_cards.Count(c => c.StatusKind == AppText.AppCatalogPublishedStatus)}";
            QuickDraft.Content = $"{RussianText.Text.AppCatalogQuickDraft}{_cards.Count(c => c.StatusKind == AppText.AppCatalogDraftStatus)}";
            QuickModeration.Content = $"{RussianText.Text.AppCatalogQuickModeration}{_cards.Count(c => c.StatusKind == AppText.AppCatalogModerationStatus)}";
            QuickErrors.Content = $"{RussianText.Text.AppCatalogQuickErrors}{_cards.Count(c => c.StatusKind == AppText.AppCatalogErrorStatus)}";
        }
        // Shown in local time; the text is empty before the first successful sync.
        if (LastLoadText != null) LastLoadText.Text = _directory.LastSuccessfulSync is { } when
            ? $"{RussianText.Text.AppCatalogLastLoadPrefix}{when.ToLocalTime():dd.MM.yyyy HH:mm}" : "";
    }

    void QuickFilter_Checked(object sender, RoutedEventArgs e)
    {
        // The checked control's Tag becomes the status filter; a missing Tag gives "", which turns
        // the quick filter off.
        _quickFilter = (sender as FrameworkElement)?.Tag as string ?? "";
        _cardsView?.Refresh();
        UpdateCardsCount();
    }
    private void CloseSidePanel_Click(object sender, RoutedEventArgs e)
    {
        CardSidePanel.Visibility = Visibility.Collapsed;
    }

    private void EditorCheckTnved_Click(object sender, RoutedEventArgs e)
    {
        CopyTnvedAndCheck(CurrentTnvedInput());
    }

    private void SideCheckTnved_Click(object sender, RoutedEventArgs e)
    {
        CopyTnvedAndCheck(SideCheckTnved.Tag as string);
    }

    /// <summary>Копирует ТН ВЭД и проверяет обязательную маркировку; вставка остается ручной.</summary>
    private void CopyTnvedAndCheck(string? code)
    {
        // Rejects an empty code or any character that IsDigitCode refuses, and moves focus to the
        // TN VED box.
        if (string.IsNullOrEmpty(code) || !code.All(CatalogEditorForm.IsDigitCode))
        {
            StatusText.Text = RussianText.Text.AppCatalogEnterVisibleTnvedDigitsBeforeCheck;
            TnvedTextBox.Focus();
            return;
        }
        try
        {
            // The clipboard can be held by another process, and the resulting ExternalException is
            // reported instead of thrown.
            Clipboard.SetText(code);
        }
        catch (ExternalException)
        {
            StatusText.Text = RussianText.Text.AppCatalogTnvedClipboardError;
            return;
        }
        StatusText.Text = RussianText.Text.AppCatalogTnvedCopyPrefix + code +
                          RussianText.Text.AppCatalogTnvedCopySuffix;
        // The marking check opens only after a successful copy, so the code is ready to paste.
        MarkingRequirementCheck.Open(this);
    }

    private void CopySelectedGtinButton_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens without a selected row that has a non-empty display GTIN.
        if (CardsGrid.SelectedItem is NationalCatalogCardRow row && row.DisplayGtin is { Length: > 0 } gtin)
        {
            Clipboard.SetText(gtin);
            StatusText.Text = RussianText.Text.AppCatalogCatalogCopiedGtinPrefix + gtin +
                              RussianText.Text.AppCatalogCatalogCopiedGtinSuffix;
        }
    }

    private void NationalCatalogWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape is consumed only while the side panel is open; otherwise it passes on. Ctrl+F
        // focuses the search box and selects its text.
        if (e.Key == System.Windows.Input.Key.Escape && CardSidePanel.Visibility == Visibility.Visible)
        {
            CardSidePanel.Visibility = Visibility.Collapsed;
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.F
            && System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
        {
            CardSearchTextBox.Focus(); CardSearchTextBox.SelectAll(); e.Handled = true;
        }
    }
}
