using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ChestnyZnakCli;

public partial class DocumentWizardWindow : Window
{
    /// <summary>A row is an error row when its last check (or the document's receipt) flagged it.</summary>
    private static bool IsRowError(WizardCodeRow row) => row.HasError;

    /// <summary>The value as given; a blank one stops the document with the field's name.</summary>
    private static string Required(string value, string name) =>
        string.IsNullOrWhiteSpace(value) ? throw new InvalidOperationException($"Заполните поле «{name}».") : value;

    /// <summary>
    /// Adds the key/value pairs (key, value, key, value…) to the target; a blank value leaves its
    /// key out of the document.
    /// </summary>
    private static Dictionary<string, object> Optional(Dictionary<string, object> target, string[] pairs)
    {
        for (int i = 0; i + 1 < pairs.Length; i += 2)
            if (!string.IsNullOrWhiteSpace(pairs[i + 1]))
                target[pairs[i]] = pairs[i + 1];
        return target;
    }

    /// <summary>
    /// Marks the work as running (or done): the actions that start other work are locked and the
    /// status, when given, is shown.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        if (status is not null) StatusText.Text = status;
        Cursor = busy ? Cursors.Wait : null;
        LoadCodesFileButton.IsEnabled = ClearCodesButton.IsEnabled = OrderCodesButton.IsEnabled = EaeuPricesButton.IsEnabled = !busy;
        OperationCombo.IsEnabled = !busy && !_submitted;
        RemoveSelectedCodesButton.IsEnabled = !busy && !_submitted && SelectedCodeRows().Any();
        UpdateEaeuErrorActions();
        UpdateSendState();
    }

    /// <summary>
    /// Checking, preview and sending need codes (but for the operations without a code list);
    /// sending also needs the window idle and no document sent yet.
    /// </summary>
    private void UpdateSendState()
    {
        var hasCodes = _codeRows.Any(row => !string.IsNullOrWhiteSpace(row.Code))
            || Selected?.Code is Api.DocEdoOut or Api.LkCorrections;
        CheckCodesButton.IsEnabled = !_busy && !_submitted && Selected is not null && _codeRows.Count > 0;
        PreviewButton.IsEnabled = !_busy && Selected is not null && (hasCodes || _submitted);
        SendButton.IsEnabled = !_busy && !_submitted && !_sendInProgress && Selected is not null && hasCodes;
    }

    /// <summary>
    /// The empty-table note shows while the table shows no row: no codes yet, or no error row
    /// under the errors-only filter. The code actions follow the rows.
    /// </summary>
    private void UpdateCodesEmptyState()
    {
        var errorsOnly = ErrorsOnlyCheckBox.IsChecked == true;
        var shown = errorsOnly ? _codeRows.Count(IsRowError) : _codeRows.Count;
        CodesEmptyState.Text = _codeRows.Count == 0
            ? "Коды не загружены: загрузите файл, вставьте коды из буфера обмена или перетащите файл сюда."
            : "Кодов с ошибками нет.";
        CodesEmptyState.Visibility = shown == 0 ? Visibility.Visible : Visibility.Collapsed;
        ErrorsOnlyCheckBox.IsEnabled = _codeRows.Count > 0;
        UpdateEaeuErrorActions();
        UpdateSendState();
    }

    /// <summary>
    /// Renumbers the rows in the order the table shows them and rebuilds the positions once the
    /// current change (adding, removing, sorting) is over; several changes make one pass.
    /// </summary>
    private void ScheduleRowsRefresh()
    {
        if (_rowsRefreshScheduled) return;
        _rowsRefreshScheduled = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            _rowsRefreshScheduled = false;
            CommitCodeEdits();
            var number = 1;
            foreach (var row in CodesGrid.Items.OfType<WizardCodeRow>())
                row.Number = number++;
            CodesGrid.Items.Refresh();
            RefreshEaeuGoods();
            UpdateCodesEmptyState();
        });
    }

    /// <summary>The requisite fields under their labels, with the other fields a label can stand for.</summary>
    private IEnumerable<(TextBlock Label, Control Field)> RequisiteFields() =>
    [
        (CounterpartyLabel, CounterpartyTextBox), (OperationDateLabel, OperationDatePicker),
        (DocumentNumberLabel, DocumentNumberTextBox), (DocumentDateLabel, DocumentDatePicker),
        (ReasonLabel, ReasonCombo), (PermitKindLabel, PermitKindCombo),
        (Extra1Label, Extra1TextBox), (Extra1Label, ReturnPaidCombo),
        (Extra2Label, Extra2TextBox), (Extra2Label, CountryCombo), (Extra2Label, EaeuCountryCombo),
        (Extra3Label, Extra3TextBox), (Extra4Label, Extra4TextBox), (Extra4Label, ReturnDocTypeCombo),
    ];

    /// <summary>
    /// Marks the shown fields left empty whose label does not call them optional, so the user sees
    /// what the document still lacks.
    /// </summary>
    private void HighlightRequiredFields()
    {
        ResetRequiredFieldHighlights();
        var brush = TryFindResource("StatusBadForeground") as Brush ?? Brushes.Firebrick;
        foreach (var (label, field) in RequisiteFields())
        {
            if (label.Visibility != Visibility.Visible || field.Visibility != Visibility.Visible || !field.IsEnabled) continue;
            if (label.Text.Contains("необязательно", StringComparison.OrdinalIgnoreCase)) continue;
            var empty = field switch
            {
                TextBox box => string.IsNullOrWhiteSpace(box.Text),
                DatePicker picker => picker.SelectedDate is null,
                ComboBox { IsEditable: true } combo => string.IsNullOrWhiteSpace(combo.Text),
                ComboBox combo => combo.SelectedItem is null,
                _ => false,
            };
            if (empty) field.BorderBrush = brush;
        }
    }

    private void ResetRequiredFieldHighlights()
    {
        foreach (var (_, field) in RequisiteFields())
            field.ClearValue(Control.BorderBrushProperty);
    }

    /// <summary>
    /// In the set editor the button orders the set's codes through SUZ on a page of its own, the
    /// received codes going into the set; otherwise it leads to the SUZ orders of the main window.
    /// </summary>
    private void OrderCodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _submitted) return;
        try
        {
            if (Application.Current.MainWindow is not MainWindow main)
                throw new InvalidOperationException(CodeUi.MainWindowMissingText);
            if (_setParts is null)
            {
                // As with remarking, the main window takes over and a separate wizard closes.
                main.NavigateToSuzOrders();
                if (!_embedded) Close();
                return;
            }
            var page = main.CreateSetComponentOrderPage(_participantInn, _productGroup, _setParts,
                codes => Dispatcher.Invoke(() => AddSetCodes(codes)));
            new Window
            {
                Title = "Заказ кодов для комплекта", Content = page, Owner = DialogOwner,
                Width = 1100, Height = 760, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Заказ кодов", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
