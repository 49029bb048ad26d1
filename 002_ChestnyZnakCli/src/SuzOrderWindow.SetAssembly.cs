/*
 * Handles the order grid's follow-up actions for SuzOrderWindow: opening the document wizard or
 * remark document, and forming sets. Both document handlers read the selected order and resolve
 * its product group and release method. Set formation goes through CreateSetAssemblyAsync, which
 * builds a SetAssemblyWindow and hands it two callbacks: one supplies codes from the code archive,
 * the other creates extra component orders in SUZ. The form-sets button is shown only when a
 * catalog lookup, cached per GTIN in _isSetByGtin, finds a set among the order's buffers.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using ClosedXML.Excel;

namespace ChestnyZnakCli
{
    public partial class SuzOrderWindow : UserControl
    {
        /// <summary>
        /// The steps run in a fixed order. Utilisation must be complete before the codes are
        /// loaded. The loaded codes are checked for introduction, and the emission types that check
        /// returns can change the release method before the user picks an action. A null action
        /// means the user cancelled.
        /// </summary>
        private async void CreateIntroductionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (OrdersGrid.SelectedItem is not OrderInfo order) return;
            try
            {
                var method = await ResolveReleaseMethodAsync(order);
                await EnsureUtilisationCompletedAsync(order);
                var codes = LoadDocumentCodes(order);
                if (codes.Count == 0) throw new InvalidOperationException("В выбранной карточке заказа нет КИ, которые можно использовать в документах.");
                var infos = await EnsureCodesCanBeIntroducedAsync(codes, ResolveOrderProductGroup(order));
                method = SuzFollowUp.ResolveMethod(method, infos.Select(static info => info.EmissionType));
                var action = SuzFollowUp.Choose(DialogOwner, ResolveOrderProductGroup(order), method);
                if (action is null) return;
                if (action == SuzFollowUp.RemarkButton)
                {
                    OpenRemarkDocument(order);
                    return;
                }
                // The wizard opens as a modal dialog, so this handler waits until the wizard
                // closes.
                new DocumentWizardWindow(_trueApiClient, _thumbprint, ResolveOrderProductGroup(order), _organisationInn, codes, _catalogClient, action) { Owner = DialogOwner }.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Документы по карточке заказа", MessageBoxButton.OK, MessageBoxImage.Information); }
        }
        /// <summary>
        /// This handler also needs a non-blank order id, which the introduction handler does not
        /// check. Any failure is shown as an information message.
        /// </summary>
        private async void SetAssemblyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (OrdersGrid.SelectedItem is not OrderInfo order || string.IsNullOrWhiteSpace(order.OrderId)) return;
            try
            {
                (await CreateSetAssemblyAsync(order)).ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Формирование набора", MessageBoxButton.OK, MessageBoxImage.Information); }
        }
        /// <summary>
        /// Builds the window but does not show it. Callers either show it or drive FormSetsAsync on
        /// it directly. It throws when the order's group cannot form sets or the order has no saved
        /// codes.
        /// </summary>
        private async Task<SetAssemblyWindow> CreateSetAssemblyAsync(OrderInfo order)
        {
            var setGroup = ResolveOrderProductGroup(order);
            if (!ProductGroupRules.CanFormSets(setGroup))
                throw new InvalidOperationException(
                    $"Для товарной группы «{ProductGroups.ToRu(setGroup)}» не предусмотрено формирование комплекта.{Environment.NewLine}{Environment.NewLine}"
                    + $"Формирование наборов доступно для: {string.Join(", ", ProductGroupRules.SetFormationGroupNames())}.");
            var orderCodes = LoadDocumentCodes(order);
            if (orderCodes.Count == 0)
                throw new InvalidOperationException("В выбранной карточке заказа нет сохранённых кодов маркировки.");
            var method = await ResolveReleaseMethodAsync(order);
            return new SetAssemblyWindow(_trueApiClient, _catalogClient, CreateClient, _thumbprint, _organisationInn,
                setGroup, order.OrderId, method, gtin => {
                    if (gtin.Length == 0) return orderCodes;
                    var sourceOrders = _orders.OrderBy(o => o.OrderId == order.OrderId ? 0 : 1)
                        .SelectMany(o => o.PhysicalOrders).Where(o => !string.IsNullOrWhiteSpace(o.OrderId)
                            && (o.Buffers ?? new()).Any(b => b.Gtin == gtin));
                    return sourceOrders
                        .SelectMany(o => SuzCodeArchive.Load(CodeArchiveScope, o.OrderId, gtin))
                        .Distinct(StringComparer.Ordinal).ToList(); }, missing => CreateSetComponentOrdersAsync(order, missing), null)
            { Owner = DialogOwner };
        }
        /// <summary>
        /// Creates SUZ orders for the set components the window reports as missing. It returns the
        /// created order ids, or an empty array if the user declines.
        /// </summary>
        private async Task<IReadOnlyList<string>> CreateSetComponentOrdersAsync(
            OrderInfo setOrder, IReadOnlyDictionary<string, int> missingComponents)
        {
            EnsureVerified();
            var group = ResolveOrderProductGroup(setOrder);
            var method = await ResolveReleaseMethodAsync(setOrder);
            // Component orders are only allowed for production or import release methods,
            // including their aggregation variants.
            if (method is not (SuzReleaseMethods.ProductionOrder or SuzReleaseMethods.Import or
                SuzReleaseMethods.AggregationProductionOrder or SuzReleaseMethods.AggregationImport))
                throw new InvalidOperationException(
                    $"Автодокомплектация доступна в «СУЗ-Партии» только для наборов из произведенного или импортированного товара. " +
                    $"Способ выпуска набора: {SuzReference.ReleaseMethodTypeToRu(method)}.");
            // Only entries with a positive quantity and a strictly valid GTIN are kept. For
            // example, {badGtin: 3, validGtin: 0, validGtin2: 5} leaves only validGtin2: 5.
            var requirements = missingComponents
                .Where(item => item.Value > 0 && Isgtin.IsStrictValid(item.Key))
                .ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
            if (requirements.Count == 0)
                throw new InvalidOperationException("Не указано ни одной компоненты для формирования заказа.");
            var cards = await _catalogClient.GetProductInfoAsync(requirements.Keys.ToList());
            // Maps each validated card's GTIN to the first card's name, falling back to the GTIN
            // itself when the name is blank. The map feeds the product-group lookup in the prompt
            // and the part labels.
            var names = cards.Where(Isgtin.ValidateProductCard).GroupBy(static c => c.Gtin!)
                .ToDictionary(static g => g.Key, static g => string.IsNullOrWhiteSpace(g.First().GoodName) ? g.Key : g.First().GoodName!, StringComparer.Ordinal);
            var lines = string.Join(Environment.NewLine, requirements.Select(item =>
                $"• {ProductGroups.ToRu(SuzClient.ResolveProductGroup(group, names.TryGetValue(item.Key, out var n) ? n : ""))}: {item.Value} шт."));
            if (MessageBox.Show(DialogOwner, "Будет создан отдельный заказ «СУЗ‑Партии» типа «Произведено»:" + Environment.NewLine + Environment.NewLine + lines + Environment.NewLine + Environment.NewLine + "Для создания будет использован ресурс «Коды идентификации для выбытия в связи с использованием товара». Продолжить?",
                "Добавление компонент в СУЗ", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
                return Array.Empty<string>();
            var orderLines = requirements.Select(pair => new SuzOrderLine(pair.Key, pair.Value)).ToList();
            // A single SUZ request may not hold every line, so the lines can be split into
            // batches. When there is more than one batch, a shared SuzSubmission records the new
            // id, the time, the batch count and the total quantity, linking the parts into one
            // card.
            var batches = OperationRequirements.SplitSuzOrders(orderLines);
            var ids = new List<string>();
            var submission = batches.Count > 1 ? new SuzSubmission(Guid.NewGuid().ToString(), DateTime.Now,
                batches.Count, orderLines.Sum(static l => l.Quantity)) : null;
            var scope = SuzPartsScope;
            foreach (var batch in batches)
            {
                try
                {
                    var products = batch.Select(line => new SuzOrderProduct(line.Gtin, line.Quantity) { TemplateId = SuzCardType.Template(group, SuzCardType.Standard) }).ToList();
                    var created = (await CreateClient().CreateOrderAsync(
                        group, products, method)).OrderId
                        ?? throw new InvalidOperationException(
                            "СУЗ-Партии не вернул идентификатор созданного заказа компонент.");
                    // The id is added before the part is saved, so ids.Count is the 1-based part
                    // number. The first batch becomes part 1.
                    ids.Add(created);
                    if (submission is not null)
                        SuzOrderGroups.Save(scope, created,
                            new SuzOrderPart(submission, ids.Count, batch.ToDictionary(
                                static line => line.Gtin, line => names.GetValueOrDefault(line.Gtin, "—"))));
                    _orderGroups[created] = group;
                    Settings.RememberSuzOrderMethod(_organisationInn, created, method);
                    Settings.RememberSuzOrderComment(_organisationInn, created,
                        "УПД «Введенный СУЗ-Партии» для заказа компонент СУЗ " + setOrder.OrderId);
                }
                catch (Exception ex) when (ids.Count > 0)
                {
                    MessageBox.Show(DialogOwner, $"Создано {ids.Count} заказ(а/ов) компонент. Дальнейшее формирование остановлено: {ex.Message}",
                        "Добавление компонент в СУЗ", MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
                }
            }
            if (ids.Count > 0)
            {
                // A multi-batch run is shown under its submission id, and a single batch under its
                // own order id. The group is recorded for that id before the card is added.
                var cardId = submission?.Id ?? ids[0];
                _orderGroups[cardId] = group;
                AddCreatedOrderCard(cardId);
            }
            await RefreshOrdersAsync();
            return ids;
        }
        // Product reads are cached per GTIN, so opening the card does not repeatedly ask NK.
        private async Task<bool> OrderHasSetAsync(OrderInfo order)
        {
            // Buffer GTINs are left-padded to 14 digits. For example, "4601234567890" becomes
            // "04601234567890". Null, empty or all-zero values are dropped, because trimming zeros
            // leaves length 0.
            var gtins = (order.Buffers ?? new()).Select(static b => (b.Gtin ?? "").PadLeft(14, '0'))
                .Where(g => g.Trim('0').Length > 0).Distinct(StringComparer.Ordinal).ToList();
            if (gtins.Count < 1 || !ProductGroupRules.CanFormSets(ResolveOrderProductGroup(order))) return false;
            var unknown = gtins.Where(g => !_isSetByGtin.ContainsKey(g)).ToList();
            if (unknown.Count > 0)
                try
                {
                    List<ProductCardInfo> cards;
                    // If the first read throws, it is treated as returning nothing, so every
                    // unknown GTIN goes to the second read.
                    try { cards = await _catalogClient.GetProductInfoAsync(unknown, null, default, true); }
                    catch { cards = new(); }
                    // This holds the GTINs the first read did not return, and only these are asked
                    // again.
                    var notReturned = unknown.Where(g => !cards.Any(c => (c.Gtin ?? "").PadLeft(14, '0') == g)).ToList();
                    if (notReturned.Count > 0) cards.AddRange(await _catalogClient.GetProductInfoAsync(notReturned));
                    foreach (var card in cards.Where(static c => !string.IsNullOrWhiteSpace(c.Gtin)))
                        _isSetByGtin[card.Gtin!.PadLeft(14, '0')] = card.IsSet == true && (card.SetGtins?.Count ?? 0) > 0;
                    // GTINs that no card returned are cached as false so they are not asked again.
                    // If the second read throws, the outer catch returns false before anything is
                    // cached, so those GTINs are asked next time.
                    foreach (var gtin in unknown) _isSetByGtin.TryAdd(gtin, false);
                }
                catch { return false; }
            return gtins.Any(g => _isSetByGtin.GetValueOrDefault(g));
        }
        /// <summary>
        /// Runs the context-menu opened handler first so the menu items' state is current. The
        /// button then mirrors the remark item if it is visible, otherwise the introduction item.
        /// Showing tooltips on disabled buttons lets the mirrored tooltip explain why the action is
        /// unavailable.
        /// </summary>
        private void UpdateOrderDocumentButton()
        {
            OrdersContextMenu_Opened(this, new RoutedEventArgs());
            var visibleAction = CreateRemarkMenuItem.Visibility == Visibility.Visible
                ? CreateRemarkMenuItem : CreateIntroductionMenuItem;
            OrderDocumentButton.Visibility = OrdersGrid.SelectedItem is OrderInfo
                ? visibleAction.Visibility : Visibility.Collapsed;
            OrderDocumentButton.Content = visibleAction.Header;
            OrderDocumentButton.IsEnabled = visibleAction.IsEnabled;
            OrderDocumentButton.ToolTip = visibleAction.ToolTip;
            ToolTipService.SetShowOnDisabled(OrderDocumentButton, true);
        }
        private void OrderDocumentButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same choice as UpdateOrderDocumentButton, so the click matches the button's
            // label.
            if (CreateRemarkMenuItem.Visibility == Visibility.Visible)
            {
                CreateRemarkMenuItem_Click(sender, e);
                return;
            }
            CreateIntroductionMenuItem_Click(sender, e);
        }
        private bool IsSetFormed(OrderInfo order) => !string.IsNullOrWhiteSpace(order.OrderId)
            && SetAssemblyWindow.IsFormed(_organisationInn, order.OrderId!);

        private async Task UpdateFormSetsButtonAsync(OrderInfo order)
        {
            // The result text is set at once from saved state. The button's visibility waits for
            // the catalog lookup.
            FormSetsResultText.Text = IsSetFormed(order) ? "Комплекты сформированы." : "";
            var available = await OrderHasSetAsync(order);
            // The selection can change during the await. This check stops a late result for an old
            // order from toggling the button for the row now selected.
            if (ReferenceEquals(OrdersGrid.SelectedItem, order))
                FormSetsButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        }
        private async void FormSetsButton_Click(object sender, RoutedEventArgs e)
        {
            if (OrdersGrid.SelectedItem is not OrderInfo order) return;
            try { (await CreateSetAssemblyAsync(order)).ShowDialog(); }
            catch (Exception ex) { MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Формирование комплекта", MessageBoxButton.OK, MessageBoxImage.Warning); }
            // Runs after the dialog closes, and also after an error, so the created-order cards
            // always reflect any sets formed.
            RefreshCreatedOrderCards();
        }
        /// <summary>
        /// Forms sets without showing the window, reporting progress into busyText. Success is
        /// judged by IsSetFormed rather than by the summary. When the sets are formed, a summary
        /// containing "Уже" shows a message that everything was already distributed. Otherwise the
        /// summary itself is shown in amber.
        /// </summary>
        private async Task<bool> FormSetsAsync(OrderInfo order, Button button, FrameworkElement busyPanel, TextBlock busyText, TextBlock resultText)
        {
            button.IsEnabled = false; busyPanel.Visibility = Visibility.Visible;
            busyText.Text = "Формирую комплекты...";
            resultText.Text = "";
            try
            {
                var window = await CreateSetAssemblyAsync(order);
                var summary = await window.FormSetsAsync(new Progress<string>(text => busyText.Text = text));
                var formed = IsSetFormed(order);
                resultText.Foreground = formed ? Brushes.SeaGreen : new SolidColorBrush(Color.FromRgb(178, 106, 0));
                resultText.Text = formed
                    ? (summary.Contains("Уже") ? "По карточке заказа все упаковки и КИ распределены по комплектам." : "Комплекты сформированы.")
                    : summary;
                return formed;
            }
            catch (Exception ex)
            {
                // Red marks a failure. The message box carries the details.
                resultText.Foreground = new SolidColorBrush(Color.FromRgb(181, 71, 60));
                resultText.Text = "Не удалось сформировать комплект. Документ не создан.";
                MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Формирование комплекта", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            finally
            {
                // Runs on every path, including errors, so the button is never left disabled and
                // the busy panel is always hidden.
                button.IsEnabled = true; busyPanel.Visibility = Visibility.Collapsed;
                RefreshCreatedOrderCards();
            }
        }
    }
}
