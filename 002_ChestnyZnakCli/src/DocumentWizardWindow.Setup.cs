/*
 * The code runs a document wizard window, with two views of the same code rows. The constructor
 * binds the codes grid to _codeRows, hooks change handlers that drop cached keys and schedule
 * refreshes, and filters the operations offered. RefreshEaeuGoods turns _codeRows into grouped
 * goods lines for the EAEU view and keeps the selection when it rebuilds them. EaeuShowCodes_Click
 * either switches to the error view or opens a modal list of the codes in one goods line. Once a
 * document has been created, any change to the codes starts a new document.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ChestnyZnakCli;

public partial class DocumentWizardWindow : Window
{
    private void RefreshEaeuGoods()
    {
        // EAEU mode holds only when the selected item is an OperationItem whose code is the EAEU
        // operation code.
        var isEaeu = OperationCombo.SelectedItem is OperationItem operation && operation.Code == DocumentOperationCodes.Eaeu;
        EaeuViewCombo.Visibility = isEaeu ? Visibility.Visible : Visibility.Collapsed;
        // The goods grid and CodesGrid toggle in opposite directions, so only one of them is
        // visible at a time.
        EaeuShowCodesButton.Visibility = EaeuGoodsVisible ? Visibility.Visible : Visibility.Collapsed;
        _eaeuGoodsGrid.Visibility = EaeuGoodsVisible ? Visibility.Visible : Visibility.Collapsed;
        CodesGrid.Visibility = EaeuGoodsVisible ? Visibility.Collapsed : Visibility.Visible;
        // The header is found by walking up the parents, so it stays unchanged if CodesGrid is not
        // inside a Grid within a GroupBox.
        if (CodesGrid.Parent is Grid grid && grid.Parent is GroupBox box)
            box.Header = isEaeu ? Labels.CodesIn : Labels.Codes;
        UpdateEaeuErrorActions();
        // Outside EAEU mode the grid is hidden but its old ItemsSource is left as it was.
        if (!isEaeu) return;
        UpdateEaeuFields();
        // The selected code rows are taken before ItemsSource is replaced, because the rebuilt
        // goods rows are new objects.
        var selected = _eaeuGoodsGrid.SelectedItems.OfType<EaeuGoodsRow>().SelectMany(r => r.Members).ToHashSet();
        // Codes group by GTIN, or by the code itself when the GTIN is empty. Bundles, groups and
        // aggregates also key on their own code, so each stays a separate line. For example, two
        // codes with the same GTIN, name, package type, cost, tax, VAT mode, dates and weight form
        // one row with two Members.
        var rows = _codeRows.Where(r => !ErrorsOnlyCheckBox.IsChecked.GetValueOrDefault() || IsRowError(r))
            .GroupBy(r => (
                string.IsNullOrEmpty(r.Gtin) ? r.Code : r.Gtin,
                r.ProductName,
                r.ApiPackageType,
                r.ApiPackageType is WizardCodeRow.PackageBundle or WizardCodeRow.PackageGroup or DocumentPackageType.Aggregate ? r.Code : Labels.NoValue,
                r.EaeuCost,
                r.EaeuTax,
                r.EaeuVatMode,
                (r.EaeuProduction, r.EaeuExpiration, r.EaeuVariable, r.EaeuWeight)))
            .Select(g => new EaeuGoodsRow([.. g])).ToList();
        _eaeuGoodsGrid.ItemsSource = rows;
        // A rebuilt row is reselected if any of its codes was in a selected row before.
        foreach (var row in rows.Where(g => g.Members.Any(selected.Contains)))
            _eaeuGoodsGrid.SelectedItems.Add(row);
        UpdateEaeuGoodsColumns();
    }

    private void EaeuShowCodes_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // In error-only mode the button commits edits and switches to the codes grid instead of
        // opening a dialog.
        if (EaeuErrorsOnly)
        {
            CommitCodeEdits();
            EaeuViewCombo.SelectedIndex = 1;
            CodesGrid.Focus();
            return;
        }
        // Without a selected goods row nothing opens.
        if (_busy || _eaeuGoodsGrid.SelectedItem is not EaeuGoodsRow row) return;
        var members = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false, ItemsSource = row.Members, EnableRowVirtualization = true,
            Columns = { new DataGridTextColumn { Header = Labels.Code, Binding = new Binding(nameof(WizardCodeRow.Code)), Width = 330 }, new DataGridTextColumn { Header = Labels.CheckResult, Binding = new Binding(nameof(WizardCodeRow.CheckResult)), Width = 170 }, new DataGridTextColumn { Header = Labels.CheckDescription, Binding = new Binding(nameof(WizardCodeRow.CheckDescription)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) } }
        };
        var panel = new DockPanel { Margin = new Thickness(16) };
        // The count uses the N0 format, so thousands get group separators.
        var header = new TextBlock { Text = $"{row.Name}\nGTIN: {row.Gtin}\nКод: {row.Count:N0}", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        var close = new Button { Content = Labels.Close, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(close, Dock.Bottom);
        panel.Children.Add(close);
        // The grid is added last so the DockPanel gives it the space left between the header and
        // the Close button.
        panel.Children.Add(members);
        var window = new Window { Title = Labels.CodesIn, Width = 1000, Height = 550, MinWidth = 700, MinHeight = 350, Content = panel, Owner = DialogOwner, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        window.ShowDialog();
    }

    public string? CreatedDocumentId { get; private set; }

    /// <summary>
    /// While this window is hidden, dialogs are owned by its Owner, then by the main window, and
    /// only then by the window itself.
    /// </summary>
    private Window DialogOwner => IsVisible ? this : Owner ?? Application.Current.MainWindow ?? this;

    public DocumentWizardWindow(
        TrueApiClient client, string thumbprint, string productGroup, string participantInn,
        IEnumerable<string>? availableCodes = null, NationalCatalogClient? catalogClient = null,
        string? initialOperation = null, bool introductionOnly = false, bool fixedOperation = false,
        bool prefillCodes = true, bool setWorkspace = true)
    {
        InitializeComponent();
        _client = client;
        _thumbprint = thumbprint;
        _productGroup = productGroup;
        _participantInn = participantInn;
        // A null list becomes empty, and blank values and exact duplicates are dropped.
        _availableCodes = (availableCodes ?? Array.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal).ToList();
        _catalogClient = catalogClient;
        StatusText.Unloaded += (_, _) =>
        {
            _documentCheck.Detach();
        };
        // On load, a document check is resumed only if one is flagged and a document already
        // exists.
        StatusText.Loaded += async (_, _) =>
        {
            if (_resumeDocumentCheck && CreatedDocumentId is not null)
                await CheckDocumentAndCodesAsync(true);
        };
        CodesGrid.ItemsSource = _codeRows;
        InitializeEaeuGoods();
        _codeRows.CollectionChanged += (_, _) => ScheduleRowsRefresh();
        CodesGrid.Sorting += (_, _) => { _rowsRefreshScheduled = false; ScheduleRowsRefresh(); };
        // Any change to the codes invalidates both cached keys.
        _codeRows.CollectionChanged += (_, _) => { _checkedSetsKey = _preparedKey = null; UpdateCodesEmptyState(); };
        _codeRows.CollectionChanged += (_, _) =>
        {
            // Changing the codes after a document was created starts a new document.
            if (CreatedDocumentId != null)
                StartNewDocument();
            SetCodesChanged?.Invoke();
        };
        CodeRowColors.Attach(CodesGrid, nameof(WizardCodeRow.Status), nameof(WizardCodeRow.CheckResult));
        ParticipantInnTextBox.Text = participantInn;
        // AtkTransfer is offered only when the window is fixed to that very operation.
        var operations = Operations.Where(operation => IsAvailableForProductGroup(operation.Code, productGroup)
            && (!introductionOnly || IsIntroductionOperation(operation.Code))
            && (operation.Code != DocumentOperationCodes.AtkTransfer || fixedOperation && initialOperation == DocumentOperationCodes.AtkTransfer)).ToList();
        // A fixed operation that the filters removed, or a missing one, makes the constructor
        // throw.
        if (fixedOperation && (initialOperation is null || operations.All(operation => operation.Code != initialOperation)))
            throw new InvalidOperationException(Labels.UnsupportedOperation);
        OperationCombo.ItemsSource = operations;
        OperationCombo.SelectedItem = operations.FirstOrDefault(x => x.Code == initialOperation);
        if (OperationCombo.SelectedItem is null)
            OperationCombo.SelectedIndex = operations.Count > 0 ? 0 : -1;
        if (fixedOperation) OperationSelector.Visibility = Visibility.Collapsed;
        OperationDatePicker.SelectedDate = DateTime.Today;
        DocumentDatePicker.SelectedDate = DateTime.Today;
        // Label apply and label write operations start with both dates blank.
        if (OperationCombo.SelectedItem is OperationItem selected && selected.Code is DocumentOperationCodes.LabelApply or DocumentOperationCodes.LabelWrite)
        {
            OperationDatePicker.SelectedDate = null;
            DocumentDatePicker.SelectedDate = null;
        }
        if (prefillCodes) AddCodes(_availableCodes);
        UpdateCodesEmptyState();
        if (setWorkspace && fixedOperation && initialOperation == DocumentOperationCodes.SetFormation)
            Content = new SetFormationPage(client, thumbprint, productGroup, participantInn, _availableCodes, catalogClient);
        // AtkTransfer replaces the content even when setWorkspace is false.
        if (fixedOperation && initialOperation == DocumentOperationCodes.AtkTransfer)
            Content = new AtkWorkspace(client, thumbprint, productGroup, participantInn, catalogClient);
        if (setWorkspace && fixedOperation && initialOperation == DocumentOperationCodes.Packaging)
            Content = new PackagingWorkspace(client, catalogClient, thumbprint, participantInn, productGroup);
    }
}
