/*
 * Filters, counts and edits the marking-code rows in the results grid, and fills rows from code
 * lookups. IsCodeRowVisible decides per row whether it passes every active filter.
 * RefreshCodesTableFilter refreshes _resultsView, counts what it yields and updates labels, chips
 * and button states; filter changes, reset and deletion all end there. The document search fetches
 * documents for the chosen group and date range and stamps the first matching document onto each
 * row, ignoring results if _connectionVersion changed meanwhile. ApplyCisInfo copies one lookup
 * result onto a row, and UpdateCisInfoNotice summarizes rows still unchecked or failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClosedXML.Excel;

namespace ChestnyZnakCli;

public partial class MainWindow
{
    /// <summary>
    /// Returns false at the first filter that rejects the row. Filters are applied in order: status
    /// chip, the _onlyRows subset, column search, structure and verification combos (by index),
    /// then status and emission combos (by code). A row passes only if no active filter rejects it;
    /// non-CisResult items are always hidden.
    /// </summary>
    private bool IsCodeRowVisible(object value)
    {
        if (value is not CisResult row)
        {
            return false;
        }

        // An empty chip means no chip is active; otherwise the chip must equal StatusDisplay
        // exactly, case-sensitive.
        if (_statusChip.Length > 0 && !string.Equals(row.StatusDisplay, _statusChip, StringComparison.Ordinal))
        {
            return false;
        }

        // A null set means no subset restriction; a non-null set keeps only rows it contains, so
        // an empty set hides everything.
        if (_onlyRows != null && !_onlyRows.Contains(row))
        {
            return false;
        }

        var search = CodesTableSearchTextBox?.Text.Trim() ?? "";
        if (search.Length > 0)
        {
            // With no column selected the search uses CodeColumnAllKey; the keys of every filter
            // entry after the first are passed alongside it.
            var key = (CodeColumnFilterCombo?.SelectedItem as CodeColumnFilterItem)?.Key ?? CodeColumnAllKey;
            if (!CodeColumnFilter.Matches(row, key, CodeColumnAllKey, CodeColumnFilters.Skip(1).Select(filter => filter.Key), search))
            {
                return false;
            }
        }

        // Index 0 (or a missing combo) keeps all rows; 1 keeps StructureValid == true and 2 keeps
        // == false, so rows with a null result pass only at index 0.
        var structureIndex = StructureFilterCombo?.SelectedIndex ?? 0;
        if (structureIndex == 1 && row.StructureValid != true)
        {
            return false;
        }

        if (structureIndex == 2 && row.StructureValid != false)
        {
            return false;
        }

        var verificationIndex = VerificationFilterCombo?.SelectedIndex ?? 0;
        if (verificationIndex == 1 && row.VerificationPassed != true)
        {
            return false;
        }

        if (verificationIndex == 2 && row.VerificationPassed != false)
        {
            return false;
        }

        // Index 3 keeps only rows with no verification result at all, i.e. VerificationPassed is
        // null.
        if (verificationIndex == 3 && row.VerificationPassed.HasValue)
        {
            return false;
        }

        // An item whose Code is null stands for no status filter; otherwise status must match
        // ignoring case.
        if (StatusCombo?.SelectedItem is StatusItem statusFilter
            && statusFilter.Code != null
            && !string.Equals(row.Status, statusFilter.Code, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (EmissionTypeCombo?.SelectedItem is EmissionTypeItem emissionFilter
            && emissionFilter.Code != null
            && !string.Equals(row.EmissionType, emissionFilter.Code, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Enumerates the filtered view afresh on every call, in the view's current order.
    /// </summary>
    private IEnumerable<CisResult> GetVisibleCodeRows() =>
        _resultsView.Cast<CisResult>();

    private void CodesTableFilter_Changed(object sender, EventArgs e) => RefreshCodesTableFilter();

    /// <summary>
    /// Resets every filter source to its empty or first-item state, then refreshes once explicitly
    /// so counts and labels match.
    /// </summary>
    private void ResetCodesTableFilterButton_Click(object sender, RoutedEventArgs e)
    {
        _statusChip = "";
        _onlyRows = null;
        CodesTableSearchTextBox.Clear();
        CodeColumnFilterCombo.SelectedIndex = 0;
        StructureFilterCombo.SelectedIndex = 0;
        VerificationFilterCombo.SelectedIndex = 0;
        StatusCombo.SelectedIndex = 0;
        EmissionTypeCombo.SelectedIndex = 0;
        RefreshCodesTableFilter();
    }

    /// <summary>
    /// Does nothing until _resultsView exists. Count comes after Refresh, so it reflects the new
    /// filter, while the product figure and several button states use all loaded rows: 10 loaded
    /// rows with 3 visible and 4 distinct non-blank GTINs read "Показано: 3 из 10" and "Товары
    /// (4)".
    /// </summary>
    private void RefreshCodesTableFilter()
    {
        if (_resultsView == null)
        {
            return;
        }

        _resultsView.Refresh();
        ScheduleRenumber();
        var count = GetVisibleCodeRows().Count();
        if (FilteredCodesCountText != null)
        {
            FilteredCodesCountText.Text = $"Показано: {count} из {_results.Count}";
        }

        RebuildStatusChips(count);

        if (CodesViewRadio != null)
        {
            CodesViewRadio.Content = $"Коды ({count:N0})";
        }

        if (ProductsViewRadio != null)
        {
            // Counts distinct non-blank GTINs across all of _results, not only the visible rows.
            ProductsViewRadio.Content = $"Товары ({_results.Select(row => row.Gtin).Where(gtin => !string.IsNullOrWhiteSpace(gtin)).Distinct().Count():N0})";
        }

        if (LoadedCodesToolsPanel != null)
        {
            LoadedCodesToolsPanel.Visibility = Visibility.Visible;
        }

        if (CodesPrimaryActionsPanel != null)
        {
            CodesPrimaryActionsPanel.Visibility = Visibility.Visible;
        }

        if (DeleteSelectedCodesButton != null)
        {
            DeleteSelectedCodesButton.Visibility = ResultsGrid.SelectedItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Excel actions are always disabled and hidden here, whatever the row count.
        if (ExcelActionsButton != null)
        {
            ExcelActionsButton.IsEnabled = false;
            ExcelActionsButton.Visibility = Visibility.Collapsed;
        }

        if (MoreCodeActionsButton != null)
        {
            MoreCodeActionsButton.IsEnabled = _results.Count > 0;
            MoreCodeActionsButton.Visibility = Visibility.Visible;
        }

        if (ProductsViewRadio?.IsChecked == true)
        {
            RefreshProductsSummary();
        }

        if (ActiveCodesFilterText != null)
        {
            // The summary mentions only search, status and emission filters; structure,
            // verification, chip and subset filters are not listed in it.
            var parts = new List<string>();
            var search = CodesTableSearchTextBox?.Text.Trim() ?? "";
            if (search.Length > 0)
            {
                var column = (CodeColumnFilterCombo?.SelectedItem as CodeColumnFilterItem)?.DisplayName ?? "Везде";
                parts.Add($"{column}: «{search}»");
            }

            if (StatusCombo?.SelectedItem is StatusItem statusFilter && statusFilter.Code != null)
            {
                parts.Add($"Статус CIS: {statusFilter.DisplayName}");
            }

            if (EmissionTypeCombo?.SelectedItem is EmissionTypeItem emissionFilter && emissionFilter.Code != null)
            {
                parts.Add($"Эмиссия: {emissionFilter.DisplayName}");
            }

            ActiveCodesFilterText.Text = parts.Count == 0
                ? "Фильтры не заданы — показаны все загруженные коды."
                : $"Сейчас показаны коды по условиям: {string.Join("; ", parts)}.";
            ActiveCodesFilterText.FontWeight = parts.Count == 0 ? FontWeights.Normal : FontWeights.SemiBold;
        }

        if (PrintLoadedCodesButton != null)
        {
            PrintLoadedCodesButton.IsEnabled = count > 0;
        }

        if (CopyCodesTableButton != null)
        {
            CopyCodesTableButton.IsEnabled = _results.Count > 0;
        }

        if (VerifyCisCodesButton != null)
        {
            // Needs a connected client and at least one visible row.
            VerifyCisCodesButton.IsEnabled = _orgClient != null && count > 0;
        }
    }

    /// <summary>
    /// The selection panel always becomes visible; only the count text is blanked when nothing is
    /// selected.
    /// </summary>
    private void ResultsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selectedCount = ResultsGrid.SelectedItems.Count;
        if (SelectedCodesActionsPanel != null)
        {
            SelectedCodesActionsPanel.Visibility = Visibility.Visible;
        }

        if (SelectedCodesCountText != null)
        {
            SelectedCodesCountText.Text = selectedCount > 0 ? $"Выбрано: {selectedCount:N0}" : "";
        }

        if (DeleteSelectedCodesButton != null)
        {
            DeleteSelectedCodesButton.IsEnabled = selectedCount > 0;
            DeleteSelectedCodesButton.Visibility = selectedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        var hasRows = _results.Count > 0;
        if (CisInfoButton != null)
        {
            // Lookup buttons depend on any loaded rows plus the matching connection object, not on
            // the selection.
            CisInfoButton.IsEnabled = hasRows && _orgClient != null;
        }

        if (CatalogInfoButton != null)
        {
            CatalogInfoButton.IsEnabled = hasRows && _orgAuth != null;
        }

        if (PrintLoadedCodesButton != null)
        {
            PrintLoadedCodesButton.IsEnabled = hasRows;
        }
    }

    private void ResultsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only the Delete key with a non-empty selection is handled; setting Handled stops the key
        // from being processed further by the grid.
        if (e.Key != Key.Delete || ResultsGrid.SelectedItems.Count == 0)
        {
            return;
        }

        DeleteSelectedCodes();
        e.Handled = true;
    }

    private void DeleteSelectedCodesButton_Click(object sender, RoutedEventArgs e) => DeleteSelectedCodes();

    private void DeleteSelectedCodes()
    {
        // The selection is copied to a list first, since removing rows changes SelectedItems while
        // it would be read.
        var selected = ResultsGrid.SelectedItems.Cast<CisResult>().ToList();
        if (selected.Count == 0)
        {
            return;
        }

        _results.RemoveRange(selected);
        ResultsGrid.SelectedItems.Clear();
        // Refresh runs before the button updates below so counts and chips already reflect the
        // removal.
        RefreshCodesTableFilter();
        var hasRows = _results.Count > 0;
        CisInfoButton.IsEnabled = _orgClient != null && hasRows;
        CatalogInfoButton.IsEnabled = _orgAuth != null && hasRows;
        ExportExcelButton.IsEnabled = hasRows;
        FindTransferDocumentsButton.IsEnabled = _orgClient != null && hasRows;
        SearchStatusText.Text = $"Удалено строк: {selected.Count}. Осталось: {_results.Count}";
    }

    /// <summary>
    /// Captures the client and _connectionVersion before any await; if the version changes during
    /// the search, results are not reported and the button and status bar are left for the new
    /// connection. Missing dates default to one year ago through today.
    /// </summary>
    private async void FindTransferDocumentsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_orgClient == null || ProductGroupCombo.SelectedItem is not ProductGroupItem selectedGroup || _results.Count == 0)
        {
            return;
        }

        var inn = ConnectedInnText.Text.Trim();
        var client = _orgClient;
        var version = _connectionVersion;
        // The operation supplies the cancellation token used for every request; EndOperation in
        // finally releases it on success, cancel or error.
        var operation = BeginOperation();
        FindTransferDocumentsButton.IsEnabled = false;
        StatusBarText.Text = "Поиск x-документов";

        try
        {
            var from = DateFormat.ToApiStartOfDay(DateFromPicker.SelectedDate ?? DateTime.Today.AddYears(-1));
            var till = DateFormat.ToApiEndOfDay(DateToPicker.SelectedDate ?? DateTime.Today);
            var progress = new Progress<int>(count => SearchStatusText.Text = $"Проверяю x-документы: {count}");
            var documents = await client.GetAllDocumentsAsync(
                selectedGroup.Code,
                inn,
                false,
                from,
                till,
                null,
                null,
                null,
                progress,
                operation.Token);
            // Maps each non-blank CIS to its first row; duplicate codes keep the first row only,
            // because TryAdd ignores later keys.
            var wanted = new Dictionary<string, CisResult>(StringComparer.Ordinal);
            foreach (var row in _results.Where(x => !string.IsNullOrWhiteSpace(x.Cis)))
            {
                wanted.TryAdd(row.Cis!, row);
            }

            var checkedDocuments = 0;
            // Documents without a number or receiver INN are skipped and not counted as checked.
            foreach (var document in documents.Where(x => !string.IsNullOrWhiteSpace(x.Number) && !string.IsNullOrWhiteSpace(x.ReceiverInn)))
            {
                operation.Token.ThrowIfCancellationRequested();
                try
                {
                    var payload = await client.GetDocumentCodesAsync(document.Number!, selectedGroup.Code, operation.Token);
                    // Both the plain code list and each product's current and previous code are
                    // collected, so a row also matches when its code appears as a previous code.
                    var codes = new List<string>();
                    if (payload.CisList != null)
                    {
                        codes.AddRange(payload.CisList);
                    }

                    if (payload.Products != null)
                    {
                        foreach (var product in payload.Products)
                        {
                            if (product.Cis != null) codes.Add(product.Cis);
                            if (product.PreviousCis != null) codes.Add(product.PreviousCis);
                        }
                    }

                    foreach (var code in codes)
                    {
                        // The first document that mentions a code wins; rows already carrying a
                        // document id are not overwritten by later documents.
                        if (!wanted.TryGetValue(code, out var row) || !string.IsNullOrWhiteSpace(row.TransferDocumentId))
                        {
                            continue;
                        }

                        row.TransferDocumentId = document.Number;
                        row.TransferDocumentInfo =
                            $"{document.TypeDisplay}{Environment.NewLine}{document.DocDateDisplay}{Environment.NewLine}{document.ReceiverDisplay}";
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown to the outer handler, while an ApiException for one
                    // document only skips that document.
                    throw;
                }
                catch (ApiException)
                {
                }

                // Documents whose code fetch failed with ApiException are still counted as
                // checked.
                checkedDocuments++;
                SearchStatusText.Text = $"Проверено x-документов: {checkedDocuments} из {documents.Count}";
                // Stops early once every wanted row has a document; with no wanted rows this holds
                // after the first checked document.
                if (wanted.Values.All(x => !string.IsNullOrWhiteSpace(x.TransferDocumentId)))
                {
                    break;
                }
            }

            // A changed version means the connection switched mid-search, so the grid and status
            // text are left untouched.
            if (version != _connectionVersion)
            {
                return;
            }

            // Items.Refresh redraws the grid, since the document fields were set directly on
            // existing row objects.
            ResultsGrid.Items.Refresh();
            SearchStatusText.Text = $"Поиск завершён. Номер x-документа найден у кодов: {_results.Count(x => !string.IsNullOrWhiteSpace(x.TransferDocumentId))}.";
        }
        catch (OperationCanceledException)
        {
            SearchStatusText.Text = "Поиск x-документов остановлен.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, AppErrorLog.ForUser(ex), "Поиск x-документов", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Controls are restored only for the same connection; the operation is ended in every
            // case.
            if (version == _connectionVersion)
            {
                FindTransferDocumentsButton.IsEnabled = true;
                StatusBarText.Text = "Готово";
            }

            EndOperation(operation);
        }
    }

    /// <summary>
    /// Most fields are overwritten even when the lookup returns null, but ProductName and Gtin keep
    /// their old values when the new one is blank or null, and an existing Cis is never replaced.
    /// ApplyFileFields runs last, so whatever it sets wins over the copied values.
    /// </summary>
    private static void ApplyCisInfo(CisResult row, CisInfoDetail info)
    {
        if (!string.IsNullOrWhiteSpace(info.ProductGroup))
        {
            // The group is trimmed and lowercased into both properties, e.g. " Milk " becomes
            // "milk", and the structure is re-parsed against it.
            row.StructureProductGroup = row.RegistryGroup = info.ProductGroup.Trim().ToLowerInvariant();
            var structure = MarkingCodeStructure.Parse(row.Cis ?? info.Cis, row.RegistryGroup);
            row.StructureValid = structure.IsValid;
            row.StructureError = structure.Error;
        }

        row.InfoRequested = true;
        row.InfoLoading = false;
        row.InfoError = null;
        row.Cis ??= info.Cis;
        row.Gtin = info.Gtin ?? row.Gtin;
        if (!string.IsNullOrWhiteSpace(info.ProductName))
        {
            row.ProductName = info.ProductName;
        }

        row.Brand = info.Brand;
        row.OwnerName = info.OwnerName;
        row.OwnerInn = info.OwnerInn;
        row.ProducerName = info.ProducerName;
        row.ProducerInn = info.ProducerInn;
        // The general package type is preferred; the plain package type is used only when it is
        // null.
        row.PackageType = info.GeneralPackageType ?? info.PackageType;
        row.TnVedEaes = info.TnVedEaes;
        row.TnVedEaesGroup = info.TnVedEaesGroup;
        row.EmissionType = info.EmissionType;
        row.Status = info.Status;
        row.StatusEx = info.StatusEx;
        row.MarkWithdraw = info.MarkWithdraw;
        row.CertDocuments = info.CertDocSummary;
        row.Licences = info.LicencesSummary;
        row.EmissionDate = info.EmissionDate;
        row.ProducedDate = info.ProducedDate;
        row.ExpirationDate = info.ExpirationDate;
        if (row.FileFields != null)
        {
            ApplyFileFields(row, row.FileFields);
        }
    }

    /// <summary>
    /// Pending rows are those never requested and without file fields; failures are rows with error
    /// text. The notice is hidden when there are no rows or nothing to report, and pending rows
    /// take priority over failures in title, text and background.
    /// </summary>
    private void UpdateCisInfoNotice()
    {
        if (CisInfoNotice == null)
        {
            return;
        }

        var pending = _results.Count(x => !x.InfoRequested && x.FileFields == null);
        var failures = _results.Count(x => !string.IsNullOrWhiteSpace(x.InfoError));
        if (InfoProblemColumn != null)
        {
            // The problem column is shown only while at least one row has a lookup error, even
            // when the notice itself is hidden.
            InfoProblemColumn.Visibility = failures > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_results.Count == 0 || (pending == 0 && failures == 0))
        {
            CisInfoNotice.Visibility = Visibility.Collapsed;
            return;
        }

        CisInfoNotice.Visibility = Visibility.Visible;
        CisInfoNoticeButton.IsEnabled = _orgClient != null && _results.Count > 0;

        if (pending > 0)
        {
            CisInfoNotice.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(255, 244, 214));
            CisInfoNoticeTitle.Text = $"Не проверены {pending:N0}.";
            CisInfoNoticeText.Text = "Нажмите «Проверить коды» или «Обновить» — в таблице появятся статус КИ, RRO, эмиссия и сертификаты.";
        }
        else
        {
            CisInfoNotice.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(255, 232, 228));
            CisInfoNoticeTitle.Text = $"Ошибок проверки: {failures:N0}";
            CisInfoNoticeText.Text = "Наведите на ячейку или строку, чтобы увидеть причину. Проверьте выбранный режим ГИС МТ в шапке.";
        }
    }
}
