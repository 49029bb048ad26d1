/*
 * Turns pasted text into marking codes and adds opt-in behaviour to WPF DataGrids through attached
 * properties and class-wide event handlers. The parser reads a tab-separated table line by line,
 * or lines without tabs, and yields each full code. Three static helpers act on any DataGrid: one
 * auto-sizes columns, one rebases default cell styles on the application's implicit styles, and
 * one copies selected rows to the clipboard as tab-separated text or as a plain list of codes. The
 * Enable methods must run once at startup for the Loaded and Ctrl+C class handlers to exist, and
 * weak tables keyed by grid make per-grid setup run once without keeping grids alive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Shell;

namespace ChestnyZnakCli;

public partial class SuzUtilisationWindow : Window
{
    /// <summary>
    /// Lazily yields one code per usable line, so the reader is disposed only when enumeration
    /// finishes or is disposed. The first line with tabs is checked once for a header. If a code
    /// header is found, that line is skipped and its column indexes hold for every later line.
    /// Otherwise the first line is parsed as data.
    /// </summary>
    private static IEnumerable<string> ManualMarkingCodes(string text)
    {
        using StringReader reader = new(text);
        int codeCol = -1;
        int valueCol = -1;
        bool headerChecked = false;
        while (reader.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            // Lines without tabs are parsed on their own until a code column is known. After a
            // header is found, such lines go through the column path and are usually dropped by
            // the range check.
            if (!line.Contains('\t') && codeCol < 0)
            {
                string? code = ExtractMarkingCode(line);
                if (code != null)
                    yield return code;
                continue;
            }
            string[] cells = line.Split('\t');
            if (!headerChecked)
            {
                headerChecked = true;
                // A leading byte-order mark is stripped before matching code headers, because a
                // header on the first line of a file can carry one. The value-column match below
                // does not strip it.
                codeCol = Array.FindIndex(cells, c => c.Trim().TrimStart('\uFEFF') == /*Код маркировки УИ*/j.daltedor.qjd() || c.Trim().TrimStart('\uFEFF') == /*КиЗ*/j.daltedor.rwv() || c.Trim().TrimStart('\uFEFF') == /*Код*/j.daltedor.sbj());
                if (codeCol >= 0)
                {
                    valueCol = Array.FindIndex(cells, c => c.Trim() == /*Значение*/j.daltedor.rww());
                    continue;
                }
            }
            // Without a header, the first cell that looks like a full code is used, so the column
            // may differ from line to line.
            int idx = codeCol >= 0 ? codeCol : Array.FindIndex(cells, c => LooksLikeFullMarkingCode(UnquoteCell(c)));
            if (idx < 0 || idx >= cells.Length)
                continue;
            string code2 = UnquoteCell(cells[idx]);
            if (!LooksLikeFullMarkingCode(code2))
                continue;
            // The optional tail comes from the header's value column, or else from the cell right
            // after the code. For example, a code found at index 2 gives index 3.
            int extra = codeCol >= 0 ? valueCol : idx + 1;
            // The tail is only considered when splitting the code yields an empty second part.
            if (extra >= 0 && extra < cells.Length && MarkingCodeStructure.Split(code2).Item2.Length == 0)
            {
                string part = UnquoteCell(cells[extra]);
                // With a header value column, the cell is appended as it is. Without one, the cell
                // is appended only if splitting the joined string gives back exactly that cell as
                // the second part, so that stray neighbouring cells are not glued on.
                if (valueCol >= 0 || (part.Length > 0 && MarkingCodeStructure.Split(code2 + part).Item2 == part))
                    code2 += part;
            }
            yield return code2;
        }
    }
}

/// <summary>
/// Makes DataGrid columns size to their content and stay resizable, unless a grid opts out through
/// PreserveWidths.
/// </summary>
public static class TableColumnSizing
{
    public static readonly DependencyProperty PreserveWidthsProperty =
        DependencyProperty.RegisterAttached(/*PreserveWidths*/j.daltedor.yyu(), typeof(bool), typeof(TableColumnSizing), new PropertyMetadata(false));

    public static bool GetPreserveWidths(DependencyObject obj)
    {
        return (bool)obj.GetValue(PreserveWidthsProperty);
    }

    public static void SetPreserveWidths(DependencyObject obj, bool value)
    {
        obj.SetValue(PreserveWidthsProperty, value);
    }

    /// <summary>
    /// Grids that have already been configured. Weak keys let a closed grid be collected. Loaded
    /// fires on every reload, and this table stops a second pass from adding another
    /// CollectionChanged handler.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DataGrid, object> Configured = new();
    private static bool _registered;

    /// <summary>
    /// Registers one class handler for the Loaded event of every DataGrid. The static flag keeps
    /// repeat calls from stacking handlers.
    /// </summary>
    public static void Enable()
    {
        if (_registered)
            return;
        _registered = true;
        EventManager.RegisterClassHandler(typeof(DataGrid),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Configure((DataGrid)sender)));
    }

    /// <summary>
    /// The opt-out is read when the grid loads, so PreserveWidths must be set in markup or before
    /// loading to take effect.
    /// </summary>
    public static void Configure(DataGrid grid)
    {
        if (GetPreserveWidths(grid))
            return;
        if (Configured.TryGetValue(grid, out _))
            return;
        Configured.Add(grid, new object());
        grid.ColumnWidth = DataGridLength.Auto;
        grid.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        grid.CanUserResizeColumns = true;
        foreach (DataGridColumn column in grid.Columns)
            column.Width = DataGridLength.Auto;
        grid.Columns.CollectionChanged += (_, args) =>
        {
            if (args.NewItems != null)
                foreach (object item in args.NewItems)
                    ((DataGridColumn)item).Width = DataGridLength.Auto;
        };
    }
}

/// <summary>
/// When UseAppTheme is set on a DataGrid, the framework's default cell element styles are replaced
/// with copies based on the application's implicit styles for the same control types.
/// </summary>
public static class TableControlTheme
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(/*UseAppTheme*/j.daltedor.yyv(), typeof(bool), typeof(TableControlTheme), new PropertyMetadata(false, Changed));

    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);

    public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);

    /// <summary>
    /// Handlers are removed before they are added, so setting the property to true twice never
    /// subscribes twice. Setting it to false only unsubscribes and leaves styles already applied in
    /// place.
    /// </summary>
    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid)
            return;
        grid.Columns.CollectionChanged -= ColumnsChanged;
        grid.Loaded -= Loaded;
        if (e.NewValue is true)
        {
            grid.Columns.CollectionChanged += ColumnsChanged;
            grid.Loaded += Loaded;
            Apply(grid);
        }
    }

    private static void Loaded(object sender, RoutedEventArgs e)
    {
        Apply((DataGrid)sender);
    }

    private static void ColumnsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
            foreach (DataGridColumn column in e.NewItems)
                Apply(column);
    }

    private static void Apply(DataGrid grid)
    {
        foreach (DataGridColumn column in grid.Columns)
            Apply(column);
    }

    /// <summary>
    /// Builds a style whose BasedOn is the application's implicit style for the same target type,
    /// found by using the type as the resource key. It copies the original setters and triggers,
    /// then adds layout setters so the control fills the cell. Combo boxes get a 24 minimum height
    /// and side padding, and other controls get a zero minimum height.
    /// </summary>
    private static Style Themed(Style original)
    {
        Style? baseStyle = Application.Current.TryFindResource(original.TargetType) as Style;
        Style result = new(original.TargetType, baseStyle);
        foreach (SetterBase setter in original.Setters)
            result.Setters.Add(setter);
        foreach (TriggerBase trigger in original.Triggers)
            result.Triggers.Add(trigger);
        result.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, original.TargetType == typeof(ComboBox) ? 24d : 0d));
        result.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness()));
        result.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch));
        if (original.TargetType == typeof(ComboBox))
            result.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 0, 6, 0)));
        return result;
    }

    /// <summary>
    /// A style is only replaced while it is still the framework default, so a style set on the
    /// column in markup is kept. For text columns only the editing style is changed.
    /// </summary>
    private static void Apply(DataGridColumn column)
    {
        switch (column)
        {
            case DataGridCheckBoxColumn checkBox:
                if (checkBox.ElementStyle == DataGridCheckBoxColumn.DefaultElementStyle)
                    checkBox.ElementStyle = Themed(DataGridCheckBoxColumn.DefaultElementStyle);
                if (checkBox.EditingElementStyle == DataGridCheckBoxColumn.DefaultEditingElementStyle)
                    checkBox.EditingElementStyle = Themed(DataGridCheckBoxColumn.DefaultEditingElementStyle);
                break;
            case DataGridComboBoxColumn comboBox:
                if (comboBox.ElementStyle == DataGridComboBoxColumn.DefaultElementStyle)
                    comboBox.ElementStyle = Themed(DataGridComboBoxColumn.DefaultElementStyle);
                if (comboBox.EditingElementStyle == DataGridComboBoxColumn.DefaultEditingElementStyle)
                    comboBox.EditingElementStyle = Themed(DataGridComboBoxColumn.DefaultEditingElementStyle);
                break;
            case DataGridTextColumn text:
                if (text.EditingElementStyle == DataGridTextColumn.DefaultEditingElementStyle)
                    text.EditingElementStyle = Themed(DataGridTextColumn.DefaultEditingElementStyle);
                break;
        }
    }
}

/// <summary>
/// Adds table copying to DataGrids through Ctrl+C and an optional context-menu item.
/// </summary>
public static class TableCopy
{
    /// <summary>
    /// Grids whose menu item has been added. This stops a second Loaded event from adding a second
    /// item.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DataGrid, object> Ready = new();

    public static readonly DependencyProperty MenuProperty = DependencyProperty.RegisterAttached(/*CopyMenu*/j.daltedor.yzg(), typeof(bool), typeof(TableCopy), new PropertyMetadata(false, (d, e) =>
    {
        if (d is DataGrid grid && e.NewValue is true)
            grid.Loaded += OnLoaded;
    }));

    /// <summary>
    /// With handledEventsToo set to true, Ctrl+C still reaches OnKeyDown after the grid or a child
    /// has handled the key.
    /// </summary>
    public static void Enable()
    {
        EventManager.RegisterClassHandler(typeof(DataGrid),
            UIElement.PreviewKeyDownEvent,
            new KeyEventHandler(OnKeyDown), true);
    }

    public static bool GetMenu(DependencyObject element) => (bool)element.GetValue(MenuProperty);

    public static void SetMenu(DependencyObject element, bool value) => element.SetValue(MenuProperty, value);

    private static void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not DataGrid grid || e.Key != Key.C || (Keyboard.Modifiers & ModifierKeys.Control) == 0)
            return;
        // An editable focused TextBox keeps its own Ctrl+C, so text being edited copies normally.
        if (Keyboard.FocusedElement is TextBox { IsReadOnly: false })
            return;
        // The event is marked handled only when the copy succeeds. Otherwise the grid's built-in
        // copy still runs.
        if (Copy(grid))
            e.Handled = true;
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid grid || Ready.TryGetValue(grid, out _))
            return;
        Ready.Add(grid, new object());
        MenuItem item = new()
        {
            Header = /*Копировать таблицу*/j.daltedor.yyw()
        };
        item.Click += (_, _) => Copy(grid);
        // An item is added to an existing menu only if no menu item's header already starts with
        // the copy prefix, so a grid with its own copy command does not get a duplicate.
        if (grid.ContextMenu == null)
        {
            grid.ContextMenu = new ContextMenu { Items = { item } };
        }
        else if (!grid.ContextMenu.Items.OfType<MenuItem>()
                     .Any(m => (m.Header as string)?.StartsWith(/*Копировать*/j.daltedor.acrw(), StringComparison.Ordinal) == true))
        {
            grid.ContextMenu.Items.Add(new Separator());
            grid.ContextMenu.Items.Add(item);
        }
    }

    /// <summary>
    /// Returns false when there are no usable columns, no selected rows, or the clipboard write
    /// throws. Columns follow the on-screen order and exclude hidden ones, and an unbound column
    /// with an empty header is dropped.
    /// </summary>
    public static bool Copy(DataGrid grid)
    {
        List<DataGridColumn> columns = grid.Columns
            .Where(c => c.Visibility == Visibility.Visible)
            .OrderBy(c => c.DisplayIndex)
            .Where(c => HeaderText(c).Length > 0 || c is DataGridBoundColumn)
            .ToList();
        if (columns.Count == 0)
            return false;

        // Row selection takes priority. In cell-selection mode, the distinct rows of the selected
        // cells are used instead.
        IList selected = grid.SelectedItems.Count > 0
            ? grid.SelectedItems
            : grid.SelectedCells.Count > 0
                ? grid.SelectedCells.Select(c => c.Item).Distinct().ToList()
                : new List<object>();
        if (selected.Count == 0)
            return false;

        // The new-row placeholder is left out, and rows are sorted by their position in the view,
        // not by the order they were selected in.
        List<object> rows = selected.Cast<object>()
            .Where(i => !ReferenceEquals(i, CollectionView.NewItemPlaceholder))
            .OrderBy(i => ((CollectionView)grid.Items).IndexOf(i))
            .ToList();

        StringBuilder text = new();
        DataGridColumn? currentColumn = grid.CurrentColumn;
        // When the focused column counts as a code column, only its non-empty values are copied,
        // one per line, with no header. This makes a code list easy to paste elsewhere.
        if (currentColumn != null && IsCodeColumn(currentColumn))
        {
            foreach (object row in rows)
            {
                string value = CellText(grid, currentColumn, row).Trim();
                if (value.Length > 0)
                    text.AppendLine(value);
            }

            try
            {
                Clipboard.SetText(text.ToString());
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Otherwise a header row and then one tab-joined line per row are written. Clean keeps
        // every value within one field.
        text.AppendLine(string.Join(/*tab*/j.daltedor.yyx(), columns.Select(c => Clean(HeaderText(c)))));
        foreach (object row in rows)
            text.AppendLine(string.Join(/*tab*/j.daltedor.yyx(), columns.Select(c => Clean(CellText(grid, c, row)))));
        try
        {
            Clipboard.SetText(text.ToString());
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Exclusion words are checked first, so a header that contains both an excluded word and the
    /// code word does not count as a code column. Matching uses the lower-cased header.
    /// </summary>
    private static bool IsCodeColumn(DataGridColumn column)
    {
        string header = HeaderText(column).ToLowerInvariant();
        if (header.Contains(/*признак*/j.daltedor.qyk()) || header.Contains(/*показ*/j.daltedor.rud()) || header.Contains(/*вывод*/j.daltedor.qkh()) ||
            header.Contains(/*штампов*/j.daltedor.yyy()) || header.Contains(/*проверк*/j.daltedor.tln()))
            return false;
        return header.Contains(/*код*/j.daltedor.yyz()) || header.Contains(/*буфер*/j.daltedor.yza()) || header.EndsWith(/*кз*/j.daltedor.yzb()) || header == /*КиЗ*/j.daltedor.yzc() || header == /*Код*/j.daltedor.yzd();
    }

    private static string HeaderText(DataGridColumn column)
    {
        object header = column.Header;
        return header switch
        {
            string s => s,
            TextBlock t => t.Text,
            FrameworkElement e => string.Join(/*space*/j.daltedor.prn(), Texts(e)),
            null => /*empty*/j.daltedor.ple(),
            _ => header.ToString() ?? /*empty*/j.daltedor.ple()
        };
    }

    /// <summary>
    /// Tries three sources in turn. The first is the clipboard or column binding path read by
    /// reflection, but only when there is no converter, since a converter's output cannot be
    /// reproduced here. The second is the text shown in the generated cell content. The third is
    /// the SortMemberPath value.
    /// </summary>
    private static string CellText(DataGrid grid, DataGridColumn column, object item)
    {
        Binding? binding = column.ClipboardContentBinding as Binding
                           ?? (column as DataGridBoundColumn)?.Binding as Binding;
        string? path = binding?.Path?.Path;
        if (path != null && path.Length > 0 && binding!.Converter == null)
        {
            object? value = Resolve(item, path);
            if (value == null)
                return /*empty*/j.daltedor.ple();
            string? format = binding.StringFormat;
            // A StringFormat without a brace is a bare format specifier, so it is wrapped into a
            // composite placeholder before string.Format is called.
            return format is { Length: > 0 }
                ? string.Format(format.Contains('{') ? format : /*{0:*/j.daltedor.yze() + format + /*}}*/j.daltedor.yzf(), value)
                : value.ToString() ?? /*empty*/j.daltedor.ple();
        }

        FrameworkElement? content = column.GetCellContent(item);
        if (content != null)
        {
            string text = string.Join(/*space*/j.daltedor.prn(), Texts(content));
            if (text.Length > 0)
                return text;
        }

        string? memberPath = column.SortMemberPath;
        return memberPath is { Length: > 0 } ? Resolve(item, memberPath)?.ToString() ?? /*empty*/j.daltedor.ple() : /*empty*/j.daltedor.ple();
    }

    /// <summary>
    /// Walks a dotted path of public properties. For example, the path Order.Number reads Order and
    /// then Number from it. Returns null on a missing property or a null step, and indexers or
    /// other binding syntax are not supported.
    /// </summary>
    private static object? Resolve(object item, string path)
    {
        foreach (string part in path.Split('.'))
        {
            if (item == null)
                return null;
            System.Reflection.PropertyInfo? property = item.GetType().GetProperty(part.Trim());
            if (property == null)
                return null;
            item = property.GetValue(item)!;
        }
        return item;
    }

    /// <summary>
    /// Depth-first search of the visual tree. It stops at the first text a branch holds: a visible
    /// TextBlock, a TextBox of any visibility, or a string shown by a ContentPresenter that has no
    /// visual children. Whitespace-only text is passed over.
    /// </summary>
    private static IEnumerable<string> Texts(DependencyObject root)
    {
        if (root is TextBlock { Visibility: Visibility.Visible } block && !string.IsNullOrWhiteSpace(block.Text))
        {
            yield return block.Text.Trim();
            yield break;
        }
        if (root is TextBox box && !string.IsNullOrWhiteSpace(box.Text))
        {
            yield return box.Text.Trim();
            yield break;
        }
        if (root is ContentPresenter { Content: string s } && !string.IsNullOrWhiteSpace(s) && VisualTreeHelper.GetChildrenCount(root) == 0)
        {
            yield return s.Trim();
            yield break;
        }
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (string text in Texts(VisualTreeHelper.GetChild(root, i)))
                yield return text;
    }

    /// <summary>
    /// Tabs and carriage-return and line-feed characters become spaces, and the value is trimmed,
    /// so one value cannot split a tab-separated row or line.
    /// </summary>
    private static string Clean(string value) => value.Replace('\t', ' ').Replace(/*CR*/j.daltedor.scl(), /*space*/j.daltedor.prn()).Replace('\n', ' ').Trim();
}
