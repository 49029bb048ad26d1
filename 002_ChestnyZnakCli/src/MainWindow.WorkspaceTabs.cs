/*
 * Runs the main window's workspace tab strip. It maps tab keys to panels and activates a tab by
 * checking its sidebar navigation button. It can move a panel into its own owned window and put it
 * back into the content grid when that window closes. Closing a tab clears that section's state.
 * It can also start a second copy of the app preset to one tab. Keys prefixed "op:" name an
 * operation and all share the operations panel. The sidebar product-group and organisation pickers
 * are kept in step with the Connect section's combos, using a flag so each programmatic update
 * does not re-trigger the sync.
 */
using System.Data;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace ChestnyZnakCli;

public partial class MainWindow : Window
{
    /// <summary>
    /// Turns the vertical wheel into horizontal scrolling: a positive Delta (wheel away from the
    /// user) lowers the offset, so the strip moves left; marking the event handled keeps the
    /// ScrollViewer's own vertical wheel handling from also running.
    /// </summary>
    private void WorkspaceTabsScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        WorkspaceTabsScroll.ScrollToHorizontalOffset(WorkspaceTabsScroll.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    /// <summary>
    /// The "op:" test comes first so every operation key resolves to the shared operations panel;
    /// any key not listed gives null, which the detach handler treats as nothing to move.
    /// </summary>
    private FrameworkElement? GetWorkspacePanel(string key) => key switch
    {
        not null when key.StartsWith("op:", StringComparison.Ordinal) => OperationsPanel,
        WorkspaceTabHome => HomePanel,
        WorkspaceTabOperations => OperationsPanel,
        WorkspaceTabConnect => ConnectPanel,
        WorkspaceTabLicense => LicensePanel,
        WorkspaceTabLabelTemplates => LabelTemplatesPanel,
        WorkspaceTabSettings => SettingsPanel,
        WorkspaceTabCatalog => CatalogPanel,
        WorkspaceTabCodes => CodesPanel,
        WorkspaceTabSuz => SuzPanel,
        WorkspaceTabWarehouse => WarehousePanel,
        WorkspaceTabIntroduction => IntroductionPanel,
        WorkspaceTabRemarking => RemarkingPanel,
        WorkspaceTabDocuments => DocumentsPanel,
        WorkspaceTabEdo => EdoPanel,
        WorkspaceTabMarketplaces => MarketplacesPanel,
        WorkspaceTabChecks => ChecksPanel,
        _ => null
    };

    private void NewWorkspaceWindow_Click(object sender, RoutedEventArgs e)
    {
        // Needs the button's Tag as the tab key and a known process path; otherwise the click does
        // nothing.
        if (sender is not Button { Tag: string key } || Environment.ProcessPath is not { } executable) return;
        try
        {
            var startInfo = new ProcessStartInfo(executable) { UseShellExecute = false };
            // When the app runs through the dotnet host, the process path is the host itself, so
            // the app assembly must be passed first for the host to know what to run.
            if (string.Equals(Path.GetFileNameWithoutExtension(executable), "dotnet", StringComparison.OrdinalIgnoreCase))
                startInfo.ArgumentList.Add(typeof(MainWindow).Assembly.Location);
            // The arguments are positional (flag, tab key, environment mode, INN, product group
            // code), so the order here matters.
            startInfo.ArgumentList.Add("--open-tab");
            startInfo.ArgumentList.Add(key);
            // Environment mode and the session-only ИНН overrides move with the window so it talks to the
            // same CRPT host and applies the same organisation as the window it was opened from.
            startInfo.ArgumentList.Add(EnvironmentMode.IsSandbox ? "sandbox" : "production");
            // An empty INN is still added so the product group keeps its position.
            startInfo.ArgumentList.Add(ConnectedInnText.Text.Trim());
            startInfo.ArgumentList.Add((ProductGroupCombo.SelectedItem as ProductGroupItem)?.Code ?? ProductGroups.Lp);
            // Disposing only releases this process's handle to the child; the new window keeps
            // running.
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception exception) { MessageBox.Show(this, AppErrorLog.ForUser(exception), "Новое окно"); }
    }

    /// <summary>
    /// Moves a workspace panel out of this window's tab strip into a window of its own; if the panel
    /// is already detached, that window is brought forward instead.
    /// </summary>
    private void DetachWorkspaceTabButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string key }) return;
        // At most one detached window exists per key; a repeat click just brings it forward.
        if (_detachedWorkspaceWindows.TryGetValue(key, out var window)) { window.Activate(); return; }
        var tab = WorkspaceTabItems.FirstOrDefault(x => x.Key == key);
        var panel = GetWorkspacePanel(key);
        // A WPF element can have only one logical parent, so the panel must be taken out of its
        // container before it becomes the new window's Content; a panel not currently inside a
        // Panel is left alone.
        if (tab is null || panel is null || panel.Parent is not Panel parent) return;
        parent.Children.Remove(panel);
        // Inactive panels in the grid are collapsed, so the moved panel has to be made visible
        // explicitly.
        panel.Visibility = Visibility.Visible;

        var detached = new Window
        {
            Title = "DorvaZo — " + tab.Title,
            Width = 1120,
            Height = 760,
            MinWidth = 760,
            MinHeight = 520,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            Content = panel,
            Padding = new Thickness(26, 20, 26, 24)
        };
        // Registered before Show so a second click during opening finds the window instead of
        // creating another.
        _detachedWorkspaceWindows[key] = detached;
        // When the tab is closed from the strip, CloseWorkspaceTabButton_Click removes the
        // dictionary entry before closing the window, so Remove here returns false and the two
        // handlers do not call each other in a loop.
        detached.Closed += (_, _) =>
        {
            // Content is cleared first; re-adding the panel to the grid while the window still
            // holds it would fail because it would have two parents.
            detached.Content = null;
            panel.Visibility = Visibility.Collapsed;
            // Back in row 1 of the content grid, but appended at the end of Children rather than
            // at its old index.
            Grid.SetRow(panel, 1);
            WorkspaceContentGrid.Children.Add(panel);
            // Closing the detached window (user action, or the app shutting down) also closes its tab.
            if (_detachedWorkspaceWindows.Remove(key))
                CloseWorkspaceTabButton_Click(new Button { Tag = key }, new RoutedEventArgs());
        };
        detached.Show();
        detached.Activate();
        e.Handled = true;
    }

    private void CloseWorkspaceTabButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string key }) return;
        // Captured before the tab is removed; the embedded tab counts as active whenever its
        // overlay is showing, even if the navigation reports another section.
        var wasActive = CurrentWorkspaceKey() == key || (key == WorkspaceTabEmbedded && EmbeddedOverlay.Visibility == Visibility.Visible);
        // Removing the entry before Close makes the window's Closed handler skip its own call back
        // into this method.
        if (_detachedWorkspaceWindows.Remove(key, out var detachedWindow)) detachedWindow.Close();
        var tab = WorkspaceTabItems.FirstOrDefault(x => x.Key == key);
        if (tab is null) return;
        WorkspaceTabItems.Remove(tab);
        // Closing the Codes tab empties the table, resets its filter and clears the GTIN and batch
        // inputs, so reopening starts clean.
        if (key == WorkspaceTabCodes) { ClearCodesTableButton_Click(this, new RoutedEventArgs()); ResetCodesTableFilterButton_Click(this, new RoutedEventArgs()); GtinsTextBox.Clear(); PartyNumberTextBox.Clear(); }
        if (key == WorkspaceTabEmbedded)
        {
            EmbeddedOverlay.Visibility = Visibility.Collapsed;
            EmbeddedHost.Content = null;
            _embeddedProductGroup = null;
            RestorePanelsBehindEmbedded();
            // The back callback is taken and cleared before it runs, so it fires at most once even
            // if it navigates back into this code.
            var back = _embeddedBack;
            _embeddedBack = null;
            back?.Invoke();
        }
        if (key == WorkspaceTabIntroduction) IntroductionPageHost.Content = null;
        if (key == WorkspaceTabCatalog)
        {
            // Retire the catalog window's edit context before dropping the window.
            (CatalogEditorHost.Content as NationalCatalogWindow)?.RetireContext();
            CatalogEditorHost.Content = null;
        }
        if (key == WorkspaceTabDocuments)
        {
            _documents.Clear();
            DocumentNumberTextBox.Clear();
            DocumentReceiverInnTextBox.Clear();
            DocumentDetailsTextBox.Clear();
        }
        if (key == WorkspaceTabEdo)
        {
            _edoDocuments.Clear();
            EdoPartnerInnTextBox.Clear();
            EdoDetailsTextBox.Clear();
            EdoWizardPageHost.Content = null;
        }
        if (key == WorkspaceTabSuz)
        {
            SuzPageHost.Content = null;
            // Cached SUZ pages are keyed by the connected INN; only the current organisation's
            // entry is dropped.
            _suzPages.Remove(ConnectedInnText.Text.Trim());
        }
        if (key == WorkspaceTabRemarking)
        {
            RemarkingPageHost.Content = null;
            _remarkingPage = null;
            _remarkingPageContent = null;
        }
        if (key.StartsWith("op:", StringComparison.Ordinal))
        {
            // Strips the prefix, e.g. "op:X" gives "X", which matches the operation tab's Tag and
            // the wizard cache key.
            var operation = key["op:".Length..];
            var operationTab = OperationTabs.Items.OfType<TabItem>().FirstOrDefault(candidate => Equals(candidate.Tag, operation));
            if (operationTab is not null) OperationTabs.Items.Remove(operationTab);
            _operationWizards.Remove(operation);
        }

        // With no tabs left, Connect is opened; otherwise only closing the active tab moves focus,
        // to the last tab in the strip.
        if (WorkspaceTabItems.Count == 0) ActivateWorkspaceTab(WorkspaceTabConnect);
        else if (wasActive) ActivateWorkspaceTab(WorkspaceTabItems[^1].Key);
    }

    private string CurrentWorkspaceKey()
    {
        var operation = CurrentOperationCode();
        // An open operation takes precedence over the navigation buttons; if no button is checked
        // the result falls back to "lp".
        return operation is not null ? "op:" + operation : NavHome.IsChecked == true ? WorkspaceTabHome : NavOperations.IsChecked == true ? WorkspaceTabOperations : NavConnect.IsChecked == true ? WorkspaceTabConnect : NavLicense.IsChecked == true ? WorkspaceTabLicense : NavLabelTemplates.IsChecked == true ? WorkspaceTabLabelTemplates : NavSettings.IsChecked == true ? WorkspaceTabSettings : NavCatalog.IsChecked == true ? WorkspaceTabCatalog : NavCodes.IsChecked == true ? WorkspaceTabCodes : NavSuz.IsChecked == true ? WorkspaceTabSuz : NavWarehouse.IsChecked == true ? WorkspaceTabWarehouse : NavIntroduction.IsChecked == true ? WorkspaceTabIntroduction : NavRemarking.IsChecked == true ? WorkspaceTabRemarking : NavDocuments.IsChecked == true ? WorkspaceTabDocuments : NavEdo.IsChecked == true ? WorkspaceTabEdo : NavMarketplaces.IsChecked == true ? WorkspaceTabMarketplaces : NavChecks.IsChecked == true ? WorkspaceTabChecks : "lp";
    }

    private void ActivateWorkspaceTab(string key)
    {
        // Without a licence only the License tab opens, plus Connect when CanOpenWithLicense
        // allows it; any other key redirects to License.
        if (!_licensed && key != WorkspaceTabLicense) { if (key == WorkspaceTabConnect && CanOpenWithLicense(NavConnect)) { } else { NavLicense.IsChecked = true; return; } }
        // A tab not available for the selected product group redirects to Connect instead.
        if (!IsWorkspaceAvailable(key, (ProductGroupCombo.SelectedItem as ProductGroupItem)?.Code)) { NavConnect.IsChecked = true; return; }
        // The embedded tab is only re-shown when its host still has content; otherwise the request
        // is ignored.
        if (key == WorkspaceTabEmbedded)
        {
            if (EmbeddedHost.Content is not null)
            {
                HidePanelsBehindEmbedded();
                EmbeddedOverlay.Visibility = Visibility.Visible;
                UpdateEmbeddedHeight();
                SelectWorkspaceTab(key, EmbeddedTitleText.Text);
            }
            return;
        }

        // Opening any non-embedded tab first hides the embedded overlay.
        DismissEmbeddedForNavigation();
        // A detached tab's window is restored and raised, but its navigation button is still
        // checked below so the main window's selection follows.
        if (_detachedWorkspaceWindows.TryGetValue(key, out var detachedWindow))
        {
            if (detachedWindow.WindowState == WindowState.Minimized) detachedWindow.WindowState = WindowState.Normal;
            detachedWindow.Activate();
        }
        if (key.StartsWith("op:", StringComparison.Ordinal))
        {
            var operation = key["op:".Length..];
            var target = NavigationForOperation(operation);
            // Setting IsChecked on an already checked button raises no Checked event, so
            // Nav_Checked is called directly to still refresh the section; the same applies to
            // the navigation button below.
            if (target is not null) { var wasChecked = target.IsChecked == true; target.IsChecked = true; if (wasChecked) Nav_Checked(target, new RoutedEventArgs()); }
            return;
        }
        // Unknown keys fall back to the Connect button.
        var navigation = key switch { WorkspaceTabHome => NavHome, WorkspaceTabOperations => NavOperations, WorkspaceTabConnect => NavConnect, WorkspaceTabLicense => NavLicense, WorkspaceTabLabelTemplates => NavLabelTemplates, WorkspaceTabSettings => NavSettings, WorkspaceTabCatalog => NavCatalog, WorkspaceTabCodes => NavCodes, WorkspaceTabSuz => NavSuz, WorkspaceTabWarehouse => NavWarehouse, WorkspaceTabIntroduction => NavIntroduction, WorkspaceTabRemarking => NavRemarking, WorkspaceTabDocuments => NavDocuments, WorkspaceTabEdo => NavEdo, WorkspaceTabMarketplaces => NavMarketplaces, WorkspaceTabChecks => NavChecks, _ => NavConnect };
        var wasNavigationChecked = navigation.IsChecked == true; navigation.IsChecked = true; if (wasNavigationChecked) Nav_Checked(navigation, new RoutedEventArgs());
    }

    /// <summary>
    /// Fades the panel from 0.35 to full opacity over 170 ms while sliding it 7 px in from the
    /// right over 190 ms; the transform is replaced on each call, so a new animation starts from a
    /// fresh offset.
    /// </summary>
    private static void AnimateSection(FrameworkElement panel)
    {
        panel.BeginAnimation(OpacityProperty, new DoubleAnimation(.35, 1, TimeSpan.FromMilliseconds(170)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        panel.RenderTransform = new TranslateTransform(7, 0);
        panel.RenderTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(7, 0, TimeSpan.FromMilliseconds(190)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
    }

    /// <summary>
    /// These shortcuts only check a navigation button and rely on its Checked handling to switch
    /// sections.
    /// </summary>
    private void OpenCodesSectionButton_Click(object sender, RoutedEventArgs e) => NavCodes.IsChecked = true;
    private void OpenDocumentsSectionButton_Click(object sender, RoutedEventArgs e) => NavDocuments.IsChecked = true;
    private void OpenEdoSectionButton_Click(object sender, RoutedEventArgs e) => NavEdo.IsChecked = true;
    private void HomeConnectButton_Click(object sender, RoutedEventArgs e) => NavConnect.IsChecked = true;

    private void SidebarGroupCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        NavConnect.IsChecked = true;
        // Deferred through the dispatcher so focus and the drop-down are applied after the switch
        // to Connect has been processed; the list opens only when the combo is enabled.
        Dispatcher.BeginInvoke(() =>
        {
            ProductGroupCombo.Focus();
            if (ProductGroupCombo.IsEnabled) ProductGroupCombo.IsDropDownOpen = true;
        });
        e.Handled = true;
    }

    private void SidebarProductGroupCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipped while SetSidebarOrganisations is updating the sidebar, so programmatic changes
        // do not echo back.
        if (!_syncingSidebarSelectors && SidebarProductGroupCombo.SelectedItem is ProductGroupItem item)
            ProductGroupCombo.SelectedItem = item;
    }

    private async void SidebarOrganisationCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Blank INNs and the already connected INN are ignored, so re-selecting the current
        // organisation does not reconnect.
        if (_syncingSidebarSelectors || SidebarOrganisationCombo.SelectedItem is not DelegationInfo item ||
            string.IsNullOrWhiteSpace(item.OrganisationInn) || item.OrganisationInn == ConnectedInnText.Text.Trim()) return;
        OrgCombo.SelectedItem = item;
        await SelectOrgAsync();
    }

    private List<DelegationInfo> BindOrganisationChoices(List<DelegationInfo> delegations, string? preferredInn, string? fallbackInn)
    {
        // Trims the INNs in place, changing the caller's objects as well.
        foreach (var delegation in delegations) delegation.OrganisationInn = delegation.OrganisationInn?.Trim();
        ApplyCachedOrganisationNames(delegations, _selectedThumbprint);
        // Sorted by INN with named rows first inside each INN; DistinctBy keeps the first row per
        // INN. If INN A has an unnamed row and a named row, the named one survives.
        var items = delegations
            .Where(d => !string.IsNullOrEmpty(d.OrganisationInn))
            .OrderBy(d => d.OrganisationInn, StringComparer.Ordinal)
            // Where an INN appears in several rows, the row with a confirmed name is kept.
            .ThenByDescending(d => DelegationInfo.ActualName(d.Name, d.OrganisationInn) is not null)
            .DistinctBy(d => d.OrganisationInn, StringComparer.Ordinal)
            .ToList();
        OrgCombo.ItemsSource = items;
        // Picks the preferred INN, then the fallback, then the first item; with an empty list
        // nothing is selected.
        var selected = items.FirstOrDefault(d => d.OrganisationInn == preferredInn)
            ?? items.FirstOrDefault(d => d.OrganisationInn == fallbackInn)
            ?? items.FirstOrDefault();
        OrgCombo.SelectedItem = selected;
        SetSidebarOrganisations(items, selected);
        return items;
    }

    private void SetSidebarOrganisations(IReadOnlyList<DelegationInfo> items, DelegationInfo? selected = null)
    {
        // The flag covers every programmatic change below and is reset in finally, even if an
        // assignment throws.
        _syncingSidebarSelectors = true;
        try
        {
            // ItemsSource is reassigned only for a different list, to avoid rebuilding the combo's
            // items needlessly.
            if (!ReferenceEquals(SidebarOrganisationCombo.ItemsSource, items)) SidebarOrganisationCombo.ItemsSource = items;
            // Disabled when there is nothing to choose between (zero or one organisation).
            SidebarOrganisationCombo.IsEnabled = items.Count > 1;
            SidebarOrganisationCombo.SelectedItem = selected
                ?? items.FirstOrDefault(x => x.OrganisationInn == ConnectedInnText.Text.Trim())
                ?? items.FirstOrDefault();
        }
        finally { _syncingSidebarSelectors = false; }
    }
}
