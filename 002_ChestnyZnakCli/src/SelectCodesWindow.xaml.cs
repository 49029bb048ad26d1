/*
 * A dialog for choosing codes from a list, with a text filter that narrows what the grid shows.
 * Every row lives in _all and carries its own check state, so ticks survive filter changes, while
 * _visible holds only the matching rows. Pressing Add collects the ticked codes from all rows and
 * closes the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace ChestnyZnakCli;

public partial class SelectCodesWindow : Window
{
    private readonly List<SelectCodeRow> _all;
    private readonly ObservableCollection<SelectCodeRow> _visible = new();

    /// <summary>Выбранные для добавления коды (после закрытия с OK).</summary>
    public List<string> SelectedCodes { get; private set; } = new();

    public SelectCodesWindow(IEnumerable<string> codes, IEnumerable<string> selected)
    {
        InitializeComponent();

        // Matching is exact and case-sensitive, so a preselected code ticks a row only if its
        // spelling is identical.
        var selectedSet = selected.ToHashSet(StringComparer.Ordinal);
        _all = codes.Select(code => new SelectCodeRow
        {
            Code = code,
            IsSelected = selectedSet.Contains(code)
        }).ToList();

        CodesGrid.ItemsSource = _visible;
        ApplyFilter();
    }

    private void FilterTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // The null-conditional covers the case where the filter box has not been assigned yet.
        string filter = FilterTextBox?.Text.Trim() ?? string.Empty;
        _visible.Clear();
        foreach (var row in _all.Where(r =>
                     filter.Length == 0 || r.Code.Contains(filter, StringComparison.OrdinalIgnoreCase)))
        {
            _visible.Add(row);
        }

        // The count shows all codes, not just the matching ones.
        CountText.Text = $"Кодов: {_all.Count}";
    }

    private void SelectVisibleButton_Click(object sender, RoutedEventArgs e)
    {
        // A pending checkbox edit is committed first. The grid is then refreshed because the rows
        // raise no change notifications.
        CodesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        foreach (var row in _visible)
            row.IsSelected = true;
        CodesGrid.Items.Refresh();
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        CodesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        // This clears rows hidden by the filter as well, unlike selecting, which touches only
        // visible rows.
        foreach (var row in _all)
            row.IsSelected = false;
        CodesGrid.Items.Refresh();
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        CodesGrid.CommitEdit();
        // Ticked rows that are hidden by the filter are still included.
        SelectedCodes = _all.Where(r => r.IsSelected).Select(r => r.Code).ToList();
        DialogResult = true;
    }

    private sealed class SelectCodeRow
    {
        public required string Code { get; init; }
        public bool IsSelected { get; set; }
    }
}
