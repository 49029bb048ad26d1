/*
 * Handles the follow-up work on SUZ orders after their codes arrive: resuming set forming for
 * earlier orders, opening the usage report for an order or for the codes on screen, and starting
 * remarking. Order data is read from the _orders list, the OrdersGrid selection and per-order
 * records that Settings keeps under the organisation INN and order id. The product group and
 * release method come from fixed fallback chains, and the method can be learned from True API
 * emission types. Before remarking, each code's True API state is checked.
 * RefreshOrderReceiptAsync polls the saved report ids and stores the batch status only when the
 * record did not change meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ClosedXML.Excel;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using ControlsComboBox = System.Windows.Controls.ComboBox;

namespace ChestnyZnakCli;

public partial class SuzOrderWindow
{
    /// <summary>Shows earlier orders whose sets are not formed yet and lets the user continue forming them.</summary>
    public async Task ShowSetOrdersAsync(Window owner)
    {
        // The window is built in code and opened with Show, not ShowDialog, so the owner stays
        // usable while the orders are checked.
        var window = new Window
        {
            Title = "Заказы, оформленные ранее",
            Width = 900,
            Height = 560,
            MinWidth = 640,
            MinHeight = 360,
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = (Brush)FindResource(AppResources.AppBackgroundBrush)
        };
        // Holds one card per order that passes the checks below; it stays empty until every order
        // has been checked.
        var orders = new StackPanel();
        var status = new TextBlock
        {
            Text = "Проверяем заказы в Честный знак…",
            Margin = new Thickness(0, 6, 0, 0),
            Foreground = (Brush)FindResource(AppResources.TextSecondaryBrush),
            TextWrapping = TextWrapping.Wrap
        };
        // Visible while orders are checked; hidden after the checks or in the catch block, so it
        // never stays spinning after a failure.
        var checkingBear = new BusyBear { Visibility = Visibility.Visible, HorizontalAlignment = HorizontalAlignment.Left };
        var header = new StackPanel();
        header.Children.Add(new TextBlock
        {
            Text = "Заказы, оформленные ранее",
            Style = (Style)FindResource(AppResources.PageTitleStyle)
        });
        header.Children.Add(new TextBlock
        {
            Text = "Если коды по набору формировали, но пока не ввели в оборот по заказу, программа может продолжить с того же места после перезапуска.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource(AppResources.TextSecondaryBrush),
            Margin = new Thickness(0, 6, 0, 0)
        });
        header.Children.Add(checkingBear);
        header.Children.Add(status);

        // The header is docked to the top, and the ScrollViewer added last takes the remaining
        // space because LastChildFill is on by default in DockPanel.
        var content = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(header, Dock.Top);
        content.Children.Add(header);
        content.Children.Add(new ScrollViewer
        {
            Content = orders,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 12, 0, 0)
        });
        window.Content = content;
        // Shown before the first await, so the user sees the status text while the network checks
        // run.
        window.Show();

        try
        {
            // The connection is refreshed only when it is not yet verified; showBear is false
            // because this window has its own busy indicator.
            if (!_omsVerified)
            {
                await RefreshConnectionFromSettingsAsync(showBear: false);
            }
            EnsureVerified();
            await RefreshOrdersAsync();
            var candidates = new List<OrderInfo>();
            // Orders without an id or with sets already formed are skipped; the rest are checked
            // one at a time, so the wait grows with the number of orders.
            foreach (var order in _orders.Where(o => !string.IsNullOrWhiteSpace(o.OrderId) && !IsSetFormed(o)))
            {
                if (await OrderHasSetAsync(order))
                {
                    candidates.Add(order);
                }
            }
            checkingBear.Visibility = Visibility.Collapsed;
            status.Text = candidates.Count == 0
                ? "Заказов с незакрытыми кодами по наборам не найдено."
                : $"Найдено заказов: {candidates.Count}.";
            foreach (var order in candidates)
            {
                // Per-order outcome label; FormSetsAsync writes into it, together with the busy
                // row.
                var result = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0),
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 260
                };
                var busyText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 420
                };
                // Per-order progress row, collapsed until its button is clicked.
                var busy = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Visibility = Visibility.Collapsed,
                    Margin = new Thickness(0, 6, 0, 0),
                    Children = { new BusyBear { Visibility = Visibility.Visible }, busyText }
                };
                var select = new WpfButton { Content = "Выбрать заказ" };
                // Each loop pass makes new controls and a new order variable, so each button's
                // handler works only on its own row.
                select.Click += async (_, _) =>
                {
                    // LoadWholeOrderCodesAsync takes no order argument, so the order is put into
                    // the id box and the grid selection before it runs.
                    OrderIdTextBox.Text = order.OrderId;
                    OrdersGrid.SelectedItem = order;
                    // Codes are downloaded only when nothing is archived locally for this order.
                    if (LoadSavedCodes(order).Count == 0)
                    {
                        busy.Visibility = Visibility.Visible;
                        busyText.Text = "Загружаем коды заказа из Честного знака…";
                        try { await LoadWholeOrderCodesAsync(); }
                        catch { /* Keep the order intact if CRPT is temporarily unavailable. */ }
                        finally
                        {
                            // Resets the main window's busy state whether or not the download
                            // succeeded.
                            SetBusy(false, true);
                            busy.Visibility = Visibility.Collapsed;
                        }
                    }
                    // The button is hidden only when forming succeeds; after a failure it stays so
                    // the user can try again.
                    if (await FormSetsAsync(order, select, busy, busyText, result))
                    {
                        select.Visibility = Visibility.Collapsed;
                    }
                };
                var text = new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            Text = $"Создан {order.CreatedTimestampDisplay}, группа товаров: {order.ProductGroupDisplay}",
                            FontWeight = FontWeights.SemiBold
                        },
                        new TextBlock
                        {
                            Text = $"Заказ {order.OrderId}; наборов {order.Buffers?.Count ?? 0}; {order.CodesProgressDisplay}" +
                                   (order.Comment.Length > 0 ? $"; комментарий: {order.Comment}" : ""),
                            Foreground = (Brush)FindResource(AppResources.TextSecondaryBrush),
                            Margin = new Thickness(0, 2, 0, 0)
                        },
                        busy
                    }
                };
                var row = new DockPanel();
                // The actions are docked to the right, so the description panel added after them
                // fills the rest of the row.
                var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                actions.Children.Add(select);
                actions.Children.Add(result);
                DockPanel.SetDock(actions, Dock.Right);
                row.Children.Add(actions);
                row.Children.Add(text);
                orders.Children.Add(new Border
                {
                    Style = (Style)FindResource(AppResources.CardStyle),
                    Margin = new Thickness(0, 0, 0, 10),
                    Child = row
                });
            }
        }
        catch (Exception exception)
        {
            // Any failure during the checks replaces the status text with the exception message.
            checkingBear.Visibility = Visibility.Collapsed;
            status.Text = exception.Message;
        }
    }

    private void CreateUtilisationMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no order is selected.
        if (OrdersGrid.SelectedItem is OrderInfo selected)
        {
            OpenUtilisationReport(selected);
        }
    }

    private async void CreateRemarkMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (OrdersGrid.SelectedItem is not OrderInfo order) return;
        try
        {
            // If this throws, the catch below shows the message and nothing after it runs.
            await EnsureUtilisationCompletedAsync(order);
            var codes = LoadDocumentCodes(order);
            if (codes.Count == 0)
            {
                throw new InvalidOperationException("В заказе нет кодов маркировки для перемаркировки.");
            }
            // Throws with a list of problems unless every code can be introduced; on success it
            // gives the True API records used to find the method.
            var checkedCodes = await EnsureCodesCanBeIntroducedAsync(codes, ResolveOrderProductGroup(order));
            // The method comes from the order or from a code lookup, and SuzFollowUp.ResolveMethod
            // combines it with the emission types of the checked codes.
            var releaseMethod = SuzFollowUp.ResolveMethod(
                await ResolveReleaseMethodAsync(order),
                checkedCodes.Select(info => info.EmissionType));
            var orderGroup = ResolveOrderProductGroup(order);
            // Remarking is allowed only for the group and method pairs that SuzFollowUp.CanRemark
            // accepts; the message sends other methods to the customs declaration route.
            if (!SuzFollowUp.CanRemark(orderGroup, releaseMethod))
            {
                throw new InvalidOperationException(
                    "Перемаркировка доступна только для кодов выпуска в оборот от заказа с методом SELF_MADE. " +
                    "Для UNIFIED и SELF_IMPORT используйте ГТД: сначала «Список ГТД», затем «Перемаркировка по ГТД».");
            }
            // OpenRemarkDocument loads and checks the codes again on its own.
            OpenRemarkDocument(order);
        }
        catch (Exception exception)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(exception), "Работа с заказом", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void OpenRemarkDocument(OrderInfo order)
    {
        try
        {
            var codes = LoadDocumentCodes(order);
            if (codes.Count == 0)
            {
                throw new InvalidOperationException("В заказе нет кодов маркировки для перемаркировки.");
            }
            // The remarking workspace is on the application's main window, so this step needs that
            // window to be a MainWindow.
            if (System.Windows.Application.Current.MainWindow is not MainWindow main)
            {
                throw new InvalidOperationException("Не удалось открыть рабочий экран перемаркировки.");
            }
            main.OpenRemarkingWorkspace(codes, ResolveOrderProductGroup(order));
        }
        catch (Exception exception)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(exception), "Работа с заказом", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void UtilisationReportButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureVerified();
            // Checked against the group chosen on screen, not against the order's group;
            // OpenUtilisationReport checks the order's own group again.
            if (!ProductGroupRules.RequiresManualUtilisation(SelectedOrderGroup))
            {
                throw new InvalidOperationException("Отчёт об использовании нужен только для табака, шин и молочной продукции.");
            }
            // With an order selected, report on that order's codes; otherwise use the codes on screen.
            if (OrdersGrid.SelectedItem is OrderInfo selectedOrder)
            {
                OpenUtilisationReport(selectedOrder);
                return;
            }

            // Duplicates are removed with ordinal comparison, so the same code scanned twice
            // appears once, but codes that differ only in letter case stay separate.
            var codes = _codes.Distinct(StringComparer.Ordinal).ToList();
            // The null report id, status, profile and method arguments mean the report starts
            // fresh, without a saved earlier report.
            var utilisationWindow = new SuzUtilisationWindow(
                CreateClient(), SelectedOrderGroup, codes, null, null, null,
                _trueApiClient, _thumbprint, _organisationInn, _catalogClient, null)
            { Owner = DialogOwner };
            utilisationWindow.ShowInWorkspace();
        }
        catch (Exception exception)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(exception), "Отчёт об использовании", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void OpenUtilisationReport(OrderInfo order)
    {
        try
        {
            EnsureVerified();
            var productGroup = ResolveOrderProductGroup(order);
            if (!ProductGroupRules.RequiresManualUtilisation(productGroup))
            {
                throw new InvalidOperationException("Отчёт об использовании нужен только для табака, шин и молочной продукции.");
            }
            // An order without an id has no key under which its report can be saved.
            if (string.IsNullOrWhiteSpace(order.OrderId))
            {
                throw new InvalidOperationException("У заказа ещё нет номера. Сначала сформируйте наборы по кнопке «Наборы».");
            }
            var codes = LoadDocumentCodes(order);
            if (codes.Count == 0)
            {
                throw new InvalidOperationException("В заказе нет кодов маркировки для перемаркировки.");
            }
            // Null when no report was saved for this INN and order; the window then starts without
            // earlier report ids.
            var saved = Settings.LoadSuzOrderReport(_organisationInn, order.OrderId);
            var method = ResolveReleaseMethod(order);
            // The profile depends on both group and method; an unknown method is passed as an
            // empty string.
            var profile = SuzUtilisationProfiles.ForCodesReceivedFromOrder(productGroup, method);
            var utilisationWindow = new SuzUtilisationWindow(
                CreateClient(), productGroup, codes, saved?.ReportId, saved?.Status, profile,
                _trueApiClient, _thumbprint, _organisationInn, _catalogClient, method,
                existingReportIds: saved?.ReportIds)
            { Owner = DialogOwner };
            // An empty id list is ignored; otherwise the last id is stored as the main report id
            // and the whole list is stored with it, so ids [A, B, C] keep C as ReportId.
            utilisationWindow.ReportsChanged += (ids, status, _) =>
            {
                if (ids.Count == 0)
                {
                    return;
                }
                Settings.RememberSuzOrderReport(_organisationInn, order.OrderId, ids[^1], status, ids);
                // Updates the instance in _orders with the same id if there is one, and falls back
                // to the passed object otherwise.
                SetUtilisationStatus(_orders.FirstOrDefault(o => o.OrderId == order.OrderId) ?? order);
                OrdersGrid.Items.Refresh();
                RefreshCreatedOrderCards();
            };
            // The callback recomputes the status from Settings and redraws the grid.
            utilisationWindow.ShowInWorkspace(() =>
            {
                SetUtilisationStatus(order);
                OrdersGrid.Items.Refresh();
            });
        }
        catch (Exception exception)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(exception), "Отчёт об использовании", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Uses the order's own group, trimmed and lowercased (" Tobacco " gives "tobacco"), then the
    /// group saved for the order id, then the current _productGroup; the last two are returned as
    /// stored, without normalising.
    /// </summary>
    private string ResolveOrderProductGroup(OrderInfo order) =>
        string.IsNullOrWhiteSpace(order.ProductGroup)
            ? (order.OrderId is not null && _orderGroups.TryGetValue(order.OrderId, out var savedOrderGroup)
                ? savedOrderGroup
                : _productGroup)
            : order.ProductGroup.Trim().ToLowerInvariant();

    /// <summary>
    /// Polls SUZ for the saved usage report of an order and stores the combined status; returns
    /// early when the order has no id, no report was saved, or the saved status is already final.
    /// </summary>
    private async Task RefreshOrderReceiptAsync(OrderInfo order)
    {
        var orderId = order.OrderId;
        if (orderId is null) return;
        var saved = Settings.LoadSuzOrderReport(_organisationInn, orderId);
        if (saved is null || SuzUtilisationWindow.IsFinalStatus(saved.Status))
        {
            return;
        }
        // Records saved with no id list fall back to the single ReportId.
        var reportIds = saved.ReportIds ?? [saved.ReportId];
        var parts = new List<(string Id, DateTime? Time, int Codes, string Status, string? Problem)>();
        try
        {
            var client = CreateClient();
            // Poll every report of the batch.
            foreach (var reportId in reportIds)
            {
                var response = await client.GetReportStatusAsync(reportId);
                // Only the status and error are known here, so time is null and the code count is
                // zero; a missing status is stored as "UNKNOWN".
                parts.Add((reportId, null, 0,
                    response.ReportStatus?.Trim().ToUpperInvariant() ?? "UNKNOWN", response.ErrorReason));
            }
            // BatchStatus gets the expected report count too, so it can account for a batch with
            // missing parts.
            var aggregate = SuzUtilisationWindow.BatchStatus(parts, reportIds.Count).Status;
            var current = Settings.LoadSuzOrderReport(_organisationInn, orderId);
            // Writes only if the record is still the one read before polling and the status really
            // changed, so a newer report saved meanwhile, for example by ReportsChanged, is not
            // overwritten.
            if (current?.ReportId == saved.ReportId && current.Status == saved.Status && aggregate != saved.Status)
            {
                Settings.RememberSuzOrderReport(_organisationInn, orderId, saved.ReportId, aggregate, reportIds);
            }
        }
        catch (Exception exception)
        {
            // Failures are only logged; this check never interrupts the user.
            AppErrorLog.Write(exception, $"Проверка отчёта об использовании после ввода в оборот, заказ {orderId}");
        }
    }

    /// <summary>
    /// True only for DONE or SUCCESS in any letter case; a null status gives false.
    /// </summary>
    private static bool IsReportSentOrSuccessful(string? status) =>
        status is not null &&
        (status.Equals("DONE", StringComparison.OrdinalIgnoreCase) ||
         status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Checks every code against True API and returns one record per distinct lookup key, in input
    /// order; otherwise throws one exception that lists the problems.
    /// </summary>
    private async Task<List<CisInfoDetail>> EnsureCodesCanBeIntroducedAsync(IReadOnlyList<string> codes, string productGroup)
    {
        // Each code is reduced to its logistic unit code, or to the trimmed text when splitting
        // fails, and duplicates are removed, so several pack codes of one group are looked up
        // once.
        var lookupCodes = codes.Select(OrderCodeKey).Distinct(StringComparer.Ordinal).ToList();
        var infos = await _trueApiClient.GetCisInfoBatchAsync(lookupCodes, productGroup, allowCertificateFallback: true);
        // Results are matched back by the requested code when present, else by the returned code;
        // when one key appears twice, the first result is kept.
        var byCode = infos.Where(entry => entry.CisInfo is not null)
            .GroupBy(entry => OrderCodeKey(entry.CisInfo!.RequestedCis ?? entry.CisInfo.Cis ?? ""), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var problems = new List<string>();
        // Every input code is checked, duplicates included, and only the first rule that fails is
        // reported for each code.
        foreach (var code in codes)
        {
            byCode.TryGetValue(OrderCodeKey(code), out var entry);
            var info = entry?.CisInfo;
            if (info is null)
            {
                // No record for the key: the lookup error is shown, or a generic text when there
                // is none.
                problems.Add($"{ShortOrderCode(code)}: {entry?.ErrorMessage ?? "не удалось проверить код в Честном знаке"}");
            }
            else if (string.IsNullOrWhiteSpace(info.Status) && !string.IsNullOrWhiteSpace(entry!.ErrorMessage))
            {
                // A record without a status but with an error message counts as a failed lookup.
                problems.Add($"{ShortOrderCode(code)}: {entry.ErrorMessage}");
            }
            else if (!string.Equals(info.Status, CisStatuses.EmissionDone, StringComparison.OrdinalIgnoreCase))
            {
                // Only codes whose status equals CisStatuses.EmissionDone pass this rule.
                problems.Add($"{ShortOrderCode(code)}: сейчас статус в Честном знаке — {CisStatuses.ToRu(info.Status ?? "неизвестно")}, ввод в оборот невозможен");
            }
            else if (!string.IsNullOrWhiteSpace(info.ProductGroup) && !string.Equals(info.ProductGroup, productGroup, StringComparison.OrdinalIgnoreCase))
            {
                // A blank group in the record is accepted; otherwise it must match the order's
                // group, ignoring case.
                problems.Add($"{ShortOrderCode(code)}: код относится к группе {ProductGroups.ToRu(info.ProductGroup.ToLowerInvariant())}, а заказ — {ProductGroups.ToRu(productGroup)}");
            }
            else if (!string.IsNullOrWhiteSpace(info.OwnerInn) && !InputValidation.InnsEqual(info.OwnerInn, _organisationInn))
            {
                // A blank owner is accepted; otherwise the owner must match the organisation INN,
                // as compared by InputValidation.InnsEqual.
                problems.Add($"{ShortOrderCode(code)}: код числится за участником {info.OwnerInn}, а не за владельцем токена");
            }
            else if (info.MarkWithdraw == true)
            {
                problems.Add($"{ShortOrderCode(code)}: код выведен из оборота — переосвидетельствуйте его или возьмите другой");
            }
            else if (!string.IsNullOrWhiteSpace(info.StatusEx)
                     && !info.StatusEx.Equals("FOUND", StringComparison.OrdinalIgnoreCase)
                     && !info.StatusEx.Equals("AVAILABLE", StringComparison.OrdinalIgnoreCase))
            {
                problems.Add($"{ShortOrderCode(code)}: код числится как {info.StatusEx}");
            }
        }
        // With no problems every key has a record with CisInfo, so the dictionary lookup cannot
        // miss.
        if (problems.Count == 0) return lookupCodes.Select(code => byCode[code].CisInfo!).ToList();

        // At most 15 problems are listed; with 20 problems, 15 lines are shown, followed by "ещё
        // ошибок: 5".
        var text = string.Join(Environment.NewLine, problems.Take(15));
        if (problems.Count > 15) text += $"{Environment.NewLine}…ещё ошибок: {problems.Count - 15}.";
        throw new InvalidOperationException(
            $"GS1-код введён корректно, но CRPT не разрешает заказать {problems.Count} из {codes.Count} проверяемых кодов.{Environment.NewLine}{text}{Environment.NewLine}{Environment.NewLine}В приложении выбрана группа «{ProductGroups.ToRu(productGroup)}». Для КМ 5 CRPT проверяет групповые коды, а не длинные кодировки отдельных упаковок.");
    }

    private static string OrderCodeKey(string code)
    {
        // Codes that MarkingCodeStructure cannot split are used as typed, trimmed.
        try { return MarkingCodeStructure.Split(code).LogisticUnitCode; }
        catch { return code.Trim(); }
    }

    /// <summary>
    /// Codes longer than 24 characters are cut to their first 24 characters plus an ellipsis; a
    /// 31-character code loses its last 7.
    /// </summary>
    private static string ShortOrderCode(string code) =>
        code.Length <= 24 ? code : code[..24] + "…";

    /// <summary>
    /// Sets the Russian report status shown for the order, from the group rules and the report
    /// saved in Settings.
    /// </summary>
    private void SetUtilisationStatus(OrderInfo order)
    {
        if (!ProductGroupRules.RequiresManualUtilisation(ResolveOrderProductGroup(order)))
        {
            order.UtilisationReportStatusRu = "Не требуется";
            return;
        }
        // An order without an id has no saved record and shows as not formed.
        var saved = string.IsNullOrWhiteSpace(order.OrderId) ? null : Settings.LoadSuzOrderReport(_organisationInn, order.OrderId);
        // Matching is done on the uppercased status; null or empty means no report, and any
        // unlisted status shows as still processing.
        order.UtilisationReportStatusRu = saved?.Status?.ToUpperInvariant() switch
        {
            "SUCCESS" => "Успешно",
            "PENDING" or "IN_PROGRESS" or "PROCESSING" => "Обрабатывается",
            "DRAFT" => "Черновик",
            "CLOSE" => "Закрыт",
            "ACCEPTED" => "Принят",
            "NOT_AVAILABLE" => "Код был недоступен для операции",
            "DONE" => "Обработан",
            "FAILED" => "Ошибка",
            "CANCELLED" => "Отменён",
            null or "" => "Не сформирован",
            _ => "В обработке"
        };
    }

    /// <summary>
    /// Takes the method SUZ gave, then the one saved for the order id; an empty string means
    /// unknown, which ResolveReleaseMethodAsync checks by length.
    /// </summary>
    private string ResolveReleaseMethod(OrderInfo order) =>
        order.ApiReleaseMethodType ??
        (!string.IsNullOrWhiteSpace(order.OrderId) ? Settings.LoadSuzOrderMethod(_organisationInn, order.OrderId) : null) ??
        "";

    /// <summary>
    /// The order's release method as ResolveReleaseMethod gives it; when neither SUZ nor this
    /// computer knows it, the emission type True API gives for the order's saved codes. A method
    /// found that way is set on the order and remembered for it.
    /// </summary>
    private async Task<string> ResolveReleaseMethodAsync(OrderInfo order)
    {
        var method = ResolveReleaseMethod(order);
        // A known method is returned without any network call.
        if (method.Length > 0) return method;
        var codes = LoadSavedCodes(order);
        if (codes.Count == 0)
            throw new InvalidOperationException("Способ выпуска заказа неизвестен, а сохранённых кодов заказа нет.");
        var infos = await _trueApiClient.GetCisInfoBatchAsync(codes.Select(OrderCodeKey).Distinct(StringComparer.Ordinal).ToList(),
            ResolveOrderProductGroup(order), allowCertificateFallback: true);
        // One normalised method per record; null can appear among them when a type is missing or
        // not recognised.
        var methods = infos.Where(entry => entry.CisInfo is not null)
            .Select(entry => OrderInfo.NormalizeReleaseMethod(entry.CisInfo!.EmissionType))
            .Distinct().ToList();
        // The method is accepted only when all found codes agree on one non-null value; two
        // methods, a null, or no records throw.
        if (methods.Count != 1 || methods[0] is not { } found)
            throw new InvalidOperationException("Способ выпуска заказа не определяется по его кодам: коды выпущены разными способами или не найдены.");
        order.ReleaseMethodType = found;
        // Saved under the same INN and order id that ResolveReleaseMethod reads, so later calls
        // find it without a lookup; orders without an id keep it only on the object.
        if (!string.IsNullOrWhiteSpace(order.OrderId))
            Settings.RememberSuzOrderMethod(_organisationInn, order.OrderId, found);
        return found;
    }

    /// <summary>
    /// Reads the codes archived for this order under CodeArchiveScope; an empty list means nothing
    /// was saved locally.
    /// </summary>
    private List<string> LoadSavedCodes(OrderInfo order) =>
        order.LoadArchivedCodes(CodeArchiveScope);
}
