using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;

namespace ChestnyZnakCli;

// The order's composition: lines added from a pasted GTIN list, a workbook or the catalog picker,
// their numbers of codes, and the set components those numbers give.
public partial class SuzOrderWindow
{
    private async void AddGtinButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            var lines = PasteGtinTextBox.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split([' ', '\t', ';', ','], StringSplitOptions.RemoveEmptyEntries))
                .Where(cells => cells.Length > 0)
                .Select(cells => ReadGtinLine(cells[0], cells.Length > 1 ? cells[1] : ""))
                .OfType<(string Gtin, int Quantity)>()
                .ToList();
            if (lines.Count == 0)
                throw new InvalidOperationException("Вставьте строки вида «GTIN количество»: каждая строка — одна позиция заказа.");
            await AddOrderLinesAsync(lines);
            PasteGtinTextBox.Clear();
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Состав заказа", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void PasteGtinTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+Enter adds the list; Enter alone starts a new line of it.
        if (e.Key != Key.Enter || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        e.Handled = true;
        AddGtinButton_Click(sender, e);
    }

    private async void LoadGtinExcelButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var dialog = new OpenFileDialog
        {
            Title = "Файл с GTIN и количеством кодов",
            Filter = "Таблицы и текст|*.xlsx;*.csv;*.txt|Все файлы|*.*"
        };
        if (dialog.ShowDialog(DialogOwner) != true) return;
        try
        {
            // The first column holds the GTIN and the second the number of codes; a header row
            // or any row without a GTIN in its first cell is skipped.
            var rows = await Task.Run(() => ExcelHelper.ReadTableRows(dialog.FileName, 2));
            var lines = rows.Select(row => ReadGtinLine(row[0], row[1])).OfType<(string Gtin, int Quantity)>().ToList();
            if (lines.Count == 0)
                throw new InvalidOperationException("В первом столбце файла нет GTIN.");
            await AddOrderLinesAsync(lines);
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Состав заказа", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void AddCatalogProductButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            var picker = new SuzCatalogPickerWindow(_catalogClient,
                SuzCatalogSession.For(_auth, _organisationInn, _productGroup), _productGroup)
            { Owner = DialogOwner };
            if (picker.ShowDialog() != true) return;
            // A GTIN already in the order keeps its line, so each GTIN stays one line.
            var added = picker.SelectedProducts.Where(line => IsNewGtin(line.Gtin)).ToList();
            foreach (var line in added) _products.Add(line);
            CreateStatusText.Text = $"Добавлено позиций из каталога: {added.Count}.";
            await RecalculateSetCompositionAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Состав заказа", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// A GTIN and its number of codes from one line of the list; a GTIN of fewer than 14 digits is
    /// padded with zeroes, a line whose first cell is not digits gives null, and a number that does
    /// not read gives 0, which the composition shows as a line still to fill.
    /// </summary>
    private static (string Gtin, int Quantity)? ReadGtinLine(string gtin, string quantity)
    {
        gtin = gtin.Trim();
        if (gtin.Length == 0 || gtin.Length > 14 || !gtin.All(char.IsAsciiDigit)) return null;
        return (NormalizeGtin(gtin.PadLeft(14, '0')), int.TryParse(quantity.Trim(), out var count) ? count : 0);
    }

    /// <summary>
    /// Adds the GTINs not yet in the order as lines named by their catalog cards. A GTIN the
    /// catalog does not know gets a line without a name, which the summary lists as not orderable.
    /// </summary>
    private async Task AddOrderLinesAsync(IReadOnlyList<(string Gtin, int Quantity)> requested)
    {
        var added = requested.Where(line => IsNewGtin(line.Gtin)).DistinctBy(line => line.Gtin).ToList();
        if (added.Count == 0)
        {
            CreateStatusText.Text = "Все эти GTIN уже есть в составе заказа.";
            return;
        }
        Dictionary<string, ProductCardInfo> cards;
        SetBusy(true);
        try
        {
            CreateStatusText.Text = "Загружаю карточки товаров…";
            cards = await LoadCardsAsync(added.Select(line => line.Gtin).ToList());
        }
        finally { SetBusy(false); }
        foreach (var (gtin, quantity) in added)
        {
            var card = cards.GetValueOrDefault(gtin);
            _products.Add(new SuzOrderLine(gtin, card?.GoodName ?? "", card?.BrandName ?? "", card?.GoodStatus ?? "", quantity,
                card is null ? SuzCardType.Standard : SuzCardType.Resolve(card, gtin) ?? SuzCardType.Standard)
            {
                GoodId = card is { GoodId: > 0 } ? card.GoodId.ToString() : null
            });
        }
        CreateStatusText.Text = $"Добавлено позиций: {added.Count}.";
        await RecalculateSetCompositionAsync();
    }

    private void BulkQuantityButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !OrderProductsGrid.CommitEdit(DataGridEditingUnit.Cell, true) ||
            !OrderProductsGrid.CommitEdit(DataGridEditingUnit.Row, true)) return;
        // The selected lines take the number, or every line when none is selected; set components
        // keep the number their sets give them.
        var selected = OrderProductsGrid.SelectedItems.OfType<SuzOrderLine>().ToList();
        var targets = (selected.Count > 0 ? selected : _products.ToList()).Where(line => !line.IsSetComponent).ToList();
        if (targets.Count == 0) return;
        var input = new TextBox { Text = targets[0].QuantityText, Margin = new Thickness(0, 6, 0, 0) };
        var apply = new Button { Content = "Применить", IsDefault = true, Width = 110 };
        var cancel = new Button { Content = "Отмена", IsCancel = true, Width = 90, Margin = new Thickness(8, 0, 0, 0) };
        var dialog = new Window
        {
            Title = "Количество кодов",
            Owner = DialogOwner,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Children =
                {
                    new TextBlock
                    {
                        Text = selected.Count > 0
                            ? $"Количество кодов для выбранных позиций: {targets.Count}"
                            : $"Количество кодов для всех позиций заказа: {targets.Count}",
                        TextWrapping = TextWrapping.Wrap
                    },
                    input,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0, 12, 0, 0),
                        Children = { apply, cancel }
                    }
                }
            }
        };
        apply.Click += (_, _) =>
        {
            if (int.TryParse(input.Text.Trim(), out var value) && value > 0) dialog.DialogResult = true;
            else MessageBox.Show(dialog, "Укажите целое количество кодов больше нуля.", dialog.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        };
        dialog.ContentRendered += (_, _) => { input.Focus(); input.SelectAll(); };
        if (dialog.ShowDialog() != true) return;
        var quantity = int.Parse(input.Text.Trim());
        foreach (var line in targets) line.Quantity = quantity;
        RecalculateSetComponents();
    }

    private void RemoveProductButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        foreach (var line in OrderProductsGrid.SelectedItems.OfType<SuzOrderLine>().ToList())
            _products.Remove(line);
        RecalculateSetComponents();
    }

    private void RemoveOrderLineButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || (sender as FrameworkElement)?.DataContext is not SuzOrderLine line) return;
        _products.Remove(line);
        RecalculateSetComponents();
    }

    private void QuantityTextBox_SourceUpdated(object sender, DataTransferEventArgs e) => RecalculateSetComponents();

    /// <summary>
    /// Gives each set component the codes its sets need: every set's number of codes times the
    /// pieces of the component in one set, summed over the sets. Sets no longer in the order are
    /// dropped from the component first.
    /// </summary>
    private void RecalculateSetComponents()
    {
        foreach (var component in _products.Where(line => line.IsSetComponent).ToList())
        {
            foreach (var setGtin in component.SetParts.Keys.Where(gtin => _products.All(line => line.Gtin != gtin)).ToList())
                component.SetParts.Remove(setGtin);
            if (component.SetParts.Count == 0) continue;
            var needed = component.SetParts.Sum(part =>
                (long)Math.Max(0, _products.First(line => line.Gtin == part.Key).Quantity) * part.Value);
            component.Quantity = (int)Math.Min(int.MaxValue, needed);
        }
        UpdateOrderCompositionTitle();
    }

    /// <summary>
    /// Catalog cards of the GTINs, keyed by the GTIN padded to 14 digits. Cards read before come
    /// from the cache; the others are asked for once and cached.
    /// </summary>
    private async Task<Dictionary<string, ProductCardInfo>> LoadCardsAsync(List<string> gtins)
    {
        var keys = gtins.Where(gtin => !string.IsNullOrWhiteSpace(gtin)).Select(gtin => gtin.Trim().PadLeft(14, '0'))
            .Distinct(StringComparer.Ordinal).ToList();
        var missing = keys.Where(gtin => !CardCache.ContainsKey(gtin)).ToList();
        if (missing.Count > 0)
            foreach (var card in await _catalogClient.GetProductInfoAsync(missing))
                if (!string.IsNullOrWhiteSpace(card.Gtin))
                    CardCache[card.Gtin.PadLeft(14, '0')] = card;
        return keys.Where(CardCache.ContainsKey).ToDictionary(gtin => gtin, gtin => CardCache[gtin], StringComparer.Ordinal);
    }
}
