/*
 * Keeps an editable grid of marking codes and the reports already sent for them, for one product
 * group and organisation. Codes come in from files, from the two pickers or from the constructor,
 * and every change to the row collection clears the check results and detaches any batch already
 * sent, so old results never carry into a new report. Sent reports build up in _reports, and
 * _currentBatchStart marks where the current batch begins. Once EnableReceiptRecovery has set a
 * path, they are also saved to a receipt file. The window can run as its own dialog, or it can
 * hand its content to the main window's workspace.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
namespace ChestnyZnakCli;

public partial class SuzUtilisationWindow : Window
{
    private const int MaxCodesPerReport = 30000;
    /// <summary>
    /// Dropped files are filtered against this list, compared case-insensitively; it matches the
    /// open-file dialog filter.
    /// </summary>
    private static readonly string[] CodeFileExtensions =
        [".txt", ".csv", ".xlsx", ".xls", ".pdf", ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff"];
    private readonly SuzClient _client;
    private readonly string _productGroup;
    private readonly bool _manualSubmissionAllowed;
    private readonly string _utilisationType;
    private readonly SuzUtilisationProfiles.Profile? _profile;
    private readonly TrueApiClient? _trueApiClient;
    private readonly string _thumbprint;
    private readonly string _organisationInn;
    private readonly NationalCatalogClient? _catalogClient;
    private readonly string _releaseMethod;
    private readonly BatchObservableCollection<UtilisationCodeRow> _codeRows = [];
    /// <summary>
    /// Maps a report id to the code keys sent in that report; SaveReceiptIds writes them out with
    /// each part, and EnableReceiptRecovery reads them back.
    /// </summary>
    private readonly Dictionary<string, string[]> _sentCodeKeys = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CisInfoDetail> _reportCodeInfo = new(StringComparer.Ordinal);
    private bool _allCodesApplied;
    private bool _codesReadyForReport;
    private bool _busy;
    private bool _watching;
    private Task<string>? _statusRequest;
    private List<string>? _checkedCodes;
    private List<CisInfoEntry>? _checkedEntries;
    private CodeCheckSummary? _checkedSummary;
    private long _checkedAt;
    private int _plannedReportCount;
    private string? _receiptFile;
    /// <summary>
    /// Index into _reports of the first report in the current batch; earlier entries belong to
    /// batches already detached by DetachSubmittedBatch.
    /// </summary>
    private int _currentBatchStart;
    /// <summary>
    /// Set by DetachSubmittedBatch when a detached batch still has unfinished reports; it reports
    /// that batch's combined status to the listener captured at detach time, and clears itself once
    /// the status is final.
    /// </summary>
    private Action? _notifyPreviousBatch;
    private long _setCheckedAt;
    private int _setDetectionRevision;
    private string _reportId = "";
    private string _reportStatus = "";
    /// <summary>
    /// One entry per sent report, in send order; Created is null and Codes is 0 for ids passed to
    /// the constructor.
    /// </summary>
    private List<(string ReportId, DateTime? Created, int Codes, string ReportStatus, string? ErrorReason)> _reports = [];
    private readonly Dictionary<string, List<string>> _setCodesByGtin = new(StringComparer.Ordinal);
    private string _setDetectionSignature = "";
    private string _detectedSetReleaseMethod = "";
    private bool _embedded;
    private readonly DateTime? _initialProductionDate;
    private bool _rowsRefreshScheduled;
    private DateTime? _catalogExpiration;

    /// <summary>
    /// Must run before SaveReceiptIds can persist anything, because it sets the path those saves
    /// use. Restored parts are appended to _reports after any entries the constructor added.
    /// </summary>
    internal void EnableReceiptRecovery(string scope)
    {
        _receiptFile = AppDataPaths.Combine("Receipts", scope, _organisationInn, _productGroup + ".json");
        if (!File.Exists(_receiptFile))
        {
            return;
        }
        var batch = JsonSerializer.Deserialize<ReceiptBatch>(File.ReadAllText(_receiptFile))
            ?? throw new InvalidDataException("Старый файл квитанций пустой. Личный кабинет не изменён.");
        _plannedReportCount = batch.Planned;
        // Clamped to the restored part count, so a stored start of 7 with 5 parts becomes 5, which
        // means an empty current batch.
        _currentBatchStart = Math.Clamp(batch.Start, 0, batch.Parts.Count);
        foreach (var part in batch.Parts)
        {
            // A part saved without a status is treated as still in progress.
            _reports.Add((part.Id, part.Expiration, part.Count, part.Status ?? "IN_PROGRESS", part.Error));
            if (part.Keys is not null)
            {
                _sentCodeKeys[part.Id] = part.Keys;
            }
        }
        // Equal counts mean every restored report belongs to earlier batches, so no current report
        // is restored.
        if (_reports.Count == _currentBatchStart)
        {
            return;
        }
        // The last restored report becomes the current one.
        _reportId = _reports[^1].Item1;
        UpdateCurrentReportStatus();
        UpdateActionState();
    }

    /// <summary>
    /// Does nothing until EnableReceiptRecovery has set _receiptFile.
    /// </summary>
    private void SaveReceiptIds()
    {
        if (_receiptFile is null)
        {
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_receiptFile)!);
        var batch = new ReceiptBatch(
            _plannedReportCount,
            [.. _reports.Select(r => new SentPart(r.ReportId, r.Created, r.Codes, _sentCodeKeys.GetValueOrDefault(r.ReportId), r.ReportStatus, r.ErrorReason))],
            _currentBatchStart);
        // Writing to a uniquely named temporary file and then moving it over the receipt file
        // means a failed write leaves the previous receipt file as it was.
        var temporaryFile = _receiptFile + ".tmp-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporaryFile, JsonSerializer.Serialize(batch));
            File.Move(temporaryFile, _receiptFile, overwrite: true);
        }
        finally
        {
            // The temporary file still exists only if the write or the move failed, so it is
            // removed here.
            if (File.Exists(temporaryFile))
            {
                File.Delete(temporaryFile);
            }
        }
    }

    /// <summary>
    /// When embedded, this window itself is never shown, so dialogs are owned by the main window;
    /// if there is no main window, they fall back to this window.
    /// </summary>
    private Window DialogOwner => _embedded ? Application.Current.MainWindow ?? this : this;

    public SuzUtilisationWindow(
        SuzClient client,
        string productGroup,
        IEnumerable<string>? codes = null,
        string? existingReportId = null,
        string? existingReportStatus = null,
        string? initialUtilisationType = null,
        TrueApiClient? trueApiClient = null,
        string thumbprint = "",
        string organisationInn = "",
        NationalCatalogClient? catalogClient = null,
        string? releaseMethod = null,
        DateTime? productionDate = null,
        IEnumerable<string>? existingReportIds = null)
    {
        InitializeComponent();
        _initialProductionDate = productionDate;
        _client = client;
        _productGroup = productGroup;
        // When manual submission is not allowed, no profile is loaded, and the Send button is
        // disabled at the end of the constructor.
        _manualSubmissionAllowed = ProductGroupRules.RequiresManualUtilisation(productGroup);
        // An empty type falls back to the remains-out type; otherwise the type is trimmed and
        // upper-cased so later comparisons are consistent.
        _utilisationType = string.IsNullOrWhiteSpace(initialUtilisationType) ? SuzUtilisationTypes.RemainsOut : initialUtilisationType.Trim().ToUpperInvariant();
        _profile = _manualSubmissionAllowed ? SuzUtilisationProfiles.Get(productGroup, _utilisationType) : null;
        _trueApiClient = trueApiClient;
        _thumbprint = thumbprint;
        // A valid INN is stored in its normalized form, and anything else is stored trimmed as
        // given.
        _organisationInn = InputValidation.TryNormalizeInn(organisationInn, out var inn) ? inn : organisationInn.Trim();
        _catalogClient = catalogClient;
        _releaseMethod = releaseMethod?.Trim().ToUpperInvariant() ?? "";
        CodesGrid.ItemsSource = _codeRows;
        CodesGrid.BeginningEdit += (_, e) =>
        {
            // A measure value can only be edited on rows that have a measure hint; the edit is
            // cancelled for all other rows.
            if (ReferenceEquals(e.Column, MeasureValueColumn) && e.Row.Item is UtilisationCodeRow row && string.IsNullOrEmpty(row.MeasureHint))
            {
                e.Cancel = true;
            }
        };
        CodeRowColors.Attach(CodesGrid, "Utilisation");
        // The three CollectionChanged handlers run in the order they are subscribed: refresh the
        // rows, reset set detection, then drop the sent batch and the check results.
        _codeRows.CollectionChanged += (_, _) => ScheduleRowsRefresh();
        _codeRows.CollectionChanged += (_, _) => ResetSetDetection();
        _codeRows.CollectionChanged += (_, _) =>
        {
            DetachSubmittedBatch();
            _codesReadyForReport = false;
            _checkedSummary = null;
            _checkedCodes = null;
            _checkedEntries = null;
            _reportCodeInfo.Clear();
            UpdateActionState();
        };
        CodesGrid.Sorting += (_, _) =>
        {
            _rowsRefreshScheduled = false;
            ScheduleRowsRefresh();
        };
        GroupText.Text = $"Товарная группа: {ProductGroups.ToRu(productGroup)}"
            + (_profile is null ? "" : Environment.NewLine + SuzUtilisationProfiles.Describe(_profile));
        ShelfLifeUnitCombo.ItemsSource = ShelfLifeUnits;
        ShelfLifeUnitCombo.SelectedIndex = 0;
        ProductionDatePicker.SelectedDate = _initialProductionDate ?? DateTime.Today;
        ApplyProfileToControls();
        UpdateExpirationDate();
        // Blank codes and exact duplicates are dropped. These rows fire the collection handlers
        // before _reportId is set further down, so DetachSubmittedBatch does nothing at this
        // point.
        _codeRows.AddRange((codes ?? [])
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Distinct(StringComparer.Ordinal)
            .Select(code => new UtilisationCodeRow { Code = code }));
        UpdateCodeCount();
        StatusText.Loaded += (_, _) => WatchPendingReports();
        // Set-code detection runs once on load, and only when there are rows, nothing is busy and
        // no set codes are known yet.
        Loaded += async (_, _) =>
        {
            if (!_busy && _setCodesByGtin.Count == 0 && _codeRows.Count > 0)
            {
                await DetectSetCodesAsync(ReadCodes());
            }
        };
        if (!string.IsNullOrWhiteSpace(existingReportId))
        {
            _reportId = existingReportId.Trim();
            _reportStatus = string.IsNullOrWhiteSpace(existingReportStatus)
                ? "IN_PROGRESS"
                : existingReportStatus.Trim().ToUpperInvariant();
            // Distinct keeps the first occurrence, so an id that is already in existingReportIds
            // stays in its place instead of moving to the end; each entry gets the same starting
            // status.
            foreach (var id in (existingReportIds ?? []).Append(_reportId).Distinct())
            {
                _reports.Add((id, null, 0, _reportStatus, null));
            }
            ReportIdText.Text = "Номер отчета: " + _reportId;
            if (_reports.Count > 0)
            {
                ShowReports(_reports);
            }
            ProcessingStatusText.Show(StatusText, _reportStatus, FormatReportStatus(_reportStatus, null));
            CheckStatusButton.IsEnabled = true;
        }
        if (!_manualSubmissionAllowed)
        {
            StatusText.Text = "Эта товарная группа оформляется в отдельном производственном процессе.";
            SendButton.IsEnabled = false;
        }
    }

    public event Action<IReadOnlyList<string>, string, string>? ReportsChanged;
    public event EventHandler? CloseRequested;

    private void CloseWindow()
    {
        if (_embedded)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => CloseWindow();

    /// <summary>
    /// With no MainWindow, the window opens as a plain dialog. When the main window already has an
    /// embedded document, it opens as a dialog owned by the main window. Otherwise its content
    /// moves into the workspace, and closing asks the main window to remove it.
    /// </summary>
    public void ShowInWorkspace(Action? afterClose = null)
    {
        if (Application.Current.MainWindow is not MainWindow main)
        {
            ShowDialog();
            afterClose?.Invoke();
            return;
        }
        if (main.HasEmbeddedDocument)
        {
            Owner ??= main;
            ShowDialog();
            afterClose?.Invoke();
            return;
        }
        var content = DetachContentForWorkspace();
        CloseRequested += (_, _) => main.CloseEmbedded();
        main.ShowEmbedded("Заказ КОД МАРКИРОВКИ", content, afterClose, _productGroup);
    }

    /// <summary>
    /// Setting _embedded switches CloseWindow to raising CloseRequested and switches dialogs to the
    /// main window as owner. Content is cleared so the element can be given a new parent, since a
    /// WPF element can have only one logical parent.
    /// </summary>
    public UIElement DetachContentForWorkspace()
    {
        _embedded = true;
        PageHeadingPanel.Visibility = Visibility.Collapsed;
        CloseButton.Visibility = Visibility.Collapsed;
        var content = (UIElement)Content;
        Content = null;
        return content;
    }

    /// <summary>
    /// Returns trimmed, non-empty codes without exact duplicates, in first-seen order; for example,
    /// rows " A", "A" and "" give just "A".
    /// </summary>
    private List<string> ReadCodes() =>
        _codeRows
            .Select(row => row.Code?.Trim() ?? "")
            .Where(code => code.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    private async void LoadCodesFromFileButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "Выберите файлы с кодами маркировки",
            Filter = "Файлы с кодами|*.txt;*.csv;*.xlsx;*.xls;*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|Все файлы|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog(DialogOwner) != true)
        {
            return;
        }
        await LoadCodeFilesAsync(dialog.FileNames);
    }

    private void CodesFile_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void CodesFile_Drop(object sender, DragEventArgs e)
    {
        if (_busy || e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }
        // Files with other extensions are silently skipped; a message appears only when none are
        // left.
        var files = paths
            .Where(path => CodeFileExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            .ToArray();
        if (files.Length == 0)
        {
            MessageBox.Show(DialogOwner, "Среди перетащенных файлов нет файлов с кодами.", "Загрузка кодов", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await LoadCodeFilesAsync(files);
    }

    /// <summary>
    /// Reads the codes of the chosen or dropped files: tables and text files through their cells,
    /// pictures and PDFs through the DataMatrix codes on them. The codes are added as picked codes
    /// are, once every file has been read, so a file that fails to open changes nothing.
    /// </summary>
    private async Task LoadCodeFilesAsync(string[] paths)
    {
        if (_busy)
        {
            return;
        }
        var codes = new List<string>();
        var problems = new List<string>();
        try
        {
            SetBusy(true, "Читаю файлы с кодами…");
            // Pages are reported through the dispatcher in the order they are read, before the
            // read's own continuation, so every page is in the list when the await returns.
            var progress = new Progress<ScanPageResult>(page =>
            {
                codes.AddRange(page.Codes);
                if (page.Error != null)
                {
                    problems.Add(page.Source + " — " + page.Error);
                }
            });
            foreach (var path in paths)
            {
                // The extension is lower-cased before IsImageOrPdf decides between the DataMatrix
                // reader and the cell reader.
                if (IsImageOrPdf(Path.GetExtension(path).ToLowerInvariant()))
                {
                    await Task.Run(() => DataMatrixFileReader.ReadAsync([path], progress, CancellationToken.None));
                }
                else
                {
                    codes.AddRange(await Task.Run(() => ExcelHelper.ReadMarkingCodesPreservingContent(path)));
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Загрузка кодов", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        finally
        {
            SetBusy(false);
        }
        AddPickedCodes(codes, "Файлы: " + string.Join(", ", paths.Select(Path.GetFileName)), "Коды из файлов");
        LoadedFileNameText.ToolTip = string.Join(Environment.NewLine, paths);
        if (problems.Count > 0)
        {
            // Appended after AddPickedCodes has written its count, so unread files are listed
            // after the summary.
            StatusText.Text += " Не прочитано: " + string.Join("; ", problems);
        }
    }

    /// <summary>Shows how many codes the code check has looked up so far.</summary>
    private void ReportBatchProgress(int completed) =>
        StatusText.Text = $"Проверяю коды с маркировкой: проверено {completed:N0}…";

    private void OrderCodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        // A null result is ignored by AddPickedCodes.
        var codes = PoolCodePicker.PickOrders(DialogOwner, _productGroup);
        AddPickedCodes(codes, "Коды из заказов", "Коды из заказов");
    }

    private void PoolCodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        var codes = PoolCodePicker.Pick(DialogOwner, _productGroup);
        AddPickedCodes(codes, "Коды из пула", "Коды из пула");
    }

    private void AddPickedCodes(List<string>? codes, string sourceLabel, string sourceStatus)
    {
        if (_busy || codes is null)
        {
            return;
        }
        // While a report is current, the picked codes replace the grid instead of joining it. For
        // example, with 10 rows and a current report, picking 3 new codes leaves 3 rows; with rows
        // A and B and no report, picking B and C adds only C ("added 1, total 3").
        var known = _reportId.Length > 0
            ? new HashSet<string>(StringComparer.Ordinal)
            : ReadCodes().ToHashSet(StringComparer.Ordinal);
        var rows = new List<UtilisationCodeRow>();
        foreach (var code in codes)
        {
            // Add also drops duplicates inside the picked list itself.
            if (known.Add(code))
            {
                rows.Add(new UtilisationCodeRow { Code = code });
            }
        }
        var added = rows.Count;
        if (added > 0)
        {
            if (_reportId.Length > 0)
            {
                // Clearing raises CollectionChanged, which detaches the sent batch before the new
                // rows arrive; when nothing new was picked, the grid and the report are left
                // untouched.
                _codeRows.Clear();
            }
            _codeRows.AddRange(rows);
            _allCodesApplied = false;
        }
        LoadedFileNameText.Text = sourceLabel;
        LoadedFileNameText.ToolTip = null;
        StatusText.Text = $"{sourceStatus}: добавлено {added:N0}, всего {_codeRows.Count:N0}.";
    }

    private void ClearCodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        _codeRows.Clear();
        LoadedFileNameText.Text = "";
        _allCodesApplied = false;
        StatusText.Text = "Список кодов очищен.";
    }

    private void DeleteSelectedCodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        // The selection is copied to an array before removal, because SelectedItems changes as
        // rows leave the grid.
        _codeRows.RemoveRange(CodesGrid.SelectedItems.OfType<UtilisationCodeRow>().ToArray());
        _allCodesApplied = false;
    }

    /// <summary>
    /// Closes the current batch so new codes start a fresh one. Listeners subscribed so far are
    /// unhooked, so they stop seeing later reports, but while any report in the old batch is
    /// unfinished they keep getting that batch's combined status through _notifyPreviousBatch. If
    /// no one is subscribed, the old batch is simply dropped from view.
    /// </summary>
    private void DetachSubmittedBatch()
    {
        if (_reportId.Length == 0)
        {
            return;
        }
        var notify = ReportsChanged;
        if (notify is not null)
        {
            // The batch ids and planned count are captured here because both _currentBatchStart
            // and _plannedReportCount are reset below.
            var ids = _reports.Skip(_currentBatchStart).Select(r => r.ReportId).ToHashSet(StringComparer.Ordinal);
            var planned = _plannedReportCount;
            ReportsChanged = null;
            if (_reports.Any(r => ids.Contains(r.ReportId) && !IsFinalStatus(r.ReportStatus)))
            {
                _notifyPreviousBatch = () =>
                {
                    var batch = _reports.Where(r => ids.Contains(r.ReportId)).ToList();
                    var (status, statusText) = BatchStatus(batch, planned);
                    notify(batch.Select(r => r.ReportId).ToList(), status, statusText);
                    if (IsFinalStatus(status))
                    {
                        _notifyPreviousBatch = null;
                    }
                };
            }
        }
        // Moving the start to the end of _reports leaves the current batch empty, and the receipt
        // file is saved with that start.
        _currentBatchStart = _reports.Count;
        _plannedReportCount = 0;
        _reportId = _reportStatus = "";
        ReportIdText.Text = StatusText.Text = "";
        CheckStatusButton.IsEnabled = false;
        _allCodesApplied = false;
        SaveReceiptIds();
        UpdateIntroductionButton();
    }

    private void CodesGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction == DataGridEditAction.Cancel)
        {
            return;
        }
        // Editing a measure value keeps the sent batch attached, while an edit in any other column
        // detaches it.
        if (!ReferenceEquals(e.Column, MeasureValueColumn))
        {
            DetachSubmittedBatch();
        }
        if (e.Row.Item is UtilisationCodeRow row)
        {
            row.StatusRu = "";
            row.ProductName = "";
            row.CheckResult = "Не проверен";
        }
        ResetSetDetection();
        _codesReadyForReport = false;
        _reportCodeInfo.Clear();
        _allCodesApplied = false;
        // Deferred through the dispatcher because CellEditEnding runs before the edited value is
        // committed to the row.
        Dispatcher.BeginInvoke(new Action(UpdateCodeCount));
    }

    public DateTime? ProductionDate => ProductionDatePicker.SelectedDate;
    /// <summary>
    /// Empty when no report is current, for example after DetachSubmittedBatch.
    /// </summary>
    public string ReportId => _reportId;
    public string ReportStatus => _reportStatus;
}
