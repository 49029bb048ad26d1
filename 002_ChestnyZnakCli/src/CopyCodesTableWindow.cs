/*
 * A dialog that copies code rows to the clipboard as a tab-separated table for pasting into a
 * spreadsheet. The user picks a row set (selected, filtered or all), which columns to include and
 * whether to add a header line. Every change is saved through Settings and redraws a five-row
 * preview. The constructor orders the columns, restores the saved state and only then enables
 * change handling. The copy builds the whole table text, awaits ClipboardTextWriter, and on
 * success records the copied counts and sets DialogResult.
 */
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ChestnyZnakCli;

public partial class CopyCodesTableWindow : Window
{
    /// <summary>
    /// Column order here drives both the checkbox list and the column order of the preview and the
    /// copied table.
    /// </summary>
    private readonly List<ColumnChoice> _columns;
    /// <summary>
    /// Non-null only while a copy is awaiting, which is how CopyButton_Click refuses a second
    /// concurrent copy.
    /// </summary>
    private CancellationTokenSource? _copyCancellation;
    /// <summary>
    /// Set in OnClosed so code resuming after the clipboard await does not touch a closed window.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Starts true so control changes made while the constructor restores state do not save
    /// preferences or rebuild the preview early.
    /// </summary>
    private bool _initializing = true;

    /// <summary>
    /// Set only after a successful copy, alongside DialogResult = true; they keep their default
    /// value otherwise.
    /// </summary>
    public int CopiedRows { get; private set; }
    public int CopiedColumns { get; private set; }

    /// <summary>
    /// Without table headers the columns keep the order given by CreateColumns.
    /// </summary>
    public CopyCodesTableWindow(
        IReadOnlyList<CisResult> allRows,
        IReadOnlyList<CisResult> filteredRows,
        IReadOnlyList<CisResult> selectedRows)
        : this(allRows, filteredRows, selectedRows, null)
    {
    }

    public CopyCodesTableWindow(
        IReadOnlyList<CisResult> allRows,
        IReadOnlyList<CisResult> filteredRows,
        IReadOnlyList<CisResult> selectedRows,
        IReadOnlyList<string>? tableHeaders)
    {
        InitializeComponent();
        _columns = CreateColumns();
        if (tableHeaders is not null)
        {
            // Maps column keys to header texts that differ from this window's titles; "cis" uses
            // "Код" if that header exists, otherwise "КОД". Keys not listed fall back to the
            // column's Title.
            var aliases = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["cis"] = tableHeaders.Contains("Код") ? "Код" : "КОД",
                ["status_name"] = "Расш. статус",
                ["expiration_date"] = "Срок годности",
                ["tnved"] = "ТН ВЭД ЕАЭС",
                ["package_type"] = "Упаковка",
                ["article"] = "Артикул (каталог)",
                ["model"] = "Модель (каталог)",
                ["color"] = "Цвет (каталог)",
                ["size"] = "Размер (каталог)",
                ["composition"] = "Состав (каталог)"
            };
            // Each header maps to its first index, so a repeated header keeps its earliest
            // position.
            var ranks = tableHeaders.Select((header, index) => (header, index))
                .GroupBy(x => x.header).ToDictionary(g => g.Key, g => g.First().index);
            // Columns whose header is absent get int.MaxValue and, because OrderBy is stable, keep
            // their relative order at the end. For headers ["GTIN", "Код"], gtin ranks 0, cis
            // ranks 1, and the rest follow in their default order.
            _columns = _columns.OrderBy(c => ranks.GetValueOrDefault(
                aliases.GetValueOrDefault(c.Key, c.Title), int.MaxValue)).ToList();
        }
        var saved = Settings.LoadCopyTableState();
        if (saved is not null)
        {
            // Saved keys replace the default selection outright: a basic column missing from the
            // saved list ends up unchecked, and saved keys with no matching column are ignored.
            var selectedColumns = saved.Columns.ToHashSet(StringComparer.Ordinal);
            foreach (var column in _columns)
                column.Selected = selectedColumns.Contains(column.Key);
            IncludeHeadersCheckBox.IsChecked = saved.IncludeHeaders;
        }
        ColumnsList.ItemsSource = _columns;

        var choices = new List<RowChoice>();
        // The selected-rows choice is offered only when something is selected, so the combo lists
        // two or three entries.
        if (selectedRows.Count > 0)
            choices.Add(new RowChoice(
                "Выбранные строки",
                $"Выбранные строки ({selectedRows.Count:N0})",
                selectedRows));
        choices.Add(new RowChoice(
            "Отфильтрованные строки",
            $"Отфильтрованные строки ({filteredRows.Count:N0})",
            filteredRows));
        choices.Add(new RowChoice(
            "Все строки",
            $"Все строки ({allRows.Count:N0})",
            allRows));

        RowsCombo.ItemsSource = choices;
        // A saved row source that is no longer offered, such as selected rows when nothing is
        // selected, falls back to the filtered rows.
        RowsCombo.SelectedItem = choices.FirstOrDefault(
            choice => choice.Key == saved?.RowSource)
            ?? choices.First(
                choice => choice.Key == "Отфильтрованные строки");
        // Cleared only after every control has its restored value, so from here on changes save
        // and refresh.
        _initializing = false;
        RefreshPreview();
    }

    private static List<ColumnChoice> CreateColumns()
    {
        // Entries marked Basic are the ones the basic-columns button selects; they also start
        // selected when no state is saved.
        return new[]
        {
            new ColumnChoice { Key = "cis", Title = "Код", Basic = true, Selected = true,
                Value = row => row.Cis ?? "" },
            new ColumnChoice { Key = "identification_code", Title = "Индет. код", Value = row => row.IdentificationCode.TrimEnd('\u001d', '\u001e') },
            new ColumnChoice { Key = "gtin", Title = "GTIN", Basic = true, Selected = true,
                Value = row => row.Gtin ?? "" },
            new ColumnChoice { Key = "product_name", Title = "Товар", Basic = true, Selected = true,
                Value = row => row.ProductName ?? "" },
            new ColumnChoice { Key = "status", Title = "Статус", Basic = true, Selected = true,
                Value = row => ApiDictionaries.Format(CisStatuses.NamesRu, row.Status) },
            new ColumnChoice { Key = "status_name", Title = "Обр. код", Value = row =>
                ApiDictionaries.Format(ApiDictionaries.StatusExtensions, row.StatusEx) },
            new ColumnChoice { Key = "emission_date", Title = "Дата создания", Value =
                row => DateFormat.ToRuDateTime(row.EmissionDate) },
            new ColumnChoice { Key = "produced_date", Title = "Дата произв.", Value =
                row => DateFormat.ToRuDate(row.ProducedDate) },
            new ColumnChoice { Key = "expiration_date", Title = "Срок годн.", Value =
                row => DateFormat.ToRuDate(row.ExpirationDate) },
            new ColumnChoice { Key = "tnved", Title = "ТН ВЭД", Value =
                row => row.TnVedEaes ?? "" },
            new ColumnChoice { Key = "owner_name", Title = "Собственник", Value =
                row => row.OwnerName ?? "" },
            new ColumnChoice { Key = "owner_inn", Title = "Собственник ИНН", Value =
                row => row.OwnerInn ?? "" },
            new ColumnChoice { Key = "producer_name", Title = "Производитель", Value =
                row => row.ProducerName ?? "" },
            new ColumnChoice { Key = "producer_inn", Title = "Производитель ИНН", Value =
                row => row.ProducerInn ?? "" },
            new ColumnChoice { Key = "brand", Title = "Бренд", Value =
                row => row.Brand ?? "" },
            new ColumnChoice { Key = "group", Title = "Группа", Value =
                row => row.RegistryGroupDisplay },
            new ColumnChoice { Key = "package_type", Title = "Тип упаковки", Value =
                row => ApiDictionaries.Format(ApiDictionaries.PackageTypes, row.PackageType) },
            new ColumnChoice { Key = "article", Title = "Артикул", Value =
                row => row.CatalogArticle ?? "" },
            new ColumnChoice { Key = "model", Title = "Модель", Value =
                row => row.CatalogModel ?? "" },
            new ColumnChoice { Key = "color", Title = "Цвет", Value =
                row => row.CatalogColor ?? "" },
            new ColumnChoice { Key = "size", Title = "Размер", Value =
                row => row.CatalogSize ?? "" },
            new ColumnChoice { Key = "composition", Title = "Состав", Value =
                row => row.CatalogComposition ?? "" }
        }.ToList();
    }

    private void Options_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores changes raised while state is being applied in code; SelectColumns saves and
        // refreshes once itself.
        if (_initializing)
            return;
        SavePreferences();
        RefreshPreview();
    }

    private void BasicColumns_Click(object sender, RoutedEventArgs e)
        => SelectColumns(column => column.Basic);

    private void AllColumns_Click(object sender, RoutedEventArgs e)
        => SelectColumns(_ => true);

    private void NoColumns_Click(object sender, RoutedEventArgs e)
        => SelectColumns(_ => false);

    private void SelectColumns(Func<ColumnChoice, bool> selected)
    {
        // Raised so that Options_Changed, if it fires while each flag flips, returns early instead
        // of saving and redrawing for every column.
        _initializing = true;
        foreach (var column in _columns)
            column.Selected = selected(column);
        _initializing = false;
        SavePreferences();
        RefreshPreview();
    }

    private void SavePreferences()
    {
        // Falls back to the filtered-rows key when no row choice is selected.
        Settings.SaveCopyTableState(new Settings.CopyTableState(
            (RowsCombo.SelectedItem as RowChoice)?.Key
                ?? "Отфильтрованные строки",
            IncludeHeadersCheckBox.IsChecked == true,
            _columns.Where(column => column.Selected)
                .Select(column => column.Key)
                .ToArray()));
    }

    /// <summary>
    /// Empty when no row choice is selected, which keeps the copy button disabled.
    /// </summary>
    private IReadOnlyList<CisResult> SelectedRows =>
        (RowsCombo.SelectedItem as RowChoice)?.Rows
        ?? Array.Empty<CisResult>();

    private List<ColumnChoice> SelectedColumns =>
        _columns.Where(column => column.Selected).ToList();

    private void RefreshPreview()
    {
        var rows = SelectedRows;
        var columns = SelectedColumns;
        SummaryText.Text = $"Строк: {rows.Count:N0}, столбцов: {columns.Count:N0}";
        CopyButton.IsEnabled = rows.Count > 0 && columns.Count > 0;
        PreviewTitle.Text =
            $"Предпросмотр: первые {Math.Min(5, rows.Count):N0} строк";

        // ItemsSource is detached before the columns are cleared so the grid does not render old
        // rows against a half-built column set.
        PreviewGrid.ItemsSource = null;
        PreviewGrid.Columns.Clear();
        PreviewGrid.HeadersVisibility = IncludeHeadersCheckBox.IsChecked == true
            ? DataGridHeadersVisibility.Column
            : DataGridHeadersVisibility.None;
        for (var i = 0; i < columns.Count; i++)
        {
            // The binding path "[i]" indexes the string array built by BuildPreview, whose cells
            // follow the same order as columns.
            PreviewGrid.Columns.Add(new DataGridTextColumn
            {
                Header = columns[i].Title,
                Binding = new Binding($"[{i}]") { Mode = BindingMode.OneWay },
                ElementStyle = (Style)PreviewGrid.FindResource("PreviewCellStyle")
            });
        }
        // With no columns the grid is left without items, showing an empty preview.
        if (columns.Count > 0)
            PreviewGrid.ItemsSource = BuildPreview(rows, columns);
    }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        // Cancels a pending clipboard write so the awaiting copy ends through the cancellation
        // catch.
        _copyCancellation?.Cancel();
        base.OnClosed(e);
    }

    private async void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        // A copy is already in progress.
        if (_copyCancellation is not null)
            return;
        var rows = SelectedRows;
        var columns = SelectedColumns;
        if (rows.Count == 0 || columns.Count == 0)
            return;
        using var cancellation = new CancellationTokenSource();
        try
        {
            // Controls are disabled for the whole await so the options cannot change under the
            // running copy.
            _copyCancellation = cancellation;
            CopyOptions.IsEnabled = false;
            ColumnOptions.IsEnabled = false;
            CopyButton.IsEnabled = false;
            CopyButton.Content = "Копирую...";
            var table = BuildTable(
                rows, columns, IncludeHeadersCheckBox.IsChecked == true);
            await ClipboardTextWriter.WriteAsync(
                new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle(),
                table, cancellation.Token);
            // The window closed during the await; the finally block still clears _copyCancellation
            // but skips the UI.
            if (_closed)
                return;
            CopiedRows = rows.Count;
            CopiedColumns = columns.Count;
            DialogResult = true;
        }
        catch (OperationCanceledException) when (
            cancellation.IsCancellationRequested) { }
        catch (Exception exception)
        {
            if (!_closed)
                MessageBox.Show(this, "Не удалось скопировать таблицу. " +
                    exception.Message, "Копирование", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
        }
        finally
        {
            // Cleared in every outcome so a later click can start a new copy.
            _copyCancellation = null;
            if (!_closed)
            {
                CopyOptions.IsEnabled = true;
                ColumnOptions.IsEnabled = true;
                CopyButton.Content = "Скопировать в Excel";
                // Recomputes the copy button's enabled state from the current rows and columns.
                RefreshPreview();
            }
        }
    }

    /// <summary>
    /// Tab-separated lines with an optional header line first. Clean keeps tabs and line breaks out
    /// of cells so the table structure holds; for titles Код and GTIN the header line is
    /// "Код\tGTIN".
    /// </summary>
    private static string BuildTable(
        IEnumerable<CisResult> rows,
        IReadOnlyList<ColumnChoice> columns,
        bool includeHeaders)
    {
        var table = new StringBuilder();
        if (includeHeaders)
        {
            table.AppendLine(string.Join('\t',
                columns.Select(column => Clean(column.Title))));
        }
        foreach (var row in rows)
        {
            table.AppendLine(string.Join('\t',
                columns.Select(column => Clean(column.Value(row)))));
        }
        return table.ToString();
    }

    private static List<string[]> BuildPreview(
        IEnumerable<CisResult> rows,
        IReadOnlyList<ColumnChoice> columns)
    {
        // Only the first five rows are formatted, matching the count shown in PreviewTitle.
        return rows.Take(5).Select(row => columns.Select(column =>
            Clean(column.Value(row)).Replace("`r", " ").Replace("`n", " ")).ToArray()).ToList();
    }

    /// <summary>
    /// Null becomes empty, tabs and line breaks become spaces, and the result is trimmed; "a\r\nb"
    /// becomes "a  b".
    /// </summary>
    private static string Clean(string? value) =>
        (value ?? "").Replace('\t', ' ').Replace("\r", " ").Replace("\n", " ").Trim();

    /// <summary>
    /// Key is what gets saved and matched on restore; Title carries the row count for display.
    /// </summary>
    private sealed record RowChoice(
        string Key,
        string Title,
        IReadOnlyList<CisResult> Rows);

    /// <summary>
    /// Raises PropertyChanged so a list bound to these items reflects selections changed in code by
    /// SelectColumns.
    /// </summary>
    private sealed class ColumnChoice : INotifyPropertyChanged
    {
        private bool _selected;

        public required string Key { get; init; }
        public required string Title { get; init; }
        public required Func<CisResult, string> Value { get; init; }
        public bool Basic { get; init; }

        public bool Selected
        {
            get => _selected;
            set
            {
                // Skips the event when the value is unchanged, so setting the same value notifies
                // nothing.
                if (_selected == value)
                    return;
                _selected = value;
                PropertyChanged?.Invoke(this,
                    new PropertyChangedEventArgs(nameof(Selected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
