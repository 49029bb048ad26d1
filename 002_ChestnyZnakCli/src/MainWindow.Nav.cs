/*
 * Runs the main window's section navigation and its strip of workspace tabs. A checked sidebar
 * radio button goes through the availability and license gates, clears the buttons of the other
 * sidebar group, and shows exactly the panels that match the checked buttons. It then picks the
 * active panel to animate, opens any page that needs an explicit open call, and selects the
 * matching workspace tab. Tabs live in WorkspaceTabItems as immutable items: selection replaces an
 * item with a recoloured copy, drag and drop reorders them with a short slide, and the arrow
 * buttons cycle through them with wrap-around.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ChestnyZnakCli
{
    public partial class MainWindow
    {
        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            // Until ConnectPanel is set, the handler does nothing, so no panel field is touched
            // before it exists.
            if (ConnectPanel is null)
                return;
            // A section that is not available sends the user to the connect section instead.
            if (sender is RadioButton navigationButton && !IsNavigationAvailable(navigationButton))
            {
                navigationButton.IsChecked = false;
                NavConnect.IsChecked = true;
                return;
            }
            // The license gate runs only once LicenseStateText exists; a refused section redirects
            // to the license section.
            if (LicenseStateText is not null && !CanOpenWithLicense(sender))
            {
                NavLicense.IsChecked = true;
                return;
            }

            DismissEmbeddedForNavigation();
            var operation = OperationForNavigation(sender);
            // The sidebar buttons form two sets. Checking a button from this set clears every
            // button of the other set, and checking any other sender clears this set, so only one
            // section stays checked across both.
            var showSidebarPanel = sender == NavHome || sender == NavOperations || sender == NavCodes
                || sender == NavDocuments || sender == NavChecks || sender == NavEdo
                || sender == NavMarketplaces || sender == NavEpd || sender == NavReports
                || sender == NavExports;
            if (showSidebarPanel)
                NavConnect.IsChecked = NavLicense.IsChecked = NavLabelTemplates.IsChecked = NavSettings.IsChecked
                    = NavCatalog.IsChecked = NavSuz.IsChecked = NavWarehouse.IsChecked = NavUtilisation.IsChecked
                    = NavIntroduction.IsChecked = NavRemarking.IsChecked = false;
            else
                NavHome.IsChecked = NavOperations.IsChecked = NavCodes.IsChecked = NavDocuments.IsChecked
                    = NavChecks.IsChecked = NavEdo.IsChecked = NavMarketplaces.IsChecked = NavEpd.IsChecked
                    = NavReports.IsChecked = NavExports.IsChecked = false;
            if (ZoomPanel is not null)
                ZoomPanel.Visibility = Visibility.Collapsed;
            // Each panel's visibility is derived from its own button, so these lines work whatever
            // mix of buttons the clearing above left. The operations panel also shows when the
            // sender maps to an operation.
            HomePanel.Visibility = NavHome.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            OperationsPanel.Visibility = NavOperations.IsChecked == true || operation != null ? Visibility.Visible : Visibility.Collapsed;
            ConnectPanel.Visibility = NavConnect.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            LicensePanel.Visibility = NavLicense.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            LabelTemplatesPanel.Visibility = NavLabelTemplates.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            SettingsPanel.Visibility = NavSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // A new settings page is built on every visit, so it reflects the current state each
            // time.
            if (NavSettings.IsChecked == true)
                SettingsPanel.Content = new SettingsPage(this);
            CodesPanel.Visibility = NavCodes.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            WorkspaceScroller.HorizontalScrollBarVisibility = NavCodes.IsChecked == true ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            DocumentsPanel.Visibility = NavDocuments.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            EdoPanel.Visibility = NavEdo.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            MarketplacesPanel.Visibility = NavMarketplaces.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // The marketplaces page is built only once and kept afterwards.
            if (NavMarketplaces.IsChecked == true && MarketplacesPanel.Content is null)
                MarketplacesPanel.Content = new MarketplaceDocumentsPage(GetMarketplaceConnection);
            CatalogPanel.Visibility = NavCatalog.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            UpdateEmbeddedHeight();
            // The catalog editor is embedded only when the open button is enabled and nothing is
            // hosted yet. A failure is reported in the status bar and does not stop the rest of
            // navigation.
            if (NavCatalog.IsChecked == true && CatalogOpenButton.IsEnabled && CatalogEditorHost.Content is null)
            {
                try
                {
                    ShowEmbeddedCatalogEditor(false);
                }
                catch (Exception ошибка)
                {
                    StatusBarText.Text = "Не удалось открыть каталог: " + ошибка.Message;
                }
            }
            IntroductionPanel.Visibility = NavIntroduction.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            RemarkingPanel.Visibility = NavRemarking.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            ChecksPanel.Visibility = NavChecks.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            EpdPanel.Visibility = NavEpd.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            ReportsPanel.Visibility = NavReports.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            ExportsPanel.Visibility = NavExports.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // The first checked button in this chain wins. Introduction and remarking are checked
            // below and override whatever this chain picked.
            var active = NavHome.IsChecked == true ? HomePanel :
                NavOperations.IsChecked == true || operation != null ? OperationsPanel :
                NavConnect.IsChecked == true ? ConnectPanel :
                NavLicense.IsChecked == true ? LicensePanel :
                NavLabelTemplates.IsChecked == true ? LabelTemplatesPanel :
                NavCodes.IsChecked == true ? CodesPanel :
                NavDocuments.IsChecked == true ? DocumentsPanel :
                NavChecks.IsChecked == true ? ChecksPanel :
                NavEdo.IsChecked == true ? EdoPanel :
                NavMarketplaces.IsChecked == true ? MarketplacesPanel :
                NavEpd.IsChecked == true ? EpdPanel :
                NavReports.IsChecked == true ? ReportsPanel :
                NavExports.IsChecked == true ? ExportsPanel :
                NavCatalog.IsChecked == true ? CatalogPanel :
                NavSuz.IsChecked == true ? SuzPanel :
                NavWarehouse.IsChecked == true ? WarehousePanel : (FrameworkElement?)null;
            if (NavIntroduction.IsChecked == true)
                active = IntroductionPanel;
            if (NavRemarking.IsChecked == true)
                active = RemarkingPanel;
            if (NavLabelTemplates.IsChecked == true)
                RefreshLabelTemplates(null);
            if (active is not null)
                AnimateSection(active);
            SuzPanel.Visibility = NavSuz.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            WarehousePanel.Visibility = NavWarehouse.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // Panels moved to windows of their own (⧉) stay shown whatever section this window shows.
            foreach (var window in _detachedWorkspaceWindows.Values) if (window.Content is UIElement detachedPanel) detachedPanel.Visibility = Visibility.Visible;
            // Only one of the following opens, in this priority. An operation is opened only when
            // the suz, utilisation, introduction and remarking buttons are all unchecked.
            if (NavWarehouse.IsChecked == true)
                ShowWarehousePage();
            if (NavSuz.IsChecked == true)
            {
                ShowSuzPage();
            }
            else if (NavUtilisation.IsChecked == true)
            {
                // Utilisation is opened through the dispatcher queue, so it runs after this
                // handler and the visibility changes above have finished.
                Dispatcher.BeginInvoke(new Action(OpenUtilisationDirectly));
            }
            else if (NavIntroduction.IsChecked == true)
            {
                ShowIntroductionPage();
            }
            else if (NavRemarking.IsChecked == true)
            {
                ShowRemarkingPage();
            }
            else if (operation != null)
            {
                OpenOperation(operation);
            }
            // Height is recomputed again here because the pages opened above can change the
            // embedded content.
            UpdateEmbeddedHeight();
            if (TryGetWorkspaceTab(sender, out var tabKey, out var tabTitle))
                SelectWorkspaceTab(tabKey, tabTitle);
        }

        /// <summary>
        /// Clicking a button that is already checked raises no Checked event. While the embedded
        /// overlay is visible, this replays navigation so the click still leaves the overlay. The
        /// utilisation button is excluded. e.Source is used because the click can reach this
        /// handler from a child button.
        /// </summary>
        private void SidebarNavigation_Click(object sender, RoutedEventArgs e)
        {
            if (e.Source is RadioButton button && button.GroupName == "MainNav"
                && button.IsChecked == true && button != NavUtilisation
                && EmbeddedOverlay.Visibility == Visibility.Visible)
            {
                Nav_Checked(button, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Maps a sender to a stable tab key and a title taken from the button's content, with the
        /// codes tab using CodesTabTitle. Operation buttons get "op:" plus the operation. Because
        /// that test comes before documents, EDO, marketplaces and checks, it takes precedence for
        /// those buttons if they map to an operation. An unknown sender yields empty strings and
        /// false.
        /// </summary>
        private bool TryGetWorkspaceTab(object sender, out string key, out string title)
        {
            (key, title) = sender == NavConnect ? ("nav.connect", NavConnect.Content!.ToString()!) :
                sender == NavHome ? ("nav.home", NavHome.Content!.ToString()!) :
                sender == NavOperations ? ("nav.operations", NavOperations.Content!.ToString()!) :
                sender == NavLicense ? ("nav.license", NavLicense.Content!.ToString()!) :
                sender == NavLabelTemplates ? ("nav.labels", NavLabelTemplates.Content!.ToString()!) :
                sender == NavSettings ? ("nav.settings", NavSettings.Content!.ToString()!) :
                sender == NavCatalog ? ("nav.catalog", NavCatalog.Content!.ToString()!) :
                sender == NavCodes ? ("nav.codes", CodesTabTitle) :
                sender == NavSuz ? ("nav.suz", NavSuz.Content!.ToString()!) :
                sender == NavWarehouse ? ("nav.warehouse", NavWarehouse.Content!.ToString()!) :
                sender == NavIntroduction ? ("nav.introduction", NavIntroduction.Content!.ToString()!) :
                sender == NavRemarking ? ("nav.remarking", NavRemarking.Content!.ToString()!) :
                OperationForNavigation(sender) is { } operation ? ("op:" + operation, ((RadioButton)sender).Content!.ToString()!) :
                sender == NavDocuments ? ("nav.documents", NavDocuments.Content!.ToString()!) :
                sender == NavEdo ? ("nav.edo", NavEdo.Content!.ToString()!) :
                sender == NavMarketplaces ? ("nav.marketplaces", NavMarketplaces.Content!.ToString()!) :
                sender == NavChecks ? ("nav.checks", NavChecks.Content!.ToString()!) :
                ("", "");
            return key.Length > 0;
        }

        private void SelectWorkspaceTab(string key, string title)
        {
            // A key is added only once; later visits reuse the existing tab and its position.
            if (WorkspaceTabItems.All(x => x.Key != key))
                WorkspaceTabItems.Add(new WorkspaceTabItem(key, title, (Brush)FindResource("Surface")));
            for (var i = 0; i < WorkspaceTabItems.Count; i++)
            {
                var tab = WorkspaceTabItems[i];
                var background = tab.Key == key ? (Brush)FindResource("WorkspaceActiveBackground") : (Brush)FindResource("Surface");
                // Items are replaced with a recoloured copy rather than mutated, and only when the
                // brush differs, so unchanged tabs raise no collection change.
                if (!Equals(tab.Background, background))
                    WorkspaceTabItems[i] = tab with { Background = background };
            }
            BringWorkspaceTabIntoView(key);
        }

        private void BringWorkspaceTabIntoView(string key)
        {
            // Deferred to Loaded priority so a newly added tab has a generated container by the
            // time it is looked up. Each guard just skips the scroll if the list is not ready or
            // the window is shutting down.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (WorkspaceTabs.IsLoaded && !Dispatcher.HasShutdownStarted
                    && WorkspaceTabs.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated
                    && WorkspaceTabItems.FirstOrDefault(tab => tab.Key == key) is { } item
                    && WorkspaceTabs.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement element)
                    element.BringIntoView();
            }));
        }

        private void WorkspaceTabButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: string key })
                ActivateWorkspaceTab(key);
        }

        private void WorkspaceTab_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => _workspaceTabDragStart = e.GetPosition(WorkspaceTabs);

        private void WorkspaceTab_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts only while the left button is held, and only once the pointer has
            // moved past the system drag threshold on at least one axis from the point recorded on
            // mouse down.
            if (e.LeftButton != MouseButtonState.Pressed || sender is not FrameworkElement { Tag: string key })
                return;
            var position = e.GetPosition(WorkspaceTabs);
            if (Math.Abs(position.X - _workspaceTabDragStart.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - _workspaceTabDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            _workspaceDraggedKey = key;
            // DoDragDrop blocks until the drop ends; finally clears the dragged key even if the
            // drag throws.
            try
            {
                DragDrop.DoDragDrop((DependencyObject)sender, new DataObject("ChestnyZnak.WorkspaceTab", key), DragDropEffects.Move);
            }
            finally
            {
                _workspaceDraggedKey = null;
            }
        }

        /// <summary>
        /// Reordering also happens on DragOver, so tabs move live while hovering rather than only
        /// on release.
        /// </summary>
        private void WorkspaceTab_DragOver(object sender, DragEventArgs e) => MoveWorkspaceTab(sender, e);

        private void WorkspaceTab_Drop(object sender, DragEventArgs e)
        {
            MoveWorkspaceTab(sender, e);
            e.Handled = true;
        }

        private void MoveWorkspaceTab(object sender, DragEventArgs e)
        {
            // The drop target must be a Border tagged with a tab key, and the data must carry a
            // tab key of the same custom format. Hovering over the dragged tab itself does
            // nothing.
            if (sender is not Border { Tag: string targetKey } || !e.Data.GetDataPresent("ChestnyZnak.WorkspaceTab")
                || e.Data.GetData("ChestnyZnak.WorkspaceTab") is not string sourceKey || sourceKey == targetKey)
                return;

            var source = WorkspaceTabItems.FirstOrDefault(x => x.Key == sourceKey);
            var target = WorkspaceTabItems.FirstOrDefault(x => x.Key == targetKey);
            if (source is null || target is null)
                return;
            var sourceIndex = WorkspaceTabItems.IndexOf(source);
            var targetIndex = WorkspaceTabItems.IndexOf(target);
            // Example: with the source at index 1 and the target at index 3, the tab moves to
            // index 3. It is then animated from an offset of +18 back to 0; a move to the left
            // uses −18. The animation is queued so it runs after the containers update.
            WorkspaceTabItems.Move(sourceIndex, targetIndex);
            Dispatcher.BeginInvoke(new Action(() => AnimateWorkspaceTab(targetIndex, sourceIndex < targetIndex ? 18 : -18)));
            e.Handled = true;
        }

        private void AnimateWorkspaceTab(int index, double from)
        {
            // The animation is skipped if the index is out of range or its container has not been
            // generated yet.
            if (!WorkspaceTabs.IsLoaded || index < 0 || index >= WorkspaceTabItems.Count
                || WorkspaceTabs.ItemContainerGenerator.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated
                || WorkspaceTabs.ItemContainerGenerator.ContainerFromIndex(index) is not FrameworkElement element)
                return;
            // A fresh transform is assigned each time, so any earlier animation on the element is
            // replaced rather than stacked.
            element.RenderTransform = new TranslateTransform(from, 0);
            ((TranslateTransform)element.RenderTransform).BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(from, 0, TimeSpan.FromMilliseconds(170)) { EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        }

        private void WorkspaceTabsScrollLeft_Click(object sender, RoutedEventArgs e)
            => ActivateAdjacentWorkspaceTab(-1);

        private void WorkspaceTabsScrollRight_Click(object sender, RoutedEventArgs e)
            => ActivateAdjacentWorkspaceTab(1);

        private void ActivateAdjacentWorkspaceTab(int direction)
        {
            if (WorkspaceTabItems.Count == 0)
                return;
            // The current tab is the overlay's tab while the overlay is shown, and otherwise the
            // workspace's current key.
            var current = EmbeddedOverlay.Visibility == Visibility.Visible ? OverlayTabKey : CurrentWorkspaceKey();
            var index = WorkspaceTabItems.ToList().FindIndex(item => item.Key == current);
            // When no tab matches, stepping right lands on the first tab and stepping left on the
            // last.
            if (index < 0)
                index = direction > 0 ? -1 : 0;
            // Adding Count keeps the sum non-negative before the modulo. Example: 4 tabs, index 0,
            // direction −1 gives (0 − 1 + 4) % 4 = 3, the last tab.
            var nextIndex = (index + direction + WorkspaceTabItems.Count) % WorkspaceTabItems.Count;
            var key = WorkspaceTabItems[nextIndex].Key;
            ActivateWorkspaceTab(key);
            BringWorkspaceTabIntoView(key);
        }
    }
}
