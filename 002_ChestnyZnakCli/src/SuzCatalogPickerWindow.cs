/*
 * Lets the user pick products from the national catalog held in a shared session, either as order
 * lines with quantities or, in lookup mode, as a plain row selection. A load pulls the product
 * list page by page through NationalCatalogClient, merges each page into the session rows by
 * RowKey, and saves the session at each checkpoint so an interrupted load can resume. Card details
 * are fetched in the background in batches of up to 25 GTINs by a debounced dispatcher timer, fed
 * both from grid rows as they are realized and from scans of all session rows. ApplyFilter
 * rebuilds the grid from the session rows, and SelectButton_Click validates quantities, fills
 * missing cards and builds the resulting SuzOrderLine list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;

namespace ChestnyZnakCli
{
    // Selects products already registered in the API owner's national catalog.
    public partial class SuzCatalogPickerWindow : Window
    {
        /// <summary>
        /// Set by the Closed handler; async continuations check it before touching controls,
        /// showing message boxes or setting DialogResult after the window has gone.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Holds the same list of anonymous {Code, Name} items given to OrderTypeCombo, exposed for
        /// bindings because DataContext is this window.
        /// </summary>
        public IEnumerable OrderTypes { get; private set; }
        public SuzCatalogProductRow SelectedCatalogProduct { get; private set; }
        public List<SuzOrderLine> SelectedProducts { get; private set; } = new List<SuzOrderLine>();
        public List<SuzCatalogProductRow> SelectedCatalogProducts { get; private set; } = new List<SuzCatalogProductRow>();
        private readonly NationalCatalogClient _client;
        private readonly SuzCatalogSession _session;
        private readonly string _group;
        /// <summary>
        /// Non-null while a list load or a selection check is running; both click handlers return
        /// early while it is set, so the two operations never overlap in this window.
        /// </summary>
        private CancellationTokenSource _loadCancellation;
        private readonly bool _lookupMode;
        /// <summary>
        /// Mirrors SetLoading; it suppresses the long card-count notice and changes the progress
        /// text while the list is still downloading.
        /// </summary>
        private bool _listLoading;
        /// <summary>
        /// Rows waiting for a card lookup; being a set, queuing the same row from several sources
        /// keeps a single entry.
        /// </summary>
        private readonly HashSet<SuzCatalogProductRow> _pendingDetails = new HashSet<SuzCatalogProductRow>();
        /// <summary>
        /// Runs only while a detail batch is in flight, so its elapsed time divided by _detailsDone
        /// gives the per-row time used for the remaining-time estimate.
        /// </summary>
        private readonly Stopwatch _detailsWatch = new Stopwatch();
        private DispatcherTimer _detailsTimer;
        /// <summary>
        /// Stops a timer tick from starting a second batch while one is still awaiting the network.
        /// </summary>
        private bool _detailsLoading;
        /// <summary>
        /// True once any row received a card or was marked as having none; it decides whether
        /// closing the window writes a snapshot.
        /// </summary>
        private bool _detailsChanged;
        /// <summary>
        /// Running total of rows processed by detail batches in this window, used for progress
        /// text.
        /// </summary>
        private int _detailsDone;

        public SuzCatalogPickerWindow(NationalCatalogClient client, SuzCatalogSession session, string group, bool lookupMode = false)
        {
            // The caller supplies a shared client and session so a reopened window retains cards
            // already resolved in this application run instead of beginning another duplicate pass.
            _client = client;
            _session = session;
            _group = group;
            _lookupMode = lookupMode;
            InitializeComponent();
            // Progress<T> posts to the context captured here, the UI thread, so client status
            // messages update StatusText safely until the window closes.
            _client.RequestStatusProgress = new System.Progress<string>(message => { if (!_closed) StatusText.Text = message; });
            // Technical catalog attributes are retained internally, but their columns stay hidden.
            foreach (DataGridTextColumn column in new[] { ArticleColumn, SizeColumn, SizeTypeColumn, ColorColumn, CardStatusColumn, CardTypeColumn, TnvedColumn }) column.Visibility = Visibility.Collapsed;
            // Only order types the product group supports are offered; Code is the stored value
            // and Name the shown text.
            OrderTypeCombo.ItemsSource = new[] { SuzCardType.Product, SuzCardType.Tobacco, SuzCardType.Footwear, SuzCardType.Clothes, SuzCardType.Water }.Where(type => SuzCardType.IsSupported(group, type)).Select(type => new { Code = type, Name = SuzCardType.Display(type) }).ToList();
            OrderTypeCombo.SelectedValue = SuzCardType.Product;
            OrderTypes = OrderTypeCombo.ItemsSource;
            DataContext = this;
            // Lookup mode hides order-type, quantity and technical columns and restricts the grid
            // to one full-row selection.
            if (lookupMode)
            {
                OrderTypeColumn.Visibility = Visibility.Collapsed;
                Title = Localization.RuCatalogProductSearch;
                QuantityColumn.Visibility = Visibility.Collapsed;
                ArticleColumn.Visibility = Visibility.Collapsed;
                SizeColumn.Visibility = Visibility.Collapsed;
                SizeTypeColumn.Visibility = Visibility.Collapsed;
                ColorColumn.Visibility = Visibility.Collapsed;
                OrderTypePanel.Visibility = Visibility.Collapsed;
                CardStatusColumn.Visibility = Visibility.Collapsed;
                CardTypeColumn.Visibility = Visibility.Collapsed;
                TnvedColumn.Visibility = Visibility.Collapsed;
                AddButton.Content = Localization.RuSelectProduct;
                ProductsGrid.SelectionMode = DataGridSelectionMode.Single;
                ProductsGrid.SelectionUnit = DataGridSelectionUnit.FullRow;
                ProductsGrid.ToolTip = Localization.RuSingleProductLookupHint;
            }
            StatusCombo.ItemsSource = new[] { Localization.RuStatusAll, Localization.RuFilterInTurnover, Localization.RuStatusInactive, Localization.RuFilterOutOfCirculation };
            // Filter state comes from the session and is written back in the Closed handler, so
            // reopening the window restores it.
            StatusCombo.SelectedIndex = session.StatusIndex;
            FromDatePicker.SelectedDate = session.From; ToDatePicker.SelectedDate = session.To;
            // The dates only display the period chosen by a load; they are never editable, and
            // SetLoading keeps them disabled.
            FromDatePicker.IsEnabled = ToDatePicker.IsEnabled = false;
            SearchTextBox.Text = session.Search;
            // Shows cached session rows straight away, before any network request.
            ApplyFilter();
            // Queues unresolved cached rows for details, then starts a load through the normal
            // Click handler only when the session is empty and has no pending checkpoint; a
            // pending checkpoint waits for the user to resume it.
            Loaded += (_, _) => { QueueAllDetails(); if (_session.Rows.Count == 0 && _session.Pending == null) LoadButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
            Closed += (_, _) =>
            {
                _closed = true;
                _loadCancellation?.Cancel();
                if (_detailsChanged)
                {
                    // Cache I/O can occur while a detail request is also in flight;
                    // it must never occupy the UI thread.
                    var snapshot = _session.Snapshot();
                    // Snapshot is taken on the UI thread and only its result goes to the
                    // background save; any exception from that save is ignored.
                    Task.Run(() => { try { _session.SaveSnapshot(snapshot); } catch { } });
                }
                // Runs even when no details changed, so the search text and status index always
                // persist in the session.
                session.Search = SearchTextBox.Text;
                session.StatusIndex = StatusCombo.SelectedIndex;
            };
        }

        /// <summary>
        /// Runs one full or incremental list refresh: takes the session lock, picks the period,
        /// merges incoming pages into session rows, saves at each checkpoint and on completion, and
        /// always releases the lock and resets the controls.
        /// </summary>
        private async void LoadButton_Click(object sender, RoutedEventArgs e)
        {
            // A second click while a load or selection check is in flight is ignored.
            if (_loadCancellation != null) return;
            // Hold the session exclusively for the complete refresh so that no other loader
            // updates the same resumable snapshot concurrently.
            if (!_session.LoadLock.Wait(0)) { StatusText.Text = Localization.RuListLoadOtherOwner; return; }
            // The source is disposed at method exit; the finally block clears the field first so
            // no one cancels a disposed source.
            using var cancellation = new CancellationTokenSource(); _loadCancellation = cancellation;
            try
            {
                SetLoading(true);
                var firstDate = new DateTime(2010, 1, 1);
                // The first load starts at 1 Jan 2010; later loads start one day before the date
                // of the last successful sync. Example: last sync on 15 March at 10:30 gives from
                // = 14 March 00:00, and rows from the overlapping day are replaced through the
                // merge below.
                var from = _session.Rows.Count > 0 && _session.LastSuccessfulSync is DateTime last ? last.Date.AddDays(-1) : firstDate;
                var to = DateTime.Today;
                // Only happens when the stored sync date is at least two days after today's date.
                if (from > to) throw new InvalidOperationException(Localization.RuCatalogPeriodError);
                _session.From = from; _session.To = to;
                // A resumed operation continues its stored checkpoint without redefining the period.
                if (_session.Pending == null)
                    _session.Pending = new CatalogListCheckpoint { Remaining = new List<CatalogListPeriod> { new CatalogListPeriod(from.Date, to.Date.AddDays(1).AddSeconds(-1), null, 0) } };
                // Every explicit refresh remains interruptible and persists each checkpoint.
                _session.Complete = false;
                // Existing rows keyed by RowKey with ordinal comparison; ToDictionary throws if
                // two existing rows share a key, and that error reaches the general catch below.
                var merged = _session.Rows.ToDictionary(RowKey, StringComparer.Ordinal);
                // Publish the state entered by this command before the first network wait.
                await Task.Run(_session.Save);
                // The client advances the shared Pending checkpoint and calls checkpointSaved
                // after each step, which saves the session off the UI thread.
                await _client.GetOwnProductsAsync(from, to, cancellationToken: cancellation.Token, onPage: page =>
                {
                    // A row already known by key keeps the user's typed quantity and its loaded
                    // details before being replaced, so a refresh does not lose quantities or
                    // cached cards.
                    foreach (var item in page) { var row = new SuzCatalogProductRow(item); if (merged.TryGetValue(RowKey(row), out var old)) { row.QuantityText = old.QuantityText; row.InheritDetails(old); } merged[RowKey(row)] = row; }
                    // Session rows are rebuilt from the dictionary after each page and new
                    // unresolved rows are queued for details; the grid itself changes only when
                    // ApplyFilter runs again.
                    _session.Rows.Clear(); _session.Rows.AddRange(merged.Values); StatusText.Text = "Накоплено товаров: " + _session.Rows.Count + ". Загрузка продолжается..."; QueueAllDetails();
                }, checkpoint: _session.Pending, checkpointSaved: () => Task.Run(_session.Save));
                // The next incremental period is based on the checkpoint's StartedAt value;
                // clearing Pending and setting Complete is saved right after.
                _session.LastSuccessfulSync = _session.Pending.StartedAt; _session.Pending = null; _session.Complete = true;
                await Task.Run(_session.Save);
                ApplyFilter();
                // Continue downloading details after the catalog list is complete.
                QueueAllDetails();
            }
            catch (OperationCanceledException) { StatusText.Text = "Загрузка остановлена; получено товаров: " + _session.Rows.Count + "."; }
            catch (Exception ex)
            {
                // On failure or cancellation, rows received so far stay in the session and Pending
                // stays set, so the load can be resumed.
                StatusText.Text = "Ошибка загрузки; получено товаров: " + _session.Rows.Count + ".";
                if (!_closed) MessageBox.Show(this, AppErrorLog.ForUser(ex), Localization.RuProductsLoadError, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _loadCancellation = null;
                SetLoading(false);
                // The lock taken with Wait(0) is released on every path once it was acquired.
                _session.LoadLock.Release();
                if (!_closed)
                {
                    ApplyFilter();
                    // An unfinished checkpoint must remain visibly resumable.
                    if (_session.Pending != null) StatusText.Text += " Нажмите «Продолжить загрузку», чтобы продолжить.";
                }
            }
        }
        /// <summary>
        /// Add stays disabled while anything is loading; only Cancel is usable.
        /// </summary>
        private void SetLoading(bool loading)
        {
            _listLoading = loading;
            LoadButton.IsEnabled = AddButton.IsEnabled = !loading; CancelLoadButton.IsEnabled = loading;
            FromDatePicker.IsEnabled = ToDatePicker.IsEnabled = false;
        }
        private void CancelLoadButton_Click(object sender, RoutedEventArgs e) => _loadCancellation?.Cancel();
        /// <summary>
        /// Visible rows are queued for details as the grid realizes them, so rows on screen are
        /// likely to join an early batch; lookup mode never loads details.
        /// </summary>
        private void ProductsGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Row headers display realized-row ordinals, so the numbering follows re-sorting.
            e.Row.Header = (e.Row.GetIndex() + 1).ToString();
            if (e.Row.Item is SuzCatalogProductRow row && !row.DetailsLoaded && !string.IsNullOrWhiteSpace(row.Gtin) && !_lookupMode)
            {
                _pendingDetails.Add(row);
                _detailsTimer ??= CreateDetailsTimer();
                // Loading-row events can be delivered during sorting or layout; restarting the
                // timer collects them into one batch.
                _detailsTimer.Stop(); _detailsTimer.Start();
            }
        }
        /// <summary>
        /// Adds every unresolved session row with a GTIN to the pending set and restarts the
        /// debounce timer; lookup mode never loads details.
        /// </summary>
        private void QueueAllDetails()
        {
            if (_lookupMode) return;
            // Keep previously loaded cards and add only unresolved rows.
            foreach (var row in _session.Rows.Where(r => !r.DetailsLoaded && !string.IsNullOrWhiteSpace(r.Gtin))) _pendingDetails.Add(row);
            if (_pendingDetails.Count == 0) return;
            // The notice appears only when more than one batch (over 25 rows) is pending and the
            // list is not loading.
            if (_pendingDetails.Count > 25 && !_listLoading) StatusText.Text = "Загрузка товаров завершена. Карточки: от " + _pendingDetails.Count + ". При первом расчёте операция может занять более часа; этот расчёт будет записан в кэш и повторяться не будет.";
            _detailsTimer ??= CreateDetailsTimer();
            _detailsTimer.Stop(); _detailsTimer.Start();
        }
        /// <summary>
        /// Builds the 400 ms debounce timer; each tick handles one batch and restarts the timer
        /// while rows remain, so batches run one after another, never in parallel.
        /// </summary>
        private DispatcherTimer CreateDetailsTimer()
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            timer.Tick += async (_, _) =>
            {
                timer.Stop();
                // A tick during an in-flight batch does nothing; that batch's finally block
                // restarts the timer if rows remain.
                if (_detailsLoading) return;
                _pendingDetails.RemoveWhere(r => r.DetailsLoaded);
                // Up to 25 rows are taken in the set's enumeration order and removed from the
                // pending set before the request.
                var batch = _pendingDetails.Take(25).ToList(); foreach (var row in batch) _pendingDetails.Remove(row);
                if (batch.Count == 0) return;
                _detailsLoading = true; _detailsWatch.Start();
                try
                {
                    var gtins = batch.Select(r => r.Gtin).ToList();
                    // A combined card request can fail; retry it without requiring a market record
                    // so that the valid rows still receive their catalog attributes.
                    List<ProductCardInfo> cards;
                    try { cards = await _client.GetProductInfoAsync(gtins, requireMarketRecord: true); }
                    catch { cards = await _client.GetProductInfoAsync(gtins, requireMarketRecord: false); }
                    foreach (var card in cards)
                    {
                        // Both GTINs are normalized before comparing, and every row with the same
                        // GTIN receives the card.
                        foreach (var row in batch.Where(r => LabelCatalogData.NormalizeGtin(r.Gtin) == LabelCatalogData.NormalizeGtin(card.Gtin))) { row.ApplyDetails(card); _detailsChanged = true; }
                    }
                    // Rows without a returned card are marked complete so the same GTIN is not
                    // requested again.
                    foreach (var row in batch.Where(r => !r.DetailsLoaded)) { row.MarkNoDetails(); _detailsChanged = true; }
                    // Saving after every batch keeps finished cards even if the window or
                    // application stops before the queue is empty.
                    var snapshot = _session.Snapshot(); await Task.Run(() => _session.SaveSnapshot(snapshot));
                    _detailsDone += batch.Count; if (!_closed) StatusText.Text = DetailsProgressText();
                }
                catch { _pendingDetails.Clear(); return; }
                finally { _detailsWatch.Stop(); _detailsLoading = false; if (_pendingDetails.Count > 0) timer.Start(); }
            };
            return timer;
        }
        private string DetailsProgressText()
        {
            int remaining = _pendingDetails.Count, total = _detailsDone + remaining;
            if (remaining == 0) return "Загрузка товаров и карточек завершена: " + _detailsDone + " кодов.";
            if (_listLoading) return "Накоплено товаров: " + _session.Rows.Count + ". Загрузка продолжается; карточек готово: " + _detailsDone + ".";
            // Estimate = batch seconds per processed row times remaining rows; Max avoids dividing
            // by zero. Example: 100 rows done in 200 s with 500 left gives 2 s × 500 = 1000 s,
            // about 16.7 minutes, shown as 17 minutes.
            TimeSpan estimated = TimeSpan.FromSeconds(_detailsWatch.Elapsed.TotalSeconds / Math.Max(1, _detailsDone) * remaining);
            string time = estimated.TotalMinutes < 1 ? "менее минуты" : estimated.TotalMinutes < 60 ? "около " + Math.Ceiling(estimated.TotalMinutes) + " мин." : "около " + estimated.TotalHours.ToString("0.#") + " ч.";
            return "Загрузка карточек: " + _detailsDone + " из " + total + ". Обычный интернет: до 4000 запросов/ч, 25 кодов в запросе; осталось " + time + ". Кэш сохранится.";
        }
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();
        private void StatusCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();
        /// <summary>
        /// Replaces the grid source with a new filtered list of session rows. Status index 0 keeps
        /// every status, 1–3 compare GoodStatus case-insensitively with fixed strings, and every
        /// search token must occur in the row text.
        /// </summary>
        private void ApplyFilter()
        {
            // Grid combo editing may have a pending selection while InitializeComponent raises a
            // synchronous SelectionChanged event; the named controls are not populated until later.
            if (SearchTextBox == null || StatusCombo == null || StatusText == null) return;
            // Commit whichever cell is pending before replacing ItemsSource, otherwise selecting a
            // status can trip a stale edit and make the grid appear empty even though the filter ran.
            ProductsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            ProductsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // Only the space character separates tokens. Example: "  milk 1l " gives ["milk",
            // "1l"], and a row must contain both.
            var tokens = SearchTextBox.Text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            string status = StatusCombo.SelectedIndex switch { 1 => "В обороте", 2 => "Выведен из оборота", 3 => "Выведен из оборота для производственных целей", _ => null };
            var query = _session.Rows.Where(x => status == null || string.Equals(x.Source.GoodStatus, status, StringComparison.OrdinalIgnoreCase))
                .Where(x => { string text = _lookupMode ? x.GoodName + " " + x.Gtin : x.SearchText; return tokens.Length == 0 || tokens.All(token => text.Contains(token, StringComparison.CurrentCultureIgnoreCase)); });
            var rows = query.ToList(); ProductsGrid.ItemsSource = rows;
            // The cache time is formatted with the current culture's short date and time pattern.
            string saved = _session.SavedAt == null ? "" : "; Кэш от " + _session.SavedAt.Value.ToString("g");
            StatusText.Text = "Кэш: " + _session.Rows.Count + " товаров; показано: " + rows.Count + saved + ".";
            // While a checkpoint is pending the button offers to continue the stored load instead
            // of starting a new one.
            LoadButton.Content = _session.Pending != null ? "Продолжить загрузку" : "Загрузить товары из каталога";
        }
        /// <summary>
        /// Builds the dialog result: the selected rows in lookup mode, otherwise validated order
        /// lines, first fetching cards for rows whose type still depends on catalog data.
        /// </summary>
        private async void SelectButton_Click(object sender, RoutedEventArgs e)
        {
            if (_loadCancellation != null) return;
            using var cancellation = new CancellationTokenSource();
            try
            {
                ProductsGrid.CommitEdit(DataGridEditingUnit.Cell, true); ProductsGrid.CommitEdit(DataGridEditingUnit.Row, true);
                // Multi-selection wins; the current item is used when SelectedItems is empty, and
                // an empty selection shows the message box. Setting DialogResult closes a window
                // opened with ShowDialog.
                if (_lookupMode) { var lookupRows = ((IEnumerable)ProductsGrid.SelectedItems).Cast<SuzCatalogProductRow>().ToList(); if (lookupRows.Count == 0 && ProductsGrid.SelectedItem is SuzCatalogProductRow current) lookupRows.Add(current); if (lookupRows.Count == 0) throw new InvalidOperationException(Localization.RuSelectProduct); SelectedCatalogProducts = lookupRows; SelectedCatalogProduct = lookupRows[0]; if (!_closed) DialogResult = true; return; }
                // Quantities are read from all session rows, not only the filtered view, so hidden
                // rows with quantities are included too.
                var selected = _session.Rows.Where(x => !string.IsNullOrWhiteSpace(x.QuantityText) && x.QuantityText.Trim() != "0").ToList();
                if (selected.Count < 1 || selected.Count > 10)
                    throw new InvalidOperationException("Выберите количество в 1-10 товарах");
                foreach (var row in selected)
                {
                    // Allows 1 to 2,000,000 for a single product, 1 to 150,000 each when several
                    // are ordered. "00" parses to 0 and is rejected; surrounding spaces are
                    // accepted by TryParse and by the int.Parse below.
                    if (!int.TryParse(row.QuantityText, out var quantity) || quantity < 1 || quantity > (selected.Count == 1 ? 2000000 : 150000))
                        throw new InvalidOperationException("Укажите допустимое количество для «" + row.GoodName + "»");
                }
                // Storing the source lets the Cancel button stop the card check; cancellation is
                // caught silently and no result is set.
                _loadCancellation = cancellation; SetLoading(true);
                // Details are loaded incrementally by row-loading events; only rows without a manually
                // chosen type and without loaded details are fetched explicitly here.
                var unknown = selected.Where(r => !r.OrderTypeChosenManually && !r.DetailsLoaded && !string.IsNullOrWhiteSpace(r.Gtin)).ToList();
                if (unknown.Count > 0)
                {
                    StatusText.Text = Localization.RuCardsCheckRunning;
                    var gtins = unknown.Select(r => r.Gtin).ToList();
                    List<ProductCardInfo> cards;
                    // The combined request can fail as a whole; retry it without requiring a market
                    // record so valid catalog rows never block sending.
                    try { cards = await _client.GetProductInfoAsync(gtins, cancellationToken: cancellation.Token, requireMarketRecord: true); }
                    catch (Exception) when (!cancellation.IsCancellationRequested) { cards = await _client.GetProductInfoAsync(gtins, cancellationToken: cancellation.Token, requireMarketRecord: false); }
                    foreach (var card in cards)
                    {
                        foreach (var row in unknown.Where(r => LabelCatalogData.NormalizeGtin(r.Gtin) == LabelCatalogData.NormalizeGtin(card.Gtin))) { row.ApplyDetails(card); _detailsChanged = true; }
                    }
                }
                var lines = new List<SuzOrderLine>();
                foreach (var row in selected)
                {
                    var gtin = LabelCatalogData.NormalizeGtin(row.Gtin);
                    // After normalization the GTIN must be exactly 14 ASCII digits, or the whole
                    // selection is rejected with that product's name.
                    if (gtin.Length != 14 || !gtin.All(char.IsAsciiDigit))
                        throw new InvalidOperationException("GTIN «" + row.GoodName + "» не содержит 14 цифр");
                    var type = row.OrderCisType;
                    // A type chosen by hand or taken from card details is still checked against
                    // the window's product group.
                    if (!SuzCardType.IsSupported(_group, type))
                        throw new InvalidOperationException(row.GoodName + ": «" + SuzCardType.Display(type) + "» недоступен для товарной группы «" + ProductGroups.ToRu(_group) + "»");
                    // Null name, brand and status become empty strings; GoodId is sent only when
                    // it is positive.
                    lines.Add(new SuzOrderLine(gtin, row.GoodName ?? "", row.BrandName ?? "", row.Source.GoodStatus ?? "", int.Parse(row.QuantityText), type) { GoodId = row.Source.GoodId > 0 ? row.Source.GoodId.ToString() : null });
                }
                // If the window closed during the card request, no result is set.
                if (_closed) return;
                SelectedProducts = lines; DialogResult = true;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (!_closed) MessageBox.Show(this, AppErrorLog.ForUser(ex), Localization.RuCardCheckError, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally { _loadCancellation = null; SetLoading(false); }
        }

        /// <summary>
        /// Rows with a positive GoodId are keyed as "id:" plus the id (GoodId 42 gives "id:42");
        /// others use a localized prefix plus the normalized GTIN.
        /// </summary>
        private static string RowKey(SuzCatalogProductRow row) => row.Source.GoodId > 0 ? "id:" + row.Source.GoodId : Localization.RuCatalogProductFallback + LabelCatalogData.NormalizeGtin(row.Gtin);
    }
}
