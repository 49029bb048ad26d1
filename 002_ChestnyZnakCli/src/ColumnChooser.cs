/*
 * Persists and edits DataGrid column state per key: the set of visible headers goes to one JSON
 * file and each column's display order and width to a second one, both under local application
 * data. Restore and Save handle visibility. TrackLayout fills in unset display indexes, applies
 * the saved layout, then re-saves it whenever columns are reordered or the grid unloads.
 * CreateWindow builds a chooser dialog that lists columns in display order with checkboxes, move
 * buttons, drag handles and, for the codes table, a search box. Columns are matched only by header
 * text, and both restore paths rename an older codes-table header to its current one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ChestnyZnakCli;

public static class ColumnChooser
{
    /// <summary>
    /// The key is placed directly into the file name between a prefix and a suffix; layout files
    /// reuse this with the layout suffix appended to the key.
    /// </summary>
    static string FileFor(string key)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), СтатическиеТексты.ЕдиныйАтласОИВ(), $"{СтатическиеТексты.ColumnsPrefix()}{key}{СтатическиеТексты.JsonSuffix()}");
    }
    /// <summary>
    /// Returns false if there is no file, the JSON is null, or anything throws; in those cases
    /// column visibility is left untouched.
    /// </summary>
    public static bool Restore(DataGrid grid, string key)
    {
        try
        {
            var path = FileFor(key);
            if (!File.Exists(path)) return false;
            var names = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path))?.ToHashSet(StringComparer.Ordinal);
            if (names == null) return false;
            // An older file for the codes table lists the plain header; it is replaced by both the
            // current code header and the print-count header, so both are shown.
            if (key == СтатическиеТексты.CodesTableKey() && names.Remove(СтатическиеТексты.PlainCis()))
            {
                names.Add(СтатическиеТексты.Cis());
                names.Add(СтатическиеТексты.PrintCount());
            }
            // Any headed column missing from the saved set is collapsed, including columns added
            // after the file was written.
            foreach (var c in grid.Columns.Where(c => c.Header != null)) c.Visibility = names.Contains(c.Header.ToString()!) ? Visibility.Visible : Visibility.Collapsed;
            return true;
        }
        catch { return false; }
    }
    static void Save(DataGrid grid, string key)
    {
        try
        {
            var path = FileFor(key); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Only visible headed columns are stored; a column absent from this list is the sole
            // record that it is hidden.
            var names = grid.Columns.Where(c => c.Header != null && c.Visibility == Visibility.Visible).Select(c => c.Header!.ToString()!).ToList();
            File.WriteAllText(path, JsonSerializer.Serialize(names));
        }
        catch { }
    }
    public static void TrackLayout(DataGrid grid, string key)
    {
        // A column whose DisplayIndex is still negative gets its position in the Columns
        // collection, so later sorting and clamping work with real positions.
        for (int i = 0; i < grid.Columns.Count; i++) if (grid.Columns[i].DisplayIndex < 0) grid.Columns[i].DisplayIndex = i;
        RestoreLayout(grid, key); grid.ColumnReordered += (_, _) => SaveLayout(grid, key); grid.Unloaded += (_, _) => SaveLayout(grid, key);
    }
    public static void RestoreLayout(DataGrid grid, string key)
    {
        try
        {
            var path = FileFor(key + СтатическиеТексты.LayoutSuffix()); if (!File.Exists(path)) return;
            var layout = JsonSerializer.Deserialize<Dictionary<string, ColumnLayout>>(File.ReadAllText(path)); if (layout == null) return;
            // For the codes table, a saved entry under the old plain header is moved to the
            // current code header, and the flag records that the realignment below is needed.
            ColumnLayout? code = null; var movesCodeBeforePrintCount = key == СтатическиеТексты.CodesTableKey() && layout.Remove(СтатическиеТексты.PlainCis(), out code);
            if (movesCodeBeforePrintCount) layout[СтатическиеТексты.Cis()] = code!;
            foreach (var c in grid.Columns.Where(c => c.Header != null && layout.ContainsKey(c.Header.ToString()!)).OrderBy(c => layout[c.Header!.ToString()!].Index))
            {
                var saved = layout[c.Header!.ToString()!];
                // Saved indexes outside 0..Count-1 are ignored, and widths of 20 or less are
                // skipped, which includes the 0 that SaveLayout writes for a non-finite width.
                if (saved.Index >= 0 && saved.Index < grid.Columns.Count) c.DisplayIndex = saved.Index;
                if (saved.Width > 20) c.Width = new DataGridLength(saved.Width);
            }
            // Важная особенность: существующие файлы расположения не содержат нового столбца,
            // поэтому перемещаем «Код КИ» вплотную перед «Кол-во печати» одним предсказуемым правилом.
            if (movesCodeBeforePrintCount)
            {
                var codeColumn = grid.Columns.FirstOrDefault(c => c.Header?.ToString() == СтатическиеТексты.Cis());
                var printColumn = grid.Columns.FirstOrDefault(c => c.Header?.ToString() == СтатическиеТексты.PrintCount());
                if (codeColumn != null && printColumn != null)
                {
                    // Setting DisplayIndex shifts the columns in between. If print is at 3 and
                    // code at 5, print becomes 5 and code drops to 4; if print is at 7 and code at
                    // 5, print becomes 6. In both cases code ends up directly before print.
                    printColumn.DisplayIndex = printColumn.DisplayIndex < codeColumn.DisplayIndex ? codeColumn.DisplayIndex : codeColumn.DisplayIndex + 1;
                    codeColumn.Width = printColumn.Width = DataGridLength.Auto;
                }
            }
        }
        catch { }
    }
    /// <summary>Сохраняет состав, порядок и ширину столбцов для будущих запусков.</summary>
    public static void SaveLayout(DataGrid grid, string key)
    {
        try
        {
            var path = FileFor(key + СтатическиеТексты.LayoutSuffix()); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Headers act as dictionary keys, so with duplicate headers only the first column of
            // each group is stored.
            var layout = grid.Columns.Where(c => c.Header != null).GroupBy(c => c.Header!.ToString()!).ToDictionary(g => g.Key, g => new ColumnLayout(g.First().DisplayIndex, double.IsFinite(g.First().ActualWidth) ? g.First().ActualWidth : 0));
            File.WriteAllText(path, JsonSerializer.Serialize(layout));
        }
        catch { }
    }
    public static void Show(Window owner, DataGrid grid, string title, string? key = null)
    {
        // Owner is set before ShowDialog so the CenterOwner startup location has a window to
        // center on.
        var window = CreateWindow(grid, title, key); window.Owner = owner; window.ShowDialog();
    }
    public static Window CreateWindow(DataGrid grid, string title, string? key = null)
    {
        var window = new Window { Title = title, Width = 520, Height = 650, MinWidth = 420, MinHeight = 400, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new DockPanel { Margin = new Thickness(18) };
        var info = new TextBlock { Text = СтатическиеТексты.ColumnsChooserInfo(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(info, Dock.Top); panel.Children.Add(info);
        var search = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
        // Without the codes table key the search box is never added, so its text stays empty and
        // Render's Contains test matches every column.
        if (key == СтатическиеТексты.CodesTableKey())
        {
            var searchLabel = new Label { Content = СтатическиеТексты.SearchLabel(), Target = search };
            DockPanel.SetDock(searchLabel, Dock.Top);
            panel.Children.Add(searchLabel);
            DockPanel.SetDock(search, Dock.Top); panel.Children.Add(search);
        }
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom); panel.Children.Add(buttons);
        Button up = new Button { Content = СтатическиеТексты.MoveUp(), MinWidth = 100 }, down = new Button { Content = СтатическиеТексты.MoveDown(), MinWidth = 100, Margin = new Thickness(8, 0, 8, 0) }, ok = new Button { Content = СтатическиеТексты.Ok(), MinWidth = 100 };
        buttons.Children.Add(up); buttons.Children.Add(down); buttons.Children.Add(ok); ok.Click += (_, _) => window.Close();
        var list = new ListBox { AllowDrop = true, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        panel.Children.Add(list);
        // Rebuilds every row from the grid in current display order and keeps only headers that
        // contain the trimmed search text, ignoring case; the column passed in is reselected and
        // scrolled into view.
        void Render(DataGridColumn? selected = null)
        {
            list.Items.Clear();
            foreach (var column in grid.Columns.OrderBy(c => c.DisplayIndex).Where(c => c.Header != null))
            {
                if (!column.Header!.ToString()!.Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;
                var row = new DockPanel();
                var handle = new TextBlock { Text = СтатическиеТексты.DragHandle(), Width = 28, Cursor = Cursors.SizeAll, VerticalAlignment = VerticalAlignment.Center, ToolTip = СтатическиеТексты.DragHandleToolTip() };
                var check = new CheckBox { Content = column.Header.ToString(), IsChecked = column.Visibility == Visibility.Visible, Margin = new Thickness(0, 5, 0, 5) };
                var item = new ListBoxItem { Content = row, Tag = column };
                row.Children.Add(handle); row.Children.Add(check);
                // Checkbox changes take effect on the grid at once and are written to disk only
                // when a key was given.
                check.Checked += (_, _) => { column.Visibility = Visibility.Visible; if (key != null) Save(grid, key); };
                check.Unchecked += (_, _) => { column.Visibility = Visibility.Collapsed; if (key != null) Save(grid, key); };
                var start = new Point();
                // The press position is remembered so the move handler can measure how far the
                // pointer has travelled.
                handle.PreviewMouseLeftButtonDown += (_, e) => { start = e.GetPosition(handle); list.SelectedItem = item; };
                handle.MouseMove += (_, e) =>
                {
                    var delta = e.GetPosition(handle) - start;
                    // A drag starts only when the button is held and the pointer has moved at
                    // least the system drag distance on either axis; the data object carries the
                    // column itself under a custom format name.
                    if (e.LeftButton == MouseButtonState.Pressed
                        && (Math.Abs(delta.X) >= SystemParameters.MinimumHorizontalDragDistance
                            || Math.Abs(delta.Y) >= SystemParameters.MinimumVerticalDragDistance))
                        DragDrop.DoDragDrop(handle, new DataObject(СтатическиеТексты.MarkAssistBw1CColumn(), column), DragDropEffects.Move);
                };
                list.Items.Add(item); if (column == selected) list.SelectedItem = item;
            }
            if (list.SelectedItem != null) list.ScrollIntoView(list.SelectedItem);
            SetButtons();
        }
        void SetButtons()
        {
            // Up is disabled on the first row and down on the last; both are disabled when nothing
            // is selected (index -1).
            up.IsEnabled = list.SelectedIndex > 0;
            down.IsEnabled = list.SelectedIndex >= 0 && list.SelectedIndex < list.Items.Count - 1;
        }
        void Move(DataGridColumn column, int index)
        {
            // Out-of-range targets are clamped: with 5 columns, -1 becomes 0 and 7 becomes 4. The
            // layout is saved and the list is then rebuilt with the moved column selected.
            column.DisplayIndex = Math.Clamp(index, 0, grid.Columns.Count - 1);
            if (key != null) SaveLayout(grid, key); Render(column);
        }
        void MoveSelected(int delta)
        {
            // The step is one grid display position, not one list row, so with a search filter
            // active the neighbour swapped with may not be listed.
            if (list.SelectedItem is not ListBoxItem { Tag: DataGridColumn column }) return;
            Move(column, column.DisplayIndex + delta);
        }
        up.Click += (_, _) => MoveSelected(-1);
        down.Click += (_, _) => MoveSelected(1);
        list.SelectionChanged += (_, _) => SetButtons();
        list.Drop += (_, e) =>
        {
            // Drops whose data lacks the column format, or whose column does not belong to this
            // grid, are ignored.
            if (e.Data.GetData(СтатическиеТексты.MarkAssistBw1CColumn()) is not DataGridColumn dragged ||
                !grid.Columns.Contains(dragged)) return;
            // The list item under the drop point gives the target column; dropping on empty list
            // space moves nothing, but the event is still marked handled.
            var targetColumn = (ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) as ListBoxItem)?.Tag as DataGridColumn;
            if (targetColumn != null) Move(dragged, targetColumn.DisplayIndex);
            e.Handled = true;
        };
        search.TextChanged += (_, _) => Render();
        Render(); window.Content = panel; return window;
    }
    /// <summary>
    /// Serialized through its positional properties, so the JSON stores Index and Width for each
    /// header key.
    /// </summary>
    sealed record ColumnLayout(int Index, double Width);
}
