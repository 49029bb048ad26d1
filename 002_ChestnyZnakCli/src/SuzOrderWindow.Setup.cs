/*
 * Builds the code-order editor, keeps the order-station connection checked, and draws a progress
 * card for each created order. The constructor binds the three collections to their grids, fills
 * the group selector and applies the starting group. It also schedules a connection check for each
 * time the control is loaded. Any change to `_products` goes through its CollectionChanged handler
 * to UpdateOrderCompositionTitle, which renumbers lines, rewrites the summary and resets the group
 * and method selectors. RefreshCreatedOrderCards rebuilds every card from `_orders`, the card's
 * codes, print history and any saved utilisation report. On each pass it may start background
 * status and set lookups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClosedXML.Excel;
using Microsoft.Win32;
using WpfControls = System.Windows.Controls;
using WpfWindow = System.Windows.Window;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfBrush = System.Windows.Media.Brush;
using WpfInput = System.Windows.Input;

namespace ChestnyZnakCli;

public partial class SuzOrderWindow : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Cards redrawn in full on every RefreshCreatedOrderCards call.
    /// </summary>
    private readonly List<CreatedOrderCard> _createdCards = [];
    /// <summary>
    /// Semaphore with initial and maximum count 1, so only one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _cardLock = new(1, 1);
    /// <summary>
    /// Product group per order id, used for a card whose order is not yet in `_orders`. Ordinal
    /// comparison means ids must match exactly, including case.
    /// </summary>
    private readonly Dictionary<string, string> _orderGroups = new(StringComparer.Ordinal);
    private WpfWindow? DialogOwner => WpfWindow.GetWindow(this);
    private readonly ObservableCollection<OrderInfo> _orders = [];
    private readonly ObservableCollection<string> _codes = [];
    private readonly ObservableCollection<SuzOrderLine> _products = [];
    private string _omsId = "";
    private string _omsConnectionId = "";
    private string _codesForOrderId = "";
    private string _codesForGtin = "";
    /// <summary>
    /// Any entry in this set makes HasCreatedWorkspaceOrders true.
    /// </summary>
    private readonly HashSet<string> _workspaceOrders = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> _setCompositionAsked = new HashSet<string>(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> _isSetByGtin = new Dictionary<string, bool>(StringComparer.Ordinal);
    /// <summary>
    /// Group of the selected OrderInfo row; falls back to the current order group when no OrderInfo
    /// row is selected.
    /// </summary>
    private string SelectedOrderGroup =>
        OrdersGrid.SelectedItem is OrderInfo selected
            ? ResolveOrderProductGroup(selected)
            : _productGroup;
    internal bool HasCreatedWorkspaceOrders => _workspaceOrders.Count > 0;

    /// <summary>
    /// For each card, matches the order by id and derives received, printed, applied and introduced
    /// states. It then rewrites the title, rebuilds the step list and sets button states and
    /// tooltips. Later checks overwrite the title set earlier, so the introduced or applied title
    /// wins over the received and printed titles.
    /// </summary>
    private void RefreshCreatedOrderCards()
    {
        foreach (var card in _createdCards)
        {
            // When no order matches, the group comes from `_orderGroups`, and if that has no
            // entry, from the current `_productGroup`.
            var order = _orders.FirstOrDefault(o => o.OrderId == card.OrderId);
            var group = order is not null
                ? ResolveOrderProductGroup(order)
                : _orderGroups.GetValueOrDefault(card.OrderId, _productGroup);
            var hasCodes = card.Codes.Count > 0;
            var expected = order?.ExpectedCodes ?? 0L;
            // An expected count of zero or less is treated as unknown, so any codes count as all
            // received. Example: expected 100 with 60 codes gives false; expected 0 with 60 codes
            // gives true.
            var allReceived = hasCodes && (expected <= 0 || card.Codes.Count >= expected);
            var printed = hasCodes ? LabelPrintHistory.CountPrintedCodes(card.Codes) : 0;
            // Example: 60 codes with 45 printed gives allPrinted false and the step reads "45 of
            // 60".
            var allPrinted = hasCodes && printed >= card.Codes.Count;
            card.Title.Text = !hasCodes
                ? order is not null ? "Заказ кодов: " + order.OrderStatusRu : card.Waiting ? "Заказ на коды создан" : "Заказ ещё не появился в списке"
                : !allReceived ? "Коды получены не полностью" : allPrinted ? "Коды напечатаны" : "Коды получены";
            if (order is not null)
                card.Group.Text = "Товарная группа: " + ProductGroups.ToRu(group) +
                    (string.IsNullOrWhiteSpace(order.CreatedTimestampDisplay) ? "" : ", создан " + order.CreatedTimestampDisplay);
            card.WaitPanel.Visibility = card.Waiting ? Visibility.Visible : Visibility.Collapsed;
            card.WaitLabel.Text = card.WaitText;
            // A null order makes the comparison false, so printing stays off until the order is
            // listed and complete. At least one code must also be a full marking code for the
            // group.
            card.Print.IsEnabled = order?.HasCompleteCodes(card.Codes.Count) == true &&
                card.Codes.Any(code => LabelPrintWindow.IsFullMarkingCode(code, group));
            card.Excel.IsEnabled = hasCodes && (order?.HasCompleteCodes(card.Codes.Count) ?? false);
            card.GetCodes.Content = hasCodes ? "Получить остальные коды" : "Получить коды";
            card.GetCodes.Visibility = allReceived ? Visibility.Collapsed : Visibility.Visible;
            card.GetCodes.IsEnabled = !card.Waiting;
            card.Refresh.IsEnabled = !card.Waiting && !_busy;
            card.Print.ToolTip = "Печать доступна, когда получены все коды заказа";
            // Steps are cleared so each refresh rebuilds them instead of appending duplicates.
            card.Steps.Children.Clear();

            string receivedText;
            if (expected <= 0)
                receivedText = hasCodes ? $"Получено кодов: {card.Codes.Count:N0}" : "Коды ещё не получены";
            else
                receivedText = $"Получено кодов: {card.Codes.Count:N0} из {expected:N0}" + (allReceived ? "" : " — получите остальные");
            AddCardStep(card, allReceived, receivedText, (WpfBrush)FindResource("RubinBrush"));

            string printedText;
            if (hasCodes && printed != 0)
                printedText = allPrinted ? $"Напечатано: {printed:N0}" : $"Напечатано: {printed:N0} из {card.Codes.Count:N0}";
            else
                printedText = "Коды ещё не напечатаны";
            AddCardStep(card, allPrinted, printedText, null);

            var releaseMethod = order is not null ? ResolveReleaseMethod(order) : "";
            var manualUtilisation = ProductGroupRules.RequiresManualUtilisation(group);
            // A saved report is loaded only for groups that need manual utilisation; otherwise it
            // stays null.
            var report = manualUtilisation ? Settings.LoadSuzOrderReport(_organisationInn, card.OrderId) : null;
            var codeCount = card.Codes.Count;
            // Applied and introduced counts are trusted only after a status check has set
            // StatusKnown. Example: 50 codes, 50 applied and 20 introduced gives allApplied true
            // and allIntroduced false.
            var allApplied = allReceived && card.StatusKnown && card.Applied >= codeCount;
            var allIntroduced = allReceived && card.StatusKnown && card.Introduced >= codeCount;
            if (allIntroduced)
                card.Title.Text = "Коды введены в оборот";
            else if (allApplied)
                card.Title.Text = "Коды нанесены";
            var reportDone = IsReportSentOrSuccessful(report?.Status);
            // Without manual utilisation the follow-up is always allowed. Otherwise it needs an
            // accepted report or all codes applied.
            var canContinue = !manualUtilisation || reportDone || allApplied;
            // These report statuses mean the station has not answered yet. In that case a
            // processing indicator replaces the utilisation step.
            var reportProcessing = manualUtilisation &&
                (report?.Status == ReportStatuses.InProgress || report?.Status == "PENDING" || report?.Status == "PROCESSING" || report?.Status == "ACCEPTED");
            if (reportProcessing)
            {
                // reportProcessing is true only when report?.Status matched a value, so `report`
                // is dereferenced here.
                card.Steps.Children.Add(new ProcessingStatusText
                {
                    ReceiptStatus = report!.Status,
                    Caption = report.Status == ReportStatuses.InProgress ? "Отчёт о нанесении отправлен, ждём ответа СУЗ" : "Отчёт о нанесении: " + order?.UtilisationReportStatusRu,
                    Margin = new Thickness(0, 1, 0, 1)
                });
            }
            else if (manualUtilisation)
            {
                AddCardStep(card, allApplied, allApplied ? "Коды нанесены" : reportDone ? "Отчёт о нанесении принят" : report is not null ? "Отчёт о нанесении не принят — исправьте и отправьте снова" : "Нужен отчёт о нанесении", null);
            }

            // Only with an empty group and the reapply-emission release method does the follow-up
            // depend on AppliedForRemark instead of canContinue.
            var remarkByApplied = group == "" && releaseMethod == SuzReference.SuzReapplyEmissionOnlyReleaseMethodTypeId;
            var noIntroduction = releaseMethod == "";
            var followUpName = SuzReference.FollowUpActionName(releaseMethod);
            string introText;
            // Before everything is introduced, the step names the next action until some codes are
            // known to be introduced. After that it shows the progress count.
            if (!allIntroduced)
                introText = !card.StatusKnown || card.Introduced <= 0
                    ? "Следующий шаг: " + followUpName
                    : $"Введено в оборот: {card.Introduced:N0} из {codeCount:N0}";
            else
                introText = noIntroduction ? "Коды готовы" : "Коды введены в оборот";
            AddCardStep(card, allIntroduced, introText, null);

            // Throttles the status lookup to once per 30 seconds per card. It runs only when not
            // already checking, and is fire-and-forget, so the result shows on a later refresh.
            if (hasCodes && !allIntroduced && !card.Checking && DateTime.Now - card.LastStatusCheck > TimeSpan.FromSeconds(30))
                _ = CheckCardCodeStatusesAsync(card, group);

            card.Report.Visibility = manualUtilisation ? Visibility.Visible : Visibility.Collapsed;
            card.Report.Content = report is null ? "Отчёт о нанесении" : "Открыть отчёт о нанесении";
            card.Intro.Content = releaseMethod == SuzReference.SuzReapplyEmissionOnlyReleaseMethodTypeId ? "Перемаркировка" : "Авто " + followUpName;
            card.Intro.Visibility = !noIntroduction && SuzFollowUp.CanContinue(group, releaseMethod) ? Visibility.Visible : Visibility.Collapsed;
            card.Remark.Visibility = SuzFollowUp.CanRemark(group, releaseMethod) ? Visibility.Visible : Visibility.Collapsed;
            // SetChecked is set before the lookup starts, so later refreshes never start a second
            // one for the same card.
            if (order is not null && !card.SetChecked)
            {
                card.SetChecked = true;
                _ = ShowCardSetsButtonAsync(card, order);
            }
            card.Report.IsEnabled = allReceived;
            card.Report.ToolTip = allReceived ? null : "Отчёт доступен, когда получены все коды заказа";
            ToolTipService.SetShowOnDisabled(card.Report, true);
            card.Sets.IsEnabled = allReceived;
            // The formed-sets note is written only when the result text is empty, so a message
            // already shown there is kept.
            if (card.SetsResult.Text.Length == 0 && SetAssemblyWindow.IsFormed(_organisationInn, card.OrderId))
                card.SetsResult.Text = "Комплекты сформированы.";

            // Both follow-up buttons need all codes received. The reapply case also needs a known
            // status with AppliedForRemark equal to the code count; other cases use canContinue.
            var followUpEnabled = allReceived &&
                (remarkByApplied ? card.StatusKnown && card.AppliedForRemark == codeCount : canContinue);
            card.Remark.IsEnabled = followUpEnabled;
            card.Intro.IsEnabled = followUpEnabled;
            // The first unmet condition picks the tooltip: missing codes, then unapplied codes for
            // reapply, then the missing report. It is null when the buttons are enabled.
            var followUpTip = !allReceived
                ? "Сначала получите все коды заказа"
                : remarkByApplied && card.AppliedForRemark != codeCount ? "Перемаркировка доступна, когда нанесены все коды заказа" : canContinue ? null : "Сначала отправьте отчёт о нанесении и дождитесь его приёма";
            card.Remark.ToolTip = followUpTip;
            card.Intro.ToolTip = followUpTip;
            ToolTipService.SetShowOnDisabled(card.Intro, true);
            ToolTipService.SetShowOnDisabled(card.Remark, true);
        }
    }

    /// <summary>
    /// Turns set parts into order lines and stores the callback that later receives the codes. It
    /// replaces the whole composition.
    /// </summary>
    public void PrepareSetComponentOrder(IReadOnlyList<SetCatalogPart> parts, Action<IReadOnlyList<string>> received)
    {
        _workspaceCodes = received;
        _products.Clear();
        // Parts with a quantity of zero or less are left out.
        foreach (var part in parts.Where(p => p.Quantity > 0))
            _products.Add(new SuzOrderLine(part.Gtin, part.Name, "", "", part.Quantity, SuzCardType.Standard));
        OrderCommentTextBox.Text = "Заказ кодов маркировки для комплекта";
        // The UpdateOrderCompositionTitle call below recomputes this from line count and busy
        // state, so the selector stays locked only while lines exist.
        OrderGroupCombo.IsEnabled = false;
        UpdateOrderCompositionTitle();
    }

    internal string ProductGroup => _productGroup;
    internal string OrganisationInn => _organisationInn;

    /// <summary>
    /// Wires clients, grids and the group list, then applies the starting group. The connection
    /// check is deferred to Loaded, so nothing is pinged during construction.
    /// </summary>
    public SuzOrderWindow(
        System.Net.Http.HttpClient http,
        TrueApiAuth auth,
        TrueApiClient trueApiClient,
        string thumbprint,
        string organisationInn,
        string productGroup,
        IReadOnlyList<string>? productGroups = null)
    {
        InitializeComponent();
        _http = http;
        _auth = auth;
        _trueApiClient = trueApiClient;
        _catalogClient = new NationalCatalogClient(http, EnvironmentMode.NationalCatalogBaseUrl, auth);
        _thumbprint = thumbprint;
        _organisationInn = organisationInn;
        _productGroup = productGroup;
        ConfigureOrderUpdates();
        OrdersGrid.ItemsSource = _orders;
        CodesGrid.ItemsSource = _codes;
        OrderProductsGrid.ItemsSource = _products;
        // New lines reset the create status unless a run is busy. Every change, removals included,
        // renumbers and re-summarises the composition.
        _products.CollectionChanged += (_, e) =>
        {
            if (e.NewItems is { Count: > 0 } && !_busy)
                ResetCreateStatus();
            UpdateOrderCompositionTitle();
        };
        // Uses the given groups, or just the starting group when none are given. Duplicates are
        // dropped, and the starting group is put first if it was missing.
        var groups = (productGroups is { Count: > 0 } ? productGroups : [productGroup])
            .Distinct()
            .ToList();
        if (!groups.Contains(productGroup))
            groups.Insert(0, productGroup);
        // Only selectable groups that have an order template are offered.
        OrderGroupCombo.ItemsSource = groups
            .Where(ProductGroups.IsSelectable)
            .Where(SuzReference.TemplateIdByProductGroup.ContainsKey)
            .Select(g => new KeyValuePair<string, string>(g, ProductGroups.ToRu(g)))
            .ToList();
        OrderGroupCombo.SelectedValue = productGroup;
        ApplyOrderGroup();
        UpdateOrderCompositionTitle();
        // Re-reads settings and pings each time Loaded fires, without the bear indicator.
        Loaded += async (_, _) => await RefreshConnectionFromSettingsAsync(showBear: false);
    }

    /// <summary>
    /// Throws unless both the OMS id and the connection id parse as GUIDs. The client gets
    /// delegates, so the token for this connection is fetched and invalidated on demand.
    /// </summary>
    private SuzClient CreateClient()
    {
        if (!InputValidation.TryNormalizeGuid(_omsId, out _) || !InputValidation.TryNormalizeGuid(_omsConnectionId, out _))
            throw new InvalidOperationException("ИНН для заказа, id СУЗ и id подключения должны быть в формате GUID");
        return new SuzClient(_http, EnvironmentMode.SuzBaseUrl, _omsId, () => _auth.GetSuzTokenAsync(_omsConnectionId), _thumbprint, () => _auth.InvalidateSuzTokenAsync(_omsConnectionId));
    }

    private void ConfigureSuzButton_Click(object sender, WpfRoutedEventArgs e)
    {
        (System.Windows.Application.Current.MainWindow as MainWindow)?.NavigateToSuzConnectionSettings();
    }

    /// <summary>
    /// Does nothing while busy. Verified is reset before validation, so invalid settings leave the
    /// connection marked unverified.
    /// </summary>
    public async Task RefreshConnectionFromSettingsAsync(bool showBear = true)
    {
        if (_busy) return;
        _omsId = Settings.LoadOmsIdForOrg(_organisationInn).Trim();
        _omsConnectionId = Settings.LoadSuzConnectionForOrg(_organisationInn).Trim();
        _omsVerified = false;
        if (!InputValidation.TryNormalizeGuid(_omsId, out _) || !InputValidation.TryNormalizeGuid(_omsConnectionId, out _))
        {
            OmsStatusText.Text = "Настройте подключение СУЗ и введите ИНН организации";
            OmsStatusText.Foreground = System.Windows.Media.Brushes.Firebrick;
            UpdateButtons();
            return;
        }
        await VerifyConnectionAsync(showBear);
    }

    /// <summary>
    /// Pings the order station with the saved OMS id and connection. Only a ping that answers
    /// for this OMS marks the connection verified; a failure says why and leaves it unverified.
    /// </summary>
    private async Task<bool> VerifyConnectionAsync(bool showBear = false)
    {
        // SetBusy(false) in finally clears the busy state even when the ping throws.
        SetBusy(true, showBear);
        OmsStatusText.Text = "Проверяем подключение к СУЗ…";
        OmsStatusText.Foreground = (WpfBrush)FindResource("SubtleTextBrush");
        try
        {
            var ping = await CreateClient().PingAsync();
            _omsVerified = true;
            OmsStatusText.Text = "СУЗ подключена, ОМС " + _omsId +
                (string.IsNullOrWhiteSpace(ping.OmsVersion) ? "" : ", версия " + ping.OmsVersion);
            OmsStatusText.Foreground = System.Windows.Media.Brushes.SeaGreen;
        }
        catch (Exception ex)
        {
            _omsVerified = false;
            OmsStatusText.Text = "Нет подключения к СУЗ: " + AppErrorLog.ForUser(ex);
            OmsStatusText.Foreground = System.Windows.Media.Brushes.Firebrick;
        }
        finally
        {
            SetBusy(false);
        }
        return _omsVerified;
    }

    /// <summary>
    /// Only committed edits on rows with an order id are handled. The comment is saved when the
    /// editing element is a TextBox.
    /// </summary>
    private void OrdersGrid_CellEditEnding(object sender, WpfControls.DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != WpfControls.DataGridEditAction.Commit ||
            e.Row.Item is not OrderInfo item ||
            item.OrderId is null)
            return;
        if (e.EditingElement is WpfControls.TextBox tb)
            Settings.RememberSuzOrderComment(_organisationInn, item.OrderId, tb.Text);
    }

    /// <summary>
    /// Recomputes numbering, the summary text and colour, and which selectors are enabled. It
    /// returns early while the title element is still null.
    /// </summary>
    private void UpdateOrderCompositionTitle()
    {
        if (OrderCompositionTitleText == null) return;
        // Numbers are 1-based and follow the current collection order, so removing a line
        // renumbers the rest.
        for (var i = 0; i < _products.Count; i++)
            _products[i].Number = i + 1;
        OrderCompositionTitleText.Text = _products.Count == 0
            ? "Состав заказа"
            : $"Состав заказа · {_products.Count}";
        var total = _products.Sum(p => p.Quantity);
        // A line is incomplete when it has neither a part nor a component, or its quantity is zero
        // or less.
        var incomplete = _products.Count(p => !(p.HasPart || p.HasComponent) || p.Quantity <= 0);
        var method = (ReleaseMethodCombo?.SelectedItem as ReleaseMethodTypeItem)?.DisplayName ?? "—";
        var orderCount = 0;
        // A failing split leaves the count at 0, which adds no split note to the summary.
        try { if (_products.Count > 0) orderCount = OperationRequirements.SplitSuzOrders(_products.ToList()).Count; }
        catch { }
        var missingRows = string.Join(", ",
            _products.Where(p => !(p.HasPart || p.HasComponent) || p.Quantity <= 0).Select(p => p.Number));
        // Example: 3 complete lines totalling 1,500 codes that split into 2 orders give the totals
        // plus a note that the order will be split into 2 station orders.
        OrderSummaryText.Text = _products.Count switch
        {
            0 => "Добавьте позиции в заказ.",
            _ when incomplete <= 0 => $"{method} ЗАКАЗ КОДОВ, заказов — {_products.Count}. ВСЕГО ЗАКАЗАНО КОДОВ — {total:N0}"
                + (orderCount <= 1 ? "" : $". Заказ будет разделён на {orderCount} отдельных заказа СУЗ."),
            _ => $"Наименования на части не получены, заказать невозможно: {missingRows}. Заказов — {_products.Count}. ВСЕГО ЗАКАЗАНО КОДОВ — {total:N0}",
        };
        OrderSummaryBorder.Background = incomplete > 0 || _products.Count == 0
            ? (WpfBrush)FindResource("AccentSurfaceBrush")
            : (WpfBrush)FindResource("BorderSoftBrush");
        BulkQuantityButton.IsEnabled = _products.Count > 0;
        var hasLines = _products.Count > 0;
        // The group and release method can change only while the composition is empty and nothing
        // is busy.
        OrderGroupCombo.IsEnabled = !hasLines && !_busy;
        if (ReleaseMethodCombo is not null) ReleaseMethodCombo.IsEnabled = !hasLines && !_busy;
        UpdateButtons();
    }

    private void OrderProductsGrid_CellEditEnding(object sender, WpfControls.DataGridCellEditEndingEventArgs e)
    {
        // Deferred at Background priority so the cell edit is committed to the line before set
        // components are recalculated.
        _ = Dispatcher.BeginInvoke(new Action(RecalculateSetComponents), System.Windows.Threading.DispatcherPriority.Background);
    }
    private void OrderProductsGrid_SelectionChanged(object sender, WpfControls.SelectionChangedEventArgs e) =>
        RemoveProductButton.IsEnabled = OrderProductsGrid.SelectedItems.Count > 0;

    private void OrderProductsGrid_PreviewKeyDown(object sender, WpfInput.KeyEventArgs e)
    {
        // Only Delete with a selection removes lines. Delete pressed inside a TextBox edits text
        // instead.
        if (e.Key != WpfInput.Key.Delete || OrderProductsGrid.SelectedItems.Count == 0) return;
        if (e.OriginalSource is WpfControls.TextBox) return;
        e.Handled = true;
        RemoveProductButton_Click(sender, e);
    }

    private void ReleaseMethodCombo_SelectionChanged(object sender, WpfControls.SelectionChangedEventArgs e)
    {
        UpdatePaymentTypeChoice();
        UpdateOrderCompositionTitle();
    }

    private void NewOrderScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Scroll events with no actual movement are ignored. Any real scroll closes all four
        // drop-downs.
        if (Math.Abs(e.VerticalChange) < double.Epsilon && Math.Abs(e.HorizontalChange) < double.Epsilon) return;
        ReleaseMethodCombo.IsDropDownOpen = false;
        OrderGroupCombo.IsDropDownOpen = false;
        PaymentTypeCombo.IsDropDownOpen = false;
        CodeLengthCombo.IsDropDownOpen = false;
    }

    /// <summary>
    /// Shows the tabs, panels, columns and release methods that fit `_productGroup`, then resets
    /// the selections to their first entries.
    /// </summary>
    private void ApplyOrderGroup()
    {
        var hasTemplate = SuzReference.TemplateIdByProductGroup.ContainsKey(_productGroup);
        NewOrderTab.Visibility = hasTemplate ? Visibility.Visible : Visibility.Collapsed;
        // Without a template the new-order tab is hidden and the second tab is selected.
        if (!hasTemplate) OrderTabs.SelectedIndex = 1;
        ProductGroupText.Text = ProductGroups.ToRu(_productGroup);
        ReleaseMethodCombo.ItemsSource = SuzReference.GetReleaseMethods(_productGroup);
        ReleaseMethodCombo.SelectedIndex = 0;
        PaymentTypePanel.Visibility = SuzReference.PaymentTypeGroups.Contains(_productGroup) ? Visibility.Visible : Visibility.Collapsed;
        FactoryPanel.Visibility = SuzReference.RequiresFactoryDetails(_productGroup) ? Visibility.Visible : Visibility.Collapsed;
        MrpColumn.Visibility = _productGroup == ProductGroups.FurLiteApi ? Visibility.Visible : Visibility.Collapsed;
        ReleaseMethodPanel.Visibility = _productGroup == ProductGroups.Alco ? Visibility.Collapsed : Visibility.Visible;
        PaymentTypeCombo.SelectedIndex = 0;
        CodeLengthPanel.Visibility = SuzReference.FullShortTemplates.ContainsKey(_productGroup) ? Visibility.Visible : Visibility.Collapsed;
        CodeLengthCombo.SelectedIndex = 0;
        UpdatePaymentTypeChoice();
        UpdateOrderCompositionTitle();
    }

    private void UpdatePaymentTypeChoice()
    {
        if (PaymentTypeCombo == null) return;
        // The reapply-without-introduction method in a listed group forces the first payment type
        // and locks the selector.
        var reapplyWithoutIntro = ReleaseMethodCombo.SelectedItem is ReleaseMethodTypeItem item &&
            item.Code == SuzReference.SuzReapplyEmissionOnlyReleaseMethodTypeId &&
            SuzReference.ReapplyEmissionOnlyGroups.Contains(_productGroup);
        if (reapplyWithoutIntro) PaymentTypeCombo.SelectedIndex = 0;
        PaymentTypeCombo.IsEnabled = !reapplyWithoutIntro;
    }

    /// <summary>
    /// Null when there is no ComboBoxItem or its Tag is not a string. A string Tag is parsed with
    /// int.Parse.
    /// </summary>
    private int? SelectedPaymentType => (PaymentTypeCombo.SelectedItem as WpfControls.ComboBoxItem)?.Tag is string value
        ? int.Parse(value) : null;
    /// <summary>
    /// Index 1 of the code-length selector means short codes.
    /// </summary>
    private bool ShortCodeSelected => CodeLengthCombo.SelectedIndex == 1;

    private void OrderGroupCombo_SelectionChanged(object sender, WpfControls.SelectionChangedEventArgs e)
    {
        // Re-selecting the current group does nothing. This also covers the reset on the next
        // lines, which raises this event again.
        if (OrderGroupCombo.SelectedValue is not string value || value == _productGroup) return;
        if (_products.Count > 0 && System.Windows.MessageBox.Show(DialogOwner, "Сменить товарную группу и очистить состав заказа?", "Подтверждение", MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.Yes) != System.Windows.MessageBoxResult.Yes)
        {
            OrderGroupCombo.SelectedValue = _productGroup;
            return;
        }
        // The composition and factory fields are cleared before the group switch, so no line from
        // the old group remains.
        _products.Clear();
        FactoryId.Clear();
        FactoryCountry.Clear();
        FactorySku.Clear();
        FactoryDescription.Clear();
        _productGroup = value;
        ApplyOrderGroup();
    }
}
