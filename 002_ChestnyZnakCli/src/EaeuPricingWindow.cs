/*
 * Dialog that collects a net price in rubles and a VAT rate for each draft row of the EAEU export.
 * The grid is bound straight to the caller's row objects, and those rows work out their own tax,
 * gross and hint. Every change to any row re-sums the footer line. On OK the window commits the
 * pending edit and checks each row in turn: the first row that reports an Error is selected,
 * scrolled to and shown in a warning, and the window stays open. Only when no row has an error
 * does it fill Result with one amount per row and close with DialogResult true. Cancel leaves
 * Result null.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ChestnyZnakCli;

/// <summary>
/// Prices of the EAEU export's positions: one row per draft row of <see cref="EaeuPricing"/>, the
/// net price in rubles and the VAT rate typed in, the VAT and the price with VAT worked out. OK
/// gives the amounts in kopecks (<see cref="Result"/>, in the rows' order) once every row reads.
/// </summary>
public sealed class EaeuPricingWindow : Window
{
    /// <summary>
    /// Kept by reference, not copied: grid edits write into these row objects, so the caller's rows
    /// carry typed values even after Cancel.
    /// </summary>
    readonly List<EaeuPricing.Row> _rows;
    /// <summary>
    /// Footer summary, rewritten by UpdateTotal after every row change.
    /// </summary>
    readonly TextBlock _total = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

    /// <summary>The amounts of the rows, in their order; null until OK.</summary>
    public List<EaeuPricing.Amount>? Result { get; private set; }

    public EaeuPricingWindow(List<EaeuPricing.Row> rows)
    {
        _rows = rows;
        Title = "Цены товаров ЕАЭС";
        Width = 980; Height = 600; MinWidth = 720; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // A resource reference rather than a fixed brush, so the background follows the "BgPage"
        // resource if it changes.
        SetResourceReference(BackgroundProperty, "BgPage");

        var root = new DockPanel { Margin = new Thickness(16) };
        var head = new TextBlock
        {
            Text = "Укажите цену без НДС и ставку НДС. В документ уходят цена с НДС и сумма НДС в копейках; пустые поля — без цены.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        };
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        // IsDefault lets Enter trigger OK. On the Cancel button, IsCancel lets Escape close a
        // modal dialog with DialogResult false.
        var ok = new Button { Content = "Применить", IsDefault = true, MinWidth = 110, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
        var cancel = new Button { Content = "Отмена", IsCancel = true, MinWidth = 110, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
        cancel.SetResourceReference(StyleProperty, "SecondaryButton");
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        // Buttons are docked right before _total is added, so the total text, as the last child,
        // fills the remaining width.
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        footer.Children.Add(_total);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // Added last to root, so the grid fills the space between the header and the footer.
        var grid = new DataGrid
        {
            ItemsSource = _rows,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        grid.Columns.Add(new DataGridTextColumn { Header = "GTIN / код", Binding = new Binding(nameof(EaeuPricing.Row.Gtin)), IsReadOnly = true, Width = 130 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Товар", Binding = new Binding(nameof(EaeuPricing.Row.NameDisplay)), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Кодов", Binding = new Binding(nameof(EaeuPricing.Row.Count)), IsReadOnly = true, Width = 60 });
        // PropertyChanged pushes every keystroke into Row.Price, so the row and the footer react
        // while the user types instead of only when the cell is left.
        grid.Columns.Add(new DataGridTextColumn { Header = "Цена без НДС, ₽", Binding = new Binding(nameof(EaeuPricing.Row.Price)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 120 });
        grid.Columns.Add(new DataGridComboBoxColumn { Header = "Ставка НДС", ItemsSource = EaeuPricing.Modes, SelectedItemBinding = new Binding(nameof(EaeuPricing.Row.Mode)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 100 });
        grid.Columns.Add(new DataGridTextColumn { Header = "НДС, ₽", Binding = new Binding(nameof(EaeuPricing.Row.Tax)), IsReadOnly = true, Width = 90 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Цена с НДС, ₽", Binding = new Binding(nameof(EaeuPricing.Row.Gross)), IsReadOnly = true, Width = 110 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Примечание", Binding = new Binding(nameof(EaeuPricing.Row.Hint)), IsReadOnly = true, Width = 220 });
        root.Children.Add(grid);
        Content = root;

        // One handler per row. Any property change re-sums all rows rather than adjusting the
        // total incrementally.
        foreach (var row in _rows) row.PropertyChanged += (_, _) => UpdateTotal();
        UpdateTotal();
        ok.Click += (_, _) =>
        {
            // Ends the row edit in progress so the last typed value reaches its row before any
            // Error is read.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            // Only the first failing row is reported; the others surface on later OK presses once
            // the first is fixed.
            var wrong = _rows.FirstOrDefault(row => row.Error.Length > 0);
            if (wrong is not null)
            {
                grid.SelectedItem = wrong;
                grid.ScrollIntoView(wrong);
                MessageBox.Show(this, wrong.NameDisplay + ": " + wrong.Error, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // One amount per row, in the rows' order, so index i of Result matches row i of the
            // caller's list.
            Result = _rows.Select(row => row.GetAmount()).ToList();
            DialogResult = true;
        };
    }

    /// <summary>
    /// Sums the rows' counts, totals and taxes. Money is shown with two decimals in ru-RU, so
    /// 1234.5 displays as "1 234,50" with a comma as the decimal mark.
    /// </summary>
    void UpdateTotal()
    {
        var culture = CultureInfo.GetCultureInfo("ru-RU");
        _total.Text = $"Позиций: {_rows.Count}, кодов: {_rows.Sum(row => row.Count)}. Итого с НДС: {_rows.Sum(row => row.Total).ToString("N2", culture)} ₽, НДС: {_rows.Sum(row => row.TotalTax).ToString("N2", culture)} ₽";
    }
}
