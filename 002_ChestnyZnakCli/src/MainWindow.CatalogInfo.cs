/*
 * Looks up National Catalog product cards for the marking-code rows and loads GTINs and marking
 * codes from files, the clipboard and drag-and-drop. CatalogInfoButton_Click picks the target rows
 * and fills in any missing GTINs. It queries the catalog client, and ApplyCatalogBatch writes each
 * incoming batch into the rows as it arrives. GTINs that come back without a card are requested
 * once more, the final card set is written to the rows, and UpdateCatalogColumnVisibility shows or
 * hides the catalog columns. Each UI write after an await first checks the captured
 * _connectionVersion and the operation from BeginOperation, and the finally block always calls
 * EndOperation. The file, paste and drop handlers append GTINs to the GTIN text box or pass codes
 * to LoadCisCodeFilesAsync or AddPastedCisCodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ChestnyZnakCli
{
    /// <summary>Главное окно: работа с кодами маркировки Национального каталога.</summary>
    public partial class MainWindow : Window
    {
        private async void CatalogInfoButton_Click(object sender, RoutedEventArgs e)
        {
            // Without organisation authorization the handler returns silently. The auth object and
            // connection version are captured so that the callbacks and the code after each await
            // work against the values from when the click happened.
            if (_orgAuth == null) return;
            var auth = _orgAuth;
            // Every UI write after an await compares this snapshot with _connectionVersion, so
            // results of a request started before the version changed are not written into the
            // current table.
            var operationConnectionVersion = _connectionVersion;

            // Selected rows take precedence; when nothing is selected, every visible code row is
            // used.
            var targets = ResultsGrid.SelectedItems.Cast<CisResult>().ToList();
            if (targets.Count == 0) targets = GetVisibleCodeRows().ToList();
            foreach (var target in targets)
            {
                // A row with a blank GTIN gets one extracted from Cis, or from IdentificationCode
                // when Cis is null. Extraction exceptions are swallowed, so such a row keeps its
                // blank GTIN and matches no card.
                if (string.IsNullOrWhiteSpace(target.Gtin))
                {
                    try { target.Gtin = LabelPrintWindow.ExtractGtin(target.Cis ?? target.IdentificationCode); } catch { }
                }
            }

            // Distinct uses plain ordinal string equality, so each GTIN string is requested once
            // even when many rows share it. Matching against cards later goes through ToGtinKey
            // instead.
            var gtins = targets
                .Select(r => r.Gtin)
                .Where(g => g != null)
                .Select(g => g!)
                .Distinct()
                .ToList();
            if (gtins.Count == 0)
            {
                MessageBox.Show(this, Strings.CatalogNoGtinSelected, Strings.CatalogTitle);
                return;
            }

            // The button stays disabled for the whole request and is re-enabled in finally only
            // while the connection version is unchanged.
            CatalogInfoButton.IsEnabled = false;
            SearchStatusText.Text = Strings.CatalogRequestPrefix + gtins.Count + Strings.CatalogRequestSuffix;
            StatusBarText.Text = Strings.CatalogLoadingStatus;
            var operation = BeginOperation();
            try
            {
                // The status callback writes the same message to both status texts, but only while
                // this operation is still current and not cancelled.
                var catalogClient = new NationalCatalogClient(_http, EnvironmentMode.NationalCatalogBaseUrl, auth)
                {
                    RequestStatusProgress = new Progress<string>(message =>
                    {
                        if (operationConnectionVersion == _connectionVersion && !operation.IsCancellationRequested)
                            SearchStatusText.Text = StatusBarText.Text = message;
                    })
                };

                // First pass, with verbose logging. The observer writes each batch into the rows
                // immediately, so the grid fills in while later batches are still loading. The
                // Progress<int> text reports the reported count against the number of distinct
                // GTINs.
                var found = await catalogClient.GetProductInfoAsync(
                    gtins,
                    new Progress<int>(count => SearchStatusText.Text = Strings.CatalogProgressPrefix + count + Strings.CatalogProgressOf + gtins.Count + Strings.CatalogProgressSuffix),
                    operation.Token,
                    verboseLogging: true,
                    observer: batch =>
                    {
                        if (operationConnectionVersion != _connectionVersion || operation.IsCancellationRequested) return;
                        ApplyCatalogBatch(targets, batch);
                        ResultsGrid.Items.Refresh();
                    });
                // Returned cards are matched by normalised GTIN key, not by raw string. A
                // requested GTIN whose key is null is never counted as missing, so it is not
                // retried.
                var cards = found.ToList();
                var foundGtinKeys = cards
                    .Select(card => InputValidation.ToGtinKey(card.Gtin))
                    .Where(key => key != null)
                    .Select(key => key!)
                    .ToHashSet(StringComparer.Ordinal);
                var missing = gtins.Where(gtin =>
                {
                    var key = InputValidation.ToGtinKey(gtin);
                    return key != null && !foundGtinKeys.Contains(key);
                })
                    .ToList();
                // Example: request A, B, C; cards come back for A and C, so missing = [B] and only
                // B is sent again.
                if (missing.Count > 0)
                {
                    SearchStatusText.Text = Strings.CatalogRetryPrefix + missing.Count + Strings.CatalogRetrySuffix;
                    // The retry runs without a progress reporter and without verbose logging. Its
                    // cards go through the same observer and are then appended to the first-pass
                    // cards.
                    var fallback = await catalogClient.GetProductInfoAsync(
                        missing,
                        null,
                        operation.Token,
                        verboseLogging: false,
                        observer: batch =>
                        {
                            if (operationConnectionVersion != _connectionVersion || operation.IsCancellationRequested) return;
                            ApplyCatalogBatch(targets, batch);
                            ResultsGrid.Items.Refresh();
                        });
                    cards.AddRange(fallback);
                }

                // If the connection version changed during the awaits, the final application is
                // skipped; finally still runs, but it only ends the operation.
                if (operationConnectionVersion != _connectionVersion) return;
                // Один ответ на GTIN применяем ко всем строкам с этим GTIN (дубли, CIS-строки).
                var byGtin = cards
                    .Select(card => new { Card = card, Key = InputValidation.ToGtinKey(card.Gtin) })
                    .Where(item => item.Key != null)
                    .GroupBy(item => item.Key!, StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.First().Card, StringComparer.Ordinal);

                // withCard counts rows, not GTINs, that received a card. byGtin keeps the first
                // card per key, so a first-pass card wins over a retry card for the same key.
                var withCard = 0;
                foreach (var row in targets)
                {
                    var gtinKey = InputValidation.ToGtinKey(row.Gtin);
                    if (gtinKey == null || !byGtin.TryGetValue(gtinKey, out var card)) continue;

                    // Same field mapping as in ApplyCatalogBatch, applied here to the final merged
                    // card set. Article falls back to model, and composition tries three attribute
                    // names.
                    var article = card.AttributeValues(Strings.AttrArticle, Strings.AttrModel);
                    var composition = card.AttributeValues(Strings.AttrComposition, Strings.AttrUpperMaterial, Strings.AttrProductMaterial);
                    var size = card.SizeValues;
                    row.CatalogCard = card;
                    row.CatalogAttributes = card.FullSummary;
                    row.CatalogArticle = article;
                    row.CatalogComposition = composition;
                    row.CatalogModel = card.AttributeValues(Strings.AttrModel);
                    var catalogColor = card.AttributeValues(Strings.AttrColor, Strings.AttrProductColor);
                    // Colour is overwritten only when the card has one; otherwise the row keeps
                    // its earlier value.
                    if (!string.IsNullOrEmpty(catalogColor)) row.CatalogColor = catalogColor;
                    row.CatalogSize = size;
                    row.CatalogKind = card.AttributeValues(Strings.AttrProductKind, Strings.AttrItemKind);
                    row.CatalogSizeType = card.SizeTypeValues;
                    row.CatalogGender = card.AttributeValues(Strings.AttrTargetGender);
                    row.CatalogCountry = card.AttributeValues(Strings.AttrProductionCountry, Strings.AttrManufactureCountry);
                    // An empty shelf-life description is replaced by the "not stated" text, so the
                    // cell is never blank after a card is applied.
                    row.CatalogShelfLife = ShelfLife.Describe(card) is { Length: > 0 } shelf ? shelf : Strings.ShelfLifeNotStated;
                    row.CatalogShelfLifeType = card.AttributeValues(Strings.AttrShelfLifeType) is { Length: > 0 } lifeType ? lifeType : Strings.ShelfLifeNotStated;
                    var catalogCertificate = card.AttributeValues(Strings.AttrConformityCertificate, Strings.AttrConformityDeclaration);
                    // Certificate documents from the card replace the row's only when the card has
                    // a non-blank value.
                    if (!string.IsNullOrWhiteSpace(catalogCertificate))
                        row.CertDocuments = catalogCertificate;
                    // Name, brand and producer fields from the card only fill gaps: a non-blank
                    // name and non-null brand or producer values already on the row are kept.
                    if (string.IsNullOrWhiteSpace(row.ProductName)) row.ProductName = card.ProductTitle;
                    row.Brand ??= card.BrandName;
                    row.ProducerName ??= card.ProducerName;
                    row.ProducerInn ??= card.ProducerInn;
                    var tnVedFromCatalog = card.Tnved10;
                    // The catalog TN VED code is used only for rows without FileFields, so
                    // file-supplied data keeps priority.
                    if (tnVedFromCatalog is not null && row.FileFields is null)
                        row.TnVedEaes = tnVedFromCatalog;
                    withCard++;
                }

                // The rows are re-read into the grid and the codes table filter is re-run, because
                // the catalog fields on the rows have changed.
                ResultsGrid.Items.Refresh();
                RefreshCodesTableFilter();
                // Example: 3 GTINs, 2 cards found, 5 rows matched gives a status of 2 of 3 cards
                // with 5 rows.
                SearchStatusText.Text = Strings.CardsFoundPrefix + byGtin.Count + Strings.CatalogProgressOf + gtins.Count
                                        + Strings.CardsFoundRowsMiddle + withCard + Strings.CardsFoundSuffix;
                UpdateCatalogColumnVisibility();
            }
            catch (OperationCanceledException)
            {
                // The cancellation message appears only if the table still belongs to the same
                // connection version.
                if (operationConnectionVersion == _connectionVersion) SearchStatusText.Text = Strings.CatalogRequestCancelled;
            }
            catch (Exception ex)
            {
                // Batches already written by the observer stay on the rows. The grid and columns
                // are refreshed so they show, and the error text gets CardsAppliedNote appended.
                ResultsGrid.Items.Refresh();
                UpdateCatalogColumnVisibility();
                MessageBox.Show(this, ex.Message + Strings.CardsAppliedNote, Strings.CatalogErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // When the version has changed, the button and status bar are left to the newer
                // state; EndOperation runs either way.
                if (operationConnectionVersion == _connectionVersion)
                {
                    CatalogInfoButton.IsEnabled = _results.Count > 0;
                    StatusBarText.Text = "";
                }
                EndOperation(operation);
            }
        }

        /// <summary>
        /// Writes one batch of cards into the matching rows. The rows are grouped by normalised
        /// GTIN key once per batch, and each card goes to every row with its key. Cards with a null
        /// or unmatched key are ignored. The precedence rules are the same as in the final loop of
        /// CatalogInfoButton_Click.
        /// </summary>
        private static void ApplyCatalogBatch(List<CisResult> targets, IReadOnlyList<ProductCardInfo> cards)
        {
            // Rows whose GTIN has no key are left out of the lookup, so they are never updated
            // here.
            var rowsByGtin = targets
                .Where(row => InputValidation.ToGtinKey(row.Gtin) != null)
                .GroupBy(row => InputValidation.ToGtinKey(row.Gtin)!, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
            foreach (var card in cards)
            {
                var gtinKey = InputValidation.ToGtinKey(card.Gtin);
                if (gtinKey is null || !rowsByGtin.TryGetValue(gtinKey, out var matchingRows)) continue;

                // Атрибуты карточки вычисляем один раз и применяем ко всем строкам с её GTIN.
                var article = card.AttributeValues(Strings.AttrArticle, Strings.AttrModel);
                var composition = card.AttributeValues(Strings.AttrComposition, Strings.AttrUpperMaterial, Strings.AttrProductMaterial);
                var size = card.SizeValues;
                // Each row sharing the GTIN gets the same card values, including duplicate rows
                // and rows whose GTIN was taken from their code.
                foreach (var row in matchingRows)
                {
                    row.CatalogCard = card;
                    row.CatalogAttributes = card.FullSummary;
                    row.CatalogArticle = article;
                    row.CatalogComposition = composition;
                    row.CatalogModel = card.AttributeValues(Strings.AttrModel);
                    var catalogColor = card.AttributeValues(Strings.AttrColor, Strings.AttrProductColor);
                    if (!string.IsNullOrEmpty(catalogColor)) row.CatalogColor = catalogColor;
                    row.CatalogSize = size;
                    row.CatalogKind = card.AttributeValues(Strings.AttrProductKind, Strings.AttrItemKind);
                    row.CatalogSizeType = card.SizeTypeValues;
                    row.CatalogGender = card.AttributeValues(Strings.AttrTargetGender);
                    row.CatalogCountry = card.AttributeValues(Strings.AttrProductionCountry, Strings.AttrManufactureCountry);
                    row.CatalogShelfLife = ShelfLife.Describe(card) is { Length: > 0 } shelf ? shelf : Strings.ShelfLifeNotStated;
                    row.CatalogShelfLifeType = card.AttributeValues(Strings.AttrShelfLifeType) is { Length: > 0 } lifeType ? lifeType : Strings.ShelfLifeNotStated;
                    var catalogCertificate = card.AttributeValues(Strings.AttrConformityCertificate, Strings.AttrConformityDeclaration);
                    if (!string.IsNullOrWhiteSpace(catalogCertificate))
                        row.CertDocuments = catalogCertificate;
                    if (string.IsNullOrWhiteSpace(row.ProductName)) row.ProductName = card.ProductTitle;
                    row.Brand ??= card.BrandName;
                    row.ProducerName ??= card.ProducerName;
                    row.ProducerInn ??= card.ProducerInn;
                    var tnVedFromCatalog = card.Tnved10;
                    if (tnVedFromCatalog is not null && row.FileFields is null)
                        row.TnVedEaes = tnVedFromCatalog;
                }
            }
        }

        /// <summary>Показывает колонки со сведениями национального каталога только тогда, когда по ним есть данные;
        /// колонка отметки строк видна всегда.</summary>
        private void UpdateCatalogColumnVisibility()
        {
            // Сохранённый выбор столбцов имеет приоритет над авто-показом.
            if (ColumnChooser.Restore(ResultsGrid, Strings.ResultsLayoutKey)) return;
            // Only visible rows decide whether a column has data, so hidden rows with values do
            // not keep a column shown.
            var rows = GetVisibleCodeRows().ToList();
            // Binding paths treated as catalog columns; ProductName is included, so its column is
            // hidden too when no visible row has a name.
            var catalogBindings = new HashSet<string>(StringComparer.Ordinal)
            {
                nameof(CisResult.ProductName), nameof(CisResult.CatalogArticle), nameof(CisResult.CatalogComposition),
                nameof(CisResult.CatalogModel), nameof(CisResult.CatalogAttributes), nameof(CisResult.CatalogColor),
                nameof(CisResult.CatalogSize), nameof(CisResult.CatalogKind), nameof(CisResult.CatalogSizeType),
                nameof(CisResult.CatalogGender), nameof(CisResult.CatalogCountry), nameof(CisResult.CatalogShelfLife),
                nameof(CisResult.CatalogShelfLifeType)
            };
            // Only text columns are examined; columns of other types keep their current
            // visibility.
            foreach (var column in ResultsGrid.Columns.OfType<DataGridTextColumn>())
            {
                // Колонка отметки видна всегда; колонки каталога прячем, если по ним нет данных.
                var bindingPath = (column.Binding as Binding)?.Path?.Path ?? Strings.Empty;
                if (bindingPath == nameof(CisResult.Selected))
                {
                    column.Visibility = Visibility.Visible;
                    continue;
                }
                // Text columns bound to other properties keep whatever visibility they already
                // have.
                if (!catalogBindings.Contains(bindingPath)) continue;
                // The value is read by reflection from the property named by the binding path.
                // Non-string values count as empty, so with no visible rows every catalog column
                // is collapsed.
                var hasData = rows.Any(row =>
                    !string.IsNullOrWhiteSpace(typeof(CisResult).GetProperty(bindingPath)?.GetValue(row) as string));
                column.Visibility = hasData ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Reads GTINs from the chosen files and appends them to the GTIN text box.
        /// </summary>
        private async void LoadGtinsButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Strings.CodeFilesFilter,
                Multiselect = true,
                Title = Strings.ChooseGtinFilesTitle
            };

            // ShowDialog returns a nullable bool, and any result other than true counts as cancel.
            if (dialog.ShowDialog() != true) return;

            // File names are shown before reading starts, so they stay visible even when reading
            // fails.
            GtinsFileNameText.Text = Strings.GtinFilesPrefix + string.Join(Strings.FileNameSeparator, dialog.FileNames.Select(System.IO.Path.GetFileName));
            GtinsFileNameText.ToolTip = string.Join(Environment.NewLine, dialog.FileNames);

            try
            {
                LoadGtinsButton.IsEnabled = false;
                var fileCount = dialog.FileNames.Length;
                SearchStatusText.Text = Strings.ReadingFilesStart + fileCount + Strings.ReadingFilesSuffix;
                var progress = new Progress<int>(done =>
                    SearchStatusText.Text = Strings.ReadingFilesPrefix + done + Strings.ReadingFilesOf + fileCount + Strings.ReadingFilesSuffix);

                // Files are read on a thread-pool thread. The Progress<int> was created on the UI
                // thread, so its status updates are posted back to the UI thread.
                var result = await System.Threading.Tasks.Task.Run(() =>
                    FileBatchImport.Read(dialog.FileNames, ExcelHelper.ReadGtinsFromFile, progress));
                var gtins = result.Values;
                // When no GTIN was found, at most the first 20 errors are shown and the text box
                // is not changed.
                if (gtins.Count == 0)
                {
                    MessageBox.Show(this,
                        Strings.NoGtinInFiles + string.Join(Strings.LineBreak, result.Errors.Take(20)),
                        Strings.GtinLoadTitle);
                    return;
                }

                // New GTINs are appended, not replaced. TrimEnd drops trailing whitespace, so no
                // blank line appears between the old and new lists.
                var current = GtinsTextBox.Text.TrimEnd();
                GtinsTextBox.Text = (current.Length > 0 ? current + Strings.LineBreak : Strings.Empty)
                                    + string.Join(Strings.LineBreak, gtins);
                SearchStatusText.Text = Strings.GtinLoadedFilesPrefix + result.FileCount
                    + Strings.GtinLoadedCountMiddle + gtins.Count + Strings.GtinLoadedErrorsMiddle + result.Errors.Count + Strings.GtinLoadedSuffix;
                // The full error list is shown in a modal preview window after the successful
                // values have already been added.
                if (result.Errors.Count > 0)
                {
                    new GeneratedDocumentPreviewWindow(
                        Strings.GtinFileErrorsTitle,
                        string.Join(Strings.LineBreak, result.Errors))
                    { Owner = this }.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, AppErrorLog.ForUser(ex), Strings.FileReadErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The button is re-enabled on every path, including the early return when no GTIN
                // was found.
                LoadGtinsButton.IsEnabled = true;
            }
        }

        private async void LoadCisCodesButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Strings.CodeFilesFilter,
                Multiselect = true,
                Title = Strings.ChooseCodeFilesTitle
            };
            // The dialog has this window as its owner; cancelling loads nothing.
            if (dialog.ShowDialog(this) != true)
                return;

            await LoadCisCodeFilesAsync(dialog.FileNames);
        }

        private void PasteCisCodesButton_Click(object sender, RoutedEventArgs e)
        {
            PasteCisCodesFromClipboard();
        }

        /// <summary>
        /// When ClipboardCodes.IsListPaste rejects the key event, it passes through untouched to
        /// the focused control.
        /// </summary>
        private void CodesPanel_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Ctrl+V работает только в области «Коды маркировки»: вне её буфер кодов не перехватываем.
            if (!ClipboardCodes.IsListPaste(e))
                return;

            PasteCisCodesFromClipboard();
            // Marking the event handled stops the focused control from pasting the same text a
            // second time.
            e.Handled = true;
        }

        /// <summary>
        /// A blank clipboard gives an informational message. Exceptions from reading the clipboard
        /// or adding the codes are shown as a warning instead of propagating.
        /// </summary>
        private void PasteCisCodesFromClipboard()
        {
            try
            {
                var text = ClipboardCodes.GetText();
                if (string.IsNullOrWhiteSpace(text))
                {
                    MessageBox.Show(this, Strings.ClipboardHasNoCodes, Strings.PasteCodesTitle, MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                AddPastedCisCodes(text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, AppErrorLog.ForUser(ex), Strings.PasteCodesTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CisCodesFile_DragOver(object sender, DragEventArgs e)
        {
            // The copy cursor is shown only for file drops, and marking the event handled stops
            // the default drag handling from replacing this effect.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private async void CisCodesFile_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files)
                return;
            // Extensions are compared case-insensitively. In a mixed drop, unsupported files are
            // skipped without a message; the message appears only when no dropped file is
            // supported.
            var supportedFiles = files.Where(path => Strings.CodeFileExtensions.Contains(System.IO.Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)).ToArray();
            if (supportedFiles.Length == 0)
            {
                MessageBox.Show(this, Strings.NoSupportedDroppedFiles, Strings.LoadCodesTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            await LoadCisCodeFilesAsync(supportedFiles);
        }
    }
}
