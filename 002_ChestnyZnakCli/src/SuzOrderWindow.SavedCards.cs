/*
 * Builds the saved-orders tab of the order window: it rebuilds one card per created order from
 * saved state, with per-position progress, step marks and one sub-card per code buffer. Order data
 * comes from SuzState first and from JSON files under the output directory second. Each card
 * shares a list of print views between its own print button and every buffer's print button, so
 * all of them print the same summary-plus-buffers set. Buffer sub-cards are registered on the
 * tracked CreatedOrderCard so that a click can save the chosen index and call SyncOrderBuffers.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Xps;
using ClosedXML.Excel;
using ZXing;

namespace ChestnyZnakCli;

public partial class SuzOrderWindow : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Holds a display name and a value for one order-position choice; the name defaults to the
    /// full-composition label and the value to an empty string.
    /// </summary>
    private sealed class OrderPositionChoice
    {
        public string Name { get; init; } = "Полный состав";
        public string Value { get; init; } = "";
    }

    // Цвет логотипа (тёмно-красный / бордовый)
    private static readonly Color LogoRed     = (Color)ColorConverter.ConvertFromString("#8B0000")!;
    private static readonly Color LogoRedDark = (Color)ColorConverter.ConvertFromString("#5C0000")!;

    /// <summary>
    /// Races the task against a delay of the given milliseconds; if the delay wins, it throws
    /// InvalidOperationException with title as the message, and Task.WhenAny does not cancel the
    /// losing task, so it keeps running. Awaiting the finished task again passes on its result or
    /// rethrows its own exception.
    /// </summary>
    private static async Task<T> TimeoutAsync<T>(Task<T> task, int milliseconds, string title)
    {
        var completed = await Task.WhenAny(task, Task.Delay(milliseconds));
        if (completed != task)
            throw new InvalidOperationException(title);
        return await task;
    }

    /// <summary>
    /// Same race as the generic overload, for tasks without a result.
    /// </summary>
    private static async Task TimeoutAsync(Task task, int milliseconds, string title)
    {
        var completed = await Task.WhenAny(task, Task.Delay(milliseconds));
        if (completed != task)
            throw new InvalidOperationException(title);
        await task;
    }

    // ── Вкладка 6: список заказов ─────────────────────────────
    private async void ReadOrdersButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await RefreshAllOrdersAsync();
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Clears both _createdCards and the panel before rebuilding, so cards are not duplicated;
    /// BuildCreatedOrderCard refills _createdCards, which is why the count is read after the loop.
    /// </summary>
    private void LoadCreatedOrdersFromState()
    {
        _createdCards.Clear();
        CreatedOrdersPanel.Children.Clear();
        // Newest first: a CreatedAt that does not parse becomes default(DateTime), the smallest
        // value, so such orders go to the end.
        foreach (var o in SuzState.LoadOrders().OrderByDescending(o => DateTime.TryParse(o.CreatedAt, out var dt) ? dt : default))
            CreatedOrdersPanel.Children.Add(BuildCreatedOrderCard(o));
        if (CreatedOrdersCountText is not null)
            CreatedOrdersCountText.Text = _createdCards.Count.ToString();
    }

    /// <summary>
    /// New cards go to the top to match the newest-first order; the count is read after
    /// BuildCreatedOrderCard has added the card to _createdCards.
    /// </summary>
    private void AddCreatedOrderCard(OrderInfo info)
    {
        CreatedOrdersPanel.Children.Insert(0, BuildCreatedOrderCard(info));
        if (CreatedOrdersCountText is not null)
            CreatedOrdersCountText.Text = _createdCards.Count.ToString();
    }

    /// <summary>
    /// Saved state is looked up first; only when no saved order has this id is order-info.json in
    /// the order's output folder read.
    /// </summary>
    private OrderInfo? GetCreatedOrderInfo(string orderId) =>
        SuzState.LoadOrders().FirstOrDefault(info => info.OrderId == orderId) ?? ReadCreatedOrderInfo(orderId);

    /// <summary>
    /// Returns null when the file is absent; the file is expected at &lt;output
    /// directory&gt;/&lt;orderId&gt;/order-info.json.
    /// </summary>
    private OrderInfo? ReadCreatedOrderInfo(string orderId)
    {
        var path = Path.Combine(_outputDirectory, orderId, "order-info.json");
        if (!File.Exists(path)) return null;
        return JsonSerializer.Deserialize<OrderInfo>(File.ReadAllText(path), JsonOpts);
    }

    /// <summary>
    /// Reads the per-order statistics from order-stats.json next to order-info.json; a missing file
    /// gives null, which later leaves the status line empty.
    /// </summary>
    private OrderBufferStats? GetCreatedOrderStats(string orderId)
    {
        var path = Path.Combine(_outputDirectory, orderId, "order-stats.json");
        if (!File.Exists(path)) return null;
        return JsonSerializer.Deserialize<OrderBufferStats>(File.ReadAllText(path), JsonOpts);
    }

    /// <summary>
    /// Builds the whole card for one order: position progress rows, step marks, a list of print
    /// views (the order itself, then one per buffer) and a sub-card with tables and action buttons
    /// for each view. The card is recorded in _createdCards before any of that is built.
    /// </summary>
    private Border BuildCreatedOrderCard(OrderInfo info)
    {
        var card = new CreatedOrderCard { OrderId = info.OrderId };
        card.Border.BorderThickness = new Thickness(0);
        SuzTheme.ApplyCard(card.Border, selected: SelectedCreatedOrder?.OrderId == info.OrderId);
        // The Border's Tag points back to its CreatedOrderCard so handlers can recover the tracked
        // card from the visual.
        card.Border.Tag = card;

        DetachCreatedOrderCard(card);
        _createdCards.Add(card);

        // One stock snapshot is loaded per card and used both for the progress rows and for every
        // buffer print view.
        var stocks = LoadCurrentStocks();
        if (card.StatsPanel is not null)
        {
            card.StatsPanel.Children.Clear();
            foreach (var (pos, need, used, remaining) in GetCardRows(info, stocks))
            {
                var row = new StackPanel
                {
                    Margin = new Thickness(0, 0, 0, 10)
                };
                row.Children.Add(new TextBlock
                {
                    Text = pos,
                    FontSize = 12.5,
                    Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 5)
                });

                // Maximum is at least 1 so an empty need still gives a valid range, and Value is
                // clamped into it: need 0 with used 3 gives Maximum 1 and Value 1, a full bar.
                var progress = new System.Windows.Controls.ProgressBar
                {
                    Minimum = 0,
                    Maximum = Math.Max(1, need),
                    Value = Math.Clamp(used, 0, Math.Max(1, need)),
                    Height = 9,
                    BorderThickness = new Thickness(0),
                    Background = System.Windows.Media.Brushes.Transparent,
                    Foreground = System.Windows.Media.Brushes.SeaGreen
                };
                row.Children.Add(progress);

                var details = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 5, 0, 0)
                };
                // Counts use ru-RU grouping, so 12345 shows with a space as thousands separator
                // rather than a comma.
                details.Children.Add(new TextBlock
                {
                    Text = need.ToString("N0", CultureInfo.GetCultureInfo("ru-RU")),
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                    FontSize = 11.5
                });
                details.Children.Add(new TextBlock
                {
                    Text = "  —  ",
                    Foreground = System.Windows.Media.Brushes.SeaGreen,
                    FontWeight = FontWeights.Bold
                });
                details.Children.Add(new TextBlock
                {
                    Text = used.ToString("N0", CultureInfo.GetCultureInfo("ru-RU")),
                    FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.SeaGreen,
                    FontSize = 11.5
                });
                row.Children.Add(details);

                card.StatsPanel.Children.Add(row);
            }
        }

        // Done steps are green with a check mark; pending ones use the given brush or, if none, a
        // default amber.
        void AddStep(bool done, string text, System.Windows.Media.Brush? pendingBrush = null)
        {
            card.Steps.Children.Add(new TextBlock
            {
                Text           = (done ? SuzUi.CheckMark + " " : SuzUi.PendingMark + " ") + text,
                Margin         = new Thickness(0, 1, 0, 1),
                Foreground     = done ? System.Windows.Media.Brushes.SeaGreen : (pendingBrush ?? new SolidColorBrush(System.Windows.Media.Color.FromRgb(178, 106, 0))),
                FontWeight     = done ? FontWeights.Normal : FontWeights.SemiBold
            });
        }

        AddStep(true, SuzUi.Text("filled", "Заполнен"));
        AddStep(TargetDirectoryHasCodes(card), SuzUi.Text("fetched", "Получены"));
        AddStep(OrderFileExists(info.OrderId), SuzUi.Text("saved", "Сохранен"));
        // Positions are filled in before GetOrderLines is used for the sticker step and the buffer
        // tables below.
        PositionLoader.EnsureOrderPositions(info);
        if (IsStickerPrepared(info.OrderId))
            AddStep(true, SuzUi.Text("prepared", "Наклеен"));
        else
        {
            // The sticker progress is tracked by GTIN: the first line of a sticker type is used,
            // else the first line of unknown type; with neither, the step simply reads as not
            // prepared.
            var line = GetOrderLines(info).FirstOrDefault(x => IsStickerType(x.CisType))
                       ?? GetOrderLines(info).FirstOrDefault(x => x.CisType == CisType.Unknown);
            bool beingPrepared = line != null && IsStickerJobActive(line.Gtin);
            string stickerText = beingPrepared
                ? SuzUi.Text("prepared_percent", "Наклеиваем {0}%", StickerProgressPercent(line!.Gtin))
                : SuzUi.Text("not_prepared", "Не наклеен");
            var stickerBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(225, 81, 81));
            AddStep(false, stickerText, stickerBrush);
        }
        var buffers = LoadOrderBuffers(info);
        // A batch-specific open buffer takes priority over the globally saved index, and only
        // values above zero are taken as an open buffer.
        int currentOpenBufferIndex = SuzState.LoadCurrentBufferIndex();
        int batchOpenBufferIndex = GetBatchOpenBufferIndex(info.OrderId, buffers.Count);
        var openBufferIndexes = new HashSet<int>();
        if (batchOpenBufferIndex > 0)
            openBufferIndexes.Add(batchOpenBufferIndex);
        else if (currentOpenBufferIndex > 0)
            openBufferIndexes.Add(currentOpenBufferIndex);
        bool hasCurrentOrderBuffer = openBufferIndexes.Any();
        // Buffer views print codes only when this order is the one held in _smartCodesEnd and its
        // target directory has no codes yet.
        bool isCodesCurrent = _smartCodesEnd?.OrderId == info.OrderId;
        var stats = GetCreatedOrderStats(info.OrderId);
        // Stats count as partial only when their status equals one fixed value, ignoring case; the
        // line then shows the partial label in dark orange, otherwise it is blank.
        bool statsArePartial = stats?.Status?.Equals("Golovin", StringComparison.OrdinalIgnoreCase) == true;
        card.StatsLine.Text    = statsArePartial
            ? SuzUi.Text("partial", "Частично")
            : "";
        card.StatsLine.Foreground = statsArePartial ? System.Windows.Media.Brushes.DarkOrange : (Brush)FindResource("TextSecondaryBrush");

        // The first view is the order summary without codes; each buffer view gets BufferIndex
        // equal to the list count at insertion, so with two buffers they get 1 and 2, one past
        // their position in buffers.
        var printViews = new List<OrderPrintView> { new()
        {
            Info = info,
            PrintCodes = false,
            Title = SuzUi.Text("order", "Заказ")
        } };
        foreach (var buffer in buffers)
        {
            printViews.Add(new OrderPrintView
            {
                Info = info,
                TaskId = buffer.TaskId,
                BufferIndex = printViews.Count,
                OrderDate = buffer.DateTime.Split('T').FirstOrDefault() ?? "",
                Tnved = GetBufferTnved(buffer),
                CodesFileSuffix = "",
                PrintCodes = isCodesCurrent && !TargetDirectoryHasCodes(card),
                Title = SuzUi.Text("order_with_stock", "Заказ со стока"),
                Stocks = stocks
            });
        }

        // One handler prints every view of this order; the per-buffer print buttons raise this
        // same Click event. Any failure is shown in a message box, logged and reflected in the
        // status text.
        card.PrintButton.Click += async (_, _) =>
        {
            try
            {
                // In dry-run mode the status says printing happens without write-off; in other
                // modes it asks to read codes first.
                SetStatus(SuzState.CurrentMode == SuzState.OperationMode.DryRun
                    ? SuzUi.Text("printing_dry", "Печатаю (dry run, без списания)")
                    : SuzUi.Text("read_codes_first", "Сначала нужно нажать 2 - Прочитать коды"));
                AddLog(SuzUi.Text("log_print_saved_order", "Печать сохраненного заказа: {0}", info.OrderId));
                await PrintPreparedOrderViewsAsync(printViews);
                SuzState.SaveCurrentBufferIndex(printViews[0].BufferIndex - 1);
                AddLog(SuzUi.Text("production_created", "Заказ напечатан: {0}", info.OrderId));
                SetStatus(SuzUi.Text("ready_dry", "Подготовлен"));
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    SuzUi.Text("print_order_error", "Не удалось напечатать заказ:\r\n\r\n{0}", ex.Message),
                    SuzUi.Text("orders", "Заказы"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                AddLog(SuzUi.Text("log_error", "Ошибка: {0}", ex.Message));
                SetStatus(SuzUi.Text("failed", "Ошибка"));
            }
        };

        // k counts views including the summary; the default-open fallback applies only when
        // nothing is marked open and both the view's index and k are zero.
        int k = 0;
        foreach (var printView in printViews)
        {
            // buffer is null when no loaded buffer has this view's TaskId; the sub-card then falls
            // back to the current time and the order's own lines.
            var buffer = buffers.FirstOrDefault(b => b.TaskId == printView.TaskId);
            int index = printView.BufferIndex - 1;
            bool isOpen = openBufferIndexes.Contains(index)
                          || (!hasCurrentOrderBuffer
                              && index == k && index == 0);
            k++;

            var bufferCard = new Border
            {
                Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(14, 10, 14, 12),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Selected buffers get an amber border on a pale yellow background, others a grey
            // border on near-white.
            void ApplyBufferSelection(bool selected)
            {
                bufferCard.BorderBrush = new SolidColorBrush(selected
                    ? Color.FromRgb(178, 106, 0)
                    : Color.FromRgb(211, 217, 226));
                bufferCard.Background = new SolidColorBrush(selected
                    ? Color.FromRgb(255, 250, 235)
                    : Color.FromRgb(249, 250, 252));
            }

            // Sub-cards are registered only when the root carries its CreatedOrderCard in Tag; the
            // "TaskId:index" tag lets SyncOrderBuffers match them later.
            if (card.Root.Tag is CreatedOrderCard tracked)
            {
                bufferCard.Tag = $"{printView.TaskId}:{index}";
                tracked.AdditionalCardBorders.Add(bufferCard);
            }

            ApplyBufferSelection(isOpen);
            var bufferPanel = new StackPanel();
            bufferCard.Child = bufferPanel;
            var bufferTitle = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            bufferTitle.Children.Add(new TextBlock
            {
                Text = SuzUi.Text("buffer", "Буфер") + ": ",
                FontWeight = FontWeights.SemiBold,
                FontSize = 12.5,
                Foreground = (Brush)FindResource("TextSecondaryBrush")
            });
            bufferTitle.Children.Add(new TextBlock
            {
                Text = printView.Title ?? "",
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Foreground = (Brush)FindResource("TextPrimaryBrush"),
                TextWrapping = TextWrapping.Wrap
            });
            bufferPanel.Children.Add(bufferTitle);
            // A click marks this sub-card selected, saves its zero-based index as the current
            // buffer and lets SyncOrderBuffers update the card's other buffer sub-cards.
            bufferCard.PreviewMouseLeftButtonUp += (_, _) =>
            {
                ApplyBufferSelection(true);
                SuzState.SaveCurrentBufferIndex(index);
                if (card.Root.Tag is CreatedOrderCard tracked)
                    SyncOrderBuffers(tracked, index);
            };

            // The shown buffer number is one-based; without a buffer the fill time is now, in the
            // sortable "s" format that Ts receives.
            bufferPanel.Children.Add(new TextBlock
            {
                Text =
                    $"{SuzUi.Text("buffer", "Буфер")} {index + 1}  |  " +
                    $"{SuzUi.Text("filled", "Заполнен")}: {Ts(buffer?.DateTime ?? DateTime.Now.ToString("s"))}",
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                FontSize = 12.5
            });
            bufferPanel.Children.Add(new TextBlock
            {
                Text = SuzUi.Text("buffer_task", "Задание буфера") + ": " + (buffer?.TaskId ?? "")
            });

            if (buffer is not null)
            {
                // Expected codes are the sum of all order line quantities, at least 1; the
                // percentage is capped at 100. Lines of 6 and 4 with 7 codes show 70% (7/10) in
                // orange; 12 codes show 100% (12/10) in green.
                int expected = Math.Max(1, (int)GetOrderLines(info).Sum(l => l.Quantity));
                int actual = buffer.Codes.Count;
                double filledPercent = Math.Min(100, actual * 100.0 / expected);
                bufferPanel.Children.Add(new TextBlock
                {
                    Text = SuzUi.Text("buffer_filled", "Буфер заполнен на") + $" {filledPercent:F0}% ({actual}/{expected})",
                    Foreground = actual >= expected ? System.Windows.Media.Brushes.SeaGreen : System.Windows.Media.Brushes.DarkOrange,
                    Margin = new Thickness(0, 3, 0, 4)
                });
                bufferCard.ToolTip = new ToolTip { 
                    Content = new TextBlock { 
                        Text = SuzUi.Text("buffer_filled", "Буфер заполнен на") + $" {filledPercent:F0}% ({actual}/{expected}) " + 
                            SuzUi.Text("buffer_tt_how_much", "\r\nРасчитано по листу сбора и по TNVED бутылки. Процент заполнения буфера по общему количеству кодов.") 
                    },
                    BorderBrush = FindResource("BorderBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Transparent,
                    Background = FindResource("PanelBackgroundBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Transparent,
                    Foreground = FindResource("TextPrimaryBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Transparent,
                    Padding = new System.Windows.Thickness(4)
                };
            }
            // Maps each type key to its code count; lookups below use the GTIN as key and give 0
            // when it is absent.
            var done = SplitByType(GetBufferCodes(buffer)).ToDictionary(type => type.Key, type => type.Value.Count);
            // Maps a bottle code (or a made-up per-unit key) to its type name; keys are
            // case-insensitive, so keys that differ only in case count once.
            var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (buffer is not null)
            {
                // With a buffer, sources come from the report blocks of this order that have a
                // name and a bottle type, keyed by their code.
                foreach (var block in SuzCisReportReader.ParseBlockForOrder(buffer.Info.ReportId!, info.OrderId))
                    if (!string.IsNullOrWhiteSpace(block.Name) && SuzCisReportReader.IsBottleCisType(block.CisType))
                        sources[block.Cis] = SuzCardType.CisName(block.CisType);
            }
            else
            {
                // Without a buffer, each unit of a bottle line gets its own key: quantity 3 of
                // GTIN G gives "G", "G\n2" and "G\n3", so all three are counted.
                foreach (var line in GetOrderLines(info).Where(line => line.Quantity > 0 && SuzCisReportReader.IsBottleCisType(line.CisType)))
                {
                    for (var number = 1; number <= line.Quantity; number++)
                        sources[line.Gtin + (number == 1 ? "" : "\n" + number)] = SuzCardType.CisName(line.CisType);
                }
            }
            // Counts units per type name, e.g. two keys of one type and one of another give
            // {first: 2, second: 1}, which feeds the summary text.
            var sourceCounts = sources.Values.GroupBy(value => value).ToDictionary(group => group.Key, group => group.Count());
            var sourceHtml = BuildBufferSourcesHtml(sourceCounts);
            if (!string.IsNullOrWhiteSpace(sourceHtml))
            {
                var sourceRow = new Grid { Margin = new Thickness(0, 5, 0, 5) };
                sourceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                sourceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var sourceText = ToInlineTextBlock(sourceHtml);
                sourceText.TextWrapping = TextWrapping.Wrap;
                sourceRow.Children.Add(sourceText);
                var sourceDetailsButton = new System.Windows.Controls.Button
                {
                    Content = SuzUi.Text("details", "Детали"),
                    MinWidth = 88,
                    Height = 30,
                    Padding = new Thickness(14, 0, 14, 0),
                    Margin = new Thickness(12, 0, 0, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                    Style = (Style)FindResource("SecondaryButtonStyle")
                };
                sourceDetailsButton.Click += (_, _) =>
                {
                    // The detail text is stored under a fresh id only while the dialog is shown
                    // and removed once ShowRecentLogDialog returns; entries are sorted by type
                    // then key, with the newline in keys shown as a space ("G 2").
                    var detailId = Guid.NewGuid().ToString("N");
                    _bufferSourceDetails[detailId] = string.Join("\r\n", sources.OrderBy(p => p.Value).ThenBy(p => p.Key)
                        .Select(p => p.Value +": " + p.Key.Replace("\n", " ")));
                    using var _ = new SuzBusyScope(SuzUi.Text("details", "Детали"));
                    ShowRecentLogDialog("sources", SuzUi.Text("bookmark_bottle_sources", "Источники бутылок буфера {0}", $"{index + 1}"),
                        null, _bufferSourceDetails[detailId]);
                    _bufferSourceDetails.Remove(detailId);
                };
                sourceRow.Children.Add(sourceDetailsButton);
                bufferPanel.Children.Add(sourceRow);
            }

            // Views whose BufferIndex points into buffers use that buffer's lines; the summary
            // view, or one out of range, uses the order lines.
            var bufferLines = printView.BufferIndex > 0 && printView.BufferIndex <= buffers.Count
                ? GetPrintViewLines(printView, buffers[printView.BufferIndex - 1]).ToList() : GetOrderLines(info);
            // Lines with a positive quantity are grouped as water, set or component and shown in
            // that order.
            foreach (var group in bufferLines.Where(line => line.Quantity > 0).GroupBy(line =>
                         line.IsBottledWater ? "water" :
                         line.IsSet ? "set" :
                         "component")
                     .OrderBy(g => g.Key == "water" ? 0 : g.Key == "set" ? 1 : 2)
                     .Take(Math.Min(bufferLines.Count, 10)))
            {
                string key = group.Key;
                string typeTitle = key == "component" ? SuzUi.Text("component", "Компонент") : SuzUi.Text(key, key == "water" ? "Вода" : "Набор");
                bufferPanel.Children.Add(new TextBlock { Text = typeTitle, FontWeight = FontWeights.SemiBold, FontSize = 12.5,});
                var tableGrid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
                // Each group becomes a two-row grid with one equal column per line: the header row
                // shows quantity, GTIN and name, and the row below shows status.
                int columnCount = group.Count();
                for (int column = 0; column < columnCount; column++)
                    tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                int rowIndex = 0;
                tableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                int col = 0;
                foreach (var p in group)
                {
                    var header = new TextBlock
                    {
                        Text = p.Quantity + "  " + p.Gtin + "  " + p.Name,
                        Margin = new Thickness(0, 3, 0, 0),
                        FontSize = 9.5,
                        FontWeight = FontWeights.SemiBold,
                        ToolTip = p.Gtin + "  " + p.Name + "  " + done.GetValueOrDefault(p.Gtin) + "/" + p.Quantity,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = System.Windows.TextAlignment.Left,
                        Foreground = (Brush)FindResource("TextPrimaryBrush")
                    };
                    Grid.SetRow(header, rowIndex);
                    Grid.SetColumn(header, col++);
                    tableGrid.Children.Add(header);
                }
                rowIndex++;
                tableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                col = 0;
                foreach (var p in group)
                {
                    int ready = done.GetValueOrDefault(p.Gtin);
                    // A line is complete when its ready count reaches its quantity; 3 ready of 5
                    // shows the pending mark with "3/5", and 5 of 5 shows only the check mark.
                    var text = (ready >= p.Quantity ? SuzUi.CheckMark : SuzUi.PendingMark + $" {ready}/{p.Quantity}");
                    var statusText = new TextBlock
                    {
                        Text = text,
                        FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0, 3, 8, 4),
                        FontSize = 9.5,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = System.Windows.TextAlignment.Left,
                        Foreground = Brushes.SeaGreen
                    };
                    Grid.SetRow(statusText, rowIndex);
                    Grid.SetColumn(statusText, col++);
                    tableGrid.Children.Add(statusText);
                }
                bufferPanel.Children.Add(tableGrid);
            }
            // Raising Click on the card's print button runs the handler above, so this button
            // prints the whole order and all its buffers, not only this buffer.
            bufferPanel.Children.Add(SuzUi.CreatePrimaryButton(
                SuzUi.Text("print_order", "Печатать этот заказ"),
                (_, _) => { (card.PrintButton as System.Windows.Controls.Button)?.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); },
                "PrimaryButtonStyle"));

            card.BuffersPanel.Children.Add(bufferCard);

            Button ActionButton(string text, string style, RoutedEventHandler click) =>
                SuzUi.CreateSecondaryButton(text, style, click);

            Button AtColumn(Button button, int column)
            {
                Grid.SetColumn(button, column);
                return button;
            }

            // Five equal columns hold four action buttons in columns 0 to 3. CSV, Excel and
            // fix-production first restore this card's selection, because the shared handlers act
            // on the selected order.
            bufferPanel.Children.Add(new System.Windows.Controls.Grid
            {
                Margin = new Thickness(0, 12, 0, 0),
                ColumnDefinitions =
                {
                    new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) },
                    new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) },
                    new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) },
                    new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) },
                    new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) }
                },
                Children =
                {
                    AtColumn(ActionButton(SuzUi.Text("mark_filled", "Заполненным"), "PrimaryButtonStyle", (_, _) => AssignEmptyBufferCodes(card)), 0),
                    AtColumn(ActionButton(SuzUi.Text("export_csv", "CSV"), "SecondaryButtonStyle", (_, _) => { RestoreCardSelection(card); OrderCsvExportButton_Click(this, new RoutedEventArgs()); }), 1),
                    AtColumn(ActionButton(SuzUi.Text("export_excel", "Excel"), "SecondaryButtonStyle", (_, _) => { RestoreCardSelection(card); OrderExcelExportButton_Click(this, new RoutedEventArgs()); }), 2),
                    AtColumn(ActionButton(SuzUi.Text("fix_production", "Зафиксировать ввод"), "SecondaryButtonStyle", (_, _) => { RestoreCardSelection(card); CreateUtilisationMenuItem_Click(this, new RoutedEventArgs());  }), 3)
                }
            });

            bufferPanel.Children.Add(new System.Windows.Controls.Grid
            {
                Margin = new Thickness(0, 8, 0, 0),
                ColumnDefinitions =
                {
                    new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) },
                    new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) }
                }
            });
        }
        return card.Root;
    }

}
