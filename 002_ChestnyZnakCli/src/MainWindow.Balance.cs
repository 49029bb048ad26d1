/*
 * Drives the main window's sidebar and home page. It loads the balance of the selected product
 * group for the connected organisation and reloads it on a short schedule after operations that
 * may change it. It opens a top-up dialog, or falls back to a browser page when no contract is
 * found. It maps navigation radio buttons to operation codes and back, opens one reusable wizard
 * tab per operation, and refreshes badges, enabled buttons and counters from shared state such as
 * _orgClient, the selected product group, _results and _documents. Balance loads share
 * _sidebarBalanceVersion so that only the newest load writes to the UI, and embedded overlays hide
 * and later restore panels through _panelsHiddenByEmbedded.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ChestnyZnakCli;

public partial class MainWindow : Window
{
    /// <summary>
    /// Writes the balance text, contract label and tooltip for the selected group; with showLoading
    /// false the previous values stay visible while a background reload runs.
    /// </summary>
    private async Task LoadSidebarBalanceAsync(bool showLoading = true)
    {
        // Each call takes a new version number, and after the await a call whose number is no
        // longer current returns without touching the UI, so a slower, older request cannot
        // overwrite a newer result.
        var version = ++_sidebarBalanceVersion;
        if (showLoading)
        {
            SidebarBalanceLabel.Text = ZnakRu.NoValue;
        }
        SidebarTopUpButton.IsEnabled = _orgClient is not null
            && ProductGroupCombo.SelectedItem is ProductGroupItem;

        // Without a client or a selected group there is nothing to query, so the sidebar shows the
        // not-connected dash.
        if (_orgClient is null || ProductGroupCombo.SelectedItem is not ProductGroupItem group)
        {
            SidebarBalanceText.Text = ZnakRu.NotConnectedDash;
            return;
        }

        // A group code that ProductGroups.ToId cannot map leaves no id to match balances against.
        var groupId = ProductGroups.ToId(group.Code);
        if (groupId is null)
        {
            SidebarBalanceText.Text = ZnakRu.ProductType;
            return;
        }
        if (showLoading)
        {
            SidebarBalanceText.Text = ZnakRu.LoadingBalance;
        }

        try
        {
            var balances = await _orgClient.GetProductGroupBalancesAsync();
            if (version != _sidebarBalanceVersion)
            {
                return;
            }
            // The request returns balances for all groups; the first entry with a matching id is
            // used, and none means null and DataUnavailable.
            var balance = balances.FirstOrDefault(x => x.ProductGroupId == groupId.Value);
            // The stored value is divided by 100 and formatted with 0.##, e.g. 12345 gives 123.45
            // and 1200 gives 12, with the current culture's decimal separator.
            SidebarBalanceText.Text = balance?.Balance is { } rubles
                ? $"{rubles / 100m:0.##} {ZnakRu.Currency}"
                : ZnakRu.DataUnavailable;
            SidebarBalanceLabel.Text = balance?.ContractId is { } contract
                ? $"{ZnakRu.BalanceContract}{contract}"
                : ZnakRu.NoValue;
            SidebarBalanceText.ToolTip = ZnakRu.BalanceRefreshedFor + group.DisplayName;
        }
        catch (Exception ex)
        {
            // The same version check applies to failures, so a stale error cannot replace a newer
            // successful result.
            if (version != _sidebarBalanceVersion)
            {
                return;
            }
            SidebarBalanceText.Text = ZnakRu.BalanceLoadFailed;
            SidebarBalanceLabel.Text = ZnakRu.NoValue;
            SidebarBalanceText.ToolTip = ex.Message;
        }
    }

    /// <summary>
    /// Cancels any pending reload sequence and starts a new one, so repeated calls restart the
    /// schedule instead of stacking; the task is not awaited.
    /// </summary>
    public void NotifyBalanceMayHaveChanged()
    {
        _balanceRefreshCts?.Cancel();
        _balanceRefreshCts = new CancellationTokenSource();
        _ = RefreshBalanceAfterOperationAsync(_balanceRefreshCts.Token);
    }

    private async Task RefreshBalanceAfterOperationAsync(CancellationToken cancellationToken)
    {
        // Delays are waited one after another, so reloads start about 0, 2, 10 and 30 seconds
        // after the call, plus the time each load takes; only the immediate first load shows the
        // loading placeholders.
        foreach (var delaySeconds in new[] { 0, 2, 8, 20 })
        {
            try
            {
                if (delaySeconds > 0)
                {
                    // Cancellation during a delay throws OperationCanceledException, which the
                    // catch below turns into the end of the sequence.
                    await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken);
                }
                // This check also covers the first step, which has no delay to observe the token.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                await LoadSidebarBalanceAsync(showLoading: delaySeconds == 0);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// The flag ignores further clicks while a top-up is still awaiting or its dialog is open, and
    /// the finally block clears it even when OpenTopUpAsync throws.
    /// </summary>
    private async void SidebarTopUpButton_Click(object sender, RoutedEventArgs e)
    {
        if (_topUpDialogPending)
        {
            return;
        }

        _topUpDialogPending = true;
        try
        {
            await OpenTopUpAsync();
        }
        finally
        {
            _topUpDialogPending = false;
        }
    }

    private async Task OpenTopUpAsync()
    {
        // The client and INN are captured before any await so that IsCurrentConnection can tell
        // whether the user switched connection in the meantime; if so, results are dropped
        // silently.
        var client = _orgClient;
        if (client is null || ProductGroupCombo.SelectedItem is not ProductGroupItem group
            || ProductGroups.ToId(group.Code) is not { } pgId)
        {
            return;
        }

        var inn = ConnectedOrganisationInn;
        var sandbox = EnvironmentMode.IsSandbox;
        try
        {
            var balances = await client.GetProductGroupBalancesAsync();
            var balance = balances.FirstOrDefault(x => x.ProductGroupId == pgId);
            if (!IsCurrentConnection(client, inn))
            {
                return;
            }
            // With a contract id the modal top-up window opens, and the delayed balance reloads
            // start only when it returns true and the same connection is still active.
            if (balance?.ContractId is { } contractId)
            {
                var window = new TopUpWindow(client, contractId, inn, group.DisplayName)
                {
                    Owner = this
                };
                if (window.ShowDialog() == true && IsCurrentConnection(client, inn))
                {
                    NotifyBalanceMayHaveChanged();
                }
                return;
            }

            // The default button is No, and only Yes falls through to opening the browser page
            // below.
            if (MessageBox.Show(this,
                $"Для товарной группы «{group.DisplayName}» у участника {inn} не найден договор об обеспечении. Открыть резервный кабинет Честного Знака?",
                ZnakRu.TopUp,
                MessageBoxButton.YesNo,
                MessageBoxImage.Information,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
        }
        catch (Exception ex)
        {
            // Errors are shown only if the connection they belong to is still the active one.
            if (IsCurrentConnection(client, inn))
            {
                MessageBox.Show(this, AppErrorLog.ForUser(ex), ZnakRu.TopUpTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return;
        }

        var url = EnvironmentMode.IsSandbox
            ? "https://markirovka.demo.crptech.ru/contracts/view/"
            : "https://markirovka.crpt.ru/contracts/view/";
        try
        {
            // UseShellExecute lets the system's default handler open the address instead of trying
            // to run it as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            StatusBarText.Text = ZnakRu.OpenedChestnyZnakTopUp;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, AppErrorLog.ForUser(ex), ZnakRu.BrowserError, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Maps a clicked navigation button to its operation code, or null for buttons that are not
    /// operations; this method, CurrentOperationCode, NavigationForOperation and the button list in
    /// UpdateHomeOperationAvailability all hold the same nine pairs and must be changed together.
    /// </summary>
    private string? OperationForNavigation(object sender) =>
        sender == NavCorrection ? ZnakRu.DocumentDescription
        : sender == NavWithdrawal ? ZnakRu.DocumentWithdraw
        : sender == NavReturn ? ZnakRu.DocumentReturn
        : sender == NavSetFormation ? ZnakRu.DocumentSetAggregation
        : sender == NavPackaging ? ZnakRu.DocumentAggregation
        : sender == NavAtk ? ZnakRu.DocumentLpOutcome
        : sender == NavEasShipment ? ZnakRu.DocumentUtilTransfer
        : sender == NavAccept ? ZnakRu.DocumentLpIntroduceOst
        : sender == NavWriteOff ? ZnakRu.DocumentLpUtilisation
        : null;

    /// <summary>
    /// Returns the code of the first checked button in listed order, or null while a non-operation
    /// page is selected.
    /// </summary>
    private string? CurrentOperationCode()
    {
        return NavCorrection.IsChecked == true ? ZnakRu.DocumentDescription
            : NavWithdrawal.IsChecked == true ? ZnakRu.DocumentWithdraw
            : NavReturn.IsChecked == true ? ZnakRu.DocumentReturn
            : NavSetFormation.IsChecked == true ? ZnakRu.DocumentSetAggregation
            : NavPackaging.IsChecked == true ? ZnakRu.DocumentAggregation
            : NavAtk.IsChecked == true ? ZnakRu.DocumentLpOutcome
            : NavEasShipment.IsChecked == true ? ZnakRu.DocumentUtilTransfer
            : NavAccept.IsChecked == true ? ZnakRu.DocumentLpIntroduceOst
            : NavWriteOff.IsChecked == true ? ZnakRu.DocumentLpUtilisation
            : null;
    }

    /// <summary>
    /// Reverse of OperationForNavigation; unknown codes give null.
    /// </summary>
    private RadioButton? NavigationForOperation(string operation) =>
        operation == ZnakRu.DocumentDescription ? NavCorrection
        : operation == ZnakRu.DocumentWithdraw ? NavWithdrawal
        : operation == ZnakRu.DocumentReturn ? NavReturn
        : operation == ZnakRu.DocumentSetAggregation ? NavSetFormation
        : operation == ZnakRu.DocumentAggregation ? NavPackaging
        : operation == ZnakRu.DocumentLpOutcome ? NavAtk
        : operation == ZnakRu.DocumentUtilTransfer ? NavEasShipment
        : operation == ZnakRu.DocumentLpIntroduceOst ? NavAccept
        : operation == ZnakRu.DocumentLpUtilisation ? NavWriteOff
        : null;

    /// <summary>
    /// Each operation gets one wizard, cached in _operationWizards and hosted in a tab, so opening
    /// it again selects the existing tab with its state instead of creating a new one.
    /// </summary>
    private void OpenOperation(string operation)
    {
        // Without a connection, the user is sent to the connect page by checking NavConnect.
        if (_orgClient is null || ProductGroupCombo.SelectedItem is not ProductGroupItem group)
        {
            MessageBox.Show(this, ZnakRu.ConnectFirstForOperation, ZnakRu.Operation, MessageBoxButton.OK, MessageBoxImage.Information);
            NavConnect.IsChecked = true;
            return;
        }
        if (!DocumentWizardWindow.SupportsOperation(operation, group.Code))
        {
            MessageBox.Show(this, ZnakRu.OperationUnavailable,
                ZnakRu.Operation, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!_operationWizards.TryGetValue(operation, out var wizard))
        {
            // Defaults come from the connected INN and the scanned results, preferring Cis over
            // Sgtin for each result and skipping blank codes.
            var defaultInn = ConnectedInnText.Text.Trim();
            var defaultCodes = _results.Select(result => result.Cis ?? result.Sgtin).Where(code => !string.IsNullOrWhiteSpace(code)).Select(code => code!);
            wizard = new DocumentWizardWindow(_orgClient, _selectedThumbprint, group.Code, defaultInn, defaultCodes, CreateNationalCatalogClient(), operation,
                false, true, false, true);
            _operationWizards[operation] = wizard;
            // The wizard's content is detached into the tab, and the tab's Tag holds the operation
            // code used to find it again.
            var tab = new TabItem
            {
                Header = OperationDisplayName(operation),
                Tag = operation,
                Content = wizard.DetachContentForWorkspace(),
                Style = (Style)FindResource("SoftWorkspaceTabItemStyle")
            };
            OperationTabs.Items.Add(tab);
        }
        // First throws if no tab carries this tag; that holds because a tab is added whenever a
        // wizard is cached here.
        OperationTabs.SelectedItem = OperationTabs.Items
            .OfType<TabItem>()
            .First(item => Equals(item.Tag, operation));
    }

    /// <summary>
    /// DocumentLpIntroduceOst has no workspace title of its own, so it and any unknown code fall
    /// through to ApiDictionaries.FormatDocumentType.
    /// </summary>
    private static string OperationDisplayName(string operation) =>
        operation == ZnakRu.DocumentDescription ? ZnakRu.CorrectionWorkspace
        : operation == ZnakRu.DocumentWithdraw ? ZnakRu.WithdrawalWorkspace
        : operation == ZnakRu.DocumentReturn ? ZnakRu.ReturnWorkspace
        : operation == ZnakRu.DocumentSetAggregation ? ZnakRu.SetFormationWorkspace
        : operation == ZnakRu.DocumentAggregation ? ZnakRu.AggregationWorkspace
        : operation == ZnakRu.DocumentLpOutcome ? ZnakRu.AtkWorkspace
        : operation == ZnakRu.DocumentUtilTransfer ? ZnakRu.UtilTransferWorkspace
        : operation == ZnakRu.DocumentLpUtilisation ? ZnakRu.WriteOffWorkspace
        : ApiDictionaries.FormatDocumentType(operation);

    /// <summary>
    /// Counts as connected only with both a client and a selected group; it also refreshes the
    /// sidebar status and navigation layout, so calling it after a connection or group change is
    /// enough.
    /// </summary>
    private void UpdateHomeOperationAvailability()
    {
        var groupCode = (ProductGroupCombo?.SelectedItem as ProductGroupItem)?.Code;
        var connected = _orgClient is not null && groupCode is not null;
        HomeConnectionStatusText.Text = connected ? $"{ZnakRu.ReadyPrefix}{ProductGroups.ToRu(groupCode)}" : ZnakRu.ConnectionFromSidebar;
        HomeConnectButton.Content = connected ? ZnakRu.AfterConnectionOpenProducts : ZnakRu.Connect;
        // If ItemsSource is not a sequence of ProductGroupItem, the list is empty and the
        // no-allowed-groups message is shown.
        var availableGroups = (ProductGroupCombo?.ItemsSource as IEnumerable<ProductGroupItem>)?.ToList()
                              ?? new List<ProductGroupItem>();
        HomeAvailableGroupsText.Text = availableGroups.Count == 0
            ? ZnakRu.NoAllowedProductGroups
            : string.Join(", ", availableGroups.Select(x => x.DisplayName));
        if (connected)
        {
            HomeConnectionBadge.Background = (Brush)FindResource("NeutralInfoBrush");
            HomeConnectionBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(185, 221, 209));
            HomeConnectionDot.Fill = new SolidColorBrush(Color.FromRgb(47, 155, 115));
            HomeConnectionStatusText.Foreground = new SolidColorBrush(Color.FromRgb(36, 94, 83));
        }
        else
        {
            HomeConnectionBadge.Background = new SolidColorBrush(Color.FromRgb(253, 243, 224));
            HomeConnectionBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(238, 207, 149));
            HomeConnectionDot.Fill = new SolidColorBrush(Color.FromRgb(217, 144, 37));
            HomeConnectionStatusText.Foreground = new SolidColorBrush(Color.FromRgb(122, 83, 0));
        }
        var operationButtons = new[]
        {
            (NavCorrection, ZnakRu.DocumentDescription),
            (NavWithdrawal, ZnakRu.DocumentWithdraw),
            (NavReturn, ZnakRu.DocumentReturn),
            (NavSetFormation, ZnakRu.DocumentSetAggregation),
            (NavPackaging, ZnakRu.DocumentAggregation),
            (NavAtk, ZnakRu.DocumentLpOutcome),
            (NavEasShipment, ZnakRu.DocumentUtilTransfer),
            (NavAccept, ZnakRu.DocumentLpIntroduceOst),
            (NavWriteOff, ZnakRu.DocumentLpUtilisation)
        };
        foreach (var (button, operation) in operationButtons)
        {
            // A button is enabled only when connected and when DocumentWizardWindow supports the
            // operation for the current group.
            button.IsEnabled = connected && DocumentWizardWindow.SupportsOperation(operation, groupCode);
            // The tooltip explains the state: the connection hint when disconnected, the
            // operation's help when enabled, otherwise the not-for-this-group text.
            button.ToolTip = !connected ? ZnakRu.OperationNeedsConnection : button.IsEnabled ? OperationHelp(operation) : ZnakRu.OperationNotForGroup;
        }
        UpdateSidebarConnectionStatus();
        ApplyNavLayout();
    }

    /// <summary>
    /// Returns without changes while ConnectSummaryCard is null.
    /// </summary>
    private void UpdateConnectSummary()
    {
        if (ConnectSummaryCard is null)
        {
            return;
        }
        var inn = ConnectedInnText?.Text.Trim() ?? ZnakRu.NoValue;
        // Also needs a non-empty trimmed INN; when the INN text box is null, inn falls back to
        // ZnakRu.NoValue.
        var connected = _orgClient is not null && inn.Length > 0 && ProductGroupCombo.SelectedItem is ProductGroupItem;
        // Both identifiers must parse as GUIDs; the result only changes the wording of the
        // summary.
        var idsFilled = InputValidation.TryNormalizeGuid(ConnectionOmsIdTextBox.Text, out _)
            && InputValidation.TryNormalizeGuid(ConnectionSuzIdTextBox.Text, out _);
        var organisationName = (OrgCombo.ItemsSource as IEnumerable<DelegationInfo>)?
            .FirstOrDefault(x => x.OrganisationInn == inn)?.Name;
        // The name comes from ActualName for _connectedOrganisationName and the INN, or else from
        // the delegation in OrgCombo whose INN matches.
        var org = DelegationInfo.FormatOrganisation(
            DelegationInfo.ActualName(_connectedOrganisationName, inn) ?? organisationName,
            inn);
        var groupName = (ProductGroupCombo.SelectedItem as ProductGroupItem)?.DisplayName ?? ZnakRu.NoValue;
        ConnectSummaryCard.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        ConnectSummaryText.Text = connected
            ? $"Сейчас используется {org}; товарная группа — {groupName}; {(idsFilled ? "идентификационные коды уже заполнены" : "в поле идентификационных кодов может быть пусто")}."
            : ZnakRu.NoValue;
        SidebarOrganisationText.Text = connected
            ? org
            : ZnakRu.NotConnectedDash;
    }

    private void UpdateSidebarConnectionStatus()
    {
        // Runs first so the summary card updates even when the status text element is null.
        UpdateConnectSummary();
        if (SidebarConnectionStatusText is null)
        {
            return;
        }

        // Unlike the home page, the status here ignores the selected group, but the top-up button
        // below still requires one.
        var connected = _orgClient is not null && !string.IsNullOrWhiteSpace(ConnectedInnText?.Text);
        SidebarConnectionStatusText.Text = connected ? ZnakRu.Connected : ZnakRu.NotConnected;
        SidebarConnectionStatusText.Foreground = connected
            ? new SolidColorBrush(Color.FromRgb(36, 94, 83))
            : new SolidColorBrush(Color.FromRgb(113, 128, 124));
        SidebarConnectionDot.Fill = connected
            ? new SolidColorBrush(Color.FromRgb(47, 155, 115))
            : new SolidColorBrush(Color.FromRgb(217, 144, 37));
        SidebarTopUpButton.IsEnabled = connected && ProductGroupCombo.SelectedItem is ProductGroupItem;
    }

    private void UpdateHomeSummary()
    {
        if (HomeCodesCountText is null)
        {
            return;
        }
        // N0 formats counts with group separators and no decimals, e.g. 12345 as 12,345 in an
        // English culture.
        HomeCodesCountText.Text = _results.Count.ToString("N0");
        HomeDocumentsCountText.Text = _documents.Count.ToString("N0");
        // Counts results whose InfoRequested flag is still false.
        HomePendingInfoCountText.Text = _results.Count(x => !x.InfoRequested).ToString("N0");
    }
    private void HomeWorkflowButton_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a string take part; anything else is ignored.
        if (sender is not Button { Tag: string key })
        {
            return;
        }

        // Unknown keys map to null and change nothing.
        RadioButton? target = key switch
        {
            "СУЗ" => NavCatalog,
            "Маркировка" => NavSuz,
            "Коды" => NavCodes,
            "Собрать" => NavSetFormation,
            "Введение" => NavIntroduction,
            "Обращение" => NavEasShipment,
            _ => null
        };

        if (target is not null)
        {
            target.IsChecked = true;
        }
    }

    /// <summary>
    /// Operations without their own entry here, such as DocumentAggregation and DocumentLpOutcome,
    /// get the generic hint.
    /// </summary>
    private static string OperationHelp(string operation) =>
        operation == ZnakRu.DocumentDescription ? ZnakRu.HintAfterConnectionDescription
        : operation == ZnakRu.DocumentWithdraw ? ZnakRu.WizardOutcomeSubtitle
        : operation == ZnakRu.DocumentReturn ? ZnakRu.HintAfterConnectionReturn
        : operation == ZnakRu.DocumentSetAggregation ? ZnakRu.HintAfterConnectionSetAggregation
        : operation == ZnakRu.DocumentLpIntroduceOst ? ZnakRu.HintAfterConnectionIntroduce
        : operation == ZnakRu.DocumentUtilTransfer ? ZnakRu.HintUtilTransferWorkspace
        : operation == ZnakRu.DocumentLpUtilisation ? ZnakRu.HintWriteOffWorkspace
        : ZnakRu.HintAfterConnectionGeneric;

    /// <summary>
    /// Collapses every visible child in row 1 of the workspace grid except the overlay itself and
    /// records it once; panels that were already collapsed are not recorded and so stay collapsed
    /// after the restore.
    /// </summary>
    private void HidePanelsBehindEmbedded()
    {
        foreach (var child in WorkspaceContentGrid.Children.OfType<FrameworkElement>())
        {
            if (!ReferenceEquals(child, EmbeddedOverlay)
                && Grid.GetRow(child) == 1
                && child.Visibility == Visibility.Visible)
            {
                if (!_panelsHiddenByEmbedded.Contains(child))
                    _panelsHiddenByEmbedded.Add(child);
                child.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Shows again only the panels recorded by HidePanelsBehindEmbedded, then clears the list so
    /// the next hide starts fresh.
    /// </summary>
    private void RestorePanelsBehindEmbedded()
    {
        foreach (var panel in _panelsHiddenByEmbedded)
            panel.Visibility = Visibility.Visible;
        _panelsHiddenByEmbedded.Clear();
    }
}
