/*
 * Shows the local document archive in a grid, filtered by a "submitted today" checkbox and a
 * free-text search, and keeps the statuses of waiting documents current. Once the window loads, a
 * loop runs every 15 seconds. It polls each archived document in the client's current scope that
 * still awaits a receipt, using either the exchange status call or a SUZ report status. It then
 * reloads the archive and restores the selection by scope, service and id. The same refresh can be
 * run by hand for the selected row. Closing the window cancels the shared token, which ends the
 * loop and the token-aware requests.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ChestnyZnakCli;

/// <summary>Локальный архив всех входящих и исходящих документов.</summary>
public partial class DocumentArchiveWindow : Window
{
    private readonly TrueApiClient _client;
    private readonly string _inn;
    /// <summary>
    /// Cancelled once, on Closed; the watch loop and the manual refresh share it so closing stops
    /// both.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Replaced wholesale by each Reload; the loop snapshots it with ToList before awaiting, so a
    /// reload mid-pass does not disturb iteration.
    /// </summary>
    private List<ArchivedDocument> _items = new();
    /// <summary>
    /// Stops overlapping manual refreshes only; the background loop does not consult it.
    /// </summary>
    private bool _busy;

    public DocumentArchiveWindow(TrueApiClient client, string inn)
    {
        InitializeComponent();
        _client = client;
        _inn = inn;
        // Checked before the first Reload so the initial view already shows only today's
        // submissions.
        SentToday.IsChecked = true;
        Reload();
        // The loop reads Owner, so starting it on Loaded gives a caller the chance to assign Owner
        // after construction.
        Loaded += async (_, _) => await WatchReceiptsAsync();
        Closed += (_, _) => _cts.Cancel();
    }

    private async Task WatchReceiptsAsync()
    {
        // Without a MainWindow owner no SUZ client can be built, so polling never starts.
        if (_client is null || Owner is not MainWindow main) return;
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                // Only entries in the client's current scope are polled, since every request goes
                // through this client.
                var pending = _items.Where(d => d.AwaitingReceipt == true && d.Scope == _client.ArchiveScope).ToList();
                foreach (var doc in pending)
                {
                    _cts.Token.ThrowIfCancellationRequested();
                    // A failure on one document is logged and skipped so the rest still get
                    // polled; once cancellation is requested the filter lets the exception reach
                    // the outer handler.
                    try
                    {
                        if (doc.Service == TrueApiClient.ServiceExchange)
                            await _client.GetDocumentStatusJsonAsync(doc.Id, doc.Group, _cts.Token);
                        else if (doc.Service == TrueApiClient.ServiceSuzJson)
                        {
                            var receipt = await main.CreateSetSuzClient(_inn, null)
                                .GetReportStatusAsync(doc.Id);
                            RecordSuzStatus(doc, receipt);
                        }
                    }
                    catch (Exception ex) when (!_cts.IsCancellationRequested)
                    {
                        AppErrorLog.Write(ex, "Автообновление статуса документа");
                    }
                }
                if (_cts.IsCancellationRequested) return;
                // Reload creates new objects, so the previous selection is matched again by scope,
                // service and id rather than by reference.
                if (pending.Count > 0)
                {
                    var selected = Rows.SelectedItem as ArchivedDocument;
                    Reload();
                    Rows.SelectedItem = _items.FirstOrDefault(x =>
                        x.Scope == selected?.Scope && x.Service == selected.Service && x.Id == selected.Id);
                }
                // On close the delay throws OperationCanceledException, which the filtered catch
                // below swallows silently.
                await Task.Delay(TimeSpan.FromSeconds(15), _cts.Token);
            }
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
        catch (Exception ex) { AppErrorLog.Write(ex, "Наблюдение за квитанциями"); }
    }

    private void RecordSuzStatus(ArchivedDocument doc, SuzReportStatusResponse receipt)
    {
        // A missing status becomes "ERROR_OTHER"; trimming and upper-casing turns " sent " into
        // "SENT" before the final-status check, and the last argument keeps the entry awaiting a
        // receipt until a final status arrives.
        string status = receipt.ReportStatus?.Trim().ToUpperInvariant() ?? "ERROR_OTHER";
        _client.ArchiveUtilisation(doc.Id, doc.Group,
            SuzUtilisationWindow.FormatReportStatus(status, receipt.ErrorReason),
            receipt.ErrorReason ?? "",
            !SuzUtilisationWindow.IsFinalStatus(status));
    }

    private void Reload()
    {
        // bad receives the number of archive files that failed to parse; they are reported, not
        // shown.
        _items = DocumentArchive.Load(out var bad);
        ApplyFilter();
        Status.Text = $"Показано записей: {_items.Count}; файлов с ошибкой формата: {bad}. Папка: " +
                      DocumentArchive.DirectoryPath;
    }

    private void ApplyFilter()
    {
        if (Rows is null) return;
        string q = Search.Text.Trim();
        // With the checkbox on, entries lacking SubmittedAt are hidden and dates are compared in
        // local time. The search text is matched case-insensitively against all fields joined by
        // newlines, and an empty query matches every row.
        Rows.ItemsSource = _items
            .Where(x => SentToday.IsChecked != true
                        || x.SubmittedAt?.LocalDateTime.Date == DateTime.Today)
            .Where(x => $"{x.Error}\n{x.Organisation}\n{x.Service}\n{x.Type}\n{x.Status}\n{x.Counterparty}\n{x.Id}"
                .Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }
    private void PeriodChanged(object sender, RoutedEventArgs e) => ApplyFilter();
    private void Search_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void Rows_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any error text comes first, separated from the history by a blank line.
        if (History is not null && Rows.SelectedItem is ArchivedDocument d)
            History.Text = (string.IsNullOrWhiteSpace(d.Error) ? "" : d.Error + Environment.NewLine + Environment.NewLine) +
                           "История:\n" + string.Join(Environment.NewLine, d.History);
        else if (History is not null) History.Text = "";
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || Rows.SelectedItem is not ArchivedDocument d) return;
        // Status requests only make sense in the scope where the document was recorded, so a
        // mismatch is refused.
        if (_client is null || _client.ArchiveScope != d.Scope)
        { MessageBox.Show(this, "Откройте организацию и тот же документооборот, где была получена выписка."); return; }
        if ((d.Service != TrueApiClient.ServiceExchange && d.Service != TrueApiClient.ServiceSuzJson) || string.IsNullOrWhiteSpace(d.Group))
        { MessageBox.Show(this, "Для этого документа недоступно обновление статуса."); return; }
        _busy = true;
        try
        {
            if (d.Service == TrueApiClient.ServiceSuzJson && Owner is MainWindow main)
            {
                var receipt = await main.CreateSetSuzClient(_inn, null)
                    .GetReportStatusAsync(d.Id);
                RecordSuzStatus(d, receipt);
                Reload();
                Rows.SelectedItem = _items.FirstOrDefault(x =>
                    x.Scope == d.Scope && x.Service == d.Service && x.Id == d.Id);
                return;
            }
            Status.Text = "Ищу выписку в журнале исходящих…";
            // The journal lookup only decides the final message; info and status are fetched
            // directly whether or not the number was found among up to 1000 results.
            var page = await _client.GetDocumentsPageAsync(d.Group, _inn, d.Direction == "Out", number: d.Id, pageSize: 1000, token: _cts.Token);
            bool found = page.Results.Any(x => x.Number == d.Id);
            await _client.GetDocumentInfoJsonAsync(d.Id, d.Group, _cts.Token);
            await _client.GetDocumentStatusJsonAsync(d.Id, d.Group, _cts.Token);
            Reload();
            Rows.SelectedItem = _items.FirstOrDefault(x => x.Scope == d.Scope && x.Service == d.Service && x.Id == d.Id);
            if (!found) Status.Text = "Выписки нет в журнале исходящих; статус получен напрямую. Обновите журнал.";
        }
        catch (OperationCanceledException) { Status.Text = "Обновление статуса отменено."; }
        catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), "Обновление статуса"); }
        finally { _busy = false; }
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (Rows.SelectedItem is not ArchivedDocument d) return;
        // A stored Body wins; otherwise the base64 payload is decoded, and an empty result means
        // nothing to show.
        string xml = d.Body ?? DecodeOriginal(d);
        if (xml.Length == 0) { MessageBox.Show(this, "Для этой записи отсутствует исходный XML."); return; }
        var preview = new GeneratedDocumentPreviewWindow(d.Id, xml) { Owner = this };
        preview.ShowDialog();
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (Rows.SelectedItem is not ArchivedDocument d) return;
        if (d.SubmittedBase64 is null && d.DownloadedBase64 is null && d.Body is null)
        { MessageBox.Show(this, "Для этой входящей записи тело ещё не загружено."); return; }
        var dialog = new SaveFileDialog
        {
            Filter = "Документы (*.xml;*.json)|*.xml;*.json|XML (*.xml)|*.xml|JSON (*.json)|*.json",
            FileName = "document" + (DecodeOriginal(d).TrimStart().StartsWith('<') ? ".xml" : ".json"),
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The stored bytes are written unchanged, so the original encoding survives; Body is
            // only a fallback written as UTF-8.
            if (d.SubmittedBase64 is not null)
                File.WriteAllBytes(dialog.FileName, Convert.FromBase64String(d.SubmittedBase64));
            else if (d.DownloadedBase64 is not null)
                File.WriteAllBytes(dialog.FileName, Convert.FromBase64String(d.DownloadedBase64));
            else
                File.WriteAllText(dialog.FileName, d.Body!, Encoding.UTF8);
        }
        catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), "Экспорт документа"); }
    }
    private static string DecodeOriginal(ArchivedDocument d)
    {
        string? b64 = d.SubmittedBase64 ?? d.DownloadedBase64;
        if (b64 is null) return "";
        var bytes = Convert.FromBase64String(b64);
        // Only the first 200 bytes are probed, enough to catch an encoding declaration in an XML
        // header.
        string probe = Encoding.ASCII.GetString(bytes, 0, Math.Min(200, bytes.Length));
        // Code page 1251 is not available on .NET Core without this provider; repeated
        // registration happens on each call.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var enc = probe.Contains("windows-1251", StringComparison.OrdinalIgnoreCase)
            ? Encoding.GetEncoding(1251) : Encoding.UTF8;
        return enc.GetString(bytes);
    }
}
