/*
 * Manages the EAEU document type, whose code is EaeuExport.VvodVChestnyZnakDocumentCode. It adds a
 * second grid that groups code rows into goods positions and sits over the codes table. It mirrors
 * the EAEU columns of the codes grid onto that goods grid, spreads prices over codes through a
 * dialog, and removes erroneous positions in errors-only mode. All handlers share the _codeRows
 * collection and the _busy and _submitted flags, which block edits while work runs or after
 * submission. InitializeEaeuGoods must run before UpdateEaeuFields, because the copy columns it
 * registers are what UpdateEaeuGoodsColumns synchronises.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfMessageBox = System.Windows.MessageBox;

namespace ChestnyZnakCli;

public partial class DocumentWizardWindow : Window
{
    /// <summary>
    /// Built in code rather than XAML and placed into the layout by InitializeEaeuGoods. Users
    /// cannot add or delete rows through the grid itself.
    /// </summary>
    private readonly DataGrid _eaeuGoodsGrid = new() { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false };
    /// <summary>
    /// Maps each goods-grid copy column to its source column in CodesGrid, so the copy's visibility
    /// and header can follow the source.
    /// </summary>
    private readonly Dictionary<DataGridColumn, DataGridColumn> _eaeuGoodsFields = new();
    private readonly TrueApiClient _client;
    private readonly string _thumbprint;
    private readonly string _productGroup;
    private readonly string _participantInn;
    private readonly IReadOnlyList<string> _availableCodes;
    private readonly NationalCatalogClient _catalogClient;
    /// <summary>
    /// Keys are compared ordinally, so GTIN strings must match exactly.
    /// </summary>
    private Dictionary<string, List<NationalCatalogPermitDocument>>? _permitDocuments = new(StringComparer.Ordinal);
    private readonly BatchObservableCollection<WizardCodeRow> _codeRows = new();
    private bool _submitted;       // document successfully created in Честный ЗНАК
    private bool _embedded;        // shown inside the main window
    private bool _busy;
    private bool _sendInProgress;
    private readonly SubmittedDocumentCheck _documentCheck = new();
    private bool _resumeDocumentCheck;
    private IReadOnlyList<SetCatalogPart>? _setParts;
    private DataGrid? _setTable;
    private readonly Dictionary<string, NationalCatalogPermitDocument> _chosenPermits = new();
    private bool _permitFieldsHooked;

    private Dictionary<FrameworkElement, (int Row, int Column, int ColumnSpan, Thickness Margin)>? _defaultPlacement;

    // Память проверки наборов: ключ — набор полей формы, при котором
    // результат позиций был корректен
    private string? _checkedSetsKey;

    // Состав примечательных позиций: родитель → его упаковки дочерним уровнем
    // и обратная связь. Коды упаковок малы, их идентичность стабильна в сессии.
    private Dictionary<string, List<string>> _aggregateChildren = new();
    private Dictionary<string, string> _childParent = new();

    // Подготовка к отправке: для каких кодов и ключей формы она актуальна
    private string? _preparedKey;

    // Результат проверки кодов в реестре ЕАЭС по отпуску: кэш и ключ
    // совпадения кэша с набором (чтобы не проверять ради проверки)
    private Dictionary<string, CisInfoDetail>? _eaeuVerified = new(StringComparer.Ordinal);
    private string? _eaeuKey;

    private string? _setStructureKey;

    // Срок годности EAEU по умолчанию из справочника национального каталога
    // (код НК пива → (срок, ед. измерения)); из реестра ЕАЭС срок годности не приходит
    private Dictionary<string, (int Value, string Unit)>? _catalogShelfLife;

    // Нормативные документы разрешений из карточки товара НК по GTIN
    private readonly Dictionary<string, List<NationalCatalogPermitDocument>> _cardSgr = new();

    // Сообщения реестра разрешений по GTIN. Пустое сообщение означает чистое
    // зафиксированное отсутствие записи; сбой HTTP не кэшируется вовсе.
    private readonly Dictionary<string, string> _permitRegistryMessages = new();

    // Проблемы гармонизированной карточки НК кодов выбытия производства
    private Dictionary<string, string>? _cardProblems = new(StringComparer.Ordinal);

    // Число кодов продукции (*) иностранного производства — подсказка про
    // инструкцию таможенного союза
    private int _foreignGroupCodes;

    // Когда каждый нормативный документ загружен из источника (для срока годности в памяти)
    private readonly Dictionary<string, DateTime> _permitLoadedAt = new();
    private long _catalogCheckedAt;
    private bool _rowsRefreshScheduled;

    /// <summary>
    /// Returns early while the named column is still null, and for any other operation. The grid
    /// columns only matter for the EAEU document.
    /// </summary>
    private void UpdateEaeuFields()
    {
        if (ColEaeuProduction == null) return;
        if (Selected.Code != EaeuExport.VvodVChestnyZnakDocumentCode)
            return;
        // Each flag is true if at least one row already holds a value. EaeuExport.VisibleFields
        // combines these flags with the product group to decide what is shown.
        bool foreignOrigin = _codeRows.Any(r => r.EaeuProduction.Length > 0);
        bool variableOrigin = _codeRows.Any(r => r.EaeuExpiration.Length > 0);
        bool variableWeight = _codeRows.Any(r => r.EaeuVariable.HasValue || r.EaeuWeight.Length > 0);
        var fields = EaeuExport.VisibleFields(_productGroup, false, foreignOrigin, variableOrigin, variableWeight);
        ColEaeuProduction.Visibility = fields.Production ? Visibility.Visible : Visibility.Collapsed;
        ColEaeuExpiration.Visibility = fields.Expiration ? Visibility.Visible : Visibility.Collapsed;
        // The variable-weight checkbox column and the weight column always share one visibility.
        ColEaeuVariable.Visibility = ColEaeuWeight.Visibility = fields.VariableWeight ? Visibility.Visible : Visibility.Collapsed;
        ColEaeuProduction.Header = EaeuExport.RequiresProduction(_productGroup) ? "Срок от начала" : "Срок с...";
        ColEaeuExpiration.Header = EaeuExport.RequiresExpiration(_productGroup) ? "Срок до окончания" : "Срок по... (конец)";
        // Pushes the new visibility and headers onto the goods-grid copies.
        UpdateEaeuGoodsColumns();
    }

    private void EaeuPrices_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing while busy, after submission, for another document type, or when there are
        // no codes.
        if (_busy || _submitted || Selected.Code != EaeuExport.VvodVChestnyZnakDocumentCode || _codeRows.Count == 0)
            return;
        // Pending cell edits are committed first, so the draft sees the current cost, tax and VAT
        // values.
        CommitCodeEdits();
        // A snapshot is taken because the draft's Indices are positions in this list, not in the
        // live collection.
        var codes = _codeRows.ToList();
        var rows = EaeuPricing.CreateDraft(codes.Select(row => new EaeuPricing.Input(
            row.Gtin, row.CodeDisplay, row.ApiPackageType, row.EaeuCost, row.EaeuTax, row.EaeuVatMode, row.ProductName)).ToList());
        var dlg = new EaeuPricingWindow(rows) { Owner = DialogOwner };
        if (dlg.ShowDialog() != true || dlg.Result == null) return;
        // Result[i] belongs to draft row i, and every code listed in its Indices receives that
        // cost and tax. For example, if draft row 0 has Indices {0, 3}, codes 0 and 3 both get
        // Result[0].Cost. The VAT mode comes from the draft row, not from the dialog result.
        for (int i = 0; i < rows.Count; i++)
        {
            foreach (int index in rows[i].Indices)
            {
                codes[index].EaeuCost = dlg.Result[i].Cost;
                codes[index].EaeuTax = dlg.Result[i].Tax;
                codes[index].EaeuVatMode = rows[i].Mode;
            }
        }
        // Redraws rows whose properties were set in place.
        CodesGrid.Items.Refresh();
        UpdateCodesEmptyState();
        StatusText.Text = "Цены распределены по выбранным упаковкам.";
        UpdateSendState();
    }

    /// <summary>
    /// The goods view is the first entry of EaeuViewCombo and applies only to the EAEU document.
    /// </summary>
    private bool EaeuGoodsVisible =>
        OperationCombo.SelectedItem is DocumentWizardWindow.OperationItem { Code: EaeuExport.VvodVChestnyZnakDocumentCode }
        && EaeuViewCombo.SelectedIndex == 0;

    /// <summary>Позиции документа ЕАЭС, сгруппированные в товары, поверх таблицы кодов.</summary>
    private void InitializeEaeuGoods()
    {
        // Assumes CodesGrid sits directly in a Grid; otherwise the cast throws.
        var parent = (Grid)CodesGrid.Parent;
        Grid.SetRow(_eaeuGoodsGrid, Grid.GetRow(CodesGrid));
        // The grid is inserted just before CodesEmptyState in the same row, so the empty-state
        // element is drawn above it.
        parent.Children.Insert(parent.Children.IndexOf(CodesEmptyState), _eaeuGoodsGrid);
        AddGoodsColumn("Г", nameof(EaeuGoodsRow.Positions), 140);
        var name = AddGoodsColumn("Наименование", nameof(EaeuGoodsRow.ProductName), 270);
        name.ElementStyle = new Style(typeof(TextBlock))
        {
            Setters =
            {
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
                new Setter(ToolTipProperty, new Binding(nameof(EaeuGoodsRow.ProductName)))
            }
        };
        AddGoodsColumn("Реестр ЕАЭС", nameof(EaeuGoodsRow.EaeuStatus), 120);
        // These three editable copies take their header and width from the codes-grid columns.
        // They are registered so UpdateEaeuGoodsColumns can keep them in step.
        foreach (var (source, path) in new[]
        {
            (ColEaeuProduction, nameof(EaeuGoodsRow.EaeuProduction)),
            (ColEaeuExpiration, nameof(EaeuGoodsRow.EaeuExpiration)),
            (ColEaeuWeight, nameof(EaeuGoodsRow.EaeuWeight))
        })
        {
            var copy = AddGoodsColumn(source.Header.ToString()!, path, source.Width.Value, false);
            _eaeuGoodsFields.Add(copy, source);
        }
        // Three-state display lets an unset value appear as indeterminate instead of false.
        var variable = new DataGridCheckBoxColumn
        {
            Header = ColEaeuVariable.Header,
            Binding = new Binding(nameof(EaeuGoodsRow.EaeuVariable)),
            IsThreeState = true,
            Width = 160
        };
        _eaeuGoodsGrid.Columns.Add(variable);
        _eaeuGoodsFields.Add(variable, ColEaeuVariable);
        AddGoodsColumn("Выбытие", nameof(EaeuGoodsRow.DisposalMethod), 130);
        AddGoodsColumn("Обоснование выбытия", nameof(EaeuGoodsRow.DisposalReasoning), 100);
        AddGoodsColumn("Утилизация", nameof(EaeuGoodsRow.UtilisationBasis), 100);
        AddGoodsColumn("Карточка выбытия", nameof(EaeuGoodsRow.DisposalCard), 125);
        AddGoodsColumn("Кэшбэр", nameof(EaeuGoodsRow.DisposalCashback), 125);
        AddGoodsColumn("GTIN", nameof(EaeuGoodsRow.GtinsText), 210);
        // Selection drives whether Remove is enabled and which error actions are available.
        _eaeuGoodsGrid.SelectionChanged += delegate
        {
            RemoveSelectedCodesButton.IsEnabled = !_busy && !_submitted && SelectedCodeRows().Any();
            UpdateEaeuErrorActions();
        };
        // Only read-only cells open the position's codes, so a double-click on an editable cell
        // still starts editing.
        _eaeuGoodsGrid.MouseDoubleClick += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject origin && FindParentCell(origin) is { } cell && (cell.Column?.IsReadOnly ?? false))
                EaeuShowCodes_Click(this, new RoutedEventArgs());
        };
        _eaeuGoodsGrid.CellEditEnding += (_, e) =>
        {
            // The commit is deferred because CellEditEnding fires before the edited value reaches
            // the bound row.
            if (e.EditAction == DataGridEditAction.Commit)
                Dispatcher.BeginInvoke(() => { CommitCodeEdits(); UpdateCodesEmptyState(); });
        };
        _eaeuGoodsGrid.PreviewKeyDown += (_, e) =>
        {
            // Delete removes the selected positions unless a goods cell is being edited, so Delete
            // inside a text box still deletes text.
            if (e.Key == Key.Delete && !(_eaeuGoodsGrid.CurrentItem is EaeuGoodsRow && FindParentCell(System.Windows.Input.Keyboard.FocusedElement as DependencyObject)?.IsEditing == true))
            {
                RemoveSelectedCodesButton_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
        };
        // File drag and drop reuses the codes-grid handlers.
        _eaeuGoodsGrid.AllowDrop = true;
        _eaeuGoodsGrid.DragOver += CodesFile_DragOver;
        _eaeuGoodsGrid.Drop += CodesFile_Drop;
        // Switching views commits edits first, so the rebuilt goods rows see the latest values.
        EaeuViewCombo.SelectionChanged += (_, _) => { CommitCodeEdits(); RefreshEaeuGoods(); };
    }

    /// <summary>
    /// Walks up from any element to the enclosing DataGridCell. Visuals use the visual tree and
    /// other elements, such as text content, use the logical tree. Returns null for null input or
    /// when no cell is found.
    /// </summary>
    private static DataGridCell? FindParentCell(DependencyObject? node)
    {
        while (node != null)
        {
            if (node is DataGridCell cell) return cell;
            node = node is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return null;
    }

    private DataGridTextColumn AddGoodsColumn(string title, string path, double width, bool readOnly = true)
    {
        var column = new DataGridTextColumn { Header = title, Binding = new Binding(path), Width = width, IsReadOnly = readOnly };
        _eaeuGoodsGrid.Columns.Add(column);
        return column;
    }

    private IEnumerable<WizardCodeRow> SelectedCodeRows()
    {
        // In the goods view, each selected position expands to its member code rows.
        var rows = EaeuGoodsVisible
            ? _eaeuGoodsGrid.SelectedItems.OfType<EaeuGoodsRow>().SelectMany(row => row.Members)
            : CodesGrid.SelectedItems.OfType<WizardCodeRow>();
        // In errors-only mode, only erroneous rows count as selected.
        return rows.Where(row => !ErrorsOnlyCheckBox.IsChecked.GetValueOrDefault() || IsRowError(row));
    }

    private bool EaeuErrorsOnly =>
        OperationCombo.SelectedItem is DocumentWizardWindow.OperationItem { Code: EaeuExport.VvodVChestnyZnakDocumentCode }
        && ErrorsOnlyCheckBox.IsChecked.GetValueOrDefault();

    private void UpdateEaeuErrorActions()
    {
        bool errorsOnly = EaeuErrorsOnly;
        // Errors are counted only in errors-only mode, and the count stays 0 otherwise.
        int errors = errorsOnly ? _codeRows.Count(IsRowError) : 0;
        EaeuShowCodesButton.Content = errorsOnly
            ? "К проблемным позициям"
            : "К кодам позиции";
        // In errors-only mode the button needs at least one error; otherwise it needs a selected
        // goods row.
        EaeuShowCodesButton.IsEnabled = !_busy
            && (errorsOnly ? errors > 0 : _eaeuGoodsGrid.SelectedItem is EaeuGoodsRow);
        RemoveErrorCodesButton.Visibility = errorsOnly ? Visibility.Visible : Visibility.Collapsed;
        RemoveErrorCodesButton.Content = $"Убрать проблемные ({errors})";
        RemoveErrorCodesButton.IsEnabled = errorsOnly && !_busy && !_submitted && errors > 0;
        // Clear is swapped for the remove-errors button while only errors are shown.
        ClearCodesButton.Visibility = errorsOnly ? Visibility.Collapsed : Visibility.Visible;
        if (OperationCombo.SelectedItem is DocumentWizardWindow.OperationItem { Code: EaeuExport.VvodVChestnyZnakDocumentCode })
        {
            RemoveSelectedCodesButton.Content = errorsOnly ? "Убрать проблемную позицию" : "Убрать позицию";
            RemoveSelectedCodesButton.IsEnabled = !_busy && !_submitted && SelectedCodeRows().Any();
        }
        else if (Equals(RemoveSelectedCodesButton.Content, "Убрать проблемную позицию"))
            RemoveSelectedCodesButton.Content = "Убрать позицию";
    }

    private void RemoveErrorCodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EaeuErrorsOnly || _busy || _submitted) return;
        CommitCodeEdits();
        var errorRows = _codeRows.Where(IsRowError).ToList();
        if (errorRows.Count == 0) return;
        // Defaults to No. For example, with 10 rows and 3 errors, the prompt offers to remove 3
        // and says 7 remain.
        if (System.Windows.MessageBox.Show(DialogOwner,
                $"Убрать {errorRows.Count} позиций, в которых обнаружена ошибка?\nНормальные {_codeRows.Count - errorRows.Count} позиций останутся.",
                "Проблемные позиции", MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.No) is not MessageBoxResult.Yes)
            return;
        RemoveEaeuErrorCodes(errorRows);
    }

    private void RemoveEaeuErrorCodes(IEnumerable<WizardCodeRow> confirmedRows)
    {
        // Guards are repeated because state may have changed between the caller's check and this
        // call.
        if (!EaeuErrorsOnly || _busy || _submitted) return;
        var current = _codeRows.ToHashSet();
        // Keeps only rows still in the collection and still in error, each counted once, so stale
        // or duplicate input removes nothing extra.
        var errorRows = confirmedRows.Where(current.Contains).Where(IsRowError).Distinct().ToList();
        if (errorRows.Count == 0) return;
        // Removed as one batch.
        _codeRows.RemoveRange(errorRows);
        StatusText.Text = $"Убрано {errorRows.Count} позиций с ошибками; осталось {_codeRows.Count}.";
    }

    /// <summary>
    /// Copies visibility and header from each source column onto its goods copy; width is not
    /// copied here.
    /// </summary>
    private void UpdateEaeuGoodsColumns()
    {
        foreach (var pair in _eaeuGoodsFields)
        {
            pair.Key.Visibility = pair.Value.Visibility;
            pair.Key.Header = pair.Value.Header;
        }
    }
}
