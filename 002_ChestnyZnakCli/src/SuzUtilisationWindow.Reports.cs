/*
 * Shows and polls the status of utilisation reports for the current batch, and decides which of
 * the window's buttons are enabled from that status. WatchPendingReports loops while the status
 * text is loaded and any report is non-final, calling ShowStatusAsync every five seconds unless
 * the window is busy. ShowStatusAsync shares one in-flight ReadReportStatusesAsync task, so
 * overlapping callers await the same request. That read queries non-final reports three at a time
 * and writes changed statuses back into _reports; if the active report id is unchanged,
 * UpdateCurrentReportStatus then redraws the list and derives the batch status through
 * BatchStatus. SetBusy, UpdateActionState and UpdateIntroductionButton recompute control state
 * from shared fields such as _busy, _reportStatus and _codeRows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ChestnyZnakCli;

public partial class SuzUtilisationWindow : Window
{
    /// <summary>
    /// Rebuilds the text from the current batch only, the entries from _currentBatchStart to the
    /// end; earlier entries stay in the list but are not drawn.
    /// </summary>
    private void ShowReports(List<(string ReportId, DateTime? Created, int Codes, string ReportStatus, string? ErrorReason)> reports)
    {
        ReportIdText.Inlines.Clear();
        for (var index = _currentBatchStart; index < reports.Count; index++)
        {
            var report = reports[index];
            // The break goes between entries, so the first entry has none before it.
            if (index > _currentBatchStart)
                ReportIdText.Inlines.Add(new LineBreak());

            // Numbers appear only when the batch holds more than one report: with
            // _currentBatchStart 2 and 5 reports, indexes 2, 3 and 4 are numbered 1, 2 and 3.
            var number = reports.Count - _currentBatchStart <= 1
                ? j.daltedor.ple()
                : $"{index - _currentBatchStart + 1}{j.daltedor.psv()}";
            // A missing creation time, or a code count of zero or less, swaps that part for the
            // ple() value.
            var created = !report.Created.HasValue
                ? j.daltedor.ple()
                : j.daltedor.yxo() + report.Created.Value.ToString(j.daltedor.scr());
            var codes = report.Codes <= 0
                ? j.daltedor.ple()
                : j.daltedor.yxp() + report.Codes.ToString(j.daltedor.pom());

            // Passes the raw status alongside the composed line.
            ProcessingStatusText.Append(ReportIdText, report.ReportStatus, string.Concat(
                number,
                j.daltedor.ymq(),
                report.ReportId,
                created,
                codes,
                j.daltedor.pqk(),
                FormatReportStatus(report.ReportStatus, report.ErrorReason)));
        }
    }

    /// <summary>
    /// With a report list, a non-final entry anywhere in it counts, including entries before the
    /// batch start; without one, it falls back to the single _reportId and _reportStatus pair and
    /// needs a non-empty id.
    /// </summary>
    private bool HasPendingReports => _reports.Count > 0
        ? _reports.Any(r => !IsFinalStatus(r.ReportStatus))
        : _reportId.Length > 0 && !IsFinalStatus(_reportStatus);

    private async void WatchPendingReports()
    {
        // The _watching flag keeps one loop running; further calls return at once.
        if (_watching || !StatusText.IsLoaded || !HasPendingReports)
            return;

        _watching = true;
        try
        {
            while (StatusText.IsLoaded && HasPendingReports)
            {
                // While busy the poll is skipped but the loop keeps waiting, so polling resumes
                // once busy clears.
                if (!_busy)
                {
                    try
                    {
                        await ShowStatusAsync();
                    }
                    catch (Exception ex)
                    {
                        // Errors are shown only while a report id is active; otherwise they are
                        // dropped and the next pass retries.
                        if (_reportId.Length != 0)
                            StatusText.Text = j.daltedor.acrv() + AppErrorLog.ForUser(ex);
                    }
                }

                // Waits only if work remains, so the loop ends without a final five-second pause.
                if (HasPendingReports)
                    await Task.Delay(TimeSpan.FromSeconds(5));
            }
        }
        finally
        {
            // Resets the flag so a later call can start a new loop, and refreshes buttons because
            // the pending state has changed.
            _watching = false;
            UpdateActionState();
        }
    }

    private async Task<string> ShowStatusAsync()
    {
        // If a read is already running, this call joins it instead of starting a second one.
        var request = _statusRequest ??= ReadReportStatusesAsync();
        try
        {
            return await request;
        }
        finally
        {
            // Clears the field only if it still holds the request this call started or joined,
            // leaving any different task stored there alone.
            if (_statusRequest == request)
                _statusRequest = null;
        }
    }

    private async Task<string> ReadReportStatusesAsync()
    {
        string? lookupError = null;
        var changed = false;
        // Captured before the awaits so the UI is refreshed only if the active report has not
        // changed during the lookups.
        var activeId = _reportId;
        // Rotates the list so the current batch is queried first: with 5 reports and start 3, the
        // order is 3, 4, 0, 1, 2, with final ones dropped.
        var pending = _reports.Skip(_currentBatchStart)
            .Concat(_reports.Take(_currentBatchStart))
            .Where(r => !IsFinalStatus(r.ReportStatus))
            .ToList();

        // Chunks run one after another, so at most three status requests are in flight at once.
        foreach (var chunk in pending.Chunk(3))
        {
            // Each lookup catches its own exception, so one failure cannot fault WhenAll and
            // discard the other results.
            var results = await Task.WhenAll(chunk.Select(async part =>
            {
                try
                {
                    var response = await _client.GetReportStatusAsync(part.ReportId);
                    return (Report: part, Response: (SuzReportStatusResponse?)response, Error: (Exception?)null);
                }
                catch (Exception ex)
                {
                    return (Report: part, Response: (SuzReportStatusResponse?)null, Error: (Exception?)ex);
                }
            }));

            foreach (var (part, response, error) in results)
            {
                if (response == null)
                {
                    // Only failures for reports in the current batch are kept, and a later failure
                    // overwrites an earlier one.
                    if (error != null && _reports.Skip(_currentBatchStart).Any(r => r.ReportId == part.ReportId))
                        lookupError = j.daltedor.acra() + part.ReportId + j.daltedor.plz() + AppErrorLog.ForUser(error);
                    continue;
                }

                // Normalised the same way as in FormatReportStatus; a null status becomes the
                // sek() value.
                var status = response.ReportStatus?.Trim().ToUpperInvariant() ?? j.daltedor.sek();
                // An unchanged status and reason cause no write, archive or save.
                if (status == part.ReportStatus && response.ErrorReason == part.ErrorReason)
                    continue;

                // Looks the entry up again because _reports may have changed during the await;
                // entries no longer present are skipped.
                var index = _reports.FindIndex(r => r.ReportId == part.ReportId);
                if (index < 0)
                    continue;

                // The entry is a value tuple, so the copy is changed and then stored back at its
                // index.
                var updated = part;
                updated.ReportStatus = status;
                updated.ErrorReason = response.ErrorReason;
                _reports[index] = updated;
                _trueApiClient?.ArchiveUtilisation(part.ReportId, _productGroup,
                    FormatReportStatus(status, response.ErrorReason),
                    response.ErrorReason ?? j.daltedor.ple(),
                    !IsFinalStatus(status));
                changed = true;
            }
        }

        // Saving and notifying happen once per read, and only when some entry changed.
        if (changed)
        {
            SaveReceiptIds();
            _notifyPreviousBatch?.Invoke();
        }

        if (_reportId.Length != 0 && activeId == _reportId)
        {
            UpdateCurrentReportStatus();
            if (lookupError != null)
                StatusText.Inlines.Add(new Run(j.daltedor.prn() + lookupError));
        }

        // Returns _reportStatus, which stays as it was when the UI step above was skipped.
        return _reportStatus;
    }

    private void UpdateCurrentReportStatus()
    {
        // An empty batch leaves the status, list and buttons untouched.
        var batch = _reports.Skip(_currentBatchStart).ToList();
        if (batch.Count == 0)
            return;

        ShowReports(_reports);
        var (status, errorReason) = BatchStatus(batch, _plannedReportCount);
        _reportStatus = status;
        ReportsChanged?.Invoke(batch.Select(r => r.ReportId).ToList(), _reportStatus, errorReason);
        // A final status shows its formatted text; otherwise the line shows how many batch reports
        // are final out of the batch size.
        ProcessingStatusText.Show(StatusText, status, IsFinalStatus(status)
            ? FormatReportStatus(_reportStatus, errorReason)
            : $"{j.daltedor.yxq()}{batch.Count(r => IsFinalStatus(r.ReportStatus))}{j.daltedor.qqf()}{batch.Count}{j.daltedor.yxr()}");
        UpdateActionState();
        UpdateIntroductionButton();
    }

    /// <summary>
    /// Checks run in order: any non-final entry gives vmi() if every entry is vmi(), else pxe().
    /// Once all are final, fewer reports than planned gives pxm(); with 2 reports and 3 planned,
    /// the message holds 2, 3 and the first failed reason, trimmed at the end. Otherwise the result
    /// is seg() with no failure, or the first failed entry's status and reason.
    /// </summary>
    internal static (string Status, string? ErrorReason) BatchStatus(
        List<(string ReportId, DateTime? Created, int Codes, string ReportStatus, string? ErrorReason)> batch, int planned)
    {
        if (batch.Any(r => !IsFinalStatus(r.ReportStatus)))
            return (batch.All(r => r.ReportStatus == j.daltedor.vmi()) ? j.daltedor.vmi() : j.daltedor.pxe(), null);

        var failed = batch.FirstOrDefault(r =>
            r.ReportStatus == j.daltedor.pxj() || r.ReportStatus == j.daltedor.ptw() || r.ReportStatus == j.daltedor.pxm());

        if (planned > batch.Count)
            return (j.daltedor.pxm(),
                $"{j.daltedor.yxs()}{batch.Count}{j.daltedor.qqf()}{planned}{j.daltedor.psv()}{failed.ErrorReason}".TrimEnd());

        // FirstOrDefault yields a default tuple when nothing failed, and its null ReportId marks
        // that case.
        if (failed.ReportId == null)
            return (j.daltedor.seg(), null);

        return (failed.ReportStatus, failed.ErrorReason);
    }

    internal static string FormatReportStatus(string? status, string? errorReason)
    {
        // Statuses are compared after trimming and upper-casing, so mixed-case or padded input
        // maps the same way; unknown values fall through to yqy().
        var normalized = status?.Trim().ToUpperInvariant() ?? j.daltedor.sek();
        string text;
        if (normalized == j.daltedor.vmh())
            text = j.daltedor.yxt();
        else if (normalized == j.daltedor.pxe() || normalized == j.daltedor.yqr() || normalized == j.daltedor.ymb())
            text = j.daltedor.yqu();
        else if (normalized == j.daltedor.yqs())
            text = j.daltedor.yqv();
        else if (normalized == j.daltedor.pxj())
            text = j.daltedor.yxu();
        else if (normalized == j.daltedor.vmi())
            text = j.daltedor.yxv();
        else if (normalized == j.daltedor.yqq())
            text = j.daltedor.yxw();
        else if (normalized == j.daltedor.seg())
            text = j.daltedor.yxx();
        else if (normalized == j.daltedor.ptw())
            text = j.daltedor.yjn();
        else if (normalized == j.daltedor.pxm())
            text = j.daltedor.yxy();
        else
            text = j.daltedor.yqy();

        var result = j.daltedor.yxz() + text + j.daltedor.pmj();
        // Only the three failure statuses get the explanation of the error reason appended.
        if (normalized == j.daltedor.pxj() || normalized == j.daltedor.ptw() || normalized == j.daltedor.pxm())
            result = result + j.daltedor.prn() + DocumentProcessingResult.Explain(errorReason);
        return result;
    }

    private async void CreateIntroductionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        try
        {
            // Throws before SetBusy(true) still reach the finally block, which calls
            // SetBusy(false).
            if (!CanCheckCodesForIntroduction(_reportStatus) && !_allCodesApplied)
                throw new InvalidOperationException(j.daltedor.yqj());
            if (_trueApiClient == null || string.IsNullOrWhiteSpace(_thumbprint) || string.IsNullOrWhiteSpace(_organisationInn))
                throw new InvalidOperationException(j.daltedor.acoz());

            var codes = ReadCodes();
            if (codes.Count == 0)
                throw new InvalidOperationException(j.daltedor.sqa());

            SetBusy(true, j.daltedor.acqd());

            var cached = _checkedSummary;
            // Reuses the last check only if it had no errors, covered every code, the codes match
            // in the same order, and it is under 60000 ms old by TickCount64.
            var summary = cached is { Errors.Count: 0 }
                          && cached.AppliedInfo.Count == codes.Count
                          && _checkedCodes != null
                          && Environment.TickCount64 - _checkedAt < 60000
                          && codes.SequenceEqual(_checkedCodes)
                ? cached
                : await CheckCodesAsync(false);

            if (summary.Errors.Count > 0)
                throw new InvalidOperationException(BuildCodeErrorMessage(summary.Errors));

            // Every code must have applied info before a document can be created.
            if (summary.AppliedInfo.Count != codes.Count)
                throw new InvalidOperationException(
                    j.daltedor.acqe() + summary.AppliedInfo.Count.ToString(j.daltedor.pom()) +
                    j.daltedor.qqf() + codes.Count.ToString(j.daltedor.pom()) + j.daltedor.acqf());

            // GTINs are left-padded to 14 digits before lookup, so "4601234567890" is matched as
            // "04601234567890".
            if (summary.AppliedInfo.Any(info =>
                    info.GeneralPackageType == j.daltedor.pwd()
                    || info.PackageType == j.daltedor.pwd()
                    || _setCodesByGtin.ContainsKey((info.Gtin ?? j.daltedor.ple()).PadLeft(14, '0'))))
                throw new InvalidOperationException(j.daltedor.acqg());

            var method = SuzFollowUp.ResolveMethod(_releaseMethod, summary.AppliedInfo.Select(info => info.EmissionType));
            var documentType = SuzFollowUp.Choose(DialogOwner, _productGroup, method);
            // A null choice ends here without opening any window.
            if (documentType == null)
                return;

            // The cached check is dropped once a document type is chosen, so the next click checks
            // again.
            _checkedSummary = null;
            _checkedCodes = null;
            _checkedEntries = null;

            // The plm() type opens the remark window; every other type opens the wizard with the
            // chosen production date.
            if (documentType == j.daltedor.plm())
            {
                new RemarkDocumentWindow(_trueApiClient, _thumbprint, _productGroup, _organisationInn, _catalogClient, codes)
                {
                    Owner = DialogOwner
                }.ShowDialog();
                return;
            }

            var wizard = new DocumentWizardWindow(_trueApiClient, _thumbprint, _productGroup, _organisationInn, codes,
                _catalogClient, documentType, true, true, true, true)
            {
                Owner = DialogOwner
            };
            wizard.SetProductionDate(ProductionDatePicker.SelectedDate);
            wizard.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), j.daltedor.pss(), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Keys on the first part of the split code; if splitting throws, the trimmed whole code is
    /// used instead.
    /// </summary>
    private static string CodeKey(string code)
    {
        try
        {
            return MarkingCodeStructure.Split(code).Item1;
        }
        catch
        {
            return code.Trim();
        }
    }

    /// <summary>
    /// Codes longer than 24 characters keep their first 24 plus the rjo() suffix.
    /// </summary>
    private static string ShortCode(string code) =>
        code.Length > 24 ? code.Substring(0, 24) + j.daltedor.rjo() : code;

    private void UpdateIntroductionButton()
    {
        if (CreateIntroductionButton == null)
            return;

        CreateIntroductionButton.Visibility = SuzFollowUp.CanContinue(_productGroup, _releaseMethod)
            ? Visibility.Visible
            : Visibility.Collapsed;
        CreateIntroductionButton.Content = j.daltedor.pss();
        CreateIntroductionButton.ToolTip = j.daltedor.yya();
        // Requires not busy, a client, a status that allows the check or all codes applied, and at
        // least one code row.
        CreateIntroductionButton.IsEnabled = !_busy
                                             && _trueApiClient != null
                                             && (CanCheckCodesForIntroduction(_reportStatus) || _allCodesApplied)
                                             && _codeRows.Count > 0;
    }

    private void UpdateActionState()
    {
        if (SendButton == null)
            return;

        var count = _codeRows.Count;
        // Sending is allowed when nothing is pending, or when every non-final report has an entry
        // in _sentCodeKeys.
        var previousReportsSettled = !HasPendingReports
                                     || _reports.All(r => IsFinalStatus(r.ReportStatus) || _sentCodeKeys.ContainsKey(r.ReportId));
        SendButton.IsEnabled = !_busy && _manualSubmissionAllowed && previousReportsSettled && _codesReadyForReport && count > 0;
        // The tooltip follows the same priority as the checks: no codes, then codes not ready,
        // then the ready text.
        SendButton.ToolTip = count == 0
            ? j.daltedor.yyd()
            : !_codesReadyForReport
                ? j.daltedor.yyc()
                : j.daltedor.yyb();

        if (ClearCodesButton != null)
            ClearCodesButton.IsEnabled = !_busy && count > 0;

        BulkQuantityButton.IsEnabled = !_busy;
        // The bulk button is hidden when the list is empty but is never shown again here.
        if (count == 0)
            BulkQuantityButton.Visibility = Visibility.Collapsed;

        if (DeleteSelectedCodesButton != null)
            DeleteSelectedCodesButton.IsEnabled = !_busy && CodesGrid.SelectedItems.Count > 0;
    }

    /// <summary>
    /// Compares case-insensitively to vmi() or seg(); a null status gives false.
    /// </summary>
    private static bool CanCheckCodesForIntroduction(string? status) =>
        status != null
        && (status.Equals(j.daltedor.vmi(), StringComparison.OrdinalIgnoreCase)
            || status.Equals(j.daltedor.seg(), StringComparison.OrdinalIgnoreCase));

    private void SetBusy(bool busy, string? status = null)
    {
        // Set first because UpdateActionState and UpdateIntroductionButton below read _busy.
        _busy = busy;
        BusyIndicator.Show(busy);
        LoadCodesFromFileButton.IsEnabled = !busy;
        PasteCodesButton.IsEnabled = !busy;
        OrderCodesButton.IsEnabled = !busy;
        CodesGrid.IsReadOnly = busy;
        CheckCodesButton.IsEnabled = !busy && _trueApiClient != null;
        UpdateActionState();
        CheckStatusButton.IsEnabled = !busy && !string.IsNullOrWhiteSpace(_reportId);
        UpdateIntroductionButton();
        // The set button is shown when set codes exist, but is not hidden here when there are
        // none.
        if (_setCodesByGtin.Count > 0)
            ShowSetButton();
        if (status != null)
            StatusText.Text = status;
    }

    private void UpdateStatusSummary()
    {
        if (CodesStatusSummaryText == null)
            return;

        var rows = _codeRows;
        if (rows.Count == 0)
        {
            CodesStatusSummaryText.Text = j.daltedor.ple();
            return;
        }

        // Rows with a blank status go into the sfo() group, and the largest groups are listed
        // first.
        var groups = rows
            .GroupBy(r => string.IsNullOrWhiteSpace(r.StatusRu) ? j.daltedor.sfo() : r.StatusRu)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key + j.daltedor.plz() + g.Count().ToString(j.daltedor.pom()));

        CodesStatusSummaryText.Text = j.daltedor.yye() + rows.Count.ToString(j.daltedor.pom()) + j.daltedor.pqk()
                                      + string.Join(j.daltedor.pqk(), groups);
    }
}
