/*
 * Builds and shows a movement report for marking codes. The constructor turns each non-blank
 * source code into one row. LoadAsync fills the rows in batches of 250: it first requests code
 * info for the batch, then fetches each code's history four at a time, and it shares document
 * lookups through a cache that lasts one load. The window creates the report, binds its rows to
 * the summary grid, starts loading once on Loaded, and shows the selected row's movements in the
 * detail grid. Stop and window close cancel the shared token, and Save writes the rows to an xlsx
 * file on a background thread.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ChestnyZnakCli;

sealed record CodeHistoryEvent(DateTime? Date, string Operation, string Status, string Number, string Id);

// Кэш документов действует в пределах одной загрузки отчёта: несколько кодов могут ссылаться
// на один и тот же документ, и запрашивать его снова нет смысла.
sealed class CodeHistoryReport {
    private readonly TrueApiClient client;

    /// <summary>
    /// Rows with a blank Cis are dropped. The format group is looked up from the code with AI
    /// parentheses stripped, together with the registry group. DistinctBy then keeps the first row
    /// for each resulting Code, compared ordinally.
    /// </summary>
    public CodeHistoryReport(TrueApiClient client, IEnumerable<CisResult> source) {
        this.client = client;
        Rows = source.Where(r => !string.IsNullOrWhiteSpace(r.Cis))
            .Select(r => {
                var structure = MarkingCodeStructure.ForTrueApi(CodeTextNormalizer.StripAiParentheses(r.Cis),
                    MarkingCodeStructure.LookupFormatGroup(CodeTextNormalizer.StripAiParentheses(r.Cis), r.RegistryGroup));
                return new CodeHistoryReportRow(structure) {
                    ProductName = r.ProductName,
                    Group = r.RegistryGroup
                };
            })
            .DistinctBy(r => r.Code, StringComparer.Ordinal)
            .ToList();
    }

    public List<CodeHistoryReportRow> Rows { get; }

    internal async Task LoadAsync(Action<int> progress, CancellationToken token) {
        // The cache stores the request task itself, not its result. Rows that ask for a document
        // while the first request is still running await that same task instead of starting
        // another.
        var documents = new Dictionary<(string group, string id), Task<CisHistoryDocument>>();
        // Counts rows finished across all batches; it is incremented inside the per-row lambdas
        // and passed to progress.
        var done = 0;
        foreach (var batch in Rows.Chunk(250)) {
            token.ThrowIfCancellationRequested();
            // Если Честный знак отвечает 400 на партию, сведения о её кодах остаются пустыми,
            // а история всё равно запрашивается по каждому коду.
            List<CisInfoEntry> infoResults;
            try {
                infoResults = await client.GetCisInfoBatchAsync(batch.Select(r => r.Code).ToList(),
                    null, null, token, null, true);
            } catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.BadRequest) {
                infoResults = new List<CisInfoEntry>();
            }

            // Info entries are matched back to rows by the requested code when the API returns
            // one, otherwise by the returned Cis. Entries without CisInfo are ignored, and if
            // several entries share a key only the first is used.
            var infoByCode = infoResults
                .Where(x => x.CisInfo != null)
                .ToLookup(x => x.CisInfo!.RequestedCis ?? x.CisInfo.Cis, StringComparer.Ordinal);
            foreach (var row in batch) {
                var info = infoByCode[row.Code].FirstOrDefault();
                // Info is applied only when the entry has no error message, so apiError here holds
                // successful CisInfo. Rows without usable info keep Status null and later get ";
                // код не найден".
                var apiError = string.IsNullOrWhiteSpace(info?.ErrorMessage) ? info?.CisInfo : null;
                if (apiError == null) {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(apiError.Status)) {
                    row.Status = CisStatuses.ToRu(apiError.Status);
                }
                if (!string.IsNullOrWhiteSpace(apiError.ProductName)) {
                    row.ProductName = apiError.ProductName;
                }
                if (!string.IsNullOrWhiteSpace(apiError.ProductGroup)) {
                    // Trimmed and lowercased, like the movement groups below, so both produce the
                    // same document cache keys.
                    row.Group = apiError.ProductGroup.Trim().ToLowerInvariant();
                }
            }

            // Истории запрашиваются по четыре кода одновременно.
            foreach (var part in batch.Chunk(4)) {
                token.ThrowIfCancellationRequested();
                await Task.WhenAll(part.Select(async row => {
                    try {
                        var events = await client.GetCisHistoryAsync(row.Code, token);
                        string? rowError = null;
                        try {
                            // Only movements with a document id get a document. A failure on one
                            // document is recorded and the loop moves on, so only the last failure
                            // reason reaches Result.
                            foreach (var movement in events.Where(x => !string.IsNullOrWhiteSpace(x.DocumentId))) {
                                try {
                                    var group = string.IsNullOrWhiteSpace(movement.Group)
                                        ? row.Group
                                        : movement.Group!.Trim().ToLowerInvariant();
                                    movement.Document = await GetDocumentAsync(group, movement.DocumentId!);
                                } catch (Exception ex) when (CisHistoryDocument.IsRowError(ex)) {
                                    rowError = CisHistoryDocument.ErrorReason(ex);
                                }
                            }
                        } finally {
                            // Runs even when a non-row exception such as cancellation escapes the
                            // loop, so the events already fetched stay on the row before the
                            // exception reaches the outer handlers.
                            row.SetHistory(events);
                            if (rowError != null) {
                                row.Result += "; документ не получен: " + rowError;
                            }
                        }
                    } catch (Exception ex) when (CisHistoryDocument.IsRowError(ex)) {
                        // Ошибка истории не отменяет успешный определяющий запрос: код остаётся найденным.
                        row.Result = "История не получена: " + CisHistoryDocument.ErrorReason(ex);
                    } catch {
                        // Отмену и непонятную ошибку отчёт не превращает в обычный результат проверки.
                        row.Result = "Предварительная проверка не выполнена";
                        // The rethrow faults Task.WhenAll and ends LoadAsync; later rows stay
                        // unprocessed and progress is not advanced for this row.
                        throw;
                    }
                    // Reached after a successful history or a row-level history error, never after
                    // a rethrow.
                    if (row.Status == null) {
                        row.Result += "; код не найден";
                    }

                    progress(++done);
                }));
            }
        }

        // Because the task is cached, a failed document request stays in the cache, and every
        // later lookup of the same group and id in this load rethrows the same failure.
        async Task<CisHistoryDocument> GetDocumentAsync(string group, string id) {
            var key = (group, id);
            if (!documents.TryGetValue(key, out var task)) {
                task = client.GetCisHistoryDocumentAsync(id, group, token);
                documents[key] = task;
            }
            return await task;
        }
    }
}

sealed partial class CodeHistoryReportWindow : Window {
    private readonly CodeHistoryReport _report;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Holds the load task so the Closed handler can await it; it stays completed until Loaded
    /// fires.
    /// </summary>
    private Task _pending = Task.CompletedTask;

    internal CodeHistoryReportWindow(TrueApiClient client, IEnumerable<CisResult> source) {
        InitializeComponent();
        _report = new CodeHistoryReport(client, source);
        SummaryGrid.ItemsSource = _report.Rows;
        SummaryGrid.SelectedIndex = 0;
        Loaded += OnLoaded;
        // Cancels the load, waits for it to wind down, then disposes the token source. LoadAsync
        // catches its own exceptions, so the await normally completes.
        Closed += async (_, _) => {
            _stop.Cancel();
            try {
                await _pending;
            } finally {
                _stop.Dispose();
            }
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e) {
        // Unsubscribing makes the load start only once, even if Loaded fires again.
        Loaded -= OnLoaded;
        _pending = LoadAsync();
    }

    private async Task LoadAsync() {
        var refresh = Stopwatch.StartNew();
        // Updated on every Report call, including throttled ones, so the final messages show the
        // latest count.
        var checkedCount = 0;
        Report(0);
        try {
            await _report.LoadAsync(Report, _stop.Token);
            Notice.Text = $"Проверено циклов: {checkedCount} из {_report.Rows.Count}.";
        } catch (OperationCanceledException) when (_stop.IsCancellationRequested) {
            Notice.Text = $"Проверка остановлена. Просмотрено: {checkedCount} из {_report.Rows.Count}.";
        } catch (Exception ex) {
            Notice.Text = $"Проверено циклов: {checkedCount} из {_report.Rows.Count}: {AppErrorLog.ForUser(ex)}";
        } finally {
            RefreshRows();
            StopButton.Visibility = Visibility.Collapsed;
            SaveButton.IsEnabled = _report.Rows.Count > 0;
        }

        void Report(int done) {
            checkedCount = done;
            // Example: the call with 0 always redraws. A later call 300 ms after the last redraw
            // only stores the count, and one arriving after 500 ms or more redraws and restarts
            // the stopwatch.
            if (done > 0 && refresh.ElapsedMilliseconds < 500) {
                return;
            }
            Notice.Text = $"Проверено циклов: {done} из {_report.Rows.Count}. Осталось: {_report.Rows.Count - done}.";
            RefreshRows();
            refresh.Restart();
        }
    }

    private void RefreshRows() {
        SummaryGrid.Items.Refresh();
        ShowMovement();
    }

    private void Selection_Changed(object sender, SelectionChangedEventArgs e) {
        ShowMovement();
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) {
        // Guards against the handler firing during InitializeComponent, before the grid and its
        // source are set.
        if (SummaryGrid?.ItemsSource == null) {
            return;
        }

        var query = CodeSearch.Text.Trim();
        // An empty query clears the filter; otherwise rows are matched by an ordinal,
        // case-sensitive substring of Code.
        SummaryGrid.Items.Filter = query.Length == 0
            ? null
            : item => item is CodeHistoryReportRow row && row.Code.Contains(query, StringComparison.Ordinal);
        if (SummaryGrid.SelectedIndex < 0 && SummaryGrid.Items.Count > 0) {
            SummaryGrid.SelectedIndex = 0;
        }
        ShowMovement();
    }

    private void ShowMovement() {
        if (SummaryGrid.SelectedItem is not CodeHistoryReportRow row) {
            DetailTitle.Text = "Действия с кодом";
            DetailGrid.ItemsSource = null;
            return;
        }

        DetailTitle.Text = "Действия с кодом: " + row.Code + " — " + row.Result;
        DetailGrid.ItemsSource = row.Movement;
    }

    private void Stop_Click(object sender, RoutedEventArgs e) {
        _stop.Cancel();
    }

    private async void Save_Click(object sender, RoutedEventArgs e) {
        var dialog = new SaveFileDialog {
            Filter = "Excel-файл (*.xlsx)|*.xlsx",
            FileName = "Передвижение кодов " + DateTime.Today.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + ".xlsx"
        };
        if (dialog.ShowDialog(this) != true) {
            return;
        }

        // Disabled while saving so saves cannot overlap; finally re-enables it whatever the
        // outcome.
        SaveButton.IsEnabled = false;
        Notice.Text = "Файл сохраняется…";
        var path = dialog.FileName;
        try {
            await Task.Run(() => CodeHistoryExcel.Save(_report.Rows, path));
            Notice.Text = "Файл сохранён.";
        } catch (Exception ex) {
            Notice.Text = "Не удалось сохранить файл: " + AppErrorLog.ForUser(ex);
        } finally {
            SaveButton.IsEnabled = true;
        }
    }
}
