/*
 * Shows a WPF dialog for picking groups of codes from a local pool and loading the chosen number
 * of codes from each. The constructor turns each pool summary into a GroupRow, sorted newest
 * first, then builds the filter bar, grid and footer, and wires the events. Filter rebuilds the
 * visible collection from the full row list, and UpdateSummary recounts ticked rows across the
 * full list, so ticks survive filtering. On OK, codes for every ticked row are loaded into
 * Selected, and the dialog returns true only if at least one code came back.
 */
using System.Security.Cryptography;
using System.Windows.Input;
using System.IO;
using System.Windows.Documents;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Data;
using System.Data.Common;
using System.Windows.Controls;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Data;
using Microsoft.VisualBasic;
using System.Windows.Shapes;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using SPath = System.IO.Path;
using System.Printing;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;

#pragma warning disable CS8600,CS8601,CS8602,CS8603,CS8604,CS8618,CS8625,CS8632,CS1591

namespace ChestnyZnakCli;

/// <summary>Диалог выбора кодов из пула: группа, статус и номер заказа каждой строки показывают, коды каких заказов забираешь.</summary>
sealed class PoolCodePickerWindow : Window
{
    /// <summary>
    /// Filled only by the OK handler, so the caller should read it after the dialog returns true.
    /// </summary>
    public List<string> Selected { get; } = new();

    public PoolCodePickerWindow(string inn, IReadOnlyList<CodePoolGroupSummary> pool, string? productGroup, bool ordersOnly = false)
    {
        Title = ordersOnly ? T.PoolPickOrdersTitle : T.PoolPickStock;
        Width = 1080; Height = 640; MinWidth = 760; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.FindResource("AppBackgroundBrush");
        _inn = inn;
        // Name holds the display name of the product group, and Filter matches the group combo's
        // text against it; Total is the pool count and caps Wanted.
        _all = pool.Select(g => new GroupRow { Gtin = g.Gtin, OrderId = g.OrderId, Status = g.Status, ProductGroup = g.ProductGroup, ReleaseMethod = g.ReleaseMethod, Name = ProductGroups.ToRu(g.ProductGroup), Received = g.ReceivedAt, Total = g.Count })
              .OrderByDescending(r => r.Received).ToList();
        // Only selectable groups appear, once each, and index 0 of the combo is the "all" entry,
        // so combo index i+1 maps to groups[i].
        var groups = pool.Select(e => e.ProductGroup).Where(ProductGroups.IsSelectable).Distinct().ToList();
        _group.ItemsSource = new[] { T.PoolFilterAll }.Concat(groups.Select(ProductGroups.ToRu)).ToList();
        // Preselects the caller's group when the pool has it: with groups [A, B] and productGroup
        // B the index is 2; an absent or null group falls back to 0, "all".
        _group.SelectedIndex = productGroup is not null && groups.Contains(productGroup) ? groups.IndexOf(productGroup) + 1 : 0;
        // Filter compares the selected text with each row's StatusName, and index 0 means no
        // status filter.
        _status.ItemsSource = new[] { T.PoolStatusAll, T.PoolStatusFresh, T.PoolStatusPrint, T.PoolStatusApply, T.PoolStatusIntroduced };
        _status.SelectedIndex = 0;
        _search.ToolTip = T.PoolSearchTip;

        var root = new DockPanel { Margin = new Thickness(16) };
        var head = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        head.Children.Add(new TextBlock { Text = ordersOnly ? T.PoolIntroduceFromOrdersTitle : T.PoolPickStock, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = (Brush)Application.Current.FindResource("AppTextBrush") });
        head.Children.Add(new TextBlock { Text = ordersOnly ? T.PoolIntroduceFromOrdersHint : T.PoolPickHint, Foreground = (Brush)Application.Current.FindResource("AppTextSecondaryBrush"), Margin = new Thickness(0, 2, 0, 10) });
        var bar = new WrapPanel();
        bar.Children.Add(_group);
        bar.Children.Add(_status);
        bar.Children.Add(new TextBlock { Text = T.FilterSearchLabel, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        bar.Children.Add(_search);
        head.Children.Add(bar);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var cancel = new Button { Content = T.CommonCancel, IsCancel = true, Height = 34, Style = (Style)Application.Current.FindResource("SecondaryActionButtonStyle") };
        buttons.Children.Add(_ok);
        buttons.Children.Add(cancel);
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        footer.Children.Add(_summary);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var grid = new DataGrid
        {
            ItemsSource = _shown,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            SelectionMode = DataGridSelectionMode.Extended // shift/ctrl-клик и стрелки — диапазонный выбор
        };
        // PropertyChanged triggers push ticks and typed counts into the row at once, so the
        // summary updates before the cell edit is committed.
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = T.PoolColTake, Binding = new Binding(nameof(GroupRow.Take)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 60 });
        grid.Columns.Add(new DataGridTextColumn { Header = T.PoolColStatus, Binding = new Binding(nameof(GroupRow.StatusName)), IsReadOnly = true, Width = 140 });
        grid.Columns.Add(new DataGridTextColumn { Header = T.ProdCol, Binding = new Binding(nameof(GroupRow.Name)), IsReadOnly = true, Width = 170 });
        grid.Columns.Add(new DataGridTextColumn { Header = T.PoolColGtin, Binding = new Binding(nameof(GroupRow.Gtin)), IsReadOnly = true, Width = 110 });
        grid.Columns.Add(new DataGridTextColumn { Header = T.PoolColDate, Binding = new Binding(nameof(GroupRow.Received)) { StringFormat = "yyyy-MM-dd HH:mm" }, IsReadOnly = true, Width = 175 });
        grid.Columns.Add(new DataGridTextColumn { Header = T.PoolColOrderId, Binding = new Binding(nameof(GroupRow.OrderShort)), IsReadOnly = true, Width = 120 });
        grid.Columns.Add(new DataGridTextColumn { Header = T.PoolColAvailable, Binding = new Binding(nameof(GroupRow.Total)) { StringFormat = "N0" }, IsReadOnly = true, Width = 80 });
        // Count is free text, and GroupRow.Wanted decides how it is read.
        grid.Columns.Add(new DataGridTextColumn { Header = T.PoolColTakeCount, Binding = new Binding(nameof(GroupRow.Count)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 110 });
        grid.PreviewKeyDown += (_, e) => // пробел — поставить/снять галочку на всех выделенных
        {
            // In the editable Count column, Space is left alone so it can be typed; the checkbox
            // column is not a DataGridTextColumn, so Space toggles there.
            if (e.Key != Key.Space || grid.SelectedItems.Count == 0 || grid.CurrentColumn is DataGridTextColumn { IsReadOnly: false }) return; // в редактируемой колонке пробел уходит в ввод
            // Rows selected with Take true, false give on = true and all become ticked; if every
            // selected row is already ticked, all are unticked.
            var on = !grid.SelectedItems.Cast<GroupRow>().All(r => r.Take); // любой не выбран → выбрать все, иначе снять
            foreach (GroupRow r in grid.SelectedItems) r.Take = on;
            e.Handled = true;
            UpdateSummary();
        };
        root.Children.Add(grid);
        Content = root;

        // Hooked on every row in _all, not only on shown rows, so ticking or typing in any row
        // refreshes the footer.
        foreach (var r in _all) r.PropertyChanged += (_, _) => UpdateSummary();
        _group.SelectionChanged += (_, _) => Filter();
        _status.SelectionChanged += (_, _) => Filter();
        _search.TextChanged += (_, _) => Filter();
        _ok.Click += (_, _) =>
        {
            // Iterates _all, so ticked rows hidden by the current filter are still loaded, each
            // limited to its Wanted count.
            foreach (var r in _all.Where(r => r.Take)) Selected.AddRange(CodePoolStore.LoadCodes(_inn, r.ProductGroup, r.OrderId, r.Gtin, r.Status, r.Wanted));
            // With nothing loaded, the dialog shows a notice and stays open instead of closing.
            if (Selected.Count == 0) { MessageBox.Show(this, T.PoolPickEmpty, Title, MessageBoxButton.OK, MessageBoxImage.Information); return; }
            DialogResult = true;
        };
        // The combo indexes were set before the handlers were attached, so this explicit call
        // fills the grid and summary the first time.
        Filter();
        Loaded += (_, _) => _search.Focus();
    }

    private readonly List<GroupRow> _all;
    private readonly string _inn;
    private readonly ObservableCollection<GroupRow> _shown = new();
    private readonly ComboBox _group = new() { Width = 220, Margin = new Thickness(0, 0, 10, 0) };
    private readonly ComboBox _status = new() { Width = 180, Margin = new Thickness(0, 0, 10, 0) };
    private readonly TextBox _search = new() { Width = 260 };
    private readonly TextBlock _summary = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    private readonly Button _ok = new() { Content = T.CommonOk, IsDefault = true, Height = 34, Margin = new Thickness(0, 0, 8, 0) };

    /// <summary>Фильтрует строки по группе, статусу и строке поиска; от 4 символов ищет и по самим кодам в хранилище.</summary>
    private void Filter()
    {
        // Group filtering compares display names, not group codes.
        var ru = _group.SelectedIndex > 0 ? (string)_group.SelectedItem : null;
        var status = _status.SelectedIndex > 0 ? (string)_status.SelectedItem : null;
        var q = CodeTextNormalizer.StripAiParentheses(_search.Text.Trim()).Replace("\u001D", "");
        // From four characters on, the code store is searched too, capped at 5000 hits, and
        // reduced to a set of row keys; shorter queries match only GTIN and order id.
        var hits = q.Length >= 4 ? CodePoolStore.Search(_inn, q, 5000).Select(e => (e.ProductGroup, e.OrderId, e.Gtin, e.Status)).ToHashSet() : null;
        _shown.Clear();
        foreach (var r in _all)
        {
            if (ru is not null && r.Name != ru) continue;
            if (status is not null && r.StatusName != status) continue;
            // A row passes on an empty query, a case-sensitive GTIN match, a case-insensitive
            // order-id match or a key in hits; when hits is null, the comparison null != true is
            // true, so only the text matches count.
            if (q.Length > 0 && !r.Gtin.Contains(q, StringComparison.Ordinal) && !r.OrderId.Contains(q, StringComparison.OrdinalIgnoreCase)
                && hits?.Contains((r.ProductGroup, r.OrderId, r.Gtin, r.Status)) != true) continue;
            _shown.Add(r);
        }
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Both figures cover every ticked row, including rows the filter hides.
        var n = _all.Count(r => r.Take);
        var qty = _all.Where(r => r.Take).Sum(r => r.Wanted);
        // With 3 groups ticked for 1,250 codes in total, this shows the chosen label with "3 ·
        // 1,250"; with none ticked, it shows the shown count of the total row count.
        _summary.Text = n > 0 ? $"{T.PoolPickChosen}{n:N0} · {qty:N0}" : $"{T.PoolPickGroups}{_shown.Count:N0} {T.ImportOf}{_all.Count:N0}";
        // The OK caption shows the total number of codes to be taken, or no number when it is
        // zero.
        _ok.Content = qty != 0 ? $"{T.CommonOk} ({qty:N0})" : T.CommonOk;
    }

    private sealed class GroupRow : INotifyPropertyChanged
    {
        public required string Gtin { get; init; }
        public required string Name { get; init; }
        public required string OrderId { get; init; }
        public required string ProductGroup { get; init; }
        public required string ReleaseMethod { get; init; }
        public required DateTime Received { get; init; }
        public required string Status { get; init; }
        public required int Total { get; init; }
        public string StatusName => PoolCodePicker.StatusName(Status);
        /// <summary>
        /// An id of up to 12 characters is shown whole; a 36-character id becomes the ellipsis
        /// prefix plus its last 8 characters.
        /// </summary>
        public string OrderShort => OrderId.Length <= 12 ? OrderId : T.EllipsisPrefix + OrderId[^8..];
        private bool _take;
        /// <summary>
        /// Each set raises PropertyChanged, even when the value is unchanged, and that reaches
        /// UpdateSummary through the handler attached in the constructor.
        /// </summary>
        public bool Take { get => _take; set { _take = value; Changed(nameof(Take)); } }
        private string _count = "";
        public string Count { get => _count; set { _count = value; Changed(nameof(Count)); } }
        /// <summary>
        /// With Total 100, Count "30" gives 30 and "500" is capped to 100, while "", "0", "-5" or
        /// "abc" all fall back to the whole 100.
        /// </summary>
        public int Wanted => int.TryParse(Count, out var n) && n > 0 ? Math.Min(n, Total) : Total;
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
