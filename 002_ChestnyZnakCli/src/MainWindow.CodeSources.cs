/*
 * Handles the main window's code table and its surroundings. It searches a per-INN pool of codes
 * and adds pool hits or picked codes to `_results`. It scans PDFs and images for codes on a
 * background task, appending rows from UI-thread progress callbacks and writing one CSV per PDF.
 * It also fits the window and workspace to the screen, numbers grid rows, saves and restores the
 * last connection, and routes mouse-wheel scrolling. Every path that changes `_results` recomputes
 * the same button-enable rules afterwards. `_connectionVersion` and the operation token discard
 * stale scan progress, and `_restoringConnection` stops a restore from being saved back over
 * itself.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Input;
using System.Windows.Media;
using ClosedXML.Excel;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;

namespace ChestnyZnakCli;

public partial class MainWindow : Window
{
    /// <summary>Поиск по коду из пула УПД: нормализованная подстрока Code; просто Contains сбоит —
    /// в кодах Data Matrix регистр значим (lVZM3 выдавал lvzm312). 4+ символа и нет точной выдачи →
    /// Contains, но заказчик про регистр не знает: сначала точные, и только при пустой — без.</summary>
    public static List<CodePoolEntry> FindOrderedCodes(IEnumerable<CodePoolEntry> pool, string query, int limit)
    {
        // The query is reduced by OrderedSearchKey and must reach OrderedSearchMinLength
        // characters, so shorter input returns an empty list without reading the pool.
        var key = OrderedSearchKey(query);
        if (key.Length < OrderedSearchMinLength)
            return new List<CodePoolEntry>();

        // The case-sensitive pass runs first. Taking limit + 1 items lets a caller see that more
        // than limit matched without enumerating the whole pool.
        var exact = pool.Where(e =>
            e.Code.CodeComparisonForm().Contains(key, StringComparison.Ordinal)).Take(limit + 1).ToList();
        // The case-insensitive pass runs only when the exact pass found nothing, so a lazy pool is
        // enumerated a second time only in that case. For example, "lVZM3" reaches "lvzm312" only
        // when no code contains "lVZM3" exactly.
        return exact.Count > 0
            ? exact
            : pool.Where(e => e.Code.CodeComparisonForm().Contains(key, StringComparison.OrdinalIgnoreCase))
                  .Take(limit + 1).ToList();
    }

    private void RunOrderedSearch()
    {
        // The search controls are fields that may still be null, so the method does nothing until
        // all four exist.
        if (_orderedSearchBox == null || _orderedSearchList == null || _orderedSearchHint == null || _orderedSearchAdd == null)
            return;
        var inn = ConnectedOrganisationInn.Trim();
        var query = _orderedSearchBox.Text;

        // The list and the add button are hidden before every branch, so hits from a previous
        // query never stay visible next to a new hint.
        _orderedSearchList.ItemsSource = null;
        _orderedSearchList.Visibility = _orderedSearchAdd.Visibility = Visibility.Collapsed;
        // The no-match branch paints the hint Firebrick, so each run first restores the neutral
        // colour.
        _orderedSearchHint.Foreground = (Brush)FindResource("Text3");
        // Below the minimum length the hint is hidden entirely rather than showing a message.
        if (OrderedSearchKey(query).Length < OrderedSearchMinLength)
        {
            _orderedSearchHint.Visibility = Visibility.Collapsed;
            return;
        }
        _orderedSearchHint.Visibility = Visibility.Visible;
        // The pool is looked up by the connected organisation's INN, so without a connection there
        // is nothing to search.
        if (inn.Length == 0)
        {
            _orderedSearchHint.Text = "Подключитесь к кабинету — без него пул пуст.";
            return;
        }

        List<CodePoolEntry> matches;
        // One entry more than can be shown is requested so overflow can be detected. Database
        // errors go into the hint instead of propagating.
        try { matches = CodePoolStore.Search(inn, query, OrderedSearchMaxShown + 1); }
        catch (Exception ex) { _orderedSearchHint.Text = "Ошибка базы: " + ex.Message; return; }

        if (matches.Count == 0)
        {
            _orderedSearchHint.Text = "В базе кодов такого нет. Проверьте написание и кабинет.";
            _orderedSearchHint.Foreground = Brushes.Firebrick;
            return;
        }

        // If OrderedSearchMaxShown were 20 and 21 entries came back, 20 hits are shown and the
        // hint asks to refine the query.
        var overflow = matches.Count > OrderedSearchMaxShown;
        _orderedSearchList.ItemsSource = matches.Take(OrderedSearchMaxShown)
            .Select(e => new OrderedCodeHit(e)).ToList();
        _orderedSearchList.Visibility = _orderedSearchAdd.Visibility = Visibility.Visible;
        _orderedSearchHint.Text = overflow
            ? $"Найдено больше {OrderedSearchMaxShown} — уточните запрос."
            : $"Найдено: {matches.Count}.";
    }

    /// <summary>Коды, выбранные в пуле, добавляются в таблицу кодов.</summary>
    private void PoolCodesToTableButton_Click(object sender, RoutedEventArgs e)
    {
        // The current product group code, possibly null, is passed to the picker. A null result
        // leaves the table untouched.
        var codes = PoolCodePicker.Pick(this, (ProductGroupCombo.SelectedItem as ProductGroupItem)?.Code);
        if (codes == null)
            return;
        // Дубликаты по коду не добавляются.
        var seen = _results.Select(r => r.Cis).Where(c => c != null).ToHashSet(StringComparer.Ordinal);
        int added = 0;
        foreach (var code in codes)
        {
            // Add returns false both for codes already in the table and for repeats within the
            // picked list, so each code is added once.
            if (!seen.Add(code))
                continue;
            // Pool picks carry only the code, so the GTIN is always extracted from it.
            _results.Add(new CisResult { Cis = code, Gtin = LabelPrintWindow.ExtractGtin(code) });
            added++;
        }

        // The label is updated even when every picked code was already present.
        CodesFileNameText.Text = "Коды из распечатанных УПД";
        RefreshCodesTableFilter();
        // Export and info buttons need at least one row, and the info buttons also need the
        // matching client or auth object.
        ExportExcelButton.IsEnabled = _results.Count > 0;
        CisInfoButton.IsEnabled = _orgClient != null && _results.Count > 0;
        CatalogInfoButton.IsEnabled = _orgAuth != null && _results.Count > 0;
        UpdateCisInfoNotice();
        SearchStatusText.Text = $"Из УПД добавлено {added} — всего в таблице {_results.Count}.";
    }

    /// <summary>«Добавить в таблицу»: без выделения — все совпадения поиска, с выделением — только выделенные.</summary>
    private void AddOrderedHitsToTable()
    {
        // The pattern fails when the list is missing or has no results, because RunOrderedSearch
        // sets ItemsSource to null before each search.
        if (_orderedSearchList?.ItemsSource is not IEnumerable<OrderedCodeHit> all)
            return;
        // A non-empty selection takes priority. Otherwise every currently shown hit is added,
        // which is at most OrderedSearchMaxShown.
        var picked = _orderedSearchList.SelectedItems.Count > 0
            ? _orderedSearchList.SelectedItems.Cast<OrderedCodeHit>().ToList()
            : all.ToList();

        var seen = _results.Select(r => r.Cis).Where(c => c != null).ToHashSet(StringComparer.Ordinal);
        int added = 0;
        foreach (var hit in picked)
        {
            if (!seen.Add(hit.Entry.Code))
                continue;
            _results.Add(new CisResult
            {
                Cis = hit.Entry.Code,
                Gtin = string.IsNullOrWhiteSpace(hit.Entry.Gtin) ? LabelPrintWindow.ExtractGtin(hit.Entry.Code) : hit.Entry.Gtin,
            });
            added++;
        }

        RefreshCodesTableFilter();
        ExportExcelButton.IsEnabled = _results.Count > 0;
        CisInfoButton.IsEnabled = _orgClient != null && _results.Count > 0;
        CatalogInfoButton.IsEnabled = _orgAuth != null && _results.Count > 0;
        UpdateCisInfoNotice();
        // A zero count means every hit was already in the table, which gets its own message.
        SearchStatusText.Text = added > 0
            ? $"Добавлено из базы кодов: {added}. Далее — «Печать с фильтрами»: УПД и заявку выбирайте прямо в той печати."
            : "В таблице уже есть все найденные из базы коды.";
    }

    private async void ScanCodesButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Документы и коды (*.pdf, *.png, *.jpg, *.jpeg, *.bmp, *.tif, *.tiff, *.gif)|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif",
            Multiselect = true,
            Title = "Выберите файл(ы): УПД (PDF) или фото кодов маркировки"
        };
        // A cancelled dialog returns before the table is cleared or any operation begins.
        if (!dialog.ShowDialog(this).GetValueOrDefault()) return;
        CodesFileNameText.Text = "Файлы: " + string.Join(", ", dialog.FileNames.Select(Path.GetFileName));
        CodesFileNameText.ToolTip = string.Join(Environment.NewLine, dialog.FileNames);

        // The operation token and the captured connection version are checked in every progress
        // callback to drop pages that no longer belong to this window state.
        var operation = BeginOperation();
        int version = _connectionVersion;
        ScanCodesButton.IsEnabled = false;
        // Scanning replaces the table contents instead of appending to them.
        _results.Clear();

        // `known` spans all selected files, so `duplicates` counts repeats both within and across
        // files.
        var known = new HashSet<string>(StringComparer.Ordinal);
        int added = 0, duplicates = 0, pages = 0;
        var report = new List<string>();

        // Для каждого PDF собираются его коды без повторов в порядке файла —
        // потом они сохраняются рядом с ним в одноимённый CSV. У картинок CSV нет.
        var pdfCodes = dialog.FileNames
            .Where(path => Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(path => path, _ => (List: new List<string>(),
                Seen: new HashSet<string>(StringComparer.Ordinal)), StringComparer.OrdinalIgnoreCase);
        var savedCsv = new List<string>();

        // The filter-reset handler runs before any rows arrive.
        ResetCodesTableFilterButton_Click(sender, e);
        try
        {
            // Progress<T> created on the UI thread posts callbacks to that thread's context, so
            // this lambda may touch `_results` and controls.
            var progress = new Progress<ScanPageResult>(page =>
            {
                // После смены подключения или отмены страницы уже не относятся к окну.
                if (version != _connectionVersion || operation.IsCancellationRequested)
                    return;
                pages += page.ItemsProcessed;
                // Only PDFs have a CSV sink. Per-file deduplication is separate from `known`, so a
                // code found in two PDFs goes into both CSVs but appears once in the table.
                if (page.FilePath != null && pdfCodes.TryGetValue(page.FilePath, out var sink))
                {
                    foreach (var code in page.Codes)
                        if (sink.Seen.Add(code))
                            sink.List.Add(code);
                }
                // Новые коды страницы добавляются в таблицу одной пачкой.
                var fresh = new List<CisResult>(page.Codes.Count);
                foreach (var code in page.Codes)
                {
                    if (!known.Add(code)) { duplicates++; continue; }
                    fresh.Add(new CisResult { Cis = code, Gtin = LabelPrintWindow.ExtractGtin(code) });
                    added++;
                }
                if (fresh.Count > 0)
                    _results.AddRange(fresh);
                // A page with an error or with no codes adds a report line, which later switches
                // the summary to the scrollable window.
                if (page.Error != null || page.Codes.Count == 0)
                    report.Add($"{page.Source} — {(page.Error == null ? "не найдено кодов" : "не открылся: " + page.Error)}");
                RefreshCodesTableFilter();
                SearchStatusText.Text = $"Найдено кодов: {added + duplicates}";
            });
            // The reader runs on a pool thread. An OperationCanceledException from it skips CSV
            // saving and lands in the catch that reports the unique count so far.
            await Task.Run(() => DataMatrixFileReader.ReadAsync(dialog.FileNames, progress, operation.Token));

            // Коды каждого PDF сохраняются в одноимённый .csv рядом с ним.
            foreach (var entry in pdfCodes)
            {
                try
                {
                    // A PDF with no codes gets a report line instead of an empty CSV.
                    if (entry.Value.List.Count == 0)
                    {
                        report.Add(Path.GetFileName(entry.Key) + " — CSV для этого PDF не сохранён (кодов не найдено)");
                        continue;
                    }
                    var csvPath = Path.ChangeExtension(entry.Key, ".csv");
                    SaveScannedCodesCsv(csvPath, entry.Value.List);
                    savedCsv.Add(csvPath);
                }
                catch (Exception ex) { report.Add(Path.GetFileName(entry.Key) + " — CSV не сохранён: " + ex.Message); }
            }

            SearchStatusText.Text = $"Найдено кодов: {added + duplicates}";
            // The CSV line is appended only when at least one file was written.
            var saved = savedCsv.Count == 0 ? "" : $"\nСохранено CSV: {savedCsv.Count}.";
            var summary = $"Найдено кодов: {added + duplicates}\nМожете проверить коды. Новых после сканирования: {added}; повторов пропущено: {duplicates}; просмотрено элементов: {pages}.{saved}";
            // Without remarks a plain message box is enough. With remarks the list can be long, so
            // it is placed in a scrollable dialog.
            if (report.Count == 0)
                MessageBox.Show(this, summary, "Коды распознаны", MessageBoxButton.OK, MessageBoxImage.Information);
            else
            {
                // The OK button is docked bottom and added first, so the ScrollViewer added last
                // fills the remaining space.
                var dock = new DockPanel { Margin = new Thickness(16) };
                var ok = new Button { Content = "Ок", Width = 90, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
                DockPanel.SetDock(ok, Dock.Bottom);
                dock.Children.Add(ok);
                dock.Children.Add(new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = new TextBlock
                    {
                        Text = summary + $"\n\nОбратите внимание, замечаний: {report.Count}\n" + string.Join("\n", report),
                        TextWrapping = TextWrapping.Wrap
                    }
                });
                var notification = new Window { Title = "Коды распознаны с оговорками", Width = 600, Height = 360, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = dock };
                ok.Click += (_, _) => notification.Close();
                notification.ShowDialog();
            }
        }
        catch (OperationCanceledException)
        {
            SearchStatusText.Text = $"Отменено. Получено уникальных кодов: {added}";
        }
        catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), "Сканирование"); }
        finally
        {
            // The finally block always re-enables scanning and recomputes button states, whether
            // the scan succeeded, was cancelled or failed.
            EndOperation(operation);
            ScanCodesButton.IsEnabled = true;
            RefreshCodesTableFilter();
            ExportExcelButton.IsEnabled = _results.Count > 0;
            CisInfoButton.IsEnabled = _orgClient != null && _results.Count > 0;
            CatalogInfoButton.IsEnabled = _orgAuth != null && _results.Count > 0;
            FindTransferDocumentsButton.IsEnabled = _orgClient != null && _results.Count > 0;
            UpdateCisInfoNotice();
            // Auto-fetch starts only when new codes arrived, the box is checked and a client
            // exists. BeginInvoke queues it to run after this handler returns.
            if (added > 0 && AutoFetchCisInfoCheckBox.IsChecked == true && _orgClient != null)
                Dispatcher.BeginInvoke(new Action(() => CisInfoButton_Click(CisInfoButton, new RoutedEventArgs())));
        }
    }

    /// <summary>Коды по одному на строке, UTF-8 с BOM. Сначала пишется временный файл,
    /// затем он заменяет целевой.</summary>
    private static void SaveScannedCodesCsv(string path, IEnumerable<string> codes)
    {
        // The CSV is written to a .part file next to the target. File.Move with overwrite then
        // replaces any existing CSV, so the target never holds a half-written list.
        var temp = path + ".part";
        // UTF8Encoding(true) writes a byte order mark at the start of the file.
        using (var writer = new StreamWriter(temp, false, new UTF8Encoding(true)))
            foreach (var code in codes)
                writer.WriteLine(code);
        File.Move(temp, path, true);
    }

    private void AdaptToScreen()
    {
        var area = SystemParameters.WorkArea;
        // Масштаб по рабочей области, но не меньше MinScale.
        var scale = Math.Clamp(Math.Min(area.Width / DesignWidth, area.Height / DesignHeight), MinScale, 1);
        // A scale within 0.001 of 1 leaves the content untransformed.
        if (scale < 0.999)
        {
            if (Content is FrameworkElement content)
            {
                content.LayoutTransform = new ScaleTransform(scale, scale);
                // Display formatting is set on the scaled content.
                TextOptions.SetTextFormattingMode(content, TextFormattingMode.Display);
            }
        }
        // Minimum sizes are lowered to the work area so the window can still fit on a small
        // screen.
        MinWidth = Math.Min(MinWidth, area.Width);
        MinHeight = Math.Min(MinHeight, area.Height);
        // Минимум не помещается (низкое разрешение) — окно на весь экран.
        if (area.Width < DesignWidth || area.Height < DesignHeight)
        {
            // Maximizing skips the explicit Width and Height below.
            WindowState = WindowState.Maximized;
            return;
        }
        // Width stays between area × MinScale and the full area width. If MinScale were 0.8, a
        // 1200 px window on a 1920 px area becomes max(1200, 1536) = 1536.
        Width = Math.Min(Math.Max(Width, area.Width * MinScale), area.Width);
        Height = Math.Min(Math.Max(Height, area.Height * 0.85), area.Height);
    }

    private void ResultsGrid_LoadingRow(object sender, DataGridRowEventArgs e)
    {
        // Headers show 1-based positions, and GetIndex gives the row's position in the grid's
        // current view.
        e.Row.Header = e.Row.GetIndex() + 1;
    }

    private void RenumberVisibleCodeRows()
    {
        // Only rows currently in the visual tree are reached. The walk stops at each DataGridRow
        // instead of recursing into its cells.
        Renumber(ResultsGrid);

        void Renumber(DependencyObject parent)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is DataGridRow row)
                    row.Header = row.GetIndex() + 1;
                else
                    Renumber(child);
            }
        }
    }

    private void ScheduleRenumber()
    {
        // Background priority runs after pending layout, so rows created by a filter or refresh
        // exist before renumbering.
        Dispatcher.BeginInvoke(new Action(RenumberVisibleCodeRows), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void Workspace_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        FitWorkspaceWidth();
    }

    private void FitWorkspaceWidth()
    {
        if (WorkspaceRoot == null || WorkspaceScroller == null || WorkspaceScale == null || WorkspaceScroller.ActualWidth <= 0)
            return;
        // The viewport minus the scrollbar and 2 px is divided by the scale so the scaled content
        // fills the viewer. For 1200 px, a 17 px scrollbar and ScaleX 0.8, that is (1200 − 17 − 2)
        // / 0.8 = 1476.25, with a floor of 880.
        WorkspaceRoot.Width = Math.Max(880, (WorkspaceScroller.ActualWidth - SystemParameters.VerticalScrollBarWidth - 2) / WorkspaceScale.ScaleX);
        WorkspaceRoot.MinHeight = Math.Max(560, (WorkspaceScroller.ActualHeight - SystemParameters.HorizontalScrollBarHeight - 2) / WorkspaceScale.ScaleY);
    }

    private void RememberConnection()
    {
        // Nothing is saved while a restore is running, without a client, or when the INN or
        // thumbprint is blank. This keeps a partly restored state from overwriting the saved one.
        if (_restoringConnection || _orgClient == null || string.IsNullOrWhiteSpace(ConnectedInnText.Text) || string.IsNullOrWhiteSpace(_selectedThumbprint))
            return;
        // The stored certificate INN comes from the certificate-to-INN map and may be null. Save
        // errors go only to the status bar.
        try { Settings.SaveLastConnection(new Settings.LastConnection(_selectedThumbprint, ConnectedInnText.Text.Trim(), Settings.LoadCertInnMap().GetValueOrDefault(_selectedThumbprint), (ProductGroupCombo.SelectedItem as ProductGroupItem)?.Code ?? "", _connectedViaDelegation)); }
        catch (Exception ex) { StatusBarText.Text = "Не удалось запомнить подключение: " + ex.Message; }
    }

    private async Task RestoreConnectionAsync()
    {
        // This guards against re-entry and also suppresses RememberConnection for the duration of
        // the restore.
        if (_restoringConnection)
            return;
        _restoringConnection = true;
        try
        {
            var saved = Settings.LoadLastConnection();
            if (saved == null)
                return;
            // Thumbprints are compared case-insensitively.
            var cert = CertCombo.Items.Cast<Signing.CertificateInfo>().FirstOrDefault(c => c.Thumbprint.Equals(saved.Thumbprint, StringComparison.OrdinalIgnoreCase));
            if (cert == null)
            {
                StatusBarText.Text = "Сохранённый сертификат не найден - выберите его заново.";
                return;
            }
            // Последний сертификат, которым подключались, без предупреждения ушёл бы в новую подпись.
            if (DateTime.TryParse(cert.ValidTo, out var validTo) && validTo < DateTime.Now)
            {
                StatusBarText.Text = "Сохранённый сертификат истёк — выберите другой.";
                return;
            }
            CertCombo.SelectedItem = cert;
            _selectedThumbprint = cert.Thumbprint;
            // The INN box is filled with the authentication INN only for connections made through
            // delegation, and is cleared otherwise.
            InnTextBox.Text = saved.ViaDelegation ? saved.AuthenticationInn ?? "" : "";
            await ConnectAsync();
            // If the direct connection did not end on the saved organisation, the matching
            // delegation entry is selected instead. Without one, the restore stops there.
            if (_orgClient == null || ConnectedInnText.Text != saved.OrganisationInn)
            {
                var delegation = OrgCombo.Items.Cast<DelegationInfo>().FirstOrDefault(item => item.OrganisationInn == saved.OrganisationInn);
                if (delegation == null)
                    return;
                OrgCombo.SelectedItem = delegation;
                await SelectOrgAsync();
            }
            // The product group is restored only once the saved organisation is actually
            // connected.
            if (_orgClient != null && ConnectedInnText.Text == saved.OrganisationInn && ProductGroupCombo.Items.Cast<ProductGroupItem>().FirstOrDefault(g => g.Code == saved.ProductGroup) is { } group)
                ProductGroupCombo.SelectedItem = group;
        }
        catch (Exception ex)
        {
            StatusBarText.Text = "Сохранённое подключение не восстановлено: " + ex.Message;
        }
        finally
        {
            _restoringConnection = false;
        }
    }

    private void Workspace_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // An open organisation drop-down gets the wheel first and consumes it when
        // ScrollOpenComboBox reports scrolling.
        var activeCombo = OrgCombo.IsDropDownOpen ? OrgCombo : SidebarOrganisationCombo.IsDropDownOpen ? SidebarOrganisationCombo : null;
        if (activeCombo != null && ScrollOpenComboBox(activeCombo, e.Delta))
        {
            e.Handled = true;
            return;
        }
        // The walk goes up from the wheel source to WorkspaceScroller. It follows visual parents
        // for Visual or Visual3D nodes and logical parents for other elements, which are not in
        // the visual tree.
        for (var current = e.OriginalSource as DependencyObject; current != null && current != WorkspaceScroller; current = current is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            // A positive Delta means the wheel moved up. If an inner viewer can still scroll that
            // way, the event is left to it.
            if (current is ScrollViewer viewer && viewer.ScrollableHeight > 0 && (e.Delta > 0 ? viewer.VerticalOffset > 0 : viewer.VerticalOffset < viewer.ScrollableHeight))
                return;
        }
        if (WorkspaceScroller.ScrollableHeight <= 0)
            return;
        // One notch of Delta 120 moves the offset up 120 units, and a negative Delta moves it
        // down.
        WorkspaceScroller.ScrollToVerticalOffset(WorkspaceScroller.VerticalOffset - e.Delta);
        e.Handled = true;
    }
}
