/*
 * Drives the order-codes part of the order window: picking an order fills a position list with a
 * whole-order entry plus, when the order has no parts, one entry per buffer, and picking a
 * position loads and shows the codes archived for it. ShowCodes replaces the shown _codes and
 * records their order and GTIN in _codesForOrderId and _codesForGtin, which SaveAndShowCodes uses
 * to decide whether a new block adds to the view or replaces it. Fetching and restoring go through
 * SaveAndShowCodes, which shows, archives and reloads each block. The save, CSV and print handlers
 * then work from the _codes and _codesForOrderId that ShowCodes last set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ChestnyZnakCli;

public partial class SuzOrderWindow
{
    private void OrdersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections that are not an OrderInfo, such as a cleared selection, are ignored.
        // RefreshCreatedOrderCards is queued with BeginInvoke, so it runs after this selection
        // change has been handled.
        if (OrdersGrid.SelectedItem is not OrderInfo order) return;
        Dispatcher.BeginInvoke(new Action(RefreshCreatedOrderCards));

        // The form-sets button is hidden at once, and UpdateFormSetsButtonAsync is started without
        // being awaited, so this handler returns before that update finishes.
        FormSetsButton.Visibility = Visibility.Collapsed;
        _ = UpdateFormSetsButtonAsync(order);
        UpdateOrderDocumentButton();

        var orderId = order.OrderId ?? string.Empty;
        // Codes shown for another order are dropped together with the three buttons that act on
        // them, so save and print cannot reach codes of a previously selected order. Reselecting
        // the same order keeps them, and a null OrderId compares as an empty text.
        if (!string.Equals(_codesForOrderId, orderId, StringComparison.Ordinal))
        {
            _codes.Clear();
            SaveCodesButton.IsEnabled = false;
            SaveCodesCsvButton.IsEnabled = false;
            PrintLabelsButton.IsEnabled = false;
            _codesForOrderId = _codesForGtin = string.Empty;
        }

        OrderIdTextBox.Text = orderId;
        var buffers = order.Buffers ?? new List<OrderBufferInfo>();
        // The first choice has a null buffer and stands for the whole order.
        var positions = new List<OrderPositionChoice>
        {
            new(L("Весь заказ"), null)
        };
        if (order.Parts == null)
        {
            positions.AddRange(buffers.Select(buffer => new OrderPositionChoice(buffer.DisplayText, buffer)));
        }
        OrderBuffersCombo.ItemsSource = positions;
        // Selecting the first entry picks the whole-order choice, whose handler then shows the
        // archived codes for the whole order.
        OrderBuffersCombo.SelectedIndex = 0;
    }

    private void OrderBuffersCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (OrderBuffersCombo.SelectedItem is not OrderPositionChoice position) return;
        // For the whole order the GTIN and quantity boxes are disabled, and the quantity is the
        // sum of LeftInBuffer with negatives counted as zero: buffers with 5, -2 and 3 left give
        // 8. With no order or no buffer list the quantity is "0".
        if (position.Buffer == null)
        {
            CodesGtinTextBox.IsEnabled = CodesQuantityTextBox.IsEnabled = false;
            CodesGtinTextBox.Text = string.Empty;
            CodesQuantityTextBox.Text = (OrdersGrid.SelectedItem as OrderInfo)?.Buffers?
                .Sum(buffer => Math.Max(0, buffer.LeftInBuffer)).ToString() ?? "0";
            ShowArchivedWholeOrder();
            UpdateRestoreButton();
            return;
        }

        var buffer = position.Buffer;
        CodesGtinTextBox.IsEnabled = CodesQuantityTextBox.IsEnabled = true;
        // A position with a different GTIN clears codes that are already shown, in the same way as
        // an order change. When nothing is shown there is nothing to clear.
        if (_codes.Count > 0 && !string.Equals(_codesForGtin, buffer.Gtin, StringComparison.Ordinal))
        {
            _codes.Clear();
            SaveCodesButton.IsEnabled = false;
            SaveCodesCsvButton.IsEnabled = false;
            PrintLabelsButton.IsEnabled = false;
            _codesForOrderId = _codesForGtin = string.Empty;
        }
        CodesGtinTextBox.Text = buffer.Gtin ?? string.Empty;
        UpdateRestoreButton();
        // The quantity is at least 1, so a buffer with 0 left shows 1.
        CodesQuantityTextBox.Text = Math.Max(1, buffer.LeftInBuffer).ToString();

        try
        {
            // The archived codes for this order and GTIN are registered in CodePoolStore before
            // they are shown. The release method comes from the loaded order when there is one,
            // otherwise from the method saved for the organisation and order, and is empty when
            // neither is found. Any failure here ends only in a status message.
            var orderId = OrderIdTextBox.Text.Trim();
            var gtin = buffer.Gtin ?? string.Empty;
            var codes = SuzCodeArchive.Load(CodeArchiveScope, orderId, gtin);
            var order = _orders.FirstOrDefault(x => string.Equals(x.OrderId, orderId, StringComparison.Ordinal));
            var method = order != null ? ResolveReleaseMethod(order) : Settings.LoadSuzOrderMethod(_organisationInn, orderId) ?? string.Empty;
            CodePoolStore.Upsert(_organisationInn, SelectedOrderGroup, orderId, gtin, method, codes);
            ShowCodes(orderId, gtin, codes);
        }
        catch (Exception ex) { StatusText.Text = L("Архив кодов недоступен: ") + ex.Message; }
    }

    private void ShowArchivedWholeOrder()
    {
        if (OrdersGrid.SelectedItem is not OrderInfo order || string.IsNullOrWhiteSpace(order.OrderId)) return;
        try
        {
            var codes = LoadSavedCodes(order);
            ShowCodes(order.OrderId, WholeOrderGtin, codes);
            // ShowCodes has stored WholeOrderGtin, and this overwrite makes the view's GTIN differ
            // from any position's GTIN. Picking a position then always clears these codes, and
            // SaveAndShowCodes never adds a position block to them.
            _codesForGtin = WholeOrderCodesGtin;
            // This replaces the summary that ShowCodes has just written. The text depends on
            // whether any codes were saved for the order.
            CodesSummaryText.Text = codes.Count > 0
                ? F("Ранее скачано: {0} кодов по покупке; в заказе позиций: {1}. Получить недостающие можно из разных позиций заказа.",
                    codes.Count, order.Buffers?.Count ?? 0)
                : F("Новых кодов не получено: во всех {0} позициях товары уже отданы в кодах по покупке и остались в остатке. Уменьшите количество для нужной партии или нажмите «Вернуть коды», чтобы разделить ранее полученные коды по покупке обратно по позициям.",
                    order.Buffers?.Count ?? 0);
        }
        catch (Exception ex) { StatusText.Text = L("Архив кодов недоступен: ") + ex.Message; }
    }

    /// <summary>
    /// The exceptions of this async void handler are handled here. An exhausted buffer is reported
    /// as information, and the order list is refreshed with any refresh error ignored. The finally
    /// block clears the busy state in every outcome.
    /// </summary>
    private async void GetCodesButton_Click(object sender, RoutedEventArgs e)
    {
        try { await LoadWholeOrderCodesAsync(true); }
        catch (SuzBufferExhaustedException ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), L("Коды уже получены"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            try { await RefreshOrdersAsync(); } catch { /* обновление списка не критично */ }
            StatusText.Text = L("Коды уже получены");
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), L("Ошибка"), MessageBoxButton.OK, MessageBoxImage.Error);
            StatusText.Text = L("Коды не получены");
        }
        finally
        {
            SetBusy(false, true);
        }
    }

    /// <summary>
    /// The OMS id is lower-cased, so ids that differ only in letter case share one archive scope.
    /// </summary>
    private string CodeArchiveScope =>
        _auth.ArchiveScope + "/" + _omsId.ToLowerInvariant();

    // The texts of the order codes tab are written in Russian: L takes one as it is, F formats one
    // with its values.
    private static string L(string text) => text;
    private static string F(string format, params object?[] values) => string.Format(format, values);

    // The codes shown for the whole order: ShowCodes gets WholeOrderGtin, and the view then keeps
    // WholeOrderCodesGtin as its GTIN, which no position's GTIN equals.
    private const string WholeOrderGtin = "весь заказ";
    private const string WholeOrderCodesGtin = "все GTIN заказа";

    /// <summary>A catalog text in its composed (NFC) form, trimmed; null gives an empty text.</summary>
    private static string NormNfc(string? value) => (value ?? string.Empty).Normalize(System.Text.NormalizationForm.FormC).Trim();

    /// <summary>
    /// A loaded order gives its product group through ResolveOrderProductGroup. Otherwise the group
    /// stored for the order id is used, and failing that the selected order group.
    /// </summary>
    private string GroupForOrder(string orderId)
    {
        var order = _orders.FirstOrDefault(x => x.OrderId == orderId);
        if (order == null) return _orderGroups.GetValueOrDefault(orderId, SelectedOrderGroup);
        return ResolveOrderProductGroup(order);
    }

    private void ShowCodes(string orderId, string gtin, IEnumerable<string> codes)
    {
        // Duplicates are removed with ordinal comparison, keeping the first occurrence, so the
        // merged lists from SaveAndShowCodes show each code once: A, B, A becomes A, B.
        var visible = codes.Distinct(StringComparer.Ordinal).ToList();
        _codes.Clear();
        foreach (var code in visible) _codes.Add(code);
        _codesForOrderId = orderId;
        _codesForGtin = gtin;
        // An order that is not in _orders counts as complete. Only complete codes of a workspace
        // order are passed to _workspaceCodes, and the save buttons need complete, non-empty
        // codes.
        var complete = _orders.FirstOrDefault(o => o.OrderId == orderId)?.HasCompleteCodes(visible.Count) ?? true;
        if (complete && _workspaceOrders.Contains(orderId)) _workspaceCodes?.Invoke(visible);
        SaveCodesButton.IsEnabled = complete && _codes.Count > 0;
        if (SaveCodesCsvButton != null) SaveCodesCsvButton.IsEnabled = complete && _codes.Count > 0;
        var printGroup = GroupForOrder(orderId);
        // Printing also needs at least one code that IsFullMarkingCode accepts for the order's
        // product group.
        PrintLabelsButton.IsEnabled = complete && _codes.Any(c => LabelPrintWindow.IsFullMarkingCode(c, printGroup));
        RefreshCreatedOrderCards();
        CodesSummaryText.Text = _codes.Count > 0
            ? F("Показаны коды по покупке: {0}. Кнопка «{1}» вернёт их только в ту позицию, из которой были получены, и те же коды покажет непосредственно после генерации.",
                _codes.Count, gtin)
            : L("Для этой позиции новые коды по покупке не получены: вся партия уже отдана в других кодах по покупке. Чтобы заново разделить ранее полученные коды, нажмите «Вернуть коды».");
    }

    private void SaveAndShowCodes(string orderId, string gtin, OrderCodesResponse block)
    {
        // Shown codes are kept only when they already belong to this order and GTIN, so successive
        // blocks for one position add up. Any other view is replaced by the new block.
        var existing = _codesForOrderId == orderId && _codesForGtin == gtin
            ? _codes.ToList()
            : new List<string>();
        // The block is shown before it is archived, so its codes stay on screen even if saving
        // fails. That failure is rethrown as an InvalidOperationException that wraps the cause.
        ShowCodes(orderId, gtin, existing.Concat(block.Codes ?? new List<string>()));
        try
        {
            SuzCodeArchive.Save(CodeArchiveScope, orderId, gtin, block);
            // A failed visible copy is ignored, and in that case the assignment is skipped.
            try { _lastVisibleCopy = SuzCodeArchive.SaveVisibleCopy(orderId, gtin, block.Codes ?? new List<string>()); }
            catch { /* видимая копия не требуется для сохранения кодов */ }
            var order = _orders.FirstOrDefault(x => string.Equals(x.OrderId, orderId, StringComparison.Ordinal));
            CodePoolStore.Upsert(_organisationInn, SelectedOrderGroup, orderId, gtin,
                order != null ? ResolveReleaseMethod(order) : Settings.LoadSuzOrderMethod(_organisationInn, orderId) ?? string.Empty,
                block.Codes);
            // After archiving, the view is rebuilt from the shown codes plus the full archive for
            // the order and GTIN, and ShowCodes removes the overlap.
            ShowCodes(orderId, gtin, _codes.Concat(SuzCodeArchive.Load(CodeArchiveScope, orderId, gtin)));
        }
        catch (Exception ex) { throw new InvalidOperationException(L("Ошибка сохранения кодов: ") + ex.Message, ex); }
        // The count is taken after duplicates have been removed.
        StatusText.Text = F("Получено кодов: {0}.", _codes.Count) + (_lastVisibleCopy == null ? string.Empty : L(" Видимая копия: ") + _lastVisibleCopy);
    }

    private void SaveCodesCsvButton_Click(object sender, RoutedEventArgs e)
    {
        // With no codes, no save dialog is opened.
        if (_codes.Count == 0) return;
        // The suggested file name carries the local time in the yyyyMMdd-HHmmss form.
        var dialog = new SaveFileDialog { Filter = L("CSV-файл|*.csv"), FileName = "codes-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv" };
        if (dialog.ShowDialog(DialogOwner) != true) return;
        try
        {
            SuzCodeArchive.ExportCsv(dialog.FileName, _codes);
            MessageBox.Show(DialogOwner, F("Коды выгружены: {0} шт. Один код в строке; строки 01–18 остаются вводом числом, а не датой Excel.", _codes.Count), L("Ошибка"));
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), L("Ошибка"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void UpdateRestoreButton()
    {
        if (RestoreCodesButton is null) return;
        var selectedPosition = (OrderBuffersCombo.SelectedItem as OrderPositionChoice)?.Buffer;
        // A position can be restored when it has codes and some of them have been taken: a total
        // of 100 with 40 left qualifies, while 100 with 100 left does not by this test.
        var restorableBuffer = selectedPosition != null
                               && selectedPosition.TotalCodes > 0
                               && selectedPosition.LeftInBuffer < selectedPosition.TotalCodes;
        // This reads the archive each time it runs. Codes in the archive for the GTIN also allow
        // restoring.
        var hasCodesToRestore = selectedPosition?.Gtin is { } restoreGtin &&
                                SuzCodeArchive.Load(CodeArchiveScope, OrderIdTextBox.Text.Trim(), restoreGtin).Count > 0;
        // The whole-order choice, with a null position, always qualifies once the state is not
        // busy and the OMS connection is verified.
        RestoreCodesButton.IsEnabled = !_busy && _omsVerified &&
                                       (restorableBuffer || hasCodesToRestore || selectedPosition == null);
        RestoreCodesButton.ToolTip = RestoreCodesButton.IsEnabled
            ? L("Можно вернуть коды по покупке: та же операция также уже получила соответствующие этикетки")
            : L("Вернуть коды можно после проверки подключения, когда у позиции есть полученные коды");
        // The tooltip is shown on a disabled button too, so it can explain why the button is off.
        ToolTipService.SetShowOnDisabled(RestoreCodesButton, true);
    }

    private async void RestoreCodesButton_Click(object sender, RoutedEventArgs e)
    {
        // A second click while the window is busy does nothing.
        if (_busy) return;
        try
        {
            EnsureVerified();
            SetBusy(true, true);
            RestoreCodesButton.Content = L("Возвращаю…");
            // The empty operation awaited at Render priority yields to the dispatcher, so the new
            // button text can be drawn before the requests start.
            await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.Render);
            // The whole-order choice takes the same path as getting codes, and the finally block
            // still resets the button text and the busy state.
            if ((OrderBuffersCombo.SelectedItem as OrderPositionChoice)?.Buffer == null)
            {
                await LoadWholeOrderCodesAsync(true);
                return;
            }

            var orderId = Required(OrderIdTextBox.Text, L("Заказ"));
            var gtin = NormalizeGtin(CodesGtinTextBox.Text);
            // The archived codes are shown first and their order and GTIN are recorded, so each
            // returned block below is added to them rather than replacing them.
            ShowCodes(orderId, gtin, SuzCodeArchive.Load(CodeArchiveScope, orderId, gtin));
            StatusText.Text = L("Запрашиваю у системы маркировки ранее полученные коды по покупке для выбранной позиции…");
            var client = CreateClient();
            var blocks = await client.GetCodeBlocksAsync(orderId, gtin);
            // Blocks without an id are skipped and repeated ids are fetched once. Each block is
            // retried, saved and merged in turn, so a failure stops the loop after the earlier
            // blocks have already been archived.
            foreach (var block in blocks
                         .Where(block => !string.IsNullOrWhiteSpace(block.BlockId))
                         .DistinctBy(block => block.BlockId))
            {
                SaveAndShowCodes(orderId, gtin, await client.RetryCodeBlockAsync(block.BlockId!));
            }

            StatusText.Text = F("Коды возвращены: {0}. Они идут прямо в выбранную позицию.", _codes.Count);
            // When nothing came back, the user is told and the grid is left as it is.
            if (_codes.Count == 0)
            {
                MessageBox.Show(DialogOwner, L("Для выбранной позиции система маркировки не вернула сохранённые коды по покупке. Убедитесь, что выбрана именно с полученная позиция заказа, и попробуйте ещё раз."), L("Коды не возвращены"));
                return;
            }

            CodesGrid.SelectedIndex = 0;
            CodesGrid.ScrollIntoView(CodesGrid.SelectedItem);
            CodesGrid.BringIntoView();
            MessageBox.Show(DialogOwner,
                F("Перенесены {0} имеющихся кодов по покупке. Их можно печатать на этикетках нужного размера.", _codes.Count),
                L("Операция «Перевод в разрешительный режим» доступна"), MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // The message includes the number of codes on screen, which are still there after the
            // failure.
            MessageBox.Show(DialogOwner, F("{0}. Операция «Вернуть PDF этикетками» может ответить, что все коды уже развёрнуты; если на экране есть {1} кодов — печатать с экрана.", ex.Message, _codes.Count), L("Коды не возвращены"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            RestoreCodesButton.Content = L("Вернуть коды");
            SetBusy(false, true);
        }
    }

    private async void CloseOrderButton_Click(object sender, RoutedEventArgs e)
    {
        string orderId;
        // The order is checked before the confirmation, so a failed check shows no question.
        try { EnsureVerified(); orderId = Required(OrderIdTextBox.Text, L("Заказ")); }
        catch (Exception ex) { MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), L("Ошибка")); return; }
        // The default answer is No, and any answer but Yes cancels.
        if (MessageBox.Show(DialogOwner, L("Закрыть выбранный заказ и все его позиции? Неиспользованные коды вернутся в пул. После этого операцию нельзя будет отменить."),
                L("Ошибка"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        try
        {
            SetBusy(true, true);
            var order = _orders.FirstOrDefault(o => o.OrderId == orderId) ?? throw new InvalidOperationException(L("Выбранный заказ не найден"));
            var client = CreateClient();
            try
            {
                // Physical orders whose status is not exactly "CLOSED" are closed one after
                // another.
                foreach (var physical in order.PhysicalOrders.Where(p => p.OrderStatus != "CLOSED"))
                    await client.CloseOrderAsync(physical.OrderId);
            }
            finally
            {
                // The list is refreshed even when a close fails, so it shows the orders closed
                // before the failure. The exception still reaches the outer catch.
                await RefreshOrdersAsync();
            }
            StatusText.Text = L("Выбранный заказ закрыт; список обновлён.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), L("Ошибка"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetBusy(false, true);
        }
    }

    private async void SaveCodesButton_Click(object sender, RoutedEventArgs e)
    {
        await SaveCodesToExcelAsync();
    }

    private async Task SaveCodesToExcelAsync()
    {
        // A snapshot is taken, so the export is not affected if _codes changes while the catalog
        // requests are awaited.
        var codes = _codes.ToList();
        if (codes.Count == 0) return;
        var group = GroupForOrder(_codesForOrderId);
        var dialog = new SaveFileDialog
        {
            Filter = L("Файлы Excel|*.xlsx"),
            FileName = "codes-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".xlsx"
        };
        if (dialog.ShowDialog(DialogOwner) != true) return;

        var products = new Dictionary<string, (string Name, string Tnved)>(StringComparer.Ordinal);
        try
        {
            StatusText.Text = L("Сопоставляю наименования и МНН");
            // Each code yields its GTIN for the group, and empty results are skipped. The GTIN is
            // padded to 14 digits, so 13 digits such as 4601234567890 become 04601234567890, and
            // then made distinct.
            var gtins = codes
                .Select(code => LabelPrintWindow.ExtractGtin(code, group))
                .Where(gtin => gtin.Length > 0)
                .Select(gtin => gtin.PadLeft(14, '0'))
                .Distinct()
                .ToList();
            // Catalog requests go in batches of 25. A failed request with attributes is repeated
            // without them, and a second failure goes to the outer catch.
            foreach (var batch in gtins.Chunk(25))
            {
                IReadOnlyList<ProductCardInfo> cards;
                try { cards = await _catalogClient.GetProductInfoAsync(batch.ToList(), showAttributes: true); }
                catch { cards = await _catalogClient.GetProductInfoAsync(batch.ToList(), showAttributes: false); }
                // The ten-digit TN VED field is used when present, otherwise the general field in
                // normalized form. A later card for the same GTIN overwrites an earlier one.
                foreach (var card in cards.Where(c => !string.IsNullOrWhiteSpace(c.Gtin)))
                    products[card.Gtin.PadLeft(14, '0')] = (card.GoodName ?? string.Empty,
                        card.Tnved10 ?? NormNfc(card.Tnved));
            }

            // A second pass asks again, without attributes, for GTINs that have no entry or no TN
            // VED yet.
            var skippedTnved = gtins.Where(g => !products.TryGetValue(g, out var p) || p.Tnved.Length == 0).ToList();
            foreach (var batch in skippedTnved.Chunk(25))
            {
                try
                {
                    foreach (var card in await _catalogClient.GetProductInfoAsync(batch.ToList(), showAttributes: false)
                                 .ContinueWith(t => t.Result.Where(c => !string.IsNullOrWhiteSpace(c.Gtin)).ToList()))
                    {
                        var gtin14 = card.Gtin.PadLeft(14, '0');
                        var tnved = card.Tnved10 ?? NormNfc(card.Tnved);
                        // A name from the first pass is kept when it is not empty. An entry is
                        // written only when it gains a TN VED or did not exist, so a found entry
                        // is never replaced by an empty one.
                        var name = products.TryGetValue(gtin14, out var p) && p.Name.Length > 0
                            ? p.Name : card.GoodName ?? string.Empty;
                        if (tnved.Length > 0 || !products.ContainsKey(gtin14))
                            products[gtin14] = (name, tnved);
                    }
                }
                catch { /* ТНВЭД необязателен для выгрузки */ }
            }
        }
        catch (Exception ex)
        {
            // On a catalog failure the user can still save. Yes goes on with whatever products
            // were collected before the failure.
            if (MessageBox.Show(DialogOwner, L("Не удалось получить наименования и ТНВЭД: ") + ex.Message +
                    L("\n\nСохранить таблицу без этих данных?"), L("Ошибка"), MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                StatusText.Text = L("Готово");
                return;
            }
        }

        try
        {
            ExcelHelper.ExportSuzCodesToExcel(codes, dialog.FileName,
                code =>
                {
                    // A code whose GTIN is not found gets an empty name and an empty TN VED.
                    var gtin14 = LabelPrintWindow.ExtractGtin(code, group).PadLeft(14, '0');
                    return products.TryGetValue(gtin14, out var product)
                        ? product
                        : (string.Empty, string.Empty);
                });
            StatusText.Text = L("Готово");
            MessageBox.Show(DialogOwner, L("Таблица сохранена"), L("Ошибка"));
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), L("Ошибка"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void PrintLabelsButton_Click(object sender, RoutedEventArgs e)
    {
        await PrintLoadedOrderCodesAsync();
    }

    private async Task PrintLoadedOrderCodesAsync()
    {
        try
        {
        // The order of the shown codes is used, and the order id box only when no codes are
        // recorded.
        var orderId = _codesForOrderId.Length > 0 ? _codesForOrderId : OrderIdTextBox.Text.Trim();
        var order = _orders.FirstOrDefault(x => string.Equals(x.OrderId, orderId, StringComparison.Ordinal));
        var printGroup = GroupForOrder(orderId);
        // Only full marking codes of the group are printed. Name and brand come from _products,
        // matched on the GTIN as extracted, without padding.
        var labels = _codes.Where(code => LabelPrintWindow.IsFullMarkingCode(code, printGroup)).Select(code =>
        {
            var gtin = LabelPrintWindow.ExtractGtin(code, printGroup);
            var product = _products.FirstOrDefault(x => x.Gtin == gtin);
            return new LabelCodeItem
            {
                Code = code,
                Gtin = gtin,
                ProductName = product?.Name ?? string.Empty,
                Brand = product?.Brand ?? string.Empty
            };
        }).ToList();
        // Having no printable code raises an error, which the catch below shows to the user.
        if (labels.Count == 0) throw new InvalidOperationException(L("Нет кодов Data Matrix для печати"));
        var setPack = false;
        // Set arrangement runs only for an order found in _orders.
        if (order != null)
        {
            (labels, setPack) = await ArrangeSetLabelsForWarehouseAsync(labels);
        }
        foreach (var label in labels) label.ProductGroup = printGroup;
        var printWindow = new LabelPrintWindow(labels, new NationalCatalogClient(_http, EnvironmentMode.NationalCatalogBaseUrl, _auth), setPack)
        {
            Owner = DialogOwner
        };
        // The codes sent to the printer go on to their next step once the print window is closed.
        var queued = new List<string>();
        // PrintQueued can fire several times. Except leaves out codes already collected and
        // repeats within one event, so each code is handed on once.
        printWindow.PrintQueued += (_, args) => queued.AddRange(args.Items.Select(item => item.Code).Except(queued, StringComparer.Ordinal));
        printWindow.ShowDialog();
        if (queued.Count > 0) HandleCodesSentToPrinter(order, queued);
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), L("Печать"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
