/*
 * Builds one UI card per created code order, waits in the background until the order is ready,
 * loads its codes and counts the codes' circulation statuses. The cards, the `_orders` list and
 * the shared code view (`_codes`, `_codesForOrderId`, `_codesForGtin`) are common state across
 * these methods. `AddCreatedOrderCard` starts `WaitForCardCodesAsync`, which polls `_orders` and
 * calls `FetchCardCodesAsync`. That call holds `_cardLock`, makes the card's order the active one,
 * loads the whole order and copies the codes into the card. A dispatcher timer redraws the cards
 * every 5 seconds and reloads the order list at most once per 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ThreadingTask = System.Threading.Tasks.Task;

namespace ChestnyZnakCli;

public partial class SuzOrderWindow : UserControl
{
    /// <summary>
    /// Created by ConfigureOrderUpdates and stays null until that runs.
    /// </summary>
    private DispatcherTimer? _cardsTimer;

    /// <summary>
    /// Starts at MinValue so the first tick that passes every other check reloads orders at once.
    /// </summary>
    private DateTime _nextOrderRefresh = DateTime.MinValue;

    private readonly HttpClient _http;
    private readonly TrueApiAuth _auth;
    private readonly TrueApiClient _trueApiClient;
    private readonly NationalCatalogClient _catalogClient;
    private readonly string _thumbprint;
    private readonly string _organisationInn;
    private string _productGroup;
    /// <summary>
    /// Timer ticks do nothing until this is true.
    /// </summary>
    private bool _omsVerified;
    /// <summary>
    /// While set, timer ticks skip both the redraw and the reload.
    /// </summary>
    private bool _busy;
    private Action<IReadOnlyList<string>>? _workspaceCodes;
    private ThreadingTask? _orderListRequest;
    private string? _lastVisibleCopy;

    /// <summary>
    /// The chained assignment hides both the progress text and the progress bar.
    /// </summary>
    private void ResetCreateStatus()
    {
        CreateStatusText.Text = "";
        CreateOrdersProgressText.Visibility = CreateOrdersProgressBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Ignores an order id that already has a card, so repeated calls never stack duplicates.
    /// </summary>
    private void AddCreatedOrderCard(string orderId)
    {
        if (_createdCards.Any(c => c.OrderId == orderId)) return;

        // TryAdd keeps a group already stored for this id, and the group label below reads from
        // this map rather than from `_productGroup`.
        _orderGroups.TryAdd(orderId, _productGroup);

        var card = new CreatedOrderCard { OrderId = orderId };
        card.Title = new TextBlock { Text = "Заказ на коды создан", FontSize = 15, FontWeight = FontWeights.Bold };
        var idText = new TextBlock { Text = "Номер заказа: " + orderId, Margin = new Thickness(0, 6, 0, 0),
            FontFamily = (FontFamily)FindResource("MonoFont") };
        card.Group = new TextBlock
        {
            Text = "Товарная группа: " + ProductGroups.ToRu(_orderGroups[orderId]),
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = (Brush)FindResource("SubtleTextBrush")
        };
        card.WaitLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), FontWeight = FontWeights.SemiBold };
        card.WaitPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        card.WaitPanel.Children.Add(new BusyBear { Visibility = Visibility.Visible, VerticalAlignment = VerticalAlignment.Center });
        card.WaitPanel.Children.Add(card.WaitLabel);
        // Get codes and Refresh run the same full reread, so a manual request also rechecks
        // statuses.
        card.GetCodes = MakeOrderButton("Получить коды", null, async (s, e) => await RefreshCardOrderAsync(card));
        card.Print = MakeOrderButton("Печать кодов", "PrintIcon", (s, e) => PrintCardCodes(card));
        card.Excel = MakeOrderButton("Сохранить Excel", "PrintIcon", (s, e) => ExportCardCodes(card));
        // Полное обновление карточки: свежий заказ (пустые → Получить коды),
        // потом проверка статусов (🔵→Применён→Введён) при каждом обновлении.
        card.Refresh = MakeOrderButton("Обновить", "RefreshIcon", async (s, e) => await RefreshCardOrderAsync(card));
        card.Refresh.ToolTip = "Перечитать заказ и обновить все карточки";
        card.Report = MakeOrderButton("Отчет", null, async (s, e) => await CreateCardReportAsync(card));
        card.Intro = MakeOrderButton("Авто Ввод в оборот", null, async (s, e) => await IntroduceCardCodesAsync(card));
        card.Remark = MakeOrderButton("Нанести КМ", null, async (s, e) => await ApplyNtinCardCodesAsync(card));

        card.SetsBusyText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420
        };
        card.SetsBusy = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
        card.SetsBusy.Children.Add(new BusyBear { Visibility = Visibility.Visible, VerticalAlignment = VerticalAlignment.Center });
        card.SetsBusy.Children.Add(card.SetsBusyText);
        card.Sets = MakeOrderButton("Наборы", null, async (s, e) => await CreateCardSetsAsync(card));
        // Кнопка покажется только для заказа с наборами (особые товарные группы).
        card.Sets.Visibility = Visibility.Collapsed;
        card.SetsResult = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 8),
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.SeaGreen
        };
        card.Sets.ToolTip = "Скачать файл наборов для печати КМ родителя, только для групп где можно наносить коды на товар (Молочка, Лекарства, Табак, Обувь, Одежда)";

        var transferOrder = MakeOrderButton("Перевод в заказ КМ", "RefreshIcon", async (s, e) => await TransferCardOrderAsync(card));
        transferOrder.Foreground = new SolidColorBrush(Color.FromRgb(0xB5, 0x47, 0x3C));
        transferOrder.ToolTip = "Получить информацию о переводе заказа кодов маркировки в статус 'КМ выданы'";

        // Unlike the other buttons, this one does not use the card's order.
        var createUtilisation = MakeOrderButton("Заказ отчета", "PrintIcon", (s, e) => PrepareUtilisationReport());

        var actions = new StackPanel { Children = { card.Title, idText, card.Group, card.WaitPanel,
            new WrapPanel { Margin = new Thickness(0, 10, 0, 0), Children = { createUtilisation, card.GetCodes, card.Print, card.Excel, card.Refresh } },
            new WrapPanel { Children = { card.Report, card.Sets, card.SetsResult, card.Intro, card.Remark, transferOrder } },
            card.SetsBusy } };

        card.Steps = new StackPanel();
        var stepsBorder = new Border
        {
            Background = (Brush)FindResource("InfoBoxBrush"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            MinWidth = 260,
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "ПРОВЕРКА", FontSize = 11, FontWeight = FontWeights.Bold,
                        Foreground = (Brush)FindResource("RubinBrush"),
                        Margin = new Thickness(0, 0, 0, 6)
                    },
                    card.Steps
                }
            }
        };

        // The first column takes the remaining width for the actions, and the auto column sizes
        // the check box to its content.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(actions);
        Grid.SetColumn(stepsBorder, 1);
        grid.Children.Add(stepsBorder);

        card.Root = new Border { Style = (Style)FindResource("CardStyle"), Margin = new Thickness(0, 12, 0, 0), Child = grid };
        // Inserting at index 0 in both the list and the panel keeps the newest card first and the
        // two orders aligned.
        _createdCards.Insert(0, card);
        CreatedOrdersPanel.Children.Insert(0, card.Root);
        RefreshCreatedOrderCards();
        // Starts the wait without awaiting it, so the card appears immediately and polling runs on
        // the UI thread's continuations.
        _ = WaitForCardCodesAsync(card);
    }

    private void ConfigureOrderUpdates()
    {
        // The tick runs on the dispatcher thread, so it can touch the controls directly.
        _cardsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _cardsTimer.Tick += async (_, _) =>
        {
            // Nothing runs while busy, before OMS is verified, or when neither the cards nor the
            // grid are visible.
            if (_busy || !_omsVerified || (!CreatedOrdersPanel.IsVisible && !OrdersGrid.IsVisible)) return;
            RefreshCreatedOrderCards();
            // Обновление загрузит весь заказ - редкий запрос, не чаще чем раз в 30 c,
            // и только когда экран виден.
            if (DateTime.UtcNow < _nextOrderRefresh
                || _createdCards.Any(c => c.Waiting)
                || OrdersGrid.IsKeyboardFocusWithin
                || !_orders.Any(o => o.OrderStatus is not (nameof(OrderStatus.CLOSED) or nameof(OrderStatus.CANCELED)))) return;
            // The deadline is set before awaiting, so ticks that fire during the reload see it and
            // do not start a second one. Reloads are skipped while a card is waiting, because that
            // loop reloads by itself, and while the grid has keyboard focus. They are also skipped
            // when no order is open; an empty list counts as none open.
            _nextOrderRefresh = DateTime.UtcNow.AddSeconds(30);
            try { await RefreshOrdersAsync(); RefreshCreatedOrderCards(); }
            catch (Exception exc) { AppErrorLog.Write(exc, "авто-обновление заказов"); }
        };
        // Either control loading starts the timer; starting it twice is harmless.
        CreatedOrdersPanel.Loaded += (_, _) => _cardsTimer.Start();
        OrdersGrid.Loaded += (_, _) => _cardsTimer.Start();

        void Pause(object? sender, RoutedEventArgs e)
        {
            // The timer stops only when both controls are unloaded.
            if (!CreatedOrdersPanel.IsLoaded && !OrdersGrid.IsLoaded) _cardsTimer.Stop();
        }

        CreatedOrdersPanel.Unloaded += Pause;
        OrdersGrid.Unloaded += Pause;
    }

    // ── Произвольные заказы: активация и фоновый подбор кодов ─────────────

    private async System.Threading.Tasks.Task<bool> ActivateCardAsync(CreatedOrderCard card)
    {
        // If the order is missing, the list is reloaded once and load errors are ignored; a
        // still-missing order is reported below.
        var order = _orders.FirstOrDefault(x => x.OrderId == card.OrderId);
        if (order is null)
        {
            try { await RefreshOrdersAsync(); } catch { }
            order = _orders.FirstOrDefault(x => x.OrderId == card.OrderId);
        }

        // Заказ могли отменить, пока шла загрузка списка. В такой карточке
        // оставлять его для работы с кодами опасно.
        if (!_createdCards.Contains(card)) return false;
        if (order is null)
        {
            MessageBox.Show(DialogOwner, "Заказ не найден или ещё не появился в списке.", "SUZ-пакет");
            return false;
        }

        // Selecting the order in the text box and grid makes it the active order for the shared
        // code view.
        OrderIdTextBox.Text = card.OrderId;
        OrdersGrid.SelectedItem = order;
        // The card's cached codes replace the shared view only if that view belongs to another
        // order or GTIN, or holds fewer codes. Example: the card has 100 codes and `_codes` holds
        // 40 for the same order, so the 100 are shown.
        if (card.Codes.Count > 0 && (_codesForOrderId != card.OrderId || _codesForGtin != WholeOrderCodesGtin || _codes.Count < card.Codes.Count))
        {
            ShowCodes(card.OrderId, WholeOrderGtin, card.Codes);
            _codesForGtin = WholeOrderCodesGtin;
        }
        return true;
    }

    /// <summary>
    /// Returns true only when codes were loaded and reach the expected count. The second removal
    /// check is needed because activation awaits a reload, during which the card may be closed.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> FetchCardCodesAsync(CreatedOrderCard card, bool quiet)
    {
        await _cardLock.WaitAsync();
        try
        {
            if (!_createdCards.Contains(card) || !await ActivateCardAsync(card) || !_createdCards.Contains(card)) return false;

            try { await LoadWholeOrderCodesAsync(!quiet); }
            finally
            {
                // Runs even when loading throws, saving any partial codes, but only if the shared
                // view still belongs to this order.
                if (_codesForOrderId == card.OrderId) card.Codes = _codes.ToList();
            }

            // With no expected count, any codes count as complete. Example: 300 of an expected 500
            // returns false, so the waiting loop keeps polling.
            var expected = _orders.FirstOrDefault(x => x.OrderId == card.OrderId)?.ExpectedCodes ?? 0;
            return card.Codes.Count > 0 && (expected <= 0 || card.Codes.Count >= expected);
        }
        catch (Exception exc) when (!quiet && exc is not OperationCanceledException)
        {
            // Errors are shown only for non-quiet calls. Cancellation and quiet failures fall
            // through to the bare catch and return false silently.
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(exc), "Заказ кодов", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        catch { return false; }
        finally
        {
            // Clears busy state and releases the lock on every path, then redraws so buttons
            // reflect the new codes.
            SetBusy(false, true);
            _cardLock.Release();
            RefreshCreatedOrderCards();
        }
    }

    private async ThreadingTask RefreshCardOrderAsync(CreatedOrderCard card)
    {
        // Disabling the button prevents a second overlapping reread of the same card.
        card.Refresh.IsEnabled = false;
        try
        {
            StatusText.Text = "Перечитываем заказ и обновляем карточки...";
            // Orders are reloaded before and after fetching so the status check and summary use
            // the latest order state. After each await the card may have been removed, and then
            // the method stops.
            await RefreshOrdersAsync();
            if (!_createdCards.Contains(card)) return;
            await FetchCardCodesAsync(card, false);
            await RefreshOrdersAsync();
            if (!_createdCards.Contains(card)) return;
            var refreshedOrder = _orders.FirstOrDefault(x => x.OrderId == card.OrderId);
            // Skips the status check when a check for this card is already running or there are no
            // codes.
            if (card.Codes.Count > 0 && refreshedOrder is not null && !card.Checking)
                await CheckCardCodeStatusesAsync(card, ResolveOrderProductGroup(refreshedOrder));
            if (!_createdCards.Contains(card)) return;
            var total = refreshedOrder?.ExpectedCodes ?? 0;
            // Without an expected total only the code count is reported.
            StatusText.Text = total <= 0 ? $"Кодов {card.Codes.Count}. Сводного количества нет - обновляем по готовности заказа."
                : $"Обновление завершено: коды {card.Codes.Count} из {total}, CISINFO выполнен.";
        }
        catch (Exception exc)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(exc), "Обновление заказа", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusText.Text = "Заказ не обновлен.";
        }
        finally
        {
            SetBusy(false, true);
            card.Refresh.IsEnabled = true;
            RefreshCreatedOrderCards();
        }
    }

    private async ThreadingTask WaitForCardCodesAsync(CreatedOrderCard card)
    {
        // Waiting also blocks the timer's order reloads until this loop ends.
        card.Waiting = true;
        card.WaitText = "Ждем готовности заказа кодов...";
        RefreshCreatedOrderCards();
        // Polling is limited to 15 minutes of local time, or until the card is removed.
        var started = DateTime.Now;
        try
        {
        while (DateTime.Now - started < TimeSpan.FromMinutes(15) && _createdCards.Contains(card))
        {
            var order = _orders.FirstOrDefault(x => x.OrderId == card.OrderId);
            if (order is not null)
            {
                // Codes are read only once the order is ready (its localized status, or READY from
                // SUZ); other open statuses just update the waiting text.
                if (order.OrderStatusRu == "Готов к печати" || string.Equals(order.OrderStatus, "READY", StringComparison.OrdinalIgnoreCase))
                {
                    card.WaitText = "Заказ готов, читаем коды заказа...";
                    RefreshCreatedOrderCards();
                    // A complete fetch ends the wait. Otherwise polling continues, because the
                    // order file may still be incomplete.
                    if (await FetchCardCodesAsync(card, quiet: true)) return;
                    card.WaitText = "Файл заказа не готов - повторим позже";
                }
                else if (string.Equals(order.OrderStatus, nameof(OrderStatus.CANCELED), StringComparison.OrdinalIgnoreCase)
                         || string.Equals(order.OrderStatus, nameof(OrderStatus.CLOSED), StringComparison.OrdinalIgnoreCase))
                { card.Waiting = false; card.WaitText = "Заказ завершен: " + order.OrderStatusRu; return; }
                else card.WaitText = "Статус заказа: " + order.OrderStatusRu + ". Ждем...";
                RefreshCreatedOrderCards();
            }
            // The reload runs under `_cardLock` so it never overlaps a code fetch; its errors are
            // ignored and polling goes on.
            await ThreadingTask.Delay(TimeSpan.FromSeconds(5));
            await _cardLock.WaitAsync();
            try { if (_createdCards.Contains(card)) await RefreshOrdersAsync(); }
            catch { }
            finally { _cardLock.Release(); }
        }
        // Reached after the timeout or removal; the prompt to fetch manually appears only when the
        // card has no codes.
        card.WaitText = card.Codes.Count > 0 ? "" : "Заказ еще не готов - коды можно запросить вручную.";
        }
        finally { card.Waiting = false; RefreshCreatedOrderCards(); }
    }

    /// <summary>
    /// Counts statuses over the distinct codes (ordinal comparison). Any failure leaves the
    /// previous counts, but the check time is still updated.
    /// </summary>
    private async ThreadingTask CheckCardCodeStatusesAsync(CreatedOrderCard card, string group)
    {
        card.Checking = true;
        try
        {
        var infos = await _trueApiClient.GetCisInfoBatchAsync(card.Codes.Distinct(StringComparer.Ordinal).ToList(), group, null, default, null, true);
        var statuses = infos.Select(e => e.CisInfo?.Status?.ToUpperInvariant() ?? "").ToList();
        // Counts distinct non-empty owner INNs among codes whose status is exactly "APPLIED";
        // unlike the counts below, this match is case-sensitive.
        card.AppliedForRemark = infos.Where(e => e.CisInfo?.Status == "APPLIED").Select(e => e.CisInfo!.OwnerInn).Where(c => !string.IsNullOrEmpty(c)).Distinct().Count();
        card.Introduced = statuses.Count(s => s == "INTRODUCED");
        // Counts every non-empty status except INTRODUCED and UNKNOWN. Example: APPLIED,
        // INTRODUCED, empty, UNKNOWN and EMITTED give Introduced 1, Applied 2 and StatusKnown
        // true.
        card.Applied = statuses.Count(s => s.Length > 0 && s != "INTRODUCED" && s != "UNKNOWN");
        card.StatusKnown = statuses.Count > 0;
        }
        catch { }
        finally { card.Checking = false; card.LastStatusCheck = DateTime.Now; }

        // Redraws after the finally, so Checking is already false on screen.
        RefreshCreatedOrderCards();
    }

    private async ThreadingTask ShowCardSetsButtonAsync(CreatedOrderCard card, OrderInfo order)
    {
        // The button is read before awaiting, and its visibility follows whatever
        // `OrderHasSetAsync` reports for this order.
        var button = card.Sets;
        var setOrder = await OrderHasSetAsync(order);
        button.Visibility = setOrder ? Visibility.Visible : Visibility.Collapsed;
    }
}
