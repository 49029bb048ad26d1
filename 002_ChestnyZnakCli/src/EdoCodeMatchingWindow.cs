/*
 * Lets the user attach groups of marking codes, read from an EDO file but not yet matched, to
 * product rows of the current document. Each document row becomes one shared candidate, and each
 * group reserves its code count on the candidate it picks, so the free capacity shown reflects
 * every group's choice at once. The constructor auto-selects a clear best match per group, builds
 * the grid, and Apply checks the choices before closing with a true dialog result; the selections
 * stay on the group objects passed in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using static ChestnyZnakCli.EdoDocumentWizardWindow.AppText;

namespace ChestnyZnakCli;

/// <summary>
/// Wraps one document row and tracks how many codes the groups have reserved against it.
/// </summary>
public sealed class EdoMatchCandidate(EdoDocumentWizardWindow.EdoProductRow row) : INotifyPropertyChanged
{
    public EdoDocumentWizardWindow.EdoProductRow Row { get; } = row;
    public int Reserved { get; private set; }
    /// <summary>
    /// Can go negative when selected groups exceed capacity, e.g. capacity 10 with groups of 6 and
    /// 5 reserved gives -1, which Apply rejects.
    /// </summary>
    public int Available => Row.RemainingCodeCapacity - Reserved;
    public string Display
    {
        get
        {
            var article = string.IsNullOrWhiteSpace(Row.Article) ? Empty() : Text("; ", "; ") + Row.Article;
            return $"{Row.Name}{article}; {Text("осталось: ", "remaining: ")}{Row.Quantity}, {Text("зарезервировано: ", "reserved: ")}{Reserved}, {Text("свободно: ", "free: ")}{Available}";
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Delta is negative when a group releases the candidate; all three notifications are raised so
    /// the combo box text and free count refresh.
    /// </summary>
    public void Reserve(int delta) { Reserved += delta; PropertyChanged?.Invoke(this, new(nameof(Reserved))); PropertyChanged?.Invoke(this, new(nameof(Available))); PropertyChanged?.Invoke(this, new(nameof(Display))); }
}

/// <summary>
/// Holds the unmatched codes that share one GTIN and file product name.
/// </summary>
public sealed class EdoUnmatchedCodeGroup(string gtin, string productName, IReadOnlyList<string> codes) : INotifyPropertyChanged
{
    private EdoMatchCandidate? _selectedCandidate;
    public string Gtin { get; } = gtin;
    public string ProductName { get; } = productName;
    public IReadOnlyList<string> Codes { get; } = codes;
    public int Count => Codes.Count;
    /// <summary>
    /// Shows the machine part of the first code only; an empty group shows an empty hint.
    /// </summary>
    public string CodeHint => Codes.Count == 0 ? Empty() : MarkingCodeStructure.Split(Codes[0]).Machine;
    public EdoDocumentWizardWindow.EdoProductRow? SelectedRow => SelectedCandidate?.Row;
    public EdoMatchCandidate? SelectedCandidate
    {
        get => _selectedCandidate;
        set
        {
            // Without this check, re-assigning the same candidate would release and reserve again,
            // and the notifications would fire for no change.
            if (ReferenceEquals(_selectedCandidate, value)) return;
            // The old candidate is released before the new one is reserved, so switching a group
            // of 5 from A to B moves exactly 5 from A's reservation to B's.
            _selectedCandidate?.Reserve(-Count);
            _selectedCandidate = value;
            _selectedCandidate?.Reserve(Count);
            PropertyChanged?.Invoke(this, new(nameof(SelectedCandidate)));
            PropertyChanged?.Invoke(this, new(nameof(SelectedRow)));
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class EdoCodeMatchingWindow : Window
{
    private readonly IReadOnlyList<EdoUnmatchedCodeGroup> _groups;
    public EdoCodeMatchingWindow(IReadOnlyList<EdoUnmatchedCodeGroup> groups, IReadOnlyList<EdoDocumentWizardWindow.EdoProductRow> documentRows, Func<string, string, int> score)
    {
        _groups = groups;
        Title = Text("Маркировки из файла EDO", "EDO file codes"); Width = 1260; Height = 680; MinWidth = 950; MinHeight = 480; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // One candidate per row, shared by every group, so reservations from different groups add
        // up on the same object.
        ObservableCollection<EdoMatchCandidate> candidates = new(documentRows.Select(row => new EdoMatchCandidate(row)));
        foreach (var group in groups)
        {
            // Keeps only rows with a positive name score and enough free capacity after the groups
            // processed earlier, so group order affects the result.
            var options = candidates.Select(candidate => new { Candidate = candidate, Score = score(candidate.Row.Name, group.ProductName) })
                .Where(item => item.Score > 0 && item.Candidate.Available >= group.Count)
                .OrderByDescending(item => item.Score).ToList();
            // Picks only a unique best score: scores 9 and 8 select the first, while 8 and 8 leave
            // the group unselected for the user.
            if (options.Count > 0 && (options.Count == 1 || options[0].Score > options[1].Score)) group.SelectedCandidate = options[0].Candidate;
        }
        Grid root = new() { Margin = new(20) };
        root.RowDefinitions.Add(new() { Height = GridLength.Auto }); root.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) }); root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.Children.Add(new TextBlock { Text = Text("EDO аннулировал эти КИ. Можно привязать последовательности кодов к товарам из маркированной части документа.", "EDO cancelled these codes. The code series may be attached to products from the coded part of the document."), TextWrapping = TextWrapping.Wrap, Margin = new(0,0,0,14), FontSize = 14 });
        DataGrid grid = new() { ItemsSource = groups, AutoGenerateColumns = false, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, IsReadOnly = false, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        grid.Columns.Add(new DataGridTextColumn { Header = Text("Код из файла", "File code"), Binding = new Binding(nameof(EdoUnmatchedCodeGroup.CodeHint)), Width = new(2, DataGridLengthUnitType.Star), IsReadOnly = true });
        grid.Columns.Add(new DataGridTextColumn { Header = Text("Кодов", "Codes"), Binding = new Binding(nameof(EdoUnmatchedCodeGroup.Count)), Width = 130, IsReadOnly = true });
        grid.Columns.Add(new DataGridTextColumn { Header = "Наименование из файла", Binding = new Binding(nameof(EdoUnmatchedCodeGroup.ProductName)), Width = 185, IsReadOnly = true });
        // All rows share the same candidate list, and the two-way binding writes on each change so
        // reservations update while choosing.
        grid.Columns.Add(new DataGridComboBoxColumn { Header = Text("К товару документа", "Document product"), ItemsSource = candidates, SelectedItemBinding = new Binding(nameof(EdoUnmatchedCodeGroup.SelectedCandidate)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, DisplayMemberPath = nameof(EdoMatchCandidate.Display), Width = new(3, DataGridLengthUnitType.Star) });
        Grid.SetRow(grid, 1); root.Children.Add(grid);
        StackPanel actions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0,14,0,0) };
        Button cancel = new() { Content = Text("Отмена", "Cancel"), Style = TryFindResource("WizardButtonStyle") as Style }; cancel.Click += (_, _) => { DialogResult = false; Close(); };
        Button apply = new() { Content = Text("Продолжить с выбранными", "Continue with selected") }; apply.Click += (_, _) => Apply();
        actions.Children.Add(cancel); actions.Children.Add(apply); Grid.SetRow(actions, 2); root.Children.Add(actions);
        Content = root;
    }
    private void Apply()
    {
        var matched = _groups.Where(group => group.SelectedCandidate != null).ToList();
        if (matched.Count == 0) { MessageBox.Show(this, Text("Выберите хотя бы одну КИ.", "Select at least one code series."), Title, MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // Distinct because several groups may share one candidate; a negative Available means
        // their combined counts exceed its capacity.
        var overflow = matched.Select(group => group.SelectedCandidate!).Distinct().FirstOrDefault(candidate => candidate.Available < 0);
        if (overflow != null) { MessageBox.Show(this, Text("Для товара выбрано больше кодов, чем осталось подобрать: ", "More codes were selected than remain for: ") + overflow.Row.Name + ".", Title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        DialogResult = true; Close();
    }
}
