/*
 * After codes are sent to the label printer, this code picks a destination flow and marks the
 * codes as queued in the code pool. Once the user confirms, it opens the matching next-step
 * window. For warehouse labels it reorders codes so that each set code is followed by its
 * component codes, and tags them with a shared set number. Whole-order download and print first
 * gather codes for each order position from the local archive and then from the remote client,
 * saving each batch to the archive and the pool. The remaining handlers drive the orders grid: its
 * context menu, row selection on right-click and the composition window.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ClosedXML.Excel;

namespace ChestnyZnakCli;

public partial class SuzOrderWindow
{
    /// <summary>
    /// With no order, the release method saved for the current organisation and order id is used,
    /// falling back to emission; otherwise it is resolved from the order itself.
    /// </summary>
    private void HandleCodesSentToPrinter(OrderInfo? order, IReadOnlyList<string> codes)
    {
        var releaseMethod = order is null ? (Settings.LoadSuzOrderMethod(_organisationInn, _codesForOrderId) ?? SuzReference.ReleaseMethodEmission) : ResolveReleaseMethod(order);
        HandleCodesSentToPrinter(releaseMethod, codes);
    }

    private void HandleCodesSentToPrinter(string releaseMethod, IReadOnlyList<string> codes)
    {
        // The card refresh is queued before anything else, so it still happens when the user
        // declines or a later step throws.
        _ = Dispatcher.BeginInvoke(RefreshCreatedOrderCards);

        try
        {
            // Precedence: remark wins over everything; then groups that need manual utilisation go
            // to utilisation whatever the method; then warehouse; anything else becomes emission.
            // Example: warehouse release for a group needing manual utilisation yields
            // utilisation.
            var destination = releaseMethod == SuzReference.ReleaseMethodRemark
                ? SuzReference.ReleaseMethodRemark
                : ProductGroupRules.RequiresManualUtilisation(SelectedOrderGroup)
                ? SuzReference.ReleaseMethodUtilisation
                : releaseMethod == SuzReference.ReleaseMethodWarehouse
                    ? SuzReference.ReleaseMethodWarehouse
                    : SuzReference.ReleaseMethodEmission;
            // Codes are marked as queued before the confirmation, so they stay marked even when
            // the user answers No.
            CodePoolStore.MarkPrintQueued(_organisationInn, codes, destination);
            var destinationName = destination == SuzReference.ReleaseMethodUtilisation
                ? "нанесения нагрузки и вывода"
                : destination == SuzReference.ReleaseMethodWarehouse
                    ? "складского резерва"
                    : destination == SuzReference.ReleaseMethodRemark
                        ? "перемаркировки"
                        : "ввода в оборот";

            // Yes is the default button; any other answer ends here without opening a next-step
            // window.
            if (MessageBox.Show(DialogOwner,
                    $"Коды отправлены в окно печати этикеток и новая карточка создана в выбранном потоке. После успешного завершения печати {codes.Count} кодов кодовый пул будет резервирован под выбранную карточку документа. Продолжить создание карточки перехода кодов в статус «В пуле» для {destinationName}?",
                    "Создание карточки перехода кодов в пул",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.Yes) != MessageBoxResult.Yes)
            {
                return;
            }

            if (destination == SuzReference.ReleaseMethodUtilisation)
            {
                // The utilisation window receives the original release method, not the computed
                // destination.
                new SuzUtilisationWindow(
                        CreateClient(),
                        SelectedOrderGroup,
                        codes,
                        trueApiClient: _trueApiClient,
                        thumbprint: _thumbprint,
                        organisationInn: _organisationInn,
                        catalogClient: _catalogClient,
                        releaseMethod: releaseMethod)
                    { Owner = DialogOwner }
                    .ShowInWorkspace();
            }
            else if (destination == SuzReference.ReleaseMethodRemark)
            {
                // Remarking opens inside the main window's workspace; if it cannot be found, the
                // exception is caught below and shown as a warning.
                if (System.Windows.Application.Current.MainWindow is not MainWindow main)
                    throw new InvalidOperationException("Главное окно приложения не найдено.");
                main.OpenRemarkingWorkspace(codes, SelectedOrderGroup);
            }
            else if (destination == SuzReference.ReleaseMethodWarehouse)
            {
                // The warehouse document wizard is modal and its operation is fixed to warehouse.
                new DocumentWizardWindow(_trueApiClient, _thumbprint, SelectedOrderGroup, _organisationInn, codes, _catalogClient,
                        SuzReference.ReleaseMethodWarehouse, fixedOperation: true, setWorkspace: false)
                    { Owner = DialogOwner }
                    .ShowDialog();
            }
            else
            {
                // Reached only for the emission destination.
                MessageBox.Show(DialogOwner,
                    "Для этой товарной группы нет отдельной карточки следующего шага. Закупленные коды остались заказанными и доступны в выбранной карточке.",
                    "Следующий шаг недоступен", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception error)
        {
            // Any failure, including one thrown while opening a next-step window, is only shown;
            // the earlier pool marking is not undone.
            MessageBox.Show(DialogOwner, "Карточка перехода кодов в пул не создана: " + error.Message,
                "Создание карточки перехода кодов в пул", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// GTINs are compared after left-padding with zeros to 14 digits, so a 13-digit and a
    /// zero-prefixed 14-digit GTIN match. Returns the source list and false when no printed GTIN
    /// belongs to a set card; otherwise it returns a reordered list and true, or throws when
    /// component codes are short.
    /// </summary>
    private async Task<(List<LabelCodeItem> Codes, bool Arranged)> ArrangeSetLabelsForWarehouseAsync(List<LabelCodeItem> source)
    {
        var gtins = source.Select(x => x.Gtin.PadLeft(14, '0')).Distinct(StringComparer.Ordinal).ToList();
        var cards = await LoadCardsAsync(gtins);
        // Keeps only cards flagged as sets that have components and a GTIN present in the print,
        // one card per padded GTIN.
        var setCards = cards.Values
            .Where(card => card.IsSet == true && card.SetGtins is { Count: > 0 } && !string.IsNullOrWhiteSpace(card.Gtin))
            .Where(card => gtins.Contains(card.Gtin!.PadLeft(14, '0')))
            .GroupBy(card => card.Gtin!.PadLeft(14, '0'), StringComparer.Ordinal)
            .Select(group => group.First()).ToList();

        if (setCards.Count == 0) return (source, false);

        // One FIFO queue per padded GTIN, holding codes in source order.
        var queues = source.GroupBy(item => item.Gtin.PadLeft(14, '0'), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => new Queue<LabelCodeItem>(group), StringComparer.Ordinal);
        var componentDemand = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var setCard in setCards)
        {
            // The number of set codes in the print is the number of sets to assemble.
            var produced = queues.GetValueOrDefault(setCard.Gtin!.PadLeft(14, '0'))?.Count ?? 0;
            foreach (var component in (setCard.SetGtins ?? []).Where(x => !string.IsNullOrWhiteSpace(x.Gtin) && x.Quantity > 0))
            {
                var key = component.Gtin.PadLeft(14, '0');
                // Demand is summed over all set cards, in long to avoid overflow. Example: 3 set
                // codes whose component A has quantity 2 need 6 A codes.
                componentDemand[key] = componentDemand.GetValueOrDefault(key) + (long)produced * component.Quantity;
            }
        }

        // The shortage check runs before any dequeue or tagging, so on failure no item has been
        // changed.
        var missing = componentDemand.Where(x => (queues.GetValueOrDefault(x.Key)?.Count ?? 0) < x.Value).ToList();
        if (missing.Count > 0)
        {
            var details = string.Join(Environment.NewLine, missing.Select(x => $"• {x.Key}: нужно {x.Value:N0}, есть {queues.GetValueOrDefault(x.Key)?.Count ?? 0:N0}"));
            throw new InvalidOperationException(
                "Для формирования наборов не хватает кодов комплектующих." + Environment.NewLine + Environment.NewLine +
                details + Environment.NewLine + Environment.NewLine +
                "На печать не отправлено ни одного кода. Добавьте недостающие коды или сформируйте этикетки вручную.");
        }

        var arranged = new List<LabelCodeItem>(source.Count);
        // Set numbers start at 1; leftover codes later continue the same counter.
        var sequence = 0;
        foreach (var setCard in setCards)
        {
            var productionGtin = setCard.Gtin!.PadLeft(14, '0');
            var productionQueue = queues[productionGtin];
            // Each set code is followed by its components, and all carry the same label and
            // number. Example: set S with A×2 gives S, A, A as set 1, then the next S starts set
            // 2.
            while (productionQueue.Count > 0)
            {
                sequence++;
                var set = productionQueue.Dequeue();
                SetLabelGroup(set, $"НАБОР №{sequence}", sequence);
                arranged.Add(set);

                foreach (var component in (setCard.SetGtins ?? []).Where(x => !string.IsNullOrWhiteSpace(x.Gtin) && x.Quantity > 0))
                {
                    var gtin = component.Gtin.PadLeft(14, '0');
                    for (var copy = 0; copy < component.Quantity; copy++)
                    {
                        // Component codes are taken in their source order.
                        var item = queues[gtin].Dequeue();
                        SetLabelGroup(item, $"НАБОР №{sequence}", sequence);
                        arranged.Add(item);
                    }
                }
            }
        }

        // Codes not consumed by any set are appended in source order without a set label. The head
        // of each queue is always the current item, because iteration follows the same source
        // order the queues were filled in.
        foreach (var item in source.Where(item => queues.GetValueOrDefault(item.Gtin.PadLeft(14, '0'))?.Contains(item) == true))
        {
            queues[item.Gtin.PadLeft(14, '0')].Dequeue();
            item.SequenceNumber = ++sequence;
            arranged.Add(item);
        }

        return (arranged, true);
    }

    /// <summary>A code of a set arranged for the warehouse: its place in the print and its set.</summary>
    private static void SetLabelGroup(LabelCodeItem item, string group, int number)
    {
        item.SequenceNumber = number;
        // Overwrites any existing value for this key.
        item.GroupValues["Набор"] = group;
    }

    private async void DownloadWholeOrderButton_Click(object sender, RoutedEventArgs e)
    {
        // SetBusy(false) runs in finally, even when loading fails before busy was switched on.
        try { await LoadWholeOrderCodesAsync(); await SaveCodesToExcelAsync(); }
        catch (Exception error)
        { MessageBox.Show(DialogOwner, AppErrorLog.ForUser(error), "Код маркировки", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { SetBusy(false); }
    }

    private async void PrintWholeOrderButton_Click(object sender, RoutedEventArgs e)
    {
        // Same flow as download, but the loaded codes go to printing instead of Excel.
        try { await LoadWholeOrderCodesAsync(); await PrintLoadedOrderCodesAsync(); }
        catch (Exception error)
        { MessageBox.Show(DialogOwner, AppErrorLog.ForUser(error), "Подготовка этикеток", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { SetBusy(false); }
    }

    private async Task LoadWholeOrderCodesAsync(bool showPartialNotice = true)
    {
        // Validation happens before SetBusy(true), so early failures never leave the window busy.
        EnsureVerified();
        string orderId = Required(OrderIdTextBox.Text, "идентификатор сформированного заказа");
        OrderInfo order = _orders.FirstOrDefault(x => x.OrderId == orderId) ?? throw new InvalidOperationException("В списке нет выбранного сформированного заказа.");
        string group = ResolveOrderProductGroup(order);
        // Item1 supplies the physical order id used for archive and remote calls; Item2 is the
        // position's buffer.
        var buffers = order.Positions.Where(p => !string.IsNullOrWhiteSpace(p.Item2.Gtin)).ToList();
        if (buffers.Count == 0) throw new InvalidOperationException("В заказе нет позиций с GTIN.");
        SetBusy(true); SuzClient client = CreateClient();
        var allCodes = new HashSet<string>(StringComparer.Ordinal);
        // Per position, total minus unavailable, floored at zero. Example: 100 total and 5
        // unavailable expect 95.
        int expectedTotal = buffers.Sum(x => Math.Max(0, x.Item2.TotalCodes - x.Item2.UnavailableCodes));
        int position = 0;
        foreach (var pair in buffers)
        {
            var buffer = pair.Item2;
            string physicalId = pair.Item1.OrderId;
            position++;
            string gtin = NormalizeGtin(buffer.Gtin);
            // Archived codes come first and are written to the pool before any remote call.
            var positionCodes = new HashSet<string>(SuzCodeArchive.Load(CodeArchiveScope, physicalId, gtin), StringComparer.Ordinal);
            CodePoolStore.Upsert(_organisationInn, group, physicalId, gtin, ResolveReleaseMethod(order), positionCodes);
            StatusText.Text = $"Скачивание полного заказа: позиция {position} из {buffers.Count}, GTIN {gtin}...";
            // An empty Render-priority dispatch lets the status text repaint before the next
            // await.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            foreach (string code in positionCodes) allCodes.Add(code);
            int targetForPosition = Math.Max(0, buffer.TotalCodes - buffer.UnavailableCodes);
            // A position with a target of zero never counts as complete, so it is always fetched
            // remotely.
            bool complete = targetForPosition > 0 && positionCodes.Count >= targetForPosition;
            if (!complete)
            {
                try
                {
                    // Known blocks are re-requested first, one request per block id. An
                    // exhausted-buffer exception ends this step quietly and moves on to direct
                    // fetching.
                    var blocks = await client.GetCodeBlocksAsync(physicalId, gtin);
                    foreach (var block in blocks.Where(x => !string.IsNullOrWhiteSpace(x.BlockId)).DistinctBy(x => x.BlockId))
                    {
                        var response = await client.RetryCodeBlockAsync(block.BlockId!);
                        SuzCodeArchive.Save(CodeArchiveScope, physicalId, gtin, response);
                        CodePoolStore.Upsert(_organisationInn, group, physicalId, gtin, ResolveReleaseMethod(order), response.Codes!);
                        foreach (string code in response.Codes ?? [])
                        {
                            positionCodes.Add(code);
                            allCodes.Add(code);
                        }
                    }
                }
                catch (SuzBufferExhaustedException)
                {
                }
                // Takes the larger of what the buffer reports and the shortfall. Example: target
                // 95, 40 held, 10 in buffer gives 55.
                int remaining = Math.Max(buffer.LeftInBuffer, targetForPosition - positionCodes.Count);
                while (remaining > 0)
                {
                    // Each request asks for at most 150000 codes.
                    int limit = Math.Min(150000, remaining);
                    OrderCodesResponse response;
                    try
                    {
                        response = await client.GetOrderCodesBlockAsync(physicalId, gtin, limit);
                    }
                    catch (SuzBufferExhaustedException)
                    {
                        break;
                    }
                    int received = response.Codes?.Count ?? 0;
                    // An empty batch or an exhausted buffer ends the loop, so it cannot spin when
                    // the server returns no codes.
                    if (received == 0) break;
                    SuzCodeArchive.Save(CodeArchiveScope, physicalId, gtin, response);
                    CodePoolStore.Upsert(_organisationInn, group, physicalId, gtin, ResolveReleaseMethod(order), response.Codes!);
                    foreach (string code in response.Codes!) { positionCodes.Add(code); allCodes.Add(code); }
                    remaining -= received;
                    StatusText.Text = $"Скачано {allCodes.Count:N0} кодов, позиция {position} из {buffers.Count}.";
                    await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                }
            }
        }

        // Shows the deduplicated union of all positions under the whole-order marker.
        ShowCodes(orderId, WholeOrderGtin, allCodes);
        _codesForGtin = WholeOrderCodesGtin;
        if (OrderBuffersCombo.Items.Count > 0) OrderBuffersCombo.SelectedIndex = 0;
        CodesSummaryText.Text = $"Получено кодов: {_codes.Count:N0}, позиций заказа: {buffers.Count}";
        StatusText.Text = $"Получено кодов полного заказа: {_codes.Count:N0}.";
        // The list is shown before these checks, so the user still sees what arrived when an
        // exception follows.
        if (_codes.Count == 0) throw new InvalidOperationException("ЧЗ не вернул ни одного кода.");
        EnsureCompleteOrder(order, _codes.Count);
        // The notice appears only when an expected total exists and fewer codes arrived.
        if (showPartialNotice && expectedTotal > 0 && _codes.Count < expectedTotal)
            MessageBox.Show(DialogOwner,
                $"В этот список вошло {_codes.Count:N0} кодов из {expectedTotal:N0}, указанных в позициях заказа. " +
                "Коды, отсутствующие в ответе авторизованного клиента ЧЗ, не отображаются. Такие позиции автоматически проверяются сбором кодов заказа.",
                "Код маркировки: список кодов может быть неполным",
                MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OrdersContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        var selected = OrdersGrid.SelectedItem as OrderInfo;
        // With no selected order, every order-specific item and separator is hidden.
        if (selected is null)
        {
            SetAssemblyMenuItem.Visibility = SetAssemblyMenuSeparator.Visibility = CreateUtilisationMenuItem.Visibility =
                UtilisationMenuSeparator.Visibility = CreateIntroductionMenuItem.Visibility =
                CreateRemarkMenuItem.Visibility = Visibility.Collapsed;
            return;
        }

        string releaseMethod = ResolveReleaseMethod(selected);
        string group = ResolveOrderProductGroup(selected);
        SetAssemblyMenuItem.Visibility = SetAssemblyMenuSeparator.Visibility =
            ProductGroupRules.CanFormSets(group) ? Visibility.Visible : Visibility.Collapsed;
        bool requiresUtilisation = ProductGroupRules.RequiresManualUtilisation(group);
        var savedReport = !string.IsNullOrWhiteSpace(selected.OrderId)
            ? Settings.LoadSuzOrderReport(_organisationInn, selected.OrderId)
            : null;
        // Follow-up cards are allowed for groups without manual utilisation, or once the saved
        // utilisation report is sent or successful.
        bool reportReservationAllowed = !requiresUtilisation || IsReportSentOrSuccessful(savedReport?.Status);
        CreateUtilisationMenuItem.Visibility = requiresUtilisation ? Visibility.Visible : Visibility.Collapsed;
        // Status comparison ignores case; no saved report means a new document, and any unlisted
        // status reads as unsent.
        CreateUtilisationMenuItem.Header = savedReport is null
            ? "Сформировать документ нанесения"
            : string.Equals(savedReport.Status, "Отправлен", StringComparison.OrdinalIgnoreCase)
                ? "Редактировать данные уже отправленного документа"
                : string.Equals(savedReport.Status, "Ошибка", StringComparison.OrdinalIgnoreCase)
                    ? "Исправить и заново отправить документ нанесения"
                    : "Проверить неотправленный документ нанесения";
        UtilisationMenuSeparator.Visibility = requiresUtilisation ? Visibility.Visible : Visibility.Collapsed;
        // Introduction is hidden for remark orders, which use the separate remark item instead.
        CreateIntroductionMenuItem.Visibility = releaseMethod != SuzReference.ReleaseMethodRemark && SuzFollowUp.CanContinue(group, releaseMethod) ? Visibility.Visible : Visibility.Collapsed;
        CreateRemarkMenuItem.Visibility = SuzFollowUp.CanRemark(group, releaseMethod) ? Visibility.Visible : Visibility.Collapsed;
        // Both items stay visible when blocked but are disabled, and the tooltip explains why.
        CreateIntroductionMenuItem.IsEnabled = reportReservationAllowed;
        CreateRemarkMenuItem.IsEnabled = reportReservationAllowed;
        string reportReservationHint = reportReservationAllowed
            ? "Следующая карточка будет создана после успешного завершения печати выбранных кодов."
            : "Для этой карточки нанесения сначала сформируйте и отправьте документ нанесения. Это исключает двойное использование кодов.";
        CreateIntroductionMenuItem.ToolTip = reportReservationHint;
        CreateRemarkMenuItem.ToolTip = reportReservationHint;
        // The header switches between warehouse labels and a promo-code action named after the
        // release method.
        CreateIntroductionMenuItem.Header = releaseMethod == "" || releaseMethod == SuzReference.ReleaseMethodWarehouse
            ? "Этикетки для склада"
            : "Создать выделенный промкод" + SuzReference.FollowUpActionName(releaseMethod);
    }

    private void OpenOrderMenuItem_Click(object sender, RoutedEventArgs e) => OpenSelectedOrder();

    private void OrdersGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        DependencyObject? source = e.OriginalSource as DependencyObject;
        // Walks up the visual tree from the clicked element to the nearest cell or row.
        while (source is not null and not DataGridCell and not DataGridRow)
            source = VisualTreeHelper.GetParent(source);
        // Double-clicks in the download column are ignored so they do not also open the order;
        // clicks outside any row do nothing.
        if (source is DataGridCell { Column: { Header: string header } } && header == "Скачать коды") return;
        if (source is null) return;
        OpenSelectedOrder();
    }

    private void ShowComposition_Click(object sender, RoutedEventArgs e)
    {
        // The order comes from the clicked button's data context, not from the grid selection.
        if (sender is Button { DataContext: OrderInfo order }) ShowComposition(order);
    }

    private void OpenSelectedOrder()
    {
        if (OrdersGrid.SelectedItem is not OrderInfo order) return;
        ShowComposition(order);
    }

    private void ShowComposition(OrderInfo order)
    {
        // The details window is non-modal and owned by the dialog owner.
        new SuzOrderDetailsWindow(order, order.ReleaseMethodText, order.Comment, _catalogClient) { Owner = DialogOwner }.Show();
    }

    private void OrdersGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Selects the row under the pointer before the menu opens, so the Opened handler works on
        // that row.
        for (DependencyObject? source = e.OriginalSource as DependencyObject; source is not null; source = VisualTreeHelper.GetParent(source))
        {
            if (source is DataGridRow row) { row.IsSelected = true; break; }
        }
    }
}
