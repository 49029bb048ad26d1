/*
 * Adds marketplace barcodes, the sidebar layout and ordered-code search to the main window.
 * Marketplace barcodes are kept by MarketplaceBarcodeStore and keyed by a normalized GTIN, either
 * taken from a code row or parsed from its Cis. The button handlers load, export, import or edit
 * those barcodes and then call ApplyMarketplaceBarcodesToCodes to copy them into every loaded
 * result row. The sidebar code splits the StackPanel's children into groups under subheaders and
 * records the first-seen titles and order. ApplyNavLayout then reorders, renames and hides items
 * from the saved NavLayoutStore layout. The search box builds its controls in code and runs
 * searches after a 300 ms pause in typing.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace ChestnyZnakCli;

public partial class MainWindow
{
    /// <summary>
    /// Builds one row per distinct 14-character normalized GTIN from the visible code rows; the
    /// first row wins per GTIN, so two rows with the same GTIN give one entry with the first row's
    /// name and barcode, and rows whose GTIN is not 14 characters long are dropped.
    /// </summary>
    private System.Collections.Generic.List<MarketplaceBarcodeRow> MarketplaceRows()
    {
        return GetVisibleCodeRows()
            .Select(r => new MarketplaceBarcodeRow
            {
                Gtin = LabelCatalogData.NormalizeGtin(r.Gtin ?? MarkingCodeStructure.Parse(r.Cis).Gtin),
                Name = r.ProductName ?? Strings.Dash,
                Barcode = r.MarketplaceBarcode
            })
            .Where(r => r.Gtin.Length == 14)
            .GroupBy(r => r.Gtin)
            .Select(g => g.First())
            .ToList();
    }

    private void MarketplaceTemplate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var rows = MarketplaceRows();
            // With no usable visible codes the editor is filled from the saved GTIN-to-barcode
            // pairs instead.
            if (rows.Count == 0)
            {
                rows = MarketplaceBarcodeStore.Load()
                    .Select(item => new MarketplaceBarcodeRow { Gtin = item.Key, Barcode = item.Value })
                    .ToList();
            }
            // Neither visible codes nor saved barcodes: the error text is shown by the catch below
            // rather than opening an empty editor.
            if (rows.Count == 0)
                throw new System.InvalidOperationException(Strings.MarketplaceNoRowsForTemplate);

            var dialog = new MarketplaceBarcodesWindow(rows) { Owner = this };
            // Only a confirmed dialog pushes the edited barcodes into the table; cancelling leaves
            // the results and status untouched.
            if (dialog.ShowDialog() == true)
            {
                ApplyMarketplaceBarcodesToCodes();
                MarketplaceTemplatesStatusText.Text = Strings.MarketplaceBarcodesSaved;
                UpdateMarketplaceSummary();
            }
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show(this, AppErrorLog.ForUser(ex), Strings.ErrorTitle);
        }
    }

    private void MarketplaceDownload_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var rows = MarketplaceRows();
            var saved = MarketplaceBarcodeStore.Load();
            if (rows.Count == 0)
            {
                // Кодов нет — шаблон заполняется из сохранённых штрихкодов.
                rows = saved.Select(item => new MarketplaceBarcodeRow
                {
                    Gtin = item.Key,
                    Barcode = item.Value
                }).ToList();
            }
            // Saved barcodes override the row's own value; a GTIN with no saved entry keeps the
            // barcode it already had.
            foreach (var row in rows)
                row.Barcode = saved.GetValueOrDefault(row.Gtin, row.Barcode);
            var dialog = new SaveFileDialog
            {
                Filter = Strings.MarketplaceExcelFilter,
                FileName = Strings.MarketplaceTemplateFileName
            };
            if (dialog.ShowDialog(this) != true) return;
            // The export still runs when rows is empty, so the user gets a file and the status
            // reports it as empty.
            MarketplaceBarcodeStore.Export(dialog.FileName, rows, name: true);
            MarketplaceTemplatesStatusText.Text = rows.Count == 0
                ? Strings.MarketplaceTemplateEmpty
                : Strings.MarketplaceTemplateSaved(rows.Count);
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show(this, AppErrorLog.ForUser(ex), Strings.MarketplaceTemplateErrorTitle);
        }
    }

    private void MarketplaceImport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new OpenFileDialog
            {
                Filter = Strings.MarketplaceExcelFilter
            };
            if (dialog.ShowDialog(this) != true) return;
            var imported = MarketplaceBarcodeStore.Import(dialog.FileName);
            // Nothing is stored until the user answers Yes; any other answer discards the parsed
            // file.
            if (MessageBox.Show(
                this,
                $"Найдено штрихкодов маркетплейса: {imported.Count}. Заменить сохранённые штрихкоды этим файлом?",
                Strings.ErrorTitle,
                MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            MarketplaceBarcodeStore.Save(imported.Select(v => new MarketplaceBarcodeRow { Gtin = v.Key, Barcode = v.Value }));
            ApplyMarketplaceBarcodesToCodes();
            MarketplaceTemplatesStatusText.Text = Strings.MarketplaceBarcodesImported(imported.Count);
            UpdateMarketplaceSummary();
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show(this, AppErrorLog.ForUser(ex), Strings.ErrorTitle);
        }
    }

    private void MarketplaceLoad_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ApplyMarketplaceBarcodesToCodes();
            // The count covers every result row whose barcode text is non-empty after the apply
            // step, not just the visible rows.
            MarketplaceTemplatesStatusText.Text = _results.Count == 0
                ? Strings.MarketplaceLoadCodesFirst
                : Strings.MarketplaceBarcodesLoaded(_results.Count(r => r.MarketplaceBarcode.Length > 0));
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show(this, AppErrorLog.ForUser(ex), Strings.ErrorTitle);
        }
    }

    /// <summary>
    /// Walks all loaded results, not only the visible ones, and builds each key the same way as
    /// MarketplaceRows so the lookups match the stored GTINs.
    /// </summary>
    private void ApplyMarketplaceBarcodesToCodes()
    {
        var stored = MarketplaceBarcodeStore.Load();
        foreach (var r in _results)
        {
            var key = LabelCatalogData.NormalizeGtin(r.Gtin ?? MarkingCodeStructure.Parse(r.Cis).Gtin);
            // A GTIN with no stored barcode gets Strings.Dash, which also overwrites any barcode
            // the row held before.
            r.MarketplaceBarcode = stored.GetValueOrDefault(key, Strings.Dash);
        }
        MarketplaceColumn.Visibility = Visibility.Visible;
        // The rows were changed in place, so the grid is told to re-read its items and show the
        // new values.
        ResultsGrid.Items.Refresh();
    }

    /// <summary>
    /// Key is the group's first-seen header text; it stays stable after the header's visible text
    /// is replaced with a custom title.
    /// </summary>
    internal sealed record NavSection(TextBlock Header, string Key, List<RadioButton> Items);

    /// <summary>
    /// Assumes NavConnect sits directly inside the sidebar StackPanel; the cast fails otherwise.
    /// </summary>
    private StackPanel SidebarStack => (StackPanel)NavConnect.Parent;

    /// <summary>Группы пунктов сайдбара; шапкой группы считается TextBlock со стилем NavSubheader.</summary>
    internal List<NavSection> NavSections()
    {
        var sections = new List<NavSection>();
        NavSection? current = null;
        foreach (var item in SidebarStack.Children)
        {
            // A header is recognised only by carrying the exact NavSubheader style resource, so a
            // restyled subheader would no longer start a group.
            if (item is TextBlock header && Equals(header.Style, FindResource(UiResourceKeys.NavSubheader)))
            {
                header.Tag ??= header.Text; // исходный заголовок группы
                current = new NavSection(header, (string)header.Tag, []);
                sections.Add(current);
            }
            else if (item is RadioButton nav && nav.GroupName == "MainNav" && current is not null
                     && !SystemNav.Contains(nav.Name))
            {
                // TryAdd keeps the first title ever seen, so later renames from the layout never
                // replace the default title.
                _navOriginalTitles.TryAdd(nav, nav.Content as string ?? nav.Name);
                current.Items.Add(nav);
            }
        }
        // ApplyNavLayout reorders the sidebar children, so only the order recorded on the first
        // call is the real default; TryAdd keeps it.
        foreach (var section in sections)
            _navOriginalOrder.TryAdd(section.Key, section.Items.Select(i => i.Name).ToList());
        return sections;
    }

    internal string OriginalNavTitle(RadioButton radio)
        => _navOriginalTitles.GetValueOrDefault(radio, radio.Content as string ?? radio.Name);

    /// <summary>
    /// Only the multi-search workspace depends on the environment and is offered only in sandbox
    /// mode; every other key passes.
    /// </summary>
    private static bool IsAvailableInCurrentEnvironment(string key)
        => key != WorkspaceKeys.MultiSearch || EnvironmentMode.IsSandbox;

    /// <summary>
    /// Items that are not workspace tabs can always be configured.
    /// </summary>
    internal bool CanConfigureNav(RadioButton item)
        => !TryGetWorkspaceTab(item, out var key, out _) || IsAvailableInCurrentEnvironment(key);

    private static bool IsWorkspaceAvailable(string key, string? group)
        => IsAvailableInCurrentEnvironment(key) && ProductGroupRules.IsWorkspaceAvailable(key, group);

    internal static bool CanHideNav(RadioButton radio) => !NeverHiddenNav.Contains(radio.Name);

    private void InitNavHiding()
    {
        // Each hideable item gets its own menu; C# foreach gives a fresh nav per pass, so each
        // Hide handler hides its own item.
        foreach (var section in NavSections())
        foreach (var nav in section.Items.Where(CanHideNav))
        {
            var menuHide = new MenuItem { Header = Strings.NavHide };
            menuHide.Click += (_, _) =>
            {
                // The layout is reloaded on each click so hides made elsewhere since startup are
                // kept and not overwritten.
                var layout = NavLayoutStore.Load();
                layout.Hidden.Add(nav.Name);
                NavLayoutStore.Save(layout);
                ApplyNavLayout();
            };
            var menuSettings = new MenuItem { Header = Strings.NavEditMenuItem };
            menuSettings.Click += (_, _) => NavSettings.IsChecked = true;
            nav.ContextMenu = new ContextMenu { Items = { menuHide, menuSettings } };
        }
        ApplyNavLayout();
    }

    /// <summary>
    /// NavSections runs first on every call, so _navOriginalOrder always holds each section's key
    /// before it is read below.
    /// </summary>
    internal void ApplyNavLayout()
    {
        var layout = NavLayoutStore.Load();
        var sidebar = SidebarStack;
        foreach (var section in NavSections())
        {
            // Group titles are stored under Shell.GroupHeaderPrefix plus the key, which keeps them
            // apart from item titles, stored under the item name.
            section.Header.Text = layout.Titles.GetValueOrDefault(Shell.GroupHeaderPrefix + section.Key, section.Key);
            var names = layout.Order.TryGetValue(section.Key, out var custom) ? custom : _navOriginalOrder[section.Key];
            // Saved names that match no item drop out and items missing from the saved order are
            // appended in their current order; saved [B, X, A] with items A, B, C gives B, A, C.
            var visible = names.Select(n => section.Items.FirstOrDefault(i => i.Name == n)).Where(i => i is not null).Cast<RadioButton>()
                .Concat(section.Items.Where(i => !names.Contains(i.Name)))
                .ToList();
            // Items are taken out and then reinserted right after their header, so hidden items
            // also keep their place in the order.
            foreach (var nav in visible) sidebar.Children.Remove(nav);
            var insert = sidebar.Children.IndexOf(section.Header) + 1;
            foreach (var nav in visible) sidebar.Children.Insert(insert++, nav);
            foreach (var nav in visible)
            {
                nav.Content = layout.Titles.GetValueOrDefault(nav.Name, OriginalNavTitle(nav));
                // An item shows only when its workspace is available, and hideable items must also
                // be absent from the hidden list; non-hideable items ignore that list.
                nav.Visibility = IsNavigationAvailable(nav)
                    && (!CanHideNav(nav) || !layout.Hidden.Contains(nav.Name))
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            // пустую группу не показываем
            section.Header.Visibility = visible.Any(i => i.Visibility == Visibility.Visible)
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void ApplyUtilisationVisibility() => ApplyNavLayout();

    private bool IsNavigationAvailable(RadioButton item)
    {
        // With no combo or no selected group the code is null, which is what the product-group
        // rules then receive.
        var group = (ProductGroupCombo?.SelectedItem as ProductGroupItem)?.Code;
        // The utilisation item is not checked as a workspace tab but directly against the
        // Utilization key's product-group rule.
        return item == NavUtilisation
            ? ProductGroupRules.IsWorkspaceAvailable(WorkspaceKeys.Utilization, group)
            : !TryGetWorkspaceTab(item, out var n, out _) || IsWorkspaceAvailable(n, group);
    }

    private void RefreshGroupNavigation()
    {
        ApplyNavLayout();
        var group = (ProductGroupCombo?.SelectedItem as ProductGroupItem)?.Code;
        // ToList takes a snapshot so tabs can be removed from WorkspaceTabItems inside the loop.
        foreach (var tab in WorkspaceTabItems.Where(tab => !IsWorkspaceAvailable(tab.Key, group)).ToList())
        {
            // A tab that was moved out into its own window has that window closed before the tab
            // is dropped.
            if (_detachedWorkspaceWindows.Remove(tab.Key, out var detachedWindow))
                detachedWindow.Close();
            WorkspaceTabItems.Remove(tab);
        }
        // If the open workspace is no longer allowed for the group, the view falls back to the
        // connection page.
        if (!IsWorkspaceAvailable(CurrentWorkspaceKey(), group))
        {
            NavConnect.IsChecked = true;
            StatusBarText.Text = Strings.NavUnavailableForProductGroup;
        }
    }

    private void BuildOrderedCodeSearch()
    {
        // The host element may be absent; the search UI is then not built and its fields stay
        // unset.
        if (OrderedCodeSearchHost is null) return;
        // Row 0 holds label, text box and hint across three columns; row 1 the results list; row 2
        // the add button, both spanning all columns.
        var grid = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(175) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var label = new TextBlock
        {
            Text = Strings.OrderedCodeSearchLabel,
            FontSize = 13,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)FindResource(UiResourceKeys.Text),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0,0,10,0),
        };
        grid.Children.Add(label);
        _orderedSearchBox = new TextBox
        {
            FontFamily = (System.Windows.Media.FontFamily)FindResource(UiResourceKeys.MonoFont),
            Margin = new System.Windows.Thickness(0,0,10,0),
            ToolTip = Strings.OrderedCodeSearchTooltip,
        };
        Grid.SetColumn(_orderedSearchBox, 1);
        grid.Children.Add(_orderedSearchBox);
        // The placeholder shares the text box's column and ignores hit tests, so clicks on it land
        // in the box underneath.
        _orderedSearchPlaceholder = new TextBlock
        {
            Text = Strings.OrderedCodeSearchHint,
            Margin = new System.Windows.Thickness(9, 0, 16, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = (System.Windows.Media.Brush)FindResource(UiResourceKeys.TextMuted),
            IsHitTestVisible = false,
        };
        Grid.SetColumn(_orderedSearchPlaceholder, 1);
        grid.Children.Add(_orderedSearchPlaceholder);
        _orderedSearchHint = new TextBlock
        {
            Text = Strings.OrderedCodeSearchHint,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            FontSize = 11.5,
            Foreground = (System.Windows.Media.Brush)FindResource(UiResourceKeys.TextSecondary),
            Visibility = Visibility.Collapsed,
        };
        Grid.SetColumn(_orderedSearchHint, 2);
        grid.Children.Add(_orderedSearchHint);
        _orderedSearchList = new ListBox
        {
            MaxHeight = 150,
            Visibility = Visibility.Collapsed,
            Margin = new System.Windows.Thickness(0, 4, 0, 0),
            SelectionMode = SelectionMode.Extended,
        };
        Grid.SetRow(_orderedSearchList, 1);
        Grid.SetColumnSpan(_orderedSearchList, 3);
        _orderedSearchList.ItemTemplate = BuildOrderedHitTemplate();
        _orderedSearchAdd = new Button
        {
            Content = Strings.OrderedCodeSearchAddAll,
            Style = (Style)FindResource(UiResourceKeys.CheckButton),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new System.Windows.Thickness(0,6,0,0),
            Visibility = Visibility.Collapsed,
            ToolTip = Strings.OrderedCodeSearchAddToTableTooltip,
        };
        Grid.SetRow(_orderedSearchAdd, 2);
        Grid.SetColumnSpan(_orderedSearchAdd, 3);
        _orderedSearchAdd.Click += (_, _) => AddOrderedHitsToTable();
        // Double-clicking the list and the add button both add the selected hits to the table.
        _orderedSearchList.MouseDoubleClick += (_, _) => AddOrderedHitsToTable();
        grid.Children.Add(_orderedSearchList);
        grid.Children.Add(_orderedSearchAdd);
        OrderedCodeSearchHost.Child = grid;

        // Debounce: every keystroke restarts the 300 ms timer, and the tick stops it first, so a
        // burst of typing triggers one search.
        _orderedSearchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _orderedSearchTimer.Tick += (_, _) => { _orderedSearchTimer.Stop(); RunOrderedSearch(); };
        _orderedSearchBox.TextChanged += (_, _) =>
        {
            if (_orderedSearchPlaceholder is not null)
                _orderedSearchPlaceholder.Visibility = string.IsNullOrEmpty(_orderedSearchBox.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
            _orderedSearchTimer.Stop();
            _orderedSearchTimer.Start();
        };
        _orderedSearchBox.KeyDown += (_, e) =>
        {
            // Enter searches at once and cancels any pending tick so the same text is not searched
            // twice.
            if (e.Key != System.Windows.Input.Key.Enter) return;
            _orderedSearchTimer.Stop();
            RunOrderedSearch();
            // With exactly one hit, Enter also adds it to the table without another click.
            if (_orderedSearchList.Items.Count == 1) AddOrderedHitsToTable();
        };
    }

    /// <summary>
    /// Static, so resources come from the application rather than the window; each list item shows
    /// the code in the mono font on one line and the smaller details text below it.
    /// </summary>
    private static DataTemplate BuildOrderedHitTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        var line1 = new FrameworkElementFactory(typeof(TextBlock));
        line1.SetBinding(TextBlock.TextProperty, new Binding(nameof(OrderedCodeHit.Code)));
        line1.SetValue(TextBlock.FontFamilyProperty, System.Windows.Application.Current.FindResource(UiResourceKeys.MonoFont));
        line1.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        var line2 = new FrameworkElementFactory(typeof(TextBlock));
        line2.SetBinding(TextBlock.TextProperty, new Binding(nameof(OrderedCodeHit.Details)));
        line2.SetValue(TextBlock.FontSizeProperty, 11.0);
        line2.SetValue(TextBlock.ForegroundProperty, System.Windows.Application.Current.FindResource(UiResourceKeys.TextSecondary));
        panel.AppendChild(line1);
        panel.AppendChild(line2);
        return new DataTemplate { VisualTree = panel };
    }

    /// <summary>
    /// Trims the text and strips AI parentheses through CodeTextNormalizer; a null input is treated
    /// as Strings.Dash, and both cases of ё are replaced with Strings.Dash.
    /// </summary>
    public static string OrderedSearchKey(string text)
        => CodeTextNormalizer.StripAiParentheses((text ?? Strings.Dash).Trim()).Replace("ё", Strings.Dash).Replace("Ё", Strings.Dash);
}
