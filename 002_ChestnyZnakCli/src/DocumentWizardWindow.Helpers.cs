/*
 * Turns the document wizard into an editor for one catalog set and lets an outer workspace host it
 * and read the set's state. ConfigureSetEditor locks the carrier code and relabels or hides
 * standard parts of the window. When catalog parts are given, it builds a table that compares the
 * expected parts with the codes added so far, and it rebuilds that table on every change to
 * _codeRows. RefreshSetTable does nothing until ConfigureSetEditor has assigned both _setParts and
 * _setTable. The rest of the file detaches the content for docking, caps the requisites height on
 * short windows and checks whether an operation is supported.
 */
using Microsoft.Win32;
using Microsoft.CSharp;
using ClosedXML.Excel;
using ChestnyZnakCli;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Collections;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
#pragma warning disable CS0169,CS0414,CS0108,CS8625
namespace ChestnyZnakCli;

public partial class DocumentWizardWindow
{
    // Состояние для объединённой рабочей области набора: фиксированный кодоносный вариант,
    // входящие вариации и проверка полной цепочки. Без этих ссылок dock-рендер оставлял бы
    // обычное окно проверки, а добавление кодов не пересчитывало комплект каталога.
    internal void ConfigureSetEditor(string code, IReadOnlyList<SetCatalogPart>? parts = null)
    {
        // The code cannot be edited here, and SetFullCode later reads it back from this text box.
        Extra1TextBox.Text = code;
        Extra1TextBox.IsReadOnly = true;
        Extra1Label.Text = "Код варианта с кодом комплекта";
        LoadCodesFileButton.Content = "Добавить коды из файла в комплект";
        RequisitesGroup.Visibility = Visibility.Collapsed;
        // Walks two parents up to the border around the help summary; if the tree has another
        // shape, nothing is hidden.
        if (HelpSummaryText.Parent is StackPanel panel && panel.Parent is Border bar) bar.Visibility = Visibility.Collapsed;
        HelpText.Text = $"Комплект каталога: {DocumentIdentificationCode(code)}, {_participantInn}. В таблице ниже видно, какие входящие варианты и сколько кодов нужно добавить.";
        CheckCodesButton.Content = "Проверить комплект";
        OrderCodesButton.Content = "Заказать коды по всему комплекту";
        // Added codes still live in _codeRows; with parts given, they are shown through the set
        // table instead of this grid.
        if (CodesGrid.Parent is Grid grid && grid.Parent is GroupBox box) box.Visibility = Visibility.Collapsed;
        // Without parts, only the labels change, and no table or refresh handler is attached.
        if (parts != null)
        {
            var expected = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false, MinHeight = 0, Margin = new Thickness(8), HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Содержательные колонки не сжимаются: то, что не помещается на экран,
            // доступно через горизонтальную прокрутку.
            expected.Columns.Add(new DataGridTextColumn { Header = "GTIN", Binding = new Binding(nameof(SetTableRow.Gtin)), Width = 165 });
            expected.Columns.Add(new DataGridTextColumn { Header = "Наименование вложения", Binding = new Binding(nameof(SetTableRow.Name)), MinWidth = 330, Width = DataGridLength.Auto });
            expected.Columns.Add(new DataGridTextColumn { Header = "В комплекте", Binding = new Binding(nameof(SetTableRow.Quantity)), Width = 100 });
            expected.Columns.Add(new DataGridTextColumn { Header = "Уже добавлено", Binding = new Binding(nameof(SetTableRow.Added)), Width = 85 });
            // One wrapping style is shared by the two columns whose text can get long.
            var wrap = new Style(typeof(TextBlock));
            wrap.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            expected.Columns.Add(new DataGridTextColumn { Header = "Состояние", Binding = new Binding(nameof(SetTableRow.Result)), Width = 280, MinWidth = 220, ElementStyle = wrap });
            expected.Columns.Add(new DataGridTextColumn { Header = "Коды без сквозного ключа", Binding = new Binding(nameof(SetTableRow.Codes)), Width = 200, ElementStyle = wrap });
            _setParts = parts;
            _setTable = expected;
            var stack = new DockPanel();
            // The load panel must leave its old grid before it joins the dock panel, because a WPF
            // element has only one logical parent.
            if (LoadCodesFileButton.Parent is WrapPanel loadPanel && loadPanel.Parent is Grid loadHost)
            {
                loadHost.Children.Remove(loadPanel);
                DockPanel.SetDock(loadPanel, Dock.Bottom);
                stack.Children.Add(loadPanel);
            }
            ErrorsOnlyCheckBox.Visibility = Visibility.Collapsed;
            RemoveSelectedCodesButton.Content = "Удалить выбранный код варианта";
            // Удаляет все уже внесённые коды выбранной строки варианта, а не только одну ячейку.
            // Это делает непустую частичную строку видимым способом исправления ошибок подбора.
            RemoveSelectedCodesButton.Click += (_, _) =>
            {
                // Nothing happens when no row is selected.
                var selected = expected.SelectedItem as SetTableRow;
                if (selected == null) return;
                // The ToList snapshot lets items be removed from _codeRows while matches are
                // chosen, and each removal rebuilds the table. If a row has GTIN A with three
                // added codes, all three go.
                foreach (var doomed in _codeRows.Where(r => ExtractGtin(r.Code) == selected.Gtin).ToList()) _codeRows.Remove(doomed);
            };
            // The button is enabled only when the window is not busy and the selected row already
            // holds at least one code.
            expected.SelectionChanged += (_, _) => RemoveSelectedCodesButton.IsEnabled = !_busy && expected.SelectedItem is SetTableRow row && row.Added > 0;
            stack.Children.Add(expected);
            var setBox = new GroupBox { Header = "Полный состав комплекта и состояние сборки", Content = stack, Margin = new Thickness(0, 0, 0, 8) };
            Grid.SetRow(setBox, 3);
            WizardRoot.Children.Add(setBox);
            // Every add or remove rebuilds the whole table from scratch.
            _codeRows.CollectionChanged += (_, _) => RefreshSetTable();
            RefreshSetTable();
        }
    }

    internal Action? ValidateSetWorkspace { get; set; }

    internal string? SetEmission { get; set; }

    /// <summary>
    /// Recomputed from the current code rows each time it is enumerated.
    /// </summary>
    internal IEnumerable<string> SetComponentIds => ReadCodeRows().Select(r => DocumentIdentificationCode(r.Code));

    internal IReadOnlyList<string> SetFullCodes => ReadCodeRows().Select(r => r.Code).ToList();

    /// <summary>
    /// Gives an empty list when no parts were configured.
    /// </summary>
    internal IReadOnlyList<SetCatalogPart> SetParts => _setParts ?? Array.Empty<SetCatalogPart>();

    internal string SetFullCode => Extra1TextBox.Text;

    internal void AddSetCodes(IEnumerable<string> codes) => AddCodes(codes);
    private void RefreshSetTable()
    {
        if (_setTable == null || _setParts == null) return;
        var rows = ReadCodeRows();
        // Catalog parts come first, then one quantity-zero row for each distinct GTIN found among
        // the codes but not in the catalog. If the catalog has A with quantity 2 and the codes
        // hold A, A, B, the result is row A (2, added 2) and row B (0, added 1).
        _setTable.ItemsSource = _setParts.Concat(rows
            .Select(r => ExtractGtin(r.Code)).Distinct().Where(g => !_setParts.Any(p => p.Gtin == g))
            .Select(g => new SetCatalogPart(g, "вариант вне подбора исходного комплекта", 0)))
            .Select(p =>
            {
                var own = rows.Where(r => ExtractGtin(r.Code) == p.Gtin).ToList();
                // The codes column joins the identification codes of the row, and the state column
                // joins distinct results, with a pending message in place of any blank result.
                return new SetTableRow(p.Gtin, p.Name, p.Quantity, own.Count,
                    string.Join(", ", own.Select(r => DocumentIdentificationCode(r.Code))),
                    string.Join(", ", own.Select(r => string.IsNullOrWhiteSpace(r.Result) ? "загружается и проверяется при заказе комплекта" : r.Result).Distinct()));
            }).ToList();
    }

    public UIElement DetachContentForWorkspace()
    {
        // Content is set to null after it is taken, so the tree can be reparented into the
        // workspace.
        _embedded = true;
        CloseButton.Visibility = Visibility.Collapsed;
        var content = (UIElement)Content!;
        Content = null;
        return content;
    }

    public void SetProductionDate(DateTime? date)
    {
        // A null date, or any operation other than 531, 532 or 542, leaves the picker unchanged.
        if (date.HasValue && OperationCombo.SelectedItem is OperationItem item && (item.Code is "531" or "532" or "542"))
            OperationDatePicker.SelectedDate = date;
    }

    private void WizardRoot_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // На невысоких экранах длинная помощь занимает половину рабочей области, поэтому основной
        // блок выезжает за пределы MinHeight окна и теряет кнопку выбора файла.
        // Поэтому высота реквизитов ограничивается и они получают внутреннюю полосу прокрутки;
        // высокие мониторы сохраняют прежний полный вид без полос.
        // Ранний SizeChanged не должен рушить всё открытие мастера.
        if (RequisitesGroup is null || RequisitesScroller is null) return;
        var height = e.NewSize.Height;
        // Zero height from an early layout pass is ignored.
        if (height <= 0) return;
        // A height of 750 falls in the second band, so the requisites are capped at 320.
        var maxRequisitesHeight = height switch
        {
            < 700 => 265.0,
            < 820 => 320.0,
            < 940 => 390.0,
            _ => double.PositiveInfinity
        };
        RequisitesGroup.MaxHeight = maxRequisitesHeight;
        // With no cap, the scroll bar is disabled and the full view stays.
        RequisitesScroller.VerticalScrollBarVisibility = double.IsPositiveInfinity(maxRequisitesHeight)
            ? ScrollBarVisibility.Disabled
            : ScrollBarVisibility.Auto;
    }

    /// <summary>
    /// Null when nothing is selected.
    /// </summary>
    private OperationItem? Selected => (OperationItem?)OperationCombo.SelectedItem;

    /// <summary>
    /// Both checks must pass: the code must be in Operations and must be available for the product
    /// group.
    /// </summary>
    public static bool SupportsOperation(string operation, string productGroup) =>
        Operations.Any(item => item.Code == operation) && IsAvailableForProductGroup(operation, productGroup);
}
