/*
 * Manages the wizard's list of marking codes. Codes enter the shared _codeRows collection from
 * dropped spreadsheet files, the clipboard, a pool picker or a selection dialog, and leave it
 * through clearing or removal of selected rows. The check button sends the normalised codes to the
 * API in one batch, writes each answer back onto its grid row and collects every problem it finds,
 * so HasError drives the errors-only filter. A successful check stores PrepareKey() in
 * _preparedKey, and also in _checkedSetsKey when a set can be assembled; the set workflow runs
 * only while the current key still equals the checked one. Long operations run inside SetBusy,
 * whose _busy flag makes other handlers return early.
 */
using System.IO;
using System.Windows;
using System.Windows.Data;

namespace ChestnyZnakCli;

public partial class DocumentWizardWindow
{
    private async void CodesFile_Drop(object sender, System.Windows.DragEventArgs e)
    {
        // Drops are ignored while another operation holds the busy flag, so two loads cannot
        // overlap.
        if (_busy) return;
        // A drop that carries no file list fails this pattern and is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        // The extension match ignores case, so an upper-case extension passes as well as a
        // lower-case one; files with any other extension are left out without a message, and the
        // user is told only when none remain.
        var files = paths.Where(path => new[] { CodeUi.FirstCodeExtension, CodeUi.SecondCodeExtension, CodeUi.ThirdCodeExtension }
            .Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)).ToArray();
        if (files.Length == 0)
        {
            MessageBox.Show(DialogOwner, CodeUi.NoCodeFilesText, CodeUi.NoCodeFilesTitle,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await LoadCodeFilesAsync(files);
    }

    private async Task LoadCodeFilesAsync(string[] paths)
    {
        try
        {
            SetBusy(true, CodeUi.ReadingExcelText);
            // Every file is read on a thread-pool thread and flattened into one list in path
            // order. A single failing file aborts the whole load and leaves the grid unchanged,
            // because _codeRows is cleared only after reading succeeds.
            var loaded = await Task.Run(() => paths.SelectMany(path =>
                ExcelHelper.ReadMarkingCodesPreservingContent(path))
                .ToList());
            LoadedFileNameText.Text = CodeUi.LoadedFilesPrefix +
                string.Join(CodeUi.LoadedFileSeparator, paths.Select(Path.GetFileName));
            LoadedFileNameText.ToolTip = string.Join(Environment.NewLine, paths);
            // A file load replaces the current list, while paste and pool picks append to it.
            _codeRows.Clear();
            AddCodes(loaded);
            // The count comes from ReadCodes() after AddCodes, not from loaded.Count, so it shows
            // the rows the grid actually holds.
            StatusText.Text = $"{CodeUi.LoadedCodesPrefix}{ReadCodes().Count}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), CodeUi.ExcelReadErrorTitle,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The busy state is released even when reading throws.
            SetBusy(false);
        }
    }

    private void ClearCodesButton_Click(object sender, RoutedEventArgs e)
    {
        _codeRows.Clear();
        StatusText.Text = CodeUi.EmptyText;
        LoadedFileNameText.Text = CodeUi.EmptyText;
        LoadedFileNameText.ToolTip = null;
        // For ReceiptEntrance and ReceiptFacility the document number is cleared along with the
        // codes, and for ReceiptEntrance the date is cleared as well.
        if (OperationCombo.SelectedItem is OperationItem { Code: ReceiptEntrance or ReceiptFacility })
        {
            DocumentNumberTextBox.Clear();
            if (Selected.Code == ReceiptEntrance) DocumentDatePicker.SelectedDate = null;
        }
    }

    private void ErrorsOnlyCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // The handler can fire before the grid has an items source, and there is nothing to filter
        // then.
        if (CodesGrid?.ItemsSource is null) return;
        // WPF interleaves cell commits between filter passes; flush it first.
        CommitCodeEdits();
        var view = CollectionViewSource.GetDefaultView(CodesGrid.ItemsSource);
        // A null filter shows every row; the predicate keeps only rows for which IsRowError
        // returns true.
        view.Filter = ErrorsOnlyCheckBox.IsChecked == true
            ? item => item is WizardCodeRow row && IsRowError(row)
            : null;
        // Refresh applies the filter again to every row.
        view.Refresh();
        UpdateCodesEmptyState();
    }

    private void CodesGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // WPF designer XAML build can reference a partially initialised window.
        if (RemoveSelectedCodesButton is not null)
            RemoveSelectedCodesButton.IsEnabled = !_busy && !_submitted && SelectedCodeRows().Any();
    }

    /// <summary>
    /// A different owner blocks only the listed operations, and only when the API returned a
    /// non-blank owner INN. For example, with operation WriteOffSale, owner "A" and participant
    /// "B", the result is true if InnsEqual treats the two as different; with a blank owner it is
    /// always false.
    /// </summary>
    private static bool IsForeignOwnerBlocking(string operation, string ownerInn, string participantInn) =>
        operation is ReceiptFacility or ReceiptEntrance or WriteOffSet or IntroductionFacility or WriteOffSale
                  or ExportEaeu or ReceiptEaeu or ExportNonEaeu
        && !string.IsNullOrWhiteSpace(ownerInn)
        && !InputValidation.InnsEqual(ownerInn, participantInn);

    private async void CheckCodesButton_Click(object sender, RoutedEventArgs e)
    {
        // DataGrid commits cell edits lazily on lost focus; without this the newest
        // edited values could be missed by the spot check.
        CommitCodeEdits();
        var rows = ReadCodeRows();
        // The set key is reset first, so an early return or a failed check leaves set assembly
        // unavailable until a check succeeds.
        _checkedSetsKey = CodeUi.EmptyText;
        // The key is taken before the API call and stored only at the end, so the prepared state
        // matches the inputs as they were when the check started.
        var checkedKey = PrepareKey();
        if (rows.Count == 0)
        {
            MessageBox.Show(DialogOwner, CodeUi.NoCodesText, CodeUi.CheckCodesTitle);
            return;
        }
        try
        {
            SetBusy(true, $"{CodeUi.CheckingPrefix}{rows.Count}{CodeUi.CheckingApiSuffix}");
            // Scanner/UPD input can be GS1 DataMatrix, while TrueAPI cis_info
            // expects a plain code; the grid keeps the original scanned value.
            var lookup = rows.Select(row => MarkingCodeStructure.ForTrueApi(row.Code, _productGroup)).Distinct(StringComparer.Ordinal).ToList();
            // Progress<int> is created on the UI thread and posts its callbacks back to that
            // thread, which lets the callback write to StatusText.
            var apiProgress = new Progress<int>(done => StatusText.Text =
                $"{CodeUi.ProcessedPrefix}{done}{CodeUi.OutOfSeparator}{lookup.Count}{CodeUi.CheckingApiSuffix}");
            var items = await _client.GetCisInfoBatchAsync(lookup, _productGroup, apiProgress, default, null, true);
            // Answers without CisInfo are dropped. The rest are keyed by the normalised
            // RequestedCis, falling back to Cis and then to an empty string, and when two answers
            // share a key the first one is kept.
            var infoByCode = items
                .Where(entry => entry.CisInfo is not null)
                .GroupBy(entry => MarkingCodeStructure.ForTrueApi(entry.CisInfo!.RequestedCis ?? entry.CisInfo.Cis ?? "", _productGroup), StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            FillSetStructure(items);
            var found = 0;
            var introduced = 0;
            var foreignGroups = new List<string>();
            foreach (var row in rows)
            {
                row.HasError = false;
                row.IsSetCode = false;
                row.CanAssembleSet = false;
                var normalizedCode = MarkingCodeStructure.ForTrueApi(row.Code, _productGroup);
                // Rows holding the same code share one dictionary entry. When the code is missing,
                // TryGetValue leaves entry null.
                infoByCode.TryGetValue(normalizedCode, out var entry);
                var info = entry?.CisInfo;
                // A row without info is marked as an error, its API fields are blanked, and every
                // later check is skipped for it.
                if (info is null)
                {
                    row.CurEmission = row.ApiPackageType = row.ApiEmissionType = CodeUi.EmptyValue;
                    row.Status = CodeUi.ApiMissing;
                    // Forward the API's own error instead of the generic "code not found".
                    row.Result = entry?.ErrorMessage ?? CodeUi.NotFoundResult;
                    row.HasError = true;
                    continue;
                }
                // found counts grid rows, not distinct codes, so duplicates are counted each time
                // they appear.
                found++;
                // When the API gives a blank GTIN, it is taken from the scanned code itself.
                row.Gtin = string.IsNullOrWhiteSpace(info.Gtin) ? ExtractGtin(row.Code) : info.Gtin;
                row.ProductName = info.ProductName ?? row.ProductName;
                row.ApiStatus = info.Status ?? CodeUi.EmptyValue;
                // ReceiptFacility takes its package kind from EaeuExport.PackageKind; every other
                // operation uses PackageType and then GeneralPackageType.
                row.ApiPackageType = Selected.Code == ReceiptFacility
                    ? EaeuExport.PackageKind(info)
                    : info.PackageType ?? info.GeneralPackageType ?? CodeUi.EmptyValue;
                // The row counts as a set if either package field equals "SET", compared without
                // regard to case.
                row.IsSetCode = string.Equals(info.GeneralPackageType, "SET", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(info.PackageType, "SET", StringComparison.OrdinalIgnoreCase);
                row.ApiEmissionType = info.EmissionType ?? CodeUi.EmptyValue;
                row.ApiParent = info.Parent ?? CodeUi.EmptyValue;
                row.CurProduction = DateFormat.ToRuDate(info.ProducedDate);
                row.CurExpiration = DateFormat.ToRuDate(info.ExpirationDate);
                row.CurVsd = info.PrVetDocument ?? CodeUi.EmptyValue;
                row.CurTnved = info.TnVedEaes ?? CodeUi.EmptyValue;
                // The "0.###" format keeps up to three decimals. For example, 250 gives "250",
                // 250.5 gives "250.5" and 12.34567 gives "12.346". The decimal separator comes
                // from the current culture.
                row.CurWeight = info.ProductWeightGr?.ToString("0.###")
                    ?? CodeUi.EmptyValue;
                row.CurEmission = ApiDictionaries.Format(ApiDictionaries.EmissionTypes, row.ApiEmissionType);
                row.CurPermit = info.CertDocSummary;
                var introducedCode = string.Equals(info.Status, "INTRODUCED", StringComparison.OrdinalIgnoreCase);
                if (introducedCode) introduced++;
                // Status text is chosen in this order: already introduced, then missing status,
                // then the translated API status.
                row.Status = introducedCode ? CodeUi.AlreadyIntroducedStatus
                    : string.IsNullOrWhiteSpace(info.Status) ? CodeUi.StatusMissing
                    : CisStatuses.ToRu(info.Status);
                // A group counts as foreign only when the API group is non-blank and differs from
                // the wizard's group. It is added once per row, so the later warning counts rows
                // but lists distinct group names.
                var foreignGroup = !string.IsNullOrWhiteSpace(info.ProductGroup)
                    && !string.Equals(info.ProductGroup, _productGroup, StringComparison.OrdinalIgnoreCase);
                if (foreignGroup) foreignGroups.Add(ProductGroups.ToRu(info.ProductGroup!.ToLowerInvariant()));
                var foreignOwnerBlocking = IsForeignOwnerBlocking(Selected.Code, info.OwnerInn, _participantInn);
                // Collect every problem, so one detailed result shows them all at once.
                var problems = new List<string>();
                // An owner mismatch overrides the status text chosen above.
                if (foreignOwnerBlocking)
                {
                    row.Status = CodeUi.ForeignPackageStatus;
                    problems.Add(CodeUi.OwnerPrefix + info.OwnerInn + CodeUi.OwnerMiddle + _participantInn);
                }
                // For ReceiptEaeu the emission type must be EmissionMarkedGoodsCreation for Beer
                // and Nabeer and EmissionProduction for every other group, and the package must be
                // a unit or a bundle. Failing either condition adds the same single problem.
                if (Selected.Code == ReceiptEaeu
                    && (row.ApiEmissionType != (_productGroup == ProductGroup.Beer || _productGroup == ProductGroup.Nabeer
                            ? ApiDictionaries.EmissionMarkedGoodsCreation
                            : ApiDictionaries.EmissionProduction)
                        || (row.ApiPackageType != ApiDictionaries.PackageUnit && row.ApiPackageType != ApiDictionaries.PackageBundle)))
                {
                    problems.Add(CodeUi.EaeuReceiptEmissionProblem);
                }
                if (foreignGroup)
                    problems.Add(CodeUi.ForeignGroupProblemPrefix + ProductGroups.ToRu(info.ProductGroup!.ToLowerInvariant()) + CodeUi.ForeignGroupProblemSuffix);
                if (introducedCode && IsIntroductionOperation(Selected.Code))
                    problems.Add(CodeUi.AlreadyIntroducedProblem);
                // The entry is non-null here because info came from it. An API error message that
                // arrives together with valid info is still listed.
                if (!string.IsNullOrWhiteSpace(entry!.ErrorMessage))
                    problems.Add(entry.ErrorMessage);
                // WriteOffSale accepts only the introduced, applied, emitted and not-yet-emitted
                // statuses.
                if (Selected.Code == WriteOffSale && row.ApiStatus is not (ApiDictionaries.StatusIntroduced or ApiDictionaries.StatusApplied or ApiDictionaries.StatusEmitted or ApiDictionaries.StatusNotYetEmitted))
                {
                    problems.Add(CodeUi.WriteOffSaleStatusProblem);
                }
                // Any extended status other than RetiredSale or Accountable is a problem. The
                // exceptions are Refused under WriteOffSale, and ProductionOrderProcessing for
                // Water once _setParts has been loaded.
                if (!string.IsNullOrWhiteSpace(info.StatusEx) && info.StatusEx is not (StatusExtension.RetiredSale or StatusExtension.Accountable))
                {
                    if (!(Selected.Code == WriteOffSale && info.StatusEx == StatusExtension.Refused)
                        && !(_setParts is not null && _productGroup == ProductGroup.Water
                        && info.StatusEx == StatusExtension.ProductionOrderProcessing))
                        problems.Add(ApiDictionaries.Format(ApiDictionaries.StatusExtensions, info.StatusEx));
                }
                // Both verdicts are added to problems, so a set row that is ready for assembly
                // also ends with HasError true and appears under the errors-only filter.
                if (OffersSetWorkflow && row.IsSetCode && !introducedCode)
                {
                    // Assembly needs no earlier problems, the same product group, one of three
                    // statuses, no parent, and either a blank owner or one equal to the
                    // participant.
                    row.CanAssembleSet = problems.Count == 0 && info.ProductGroup == _productGroup
                        && info.Status is ApiDictionaries.StatusEmitted or ApiDictionaries.StatusNotYetEmitted or ApiDictionaries.StatusAppliedPaid
                        && string.IsNullOrWhiteSpace(info.Parent)
                        && (string.IsNullOrWhiteSpace(info.OwnerInn) || InputValidation.InnsEqual(info.OwnerInn, _participantInn));
                    problems.Add(row.CanAssembleSet ? CodeUi.SetAssemblyReady : CodeUi.SetAssemblyUnavailable);
                }
                if (Selected.Code == ReceiptFacility)
                {
                    var emissionProblem = FtsEmissionProblem(row);
                    if (emissionProblem is not null) problems.Add(emissionProblem);
                }
                // The result shows the prefix followed by every problem joined with the separator,
                // or the OK text when the list is empty.
                row.HasError = problems.Count > 0;
                row.Result = row.HasError ? CodeUi.ProblemPrefix + string.Join(CodeUi.ProblemSeparator, problems) : CodeUi.OkResult;
            }
            // AggregationLoad runs an extra preparation step on the raw API answers.
            if (Selected.Code == AggregationLoad) await PrepareEaeuCodesAsync(items);
            UpdateCorrectionTnvedAvailability(rows);
            // Refresh redraws the grid with the values just written to the rows.
            CodesGrid.Items.Refresh();
            _foreignGroupCodes = foreignGroups.Count;
            if (foreignGroups.Count > 0)
                MessageBox.Show(DialogOwner,
                    CodeUi.ForeignGroupsPrefix + $"{foreignGroups.Count.ToString(CodeUi.CountFormat)}{CodeUi.ForeignGroupsMiddle}" +
                    string.Join(CodeUi.ProductGroupSeparator, foreignGroups.Distinct()) +
                    CodeUi.ForeignGroupsSuffix +
                    CodeUi.ForeignGroupsCurrent + ProductGroups.ToRu(_productGroup) + CodeUi.ForeignGroupsEnd,
                    CodeUi.ForeignGroupsTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            // Worked example: 10 rows, 8 found and 3 of them introduced give 3 introduced, 5 other
            // found and 2 missing.
            var checkedText = $"{CodeUi.CheckedPrefix}{rows.Count}{CodeUi.CheckedMiddle}{introduced}{CodeUi.CheckedMiddle2}{found - introduced}{CodeUi.CheckedMiddle3}{rows.Count - found}{CodeUi.CheckedSuffix}";
            StatusText.Text = checkedText;
            if (UsesPermitDocuments(Selected.Code))
            {
                SetBusy(false);
                await LoadCatalogDataAsync();
                // The check summary goes in front of the status text left by LoadCatalogDataAsync.
                StatusText.Text = checkedText + CodeUi.CheckedPermitsPrefix + StatusText.Text;
            }
            await LoadSetStructureAsync();
            // _preparedKey is set only after every step has finished; the catch block clears it
            // again.
            _preparedKey = checkedKey;
            if (OffersSetWorkflow && rows.Any(row => row.CanAssembleSet)) _checkedSetsKey = checkedKey;
            UpdateCodesEmptyState();
        }
        catch (Exception ex)
        {
            _preparedKey = CodeUi.EmptyText;
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), CodeUi.CheckCodesTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetBusy(false);
            UpdateCodesEmptyState();
        }
    }

    /// <summary>
    /// The set workflow is offered only for introduction operations in groups that can form sets
    /// and do not require manual utilisation.
    /// </summary>
    private bool OffersSetWorkflow => IsIntroductionOperation(Selected.Code) && ProductGroupRules.CanFormSets(_productGroup)
        && !ProductGroupRules.RequiresManualUtilisation(_productGroup);

    private void CheckedSetsButton_Click(object sender, RoutedEventArgs e)
    {
        // The key comparison means that any change to the inputs after the check blocks the
        // workflow until the codes are checked again.
        if (_busy || _submitted || !OffersSetWorkflow || _checkedSetsKey != PrepareKey()) return;
        try
        {
            if (_catalogClient is null) throw new InvalidOperationException(CodeUi.CatalogMissingText);
            var rows = ReadCodeRows().Where(row => row.CanAssembleSet).ToList();
            if (rows.Count == 0) return;
            // The release method is resolved from the rows' emission types, and only the four
            // listed methods are accepted.
            var method = SuzFollowUp.ResolveMethod(null, rows.Select(row => row.ApiEmissionType));
            if (method is not (ReleaseMethodType.SelfMade or ApiDictionaries.EmissionOwnAccount or ApiDictionaries.EmissionToOrder or ApiDictionaries.EmissionMarkedGoodsCreation))
                throw new InvalidOperationException(CodeUi.SetAssemblyMethodError);
            // The set client factory looks up the main window only when it is called. After the
            // modal dialog closes, both keys are cleared, so the codes must be checked again.
            CheckedSetWorkflow.Create(DialogOwner, _client, _catalogClient,
                () => (System.Windows.Application.Current.MainWindow as MainWindow
                    ?? throw new InvalidOperationException(CodeUi.MainWindowMissingText)).CreateSetSuzClient(_participantInn, _client), _thumbprint,
                _participantInn, _productGroup, method, rows.Select(row => row.Code), ReadCodes(),
                CodeUi.CheckedSetsTitle).ShowDialog();
            _preparedKey = _checkedSetsKey = CodeUi.EmptyText;
            StatusText.Text = CodeUi.CheckedSetsReady;
            UpdateCodesEmptyState();
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), CodeUi.CheckedSetsErrorTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void RemoveSelectedCodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _submitted) return;
        var selected = SelectedCodeRows().ToList();
        // The selection is copied to a list before RemoveRange changes the collection.
        _codeRows.RemoveRange(selected);
        // A removal summary is shown only for AggregationLoad.
        if (Selected?.Code == AggregationLoad && selected.Count > 0)
            StatusText.Text = $"{CodeUi.RemovedRowsLead}{selected.Count.ToString(CodeUi.CountFormat)}{CodeUi.RemovedRowsMiddle}{_codeRows.Count.ToString(CodeUi.CountFormat)}{CodeUi.RemovedRowsSuffix}";
    }

    private void CodesGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Delete removes rows only while no cell is being edited, so inside an edited cell it
        // still deletes text.
        if (Selected?.Code == AggregationLoad && e.Key == System.Windows.Input.Key.Delete
            && FindParentCell(System.Windows.Input.Keyboard.FocusedElement as DependencyObject)?.IsEditing != true)
        {
            RemoveSelectedCodesButton_Click(sender, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        // Every other key goes on to the paste-shortcut check.
        Window_PreviewKeyDown(sender, e);
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (!ClipboardCodes.IsListPaste(e)) return;
        // Marking the event handled keeps the grid from running its own paste on the same
        // keystroke.
        e.Handled = true;
        PasteCodesButton_Click(sender, new RoutedEventArgs());
    }

    private void PasteCodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            var text = ClipboardCodes.GetText();
            if (string.IsNullOrWhiteSpace(text))
            {
                MessageBox.Show(DialogOwner, CodeUi.EmptyClipboardText, CodeUi.PasteCodesTitle,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // While _submitted is set, the baseline is zero, so added equals the whole list count
            // after the paste.
            var before = _submitted ? 0 : ReadCodes().Count;
            // Carriage returns are removed, the text is split on line feeds, and each line keeps
            // only its first tab column. For example, "A\tx\r\nB" yields "A" and "B".
            AddCodes(text.Replace("\r", CodeUi.Empty).Split('\n').Select(line => line.Split('\t')[0]));
            var added = ReadCodes().Count - before;
            LoadedFileNameText.Text = CodeUi.PastedFromClipboard;
            LoadedFileNameText.ToolTip = null;
            StatusText.Text = $"{CodeUi.PastedAddedPrefix}{added.ToString(CodeUi.CountFormat)}{CodeUi.PastedAddedMiddle}{ReadCodes().Count.ToString(CodeUi.CountFormat)}{CodeUi.CheckedSuffix}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), CodeUi.PasteCodesTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void PoolCodesButton_Click(object sender, RoutedEventArgs e)
    {
        // WriteOffSet shows set orders from the main window instead of opening the pool picker.
        if (Selected.Code == WriteOffSet && Application.Current.MainWindow is MainWindow main)
        {
            try { await main.ShowSetOrdersAsync(DialogOwner); }
            catch (Exception ex)
            {
                MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), CodeUi.SetLoadErrorTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return;
        }
        var picked = PoolCodePicker.PickOrders(DialogOwner, _productGroup);
        // A null result means the picker was cancelled, and nothing changes.
        if (picked is null) return;
        var before = _submitted ? 0 : ReadCodes().Count;
        AddCodes(picked);
        LoadedFileNameText.Text = CodeUi.PicksLoadedText;
        LoadedFileNameText.ToolTip = null;
        StatusText.Text = $"{CodeUi.PickedAddedPrefix}{(ReadCodes().Count - before).ToString(CodeUi.CountFormat)}{CodeUi.PastedAddedMiddle}{ReadCodes().Count.ToString(CodeUi.CountFormat)}";
    }

    private void SelectCodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_availableCodes.Count == 0)
        {
            MessageBox.Show(DialogOwner, CodeUi.NoAvailableCodesText, CodeUi.SelectCodesTitle);
            return;
        }
        // The dialog receives the current codes, and on OK its selection replaces the whole list.
        var dialog = new SelectCodesWindow(_availableCodes, ReadCodes()) { Owner = DialogOwner };
        if (dialog.ShowDialog() == true)
        {
            _codeRows.Clear();
            AddCodes(dialog.SelectedCodes);
            StatusText.Text = $"{CodeUi.SelectedPrefix}{dialog.SelectedCodes.Count}";
        }
    }
}
