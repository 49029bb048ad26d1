/*
 * A WPF page, built in code, that loads rows from a WB FBS report, checks their marking codes in
 * True API and sends the chosen rows as signed documents. The order is load, check, send.
 * Load_Click replaces _rows and forgets the checked connection. Check_Click marks each row Ready
 * or gives its block reason, and records the connection it used. Send_Click proceeds only while
 * that connection is still current. A shared _busy flag and a single CancellationTokenSource allow
 * one long action at a time, and UpdateActions enables the buttons from the rows' state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;

namespace ChestnyZnakCli;

/// <summary>
/// WB FBS receipts: reads the seller's FBS report, checks each row's code in Честный знак and sends
/// the sales (withdrawal) and returns as True API documents, one per receipt.
/// </summary>
public sealed class WbFbsPage : UserControl
{
    /// <summary>
    /// Called anew at each use rather than read once, so every call sees the connection chosen now.
    /// Null means no organisation profile is connected.
    /// </summary>
    readonly Func<MarketplaceConnection?> _connection;
    readonly Button _loadButton, _checkButton, _sendButton, _cancelButton;
    readonly TextBox _fiasBox, _kppBox;
    readonly TextBlock _fileText, _statusText;
    readonly DataGrid _grid;
    /// <summary>
    /// Replaced by a new list on each load rather than edited in place. This lets Check_Click tell
    /// by reference whether a load happened while it was awaiting.
    /// </summary>
    List<WbFbsRow> _rows = [];
    /// <summary>The connection the rows were checked with; a send under another one is refused.</summary>
    MarketplaceConnection? _checkedConnection;
    /// <summary>
    /// Exists only while a check or send runs, and both the Cancel button and unloading cancel it.
    /// The finally blocks set it to null before the using declaration disposes it, so Cancel never
    /// reaches a disposed source.
    /// </summary>
    CancellationTokenSource? _cancellation;
    /// <summary>
    /// Stops a second check or send from starting on a stray click while one is running. The
    /// buttons are also disabled through UpdateActions.
    /// </summary>
    bool _busy;

    /// <summary>Raised with true when a read, check or send starts and with false when it ends.</summary>
    public event Action<bool>? BusyChanged;

    /// <summary>
    /// Builds the layout: options at the top, status and action buttons at the bottom, and the
    /// grid. The grid is added last so the DockPanel gives it the remaining space.
    /// </summary>
    public WbFbsPage(Func<MarketplaceConnection?> connection)
    {
        _connection = connection;
        var root = new DockPanel();
        Content = root;

        var top = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        var controls = new WrapPanel();
        top.Children.Add(controls);
        _loadButton = Button(controls, "Выбрать отчёт WB ФБС…", Load_Click);
        controls.Children.Add(new TextBlock { Text = "Код ФИАС места продажи:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) });
        _fiasBox = new TextBox { Width = 290, VerticalContentAlignment = VerticalAlignment.Center };
        controls.Children.Add(_fiasBox);
        controls.Children.Add(new TextBlock { Text = "КПП:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) });
        _kppBox = new TextBox { Width = 110, VerticalContentAlignment = VerticalAlignment.Center };
        controls.Children.Add(_kppBox);
        _fileText = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) };
        top.Children.Add(_fileText);

        var bottom = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        _statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        bottom.Children.Add(_statusText);
        var actions = new WrapPanel();
        bottom.Children.Add(actions);
        _checkButton = Button(actions, "Проверить коды", Check_Click);
        _sendButton = Button(actions, "Подписать и отправить выбранные", Send_Click);
        _cancelButton = Button(actions, "Отменить", (_, _) => _cancellation?.Cancel());
        _cancelButton.Visibility = Visibility.Collapsed;

        _grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column };
        // Only the choice is editable, and only on rows that passed the check.
        _grid.BeginningEdit += (_, e) => { if (e.Row.Item is WbFbsRow { Ready: false }) e.Cancel = true; };
        // PropertyChanged writes a tick into the row's Selected at once, instead of waiting until
        // the cell loses focus.
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Отправить", Binding = new Binding(nameof(WbFbsRow.Selected)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
        foreach (var (header, path, format) in new (string, string, string?)[]
                 {
                     ("Строка", nameof(WbFbsRow.SourceRow), null),
                     ("Операция", nameof(WbFbsRow.Operation), null),
                     ("Код маркировки", nameof(WbFbsRow.Code), null),
                     ("Чек", nameof(WbFbsRow.Receipt), null),
                     ("ФН", nameof(WbFbsRow.FiscalNumber), null),
                     ("Дата", nameof(WbFbsRow.Date), "dd.MM.yyyy"),
                     ("Сумма", nameof(WbFbsRow.Rubles), "N2"),
                     ("Статус", nameof(WbFbsRow.Status), null),
                     ("Владелец", nameof(WbFbsRow.Owner), null),
                     ("Результат", nameof(WbFbsRow.Result), null),
                 })
            _grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) { StringFormat = format }, IsReadOnly = true });
        // The last column, Результат, takes whatever width the other columns leave.
        _grid.Columns[^1].Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        root.Children.Add(_grid);

        // Leaving the page stops a check or send in flight.
        Unloaded += (_, _) => _cancellation?.Cancel();
        // With no rows yet, this leaves Check and Send disabled.
        UpdateActions();
    }

    static Button Button(Panel parent, string text, RoutedEventHandler click)
    {
        var button = new Button { Content = text, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
        button.Click += click;
        parent.Children.Add(button);
        return button;
    }

    /// <summary>
    /// While busy, the FIAS and KPP boxes and the grid are locked, so rows and send options cannot
    /// change under a running action. BusyChanged lets the host react as well.
    /// </summary>
    void SetBusy(bool busy)
    {
        _busy = busy;
        _fiasBox.IsEnabled = _kppBox.IsEnabled = _grid.IsEnabled = !busy;
        _cancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        UpdateActions();
        BusyChanged?.Invoke(busy);
    }

    void UpdateActions()
    {
        _loadButton.IsEnabled = !_busy;
        // Checking needs at least one row that the report read without a problem. Sending needs a
        // row that passed the last check.
        _checkButton.IsEnabled = !_busy && _rows.Any(r => r.ImportProblem.Length == 0);
        _sendButton.IsEnabled = !_busy && _rows.Any(r => r.Ready);
    }

    /// <summary>
    /// Items.Refresh makes the grid redraw values changed on the same row objects. Assigning the
    /// same list to ItemsSource again would not.
    /// </summary>
    void ShowRows()
    {
        _grid.ItemsSource = _rows;
        _grid.Items.Refresh();
        UpdateActions();
    }

    async void Load_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Отчёт WB ФБС|*.xlsx;*.xlsm" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // Rows and the checked connection are cleared before reading. A failed read therefore
        // leaves an empty grid, and sending stays refused until a new check.
        _rows = []; _checkedConnection = null;
        ShowRows();
        _fileText.Text = Path.GetFileName(dialog.FileName);
        _statusText.Text = "Разбираем отчёт…";
        SetBusy(true);
        try
        {
            // The report is read on a pool thread so the window stays responsive. The await
            // resumes on the UI thread before _rows is assigned.
            _rows = await Task.Run(() => WbFbsReport.Read(dialog.FileName));
            var problems = _rows.Count(r => r.ImportProblem.Length > 0);
            _statusText.Text = $"Строк: {_rows.Count:N0}, с замечаниями: {problems:N0}. Проверьте коды в Честном знаке.";
            // The FIAS code saved for this organisation fills an empty box.
            if (_connection() is { } connection && _fiasBox.Text.Trim().Length == 0)
                _fiasBox.Text = WbFbsPreferences.Load(connection.Inn, EnvironmentMode.CacheScope);
        }
        catch (Exception ex) { _statusText.Text = "Ошибка: " + AppErrorLog.ForUser(ex); }
        finally { SetBusy(false); ShowRows(); }
    }

    async void Check_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var connection = _connection();
        if (connection is null) { _statusText.Text = "Сначала подключите профиль организации"; return; }
        var rows = _rows;
        var candidates = rows.Where(r => r.ImportProblem.Length == 0).ToList();
        if (candidates.Count == 0) return;
        using var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        // Cleared first so that a failed or cancelled check leaves Send refused rather than
        // relying on an earlier result.
        _checkedConnection = null;
        SetBusy(true);
        try
        {
            var journal = new WbFbsJournal();
            // Every candidate is reset first, so any row left unclassified by an exception cannot
            // be selected.
            foreach (var row in candidates) { row.Ready = row.Selected = false; row.Result = L.Pending; }
            // A code that appears on several rows is asked for only once. Progress counts distinct
            // codes: 120 rows holding 100 different codes report up to 100 of 100. Reports that
            // arrive after the check has ended are ignored, because _busy is then false.
            var codes = candidates.Select(r => r.Code).Distinct(StringComparer.Ordinal).ToList();
            var progress = new Progress<int>(done => { if (_busy) _statusText.Text = $"Проверяем коды в Честном знаке… {done:N0} из {codes.Count:N0}"; });
            var entries = await connection.Client.GetCisInfoBatchAsync(codes, connection.Group, progress, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // If a new report was loaded or the connection changed during the await, the answers
            // belong to another state. They are dropped through the general error path.
            if (!ReferenceEquals(rows, _rows) || !IsCurrent(connection))
                throw new InvalidOperationException("состояние окна изменилось, повторите проверку");
            var index = WbFbsRules.Index(entries);
            foreach (var row in candidates)
            {
                var entry = index.GetValueOrDefault(row.Code);
                row.Status = entry?.CisInfo?.Status ?? "";
                row.Owner = entry?.CisInfo?.OwnerInn ?? "";
                row.WithdrawalReason = entry?.CisInfo?.WithdrawReason ?? "";
                // A row already in the journal was sent (or its send was attempted) before.
                var reason = journal.WasAttempted(row, connection.Inn)
                    ? L.WbFbsReportDuplicate
                    : WbFbsRules.BlockReason(row, entry, connection.Inn, connection.Group);
                // A row is both ready and ticked only when neither the journal nor WbFbsRules
                // blocks it. Otherwise Result shows the reason.
                row.Ready = row.Selected = reason is null;
                row.Result = reason ?? L.ReadyToSend;
            }
            // Recorded only after every candidate has been classified.
            _checkedConnection = connection;
            _statusText.Text = $"Готово к отправке: {candidates.Count(r => r.Ready):N0}, заблокировано: {candidates.Count(r => !r.Ready):N0}.";
        }
        catch (OperationCanceledException) { _statusText.Text = "Проверка кодов отменена"; }
        catch (Exception ex) { _statusText.Text = "Проверка не выполнена: " + AppErrorLog.ForUser(ex); }
        finally { _cancellation = null; SetBusy(false); ShowRows(); }
    }

    async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Commits a pending checkbox edit, so Selected reflects the last click before rows are
        // gathered.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        var connection = _connection();
        // The rows' block reasons were worked out under _checkedConnection. Any change since then
        // in client, INN, thumbprint, product group or delegation therefore requires a new check.
        if (connection is null || _checkedConnection is null || !IsCurrent(_checkedConnection))
        {
            _statusText.Text = "Подключение изменилось: проверьте коды заново";
            return;
        }
        var selected = _rows.Where(r => r.Ready && r.Selected).ToList();
        if (selected.Count == 0) { _statusText.Text = "Отметьте строки для отправки"; return; }
        List<WbFbsDocument> documents;
        var fias = _fiasBox.Text.Trim();
        try
        {
            // Building happens before the page turns busy, so an error from it is shown and
            // nothing is sent. The FIAS code is saved for later loads only when the selection
            // contains a sale row.
            documents = WbFbsDocument.Build(selected, connection.Inn, connection.Group, fias, _kppBox.Text.Trim());
            if (selected.Any(r => !r.IsReturn)) WbFbsPreferences.Save(connection.Inn, EnvironmentMode.CacheScope, fias);
        }
        catch (Exception ex) { _statusText.Text = AppErrorLog.ForUser(ex); return; }
        // A document counts as a return when its first row is a return. The same test picks
        // LpReturn or LpVipp as its type below.
        var sales = documents.Count(d => !d.Rows[0].IsReturn);
        var question = $"Подписать и отправить в Честный знак документов: {documents.Count:N0} (продаж: {sales:N0}, возвратов: {documents.Count - sales:N0}), кодов: {selected.Count:N0}?\n\n" +
                       "Отправленные строки повторно не отправляются.";
        // The default button is No, so pressing Enter does not send.
        if (MessageBox.Show(Window.GetWindow(this), question, "Чеки WB ФБС", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        using var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        SetBusy(true);
        try
        {
            var group = connection.Group;
            // The queue receives its steps as delegates: a fresh code lookup, a detached signature
            // made with the connection's certificate, creation of the document returning its id, a
            // check that the connection is still current, and a callback after each accepted
            // document.
            await WbFbsFastQueue.SendAsync(documents, connection.Inn, group, new WbFbsJournal(),
                (codes, token) => connection.Client.GetCisInfoBatchAsync(codes, group, null, token),
                bytes => Signing.SignBytes(connection.Thumbprint, bytes, detached: true),
                async (document, signature, token) => (await connection.Client.CreateDocumentAsync(group,
                    document.Rows[0].IsReturn ? DocumentTypes.LpReturn : DocumentTypes.LpVipp, DocumentFormats.Json,
                    document.Bytes, signature, cancellationToken: token)).DocumentId,
                () => IsCurrent(connection),
                (document, accepted) =>
                {
                    // Runs after each accepted document. Items.Refresh shows any row values
                    // changed in place.
                    _statusText.Text = $"Отправлено документов: {accepted:N0} из {documents.Count:N0}";
                    _grid.Items.Refresh();
                },
                cancellation.Token);
            _statusText.Text = $"Отправлено документов: {documents.Count:N0}, кодов: {selected.Count:N0}.";
        }
        catch (OperationCanceledException) { _statusText.Text = "Отправка остановлена"; }
        catch (Exception ex) { _statusText.Text = "Отправка остановлена: " + AppErrorLog.ForUser(ex); }
        finally
        {
            // A document that was not accepted shows its result on its rows; an attempted one can
            // no longer be chosen.
            foreach (var document in documents.Where(d => d.DocumentId is null && d.Result != L.ReadyToSend))
                foreach (var row in document.Rows)
                {
                    // Only documents without an id whose result has moved past ReadyToSend copy it
                    // to their rows. Rows of an attempted document are taken out of the choice, so
                    // they cannot be picked again.
                    row.Result = document.Result;
                    if (document.Attempted) row.Ready = row.Selected = false;
                }
            _cancellation = null;
            SetBusy(false);
            ShowRows();
        }
    }

    /// <summary>
    /// The client must be the very same object, and INN, thumbprint, product group and delegation
    /// must be equal. A new connection object with the same client and values still counts as
    /// current.
    /// </summary>
    bool IsCurrent(MarketplaceConnection expected)
    {
        var current = _connection();
        return current is not null && ReferenceEquals(current.Client, expected.Client)
            && current.Inn == expected.Inn && current.Thumbprint == expected.Thumbprint
            && current.Group == expected.Group && current.Delegated == expected.Delegated;
    }
}
