/*
 * Event handlers for the main window's marking-code tab. They add GTINs picked in a catalog dialog
 * to the search box, run a filtered code search, fetch details for selected or visible rows in a
 * batch, open one code's history and fix the grid selection on right-click. The async handlers
 * copy _orgClient and _connectionVersion before awaiting. Afterwards they compare the version, so
 * a reconnect during a request leaves the window untouched. Each request runs inside
 * BeginOperation/EndOperation and passes that operation's token to the client. A search refills
 * _results, and the detail fetch then updates those same CisResult rows in place.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClosedXML.Excel;

namespace ChestnyZnakCli;

public partial class MainWindow
{
    /// <summary>
    /// Needs both an authenticated organisation and a selected product group. The catalog session
    /// is built from them and the trimmed INN shown in the window.
    /// </summary>
    private void OpenCatalogDirectoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_orgAuth is null || ProductGroupCombo.SelectedItem is not ProductGroupItem pg)
        {
            MessageBox.Show(this, global::j.daltedor.vli(), global::j.daltedor.vnq());
            return;
        }
        string inn = ConnectedInnText.Text.Trim();
        var session = SuzCatalogSession.For(_orgAuth, inn, pg.Code);
        var dialog = new SuzCatalogPickerWindow(CreateNationalCatalogClient(), session, pg.Code, true) { Owner = this };
        // Cancelling the dialog or picking nothing leaves the GTIN box unchanged.
        if (dialog.ShowDialog() != true || dialog.SelectedCatalogProducts.Count == 0)
            return;
        // Selected products are keyed by normalized GTIN, and rows that normalize to empty are
        // dropped. When two picks normalize to the same GTIN, First keeps the earlier row, whose
        // name and size feed the status text below.
        var selected = dialog.SelectedCatalogProducts
            .Select(x => new { Row = x, Gtin = LabelCatalogData.NormalizeGtin(x.Gtin) })
            .Where(x => x.Gtin.Length > 0)
            .GroupBy(x => x.Gtin, StringComparer.Ordinal)
            .Select(x => x.First())
            .ToList();
        if (selected.Count == 0)
            return;
        // Existing lines are normalized again before the merge, so lines that normalize to empty
        // disappear when the box is rewritten. Example: box "A\nB" plus selected B and C gives
        // "A\nB\nC", because Distinct keeps first-occurrence order.
        var existing = GtinsTextBox.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(LabelCatalogData.NormalizeGtin)
            .Where(x => x.Length > 0)
            .ToList();
        GtinsTextBox.Text = string.Join(Environment.NewLine, existing.Concat(selected.Select(x => x.Gtin)).Distinct(StringComparer.Ordinal));
        // One new product shows its name, plus its size when one is set. Several show only the
        // count.
        SearchStatusText.Text = selected.Count == 1
            ? global::j.daltedor.vnt() + selected[0].Row.GoodName +
              (string.IsNullOrWhiteSpace(selected[0].Row.Size)
                  ? global::j.daltedor.vnv()
                  : global::j.daltedor.vnu() + selected[0].Row.Size + global::j.daltedor.vnv())
            : global::j.daltedor.vnr() + selected.Count + global::j.daltedor.vns();
    }

    /// <summary>
    /// All input is checked before any network call. One unreadable code line aborts the whole
    /// search; it is not skipped.
    /// </summary>
    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        if (_orgClient is null || ProductGroupCombo.SelectedItem is not ProductGroupItem pgItem)
        {
            MessageBox.Show(this, global::j.daltedor.abiz(), global::j.daltedor.rkr());
            return;
        }
        // The client and connection version are captured now because both fields can change while
        // the request is awaited.
        var client = _orgClient;
        int operationConnectionVersion = _connectionVersion;
        var productGroup = pgItem.Code;

        // TrimEntries also strips the '\r' left by Windows line endings after splitting on '\n'.
        var cises = GtinsTextBox.Text
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => s.Length > 0).ToList();

        // The 100,000 limit counts raw non-empty lines, before normalization and de-duplication.
        if (cises.Count > 100_000)
        {
            MessageBox.Show(this, global::j.daltedor.abja(),
                global::j.daltedor.abjb());
            return;
        }

        var validCises = new List<string>();
        int invalidCodeCount = 0;
        foreach (var cis in cises)
        {
            if (InputValidation.TryNormalizeGtin(cis, out var gtin))
                validCises.Add(gtin);
            else
                invalidCodeCount++;
        }
        // De-duplication runs after normalization, so differently written forms of one GTIN are
        // sent once.
        validCises = validCises.Distinct(StringComparer.Ordinal).ToList();

        if (invalidCodeCount > 0)
        {
            MessageBox.Show(this,
                global::j.daltedor.abjc() + invalidCodeCount + global::j.daltedor.abjd(),
                global::j.daltedor.abje());
            return;
        }

        string? status = (StatusCombo.SelectedItem as StatusItem)?.Code;
        string? emissionType = (EmissionTypeCombo.SelectedItem as EmissionTypeItem)?.Code;
        // When the date-field combo has no selection, a default field code is used.
        string dateField = (DateFieldCombo.SelectedItem as DateFieldItem)?.Code ?? global::j.daltedor.rwa();
        // The start date is widened to the start of its day and the end date to the end of its
        // day. Picking the same date in both boxes therefore covers that whole day.
        string? dateFrom = DateFromPicker.SelectedDate is { } fromDate ? DateFormat.ToApiStartOfDay(fromDate) : null;
        string? dateTo = DateToPicker.SelectedDate is { } toDate ? DateFormat.ToApiEndOfDay(toDate) : null;

        // A lifted comparison with a null side is false, so a range with only one date set passes
        // this check.
        if (DateFromPicker.SelectedDate > DateToPicker.SelectedDate)
        {
            MessageBox.Show(this, global::j.daltedor.abgd(), global::j.daltedor.abge());
            return;
        }
        // A blank party number means no filter. Any other value is trimmed first, then limited to
        // 100 characters.
        string? partyNumber = string.IsNullOrWhiteSpace(PartyNumberTextBox.Text)
            ? null
            : PartyNumberTextBox.Text.Trim();
        if (partyNumber?.Length > 100)
        {
            MessageBox.Show(this, global::j.daltedor.abjf(),
                global::j.daltedor.abje());
            return;
        }

        // With no filter at all, the search goes ahead only on an explicit Yes.
        bool hasFilters = validCises.Count > 0 || dateFrom != null || dateTo != null ||
                          status != null || emissionType != null || partyNumber != null;
        if (!hasFilters && MessageBox.Show(this, global::j.daltedor.abjg(), global::j.daltedor.abjh(),
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // The UI is reset and old results are cleared before the await. The grid is therefore
        // empty even if the search later fails.
        SearchButton.IsEnabled = false;
        SearchStatusText.Text = global::j.daltedor.abji();
        StatusBarText.Text = global::j.daltedor.abjj();
        _results.Clear();
        CisInfoButton.IsEnabled = false;
        CatalogInfoButton.IsEnabled = false;
        ExportExcelButton.IsEnabled = false;
        var operation = BeginOperation();
        try
        {
            // The Progress is created on the UI thread, so its callback runs there and may set
            // control text directly.
            var progress = new Progress<int>(count => SearchStatusText.Text = global::j.daltedor.vrs() + count + global::j.daltedor.sfk());
            // Single combo choices are wrapped in one-item lists, and null means no filter. An
            // empty GTIN list is also sent as null.
            var agentTypes = emissionType == null ? null : new List<string> { emissionType };
            var statuses = status == null ? null : new List<string> { status };

            var results = await client.GetAllCisesAsync(
                new List<string> { productGroup }, dateField, dateFrom, dateTo,
                statuses, agentTypes,
                validCises.Count > 0 ? validCises : null,
                partyNumber,
                pageLimit: 1000, progress: progress, cancellationToken: operation.Token);
            // A reconnect during the search drops its results. The finally block then only ends
            // the operation and leaves the new connection's buttons alone.
            if (operationConnectionVersion != _connectionVersion) return;
            operation.Token.ThrowIfCancellationRequested();

            // The search covered a single product group, so every row is stamped with it. The row
            // is also marked as having final info, with nothing loading and no error.
            foreach (var all in results)
            {
                all.RegistryGroup = all.StructureProductGroup = productGroup;
                all.InfoRequested = true;
                all.InfoLoading = false;
                all.InfoError = null;
            }
            _results.AddRange(results);
            RefreshCodesTableFilter();
            UpdateCisInfoNotice();
            // The detail, catalog, export and transfer-document buttons are enabled only when at
            // least one code came back.
            SearchStatusText.Text = global::j.daltedor.abjk() + results.Count;
            CisInfoButton.IsEnabled = results.Count > 0;
            CatalogInfoButton.IsEnabled = results.Count > 0;
            ExportExcelButton.IsEnabled = results.Count > 0;
            FindTransferDocumentsButton.IsEnabled = results.Count > 0;
        }
        catch (OperationCanceledException)
        {
            // The cancellation message is shown only if the connection is still the one that
            // started the search.
            if (operationConnectionVersion == _connectionVersion)
                SearchStatusText.Text = global::j.daltedor.aaen();
        }
        catch (Exception ex)
        {
            SearchStatusText.Text = global::j.daltedor.ple();
            MessageBox.Show(this, AppErrorLog.ForUser(ex), global::j.daltedor.abjl(), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (operationConnectionVersion == _connectionVersion)
            {
                SearchButton.IsEnabled = true;
                StatusBarText.Text = global::j.daltedor.rij();
            }
            EndOperation(operation);
        }
    }

    /// <summary>
    /// When sender is a MenuItem, such as the refresh-selected menu item forwarding its own sender,
    /// only selected rows are targeted; otherwise every row visible through the current filter is.
    /// </summary>
    private async void CisInfoButton_Click(object sender, RoutedEventArgs e)
    {
        if (_orgClient is null) return;
        var client = _orgClient;
        int operationConnectionVersion = _connectionVersion;
        var targets = sender is MenuItem
            ? ResultsGrid.SelectedItems.Cast<CisResult>().ToList()
            : GetVisibleCodeRows().ToList();
        // This runs on every target before IdentificationCode is read to build the request list.
        foreach (var row in targets)
            ApplyCodeStructure(row, true);
        var cisList = targets.Select(r => r.IdentificationCode)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // With no usable code, the method returns before any row state changes or an operation is
        // started.
        if (cisList.Count == 0) return;
        foreach (var row in targets)
        {
            row.InfoRequested = true;
            row.InfoLoading = true;
            row.InfoError = null;
        }
        ResultsGrid.Items.Refresh();
        CisInfoButton.IsEnabled = false;
        CisInfoNotice.Visibility = Visibility.Visible;
        CisInfoNoticeTitle.Text = global::j.daltedor.abbw() + cisList.Count.ToString(global::j.daltedor.pom());
        CisInfoNoticeText.Text = global::j.daltedor.abbx();
        CisInfoProgressBar.Visibility = Visibility.Visible;
        SetCisProgress(0, true);
        CisInfoNoticeButton.IsEnabled = false;
        SearchStatusText.Text = global::j.daltedor.abby() + cisList.Count + global::j.daltedor.abbz();
        StatusBarText.Text = global::j.daltedor.abca();
        var operation = BeginOperation();

        try
        {
            // Rows are grouped by IdentificationCode, so several rows sharing a code are all
            // updated from one returned entry.
            var rowsByCis = targets.GroupBy(r => r.IdentificationCode, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
            // updated counts rows, not codes. processedKeys records codes that got any entry, and
            // failures keeps at most 500 lines for the report.
            int updated = 0;
            var failures = new List<string>();
            var processedKeys = new HashSet<string>(StringComparer.Ordinal);
            int received = 0;
            // Progress is ignored once cancelled or after a reconnect. The percent is count × 100
            // / total; for example, 250 of 1000 gives 25.
            var progress = new Progress<int>(count =>
            {
                if (operation.IsCancellationRequested || operationConnectionVersion != _connectionVersion) return;
                received = count;
                SearchStatusText.Text = $"{(global::j.daltedor.aazt())}{count.ToString(global::j.daltedor.pom())}{(global::j.daltedor.sfj())}{cisList.Count.ToString(global::j.daltedor.pom())}{(global::j.daltedor.pma())}{(count * 100.0 / cisList.Count).ToString(global::j.daltedor.aazu())}{(global::j.daltedor.aazv())}";
                CisInfoNoticeTitle.Text = $"{(global::j.daltedor.aabq())}{count.ToString(global::j.daltedor.pom())}{(global::j.daltedor.qqf())}{cisList.Count.ToString(global::j.daltedor.pom())}";
                SetCisProgress(count * 100.0 / cisList.Count, false);
            });
            // Each batch of entries is matched back to rows through the requested code, or the
            // returned code when that is missing. The lookup uses the first part of
            // MarkingCodeStructure.Split, and entries that match no target row are skipped.
            await client.GetCisInfoBatchAsync(cisList, null, progress, operation.Token, entries =>
            {
                if (operation.IsCancellationRequested || operationConnectionVersion != _connectionVersion) return;
                foreach (var entry in entries)
                {
                    string? identity = entry.CisInfo?.RequestedCis ?? entry.CisInfo?.Cis;
                    var baseCode = MarkingCodeStructure.Split(identity).Item1;
                    if (!rowsByCis.TryGetValue(baseCode, out var matches)) continue;
                    processedKeys.Add(baseCode);
                    foreach (var row in matches)
                    {
                        row.InfoLoading = false;
                        row.InfoRequested = true;
                        // A row counts as updated only when the entry has no error message and
                        // carries CisInfo. Otherwise it gets the entry's error, or a default text.
                        if (string.IsNullOrWhiteSpace(entry.ErrorMessage) && entry.CisInfo is { } c)
                        {
                            row.InfoError = null;
                            ApplyCisInfo(row, c);
                            updated++;
                        }
                        else
                        {
                            row.InfoError = entry.ErrorMessage ?? global::j.daltedor.aazw();
                            if (failures.Count < 500)
                                failures.Add(row.IdentificationCode + global::j.daltedor.plz() + row.InfoError);
                        }
                    }
                }
            }, false);
            // Codes that never appeared in any batch are marked finished with a not-received
            // error, so no row stays in the loading state.
            foreach (var pair in rowsByCis.Where(x => !processedKeys.Contains(x.Key)))
            {
                foreach (var row in pair.Value)
                {
                    row.InfoLoading = false;
                    row.InfoRequested = true;
                    row.InfoError = global::j.daltedor.abcb();
                    if (failures.Count < 500)
                        failures.Add(row.IdentificationCode + global::j.daltedor.plz() + row.InfoError);
                }
            }
            // Rows were already changed above; after a reconnect only the grid and status updates
            // are skipped.
            if (operationConnectionVersion != _connectionVersion) return;
            ResultsGrid.Items.Refresh();
            RefreshCodesTableFilter();
            // The certificate column is revealed once any target row has certificate documents.
            int certCount = targets.Count(r => !string.IsNullOrWhiteSpace(r.CertDocuments));
            if (certCount > 0 && CertDocumentsColumn is not null) CertDocumentsColumn.Visibility = Visibility.Visible;
            string certText = certCount > 0 ? global::j.daltedor.abcd() + certCount.ToString(global::j.daltedor.pom()) + global::j.daltedor.pmj() : global::j.daltedor.abcc();
            SearchStatusText.Text = global::j.daltedor.abce() + received.ToString(global::j.daltedor.pom()) + global::j.daltedor.abcf() + updated.ToString(global::j.daltedor.pom()) + global::j.daltedor.abcg() + failures.Count.ToString(global::j.daltedor.pom()) + global::j.daltedor.pmj() + certText;
            // Up to 500 per-row failures are listed in a preview window after the summary.
            if (failures.Count > 0)
                new GeneratedDocumentPreviewWindow(global::j.daltedor.abch(), string.Join(global::j.daltedor.rmc(), failures)) { Owner = this }.ShowDialog();
        }
        catch (OperationCanceledException)
        {
            if (operationConnectionVersion == _connectionVersion)
                SearchStatusText.Text = global::j.daltedor.aaen();
        }
        catch (Exception ex)
        {
            // On an unexpected error every target is marked finished. An error already set on a
            // row is kept, and the rest get the exception message.
            foreach (var row in targets)
            {
                row.InfoLoading = false;
                row.InfoRequested = true;
                row.InfoError ??= ex.Message;
            }
            ResultsGrid.Items.Refresh();
            // The messages of the exception and all its inner exceptions go into the dialog text.
            var chain = new List<string>();
            for (Exception? current = ex; current is not null; current = current.InnerException)
                chain.Add(current.Message);
            string diagnostics = string.Join(global::j.daltedor.rmc(), chain);
            SearchStatusText.Text = global::j.daltedor.abci() + ex.Message;
            MessageBox.Show(this, global::j.daltedor.abcj() + diagnostics, global::j.daltedor.abck(), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The buttons follow the whole result list, not just the targets of this run.
            if (operationConnectionVersion == _connectionVersion)
            {
                CisInfoButton.IsEnabled = _results.Count > 0;
                CisInfoNoticeButton.IsEnabled = _results.Count > 0;
                FinishCisProgress();
                UpdateCisInfoNotice();
                StatusBarText.Text = global::j.daltedor.rij();
            }
            EndOperation(operation);
        }
    }

    private void ConfigureCodeColumnsButton_Click(object sender, RoutedEventArgs e) =>
        ColumnChooser.Show(this, ResultsGrid, global::j.daltedor.vnw(),
            global::j.daltedor.rwu());

    /// <summary>
    /// Works only with a connected client and exactly one selected row whose code is not blank.
    /// </summary>
    private void ShowCisHistory_Click(object sender, RoutedEventArgs e)
    {
        if (_orgClient is null)
        {
            MessageBox.Show(this, global::j.daltedor.vnx(), global::j.daltedor.vny());
            return;
        }
        if (ResultsGrid.SelectedItems.Count != 1 || ResultsGrid.SelectedItem is not CisResult row || string.IsNullOrWhiteSpace(row.Cis))
        {
            MessageBox.Show(this, global::j.daltedor.vnz(), global::j.daltedor.vny());
            return;
        }
        // Parentheses around the application identifiers are removed first. The code is then
        // converted to the form the API expects, using the format group found for it and the row's
        // registry group.
        var cis = CodeTextNormalizer.StripAiParentheses(row.Cis);
        var requestCis = MarkingCodeStructure.ForTrueApi(cis, MarkingCodeStructure.LookupFormatGroup(cis, row.RegistryGroup));
        new CisHistoryWindow(_orgClient, requestCis, row.RegistryGroup,
            ConnectedInnText.Text.Trim())
        { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Forwards its MenuItem sender, so the shared handler works on the selected rows only.
    /// </summary>
    private void RefreshSelectedCisInfoMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (ResultsGrid.SelectedItems.Count == 0) return;
        CisInfoButton_Click(sender, e);
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element to its DataGridRow. An unselected row
    /// replaces the current selection so the context menu acts on it. Right-clicking inside an
    /// existing multi-selection keeps that selection.
    /// </summary>
    private void ResultsGrid_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        DependencyObject? item = e.OriginalSource as DependencyObject;
        while (item is not null && item is not DataGridRow)
            item = VisualTreeHelper.GetParent(item);
        if (item is DataGridRow row && !row.IsSelected)
        {
            ResultsGrid.SelectedItems.Clear();
            row.IsSelected = true;
        }
    }
}
