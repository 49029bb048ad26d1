/*
 * Builds a label preview window entirely in code: a footer with action buttons and a status line,
 * optional PDF split options, and a scrolling panel of up to 200 drawn labels. The caller passes
 * callbacks for printing, saving a PDF and editing the layout. The save callback gets the window,
 * and SaveMode, FolderBy, FileBy and PdfCancellation are public so it can read the choices; it
 * reports back through SetStatus and ShowSavedPdf. While a save runs, SavePdf disables the action
 * buttons and makes a fresh cancellation source, which the Stop button or closing the window
 * cancels.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ChestnyZnakCli;

/// <summary>
/// The labels of a batch as they will be printed, with the actions the caller gives: print,
/// save to PDF (one file, or folders and files by product and columns) and editing the layout.
/// </summary>
public sealed class LabelBatchPreview : Window
{
    /// <summary>A way to split labels into folders or files: its name and the value each label goes by.</summary>
    public sealed class SplitChoice(string name, Func<LabelCodeItem, string>? key)
    {
        public string Name { get; } = name;
        /// <summary>Null: not split.</summary>
        public Func<LabelCodeItem, string>? Key { get; } = key;
        /// <summary>
        /// The folder and file combo boxes set no DisplayMemberPath, so they show each choice by
        /// this text.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>Labels drawn in the window at most; all of them are printed and saved.</summary>
    private const int PreviewLimit = 200;

    /// <summary>
    /// SavePdf calls this; the save button exists only when it is not null.
    /// </summary>
    private readonly Func<LabelBatchPreview, Task>? _savePdf;
    private readonly ComboBox _mode = new() { MinWidth = 260, Margin = new(0, 0, 8, 0) };
    private readonly ComboBox _folderBy = new() { MinWidth = 180, Margin = new(0, 0, 8, 0) };
    private readonly ComboBox _fileBy = new() { MinWidth = 180 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _openFolder = new() { Content = "Открыть папку", Visibility = Visibility.Collapsed, Margin = new(8, 0, 0, 0) };
    private readonly Button _cancelPdf = new() { Content = "Остановить", Visibility = Visibility.Collapsed, Margin = new(8, 0, 0, 0) };
    /// <summary>
    /// The buttons made by Action, disabled together during a save. Close is not among them, so the
    /// window can still be closed during a save.
    /// </summary>
    private readonly List<Button> _actions = [];
    /// <summary>
    /// Set only while SavePdf runs. The Stop button and the Closed handler cancel through it.
    /// </summary>
    private CancellationTokenSource? _pdfCancellation;
    /// <summary>
    /// The folder from the last ShowSavedPdf; the open-folder button opens it.
    /// </summary>
    private string? _savedFolder;

    public LabelBatchPreview(IReadOnlyList<LabelCodeItem> items, LabelLayoutSettings layout,
        Action<LabelBatchPreview>? print = null, Func<LabelBatchPreview, Task>? savePdf = null,
        bool keepNumbers = false, Action<LabelBatchPreview>? editCallback = null)
    {
        _savePdf = savePdf;
        // For example, 150 items on a 58.5×40 layout give "150 шт., 58.5×40 мм"; the "0.#" format
        // shows at most one decimal.
        Title = $"Предпросмотр этикеток: {items.Count} шт., {layout.WidthMm:0.#}×{layout.HeightMm:0.#} мм";
        Width = 1000; Height = 720; MinWidth = 640; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // FindResource throws when the key is missing, so these theme keys must be in the
        // application resources.
        Background = (Brush)Application.Current.FindResource("THEME_BACKGROUND_BRUSH");
        var root = new DockPanel { Margin = new(16) };
        Content = root;

        // The footer is docked first, so it stays lowest. The ScrollViewer is added last and fills
        // the space that is left.
        var footer = new DockPanel { Margin = new(0, 12, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        // Buttons appear in this order: edit, save, print, then Close. Only print is the default
        // button, so Enter runs it.
        if (editCallback is not null) Action(buttons, "Изменить макет", () => editCallback(this));
        if (savePdf is not null) Action(buttons, "Сохранить PDF", SavePdf);
        if (print is not null) Action(buttons, "Печать", () => print(this), true);
        // IsCancel lets Escape close the window. Close does not go through Action, so it stays
        // enabled during a save.
        var close = new Button { Content = "Закрыть", IsCancel = true, Margin = new(8, 0, 0, 0) };
        close.Click += (_, _) => Close();
        buttons.Children.Add(close);
        var statusLine = new StackPanel { Orientation = Orientation.Horizontal };
        statusLine.Children.Add(_status);
        statusLine.Children.Add(_cancelPdf);
        statusLine.Children.Add(_openFolder);
        footer.Children.Add(statusLine);
        // The field may already be null when a save has just finished.
        _cancelPdf.Click += (_, _) => _pdfCancellation?.Cancel();
        _openFolder.Click += (_, _) =>
        {
            if (_savedFolder is null) return;
            // UseShellExecute lets the shell open the folder, rather than starting the path as a
            // program.
            try { Process.Start(new ProcessStartInfo(_savedFolder) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), "Сохранение PDF", MessageBoxButton.OK, MessageBoxImage.Warning); }
        };

        // Numbers given by the caller stay as they are only in one file (files renumber their labels).
        if (savePdf is not null && !keepNumbers)
        {
            // Docked at the bottom after the footer, so the options sit just above it.
            var options = new WrapPanel { Margin = new(0, 12, 0, 0) };
            DockPanel.SetDock(options, Dock.Bottom);
            root.Children.Add(options);
            options.Children.Add(new TextBlock { Text = "PDF:", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0) });
            // The list holds key/value pairs. Value gives the shown text and Key gives the
            // PdfSaveMode that SaveMode reads.
            _mode.ItemsSource = new Dictionary<PdfSaveMode, string>
            {
                [PdfSaveMode.SingleFile] = "Одним файлом",
                [PdfSaveMode.SeparateFolders] = "Папка на каждый товар",
                [PdfSaveMode.FoldersAndFiles] = "Папки и файлы по столбцам",
                [PdfSaveMode.SeparateFilesAndCharacteristics] = "Папка на товар, файлы по столбцу",
            }.ToList();
            _mode.DisplayMemberPath = "Value";
            _mode.SelectedValuePath = "Key";
            _mode.SelectedValue = PdfSaveMode.SingleFile;
            var choices = SplitChoices(items);
            _folderBy.ItemsSource = choices;
            _fileBy.ItemsSource = choices;
            // Index 0 is NoSplit in both lists.
            _folderBy.SelectedIndex = _fileBy.SelectedIndex = 0;
            options.Children.Add(_mode);
            options.Children.Add(new TextBlock { Text = "Папки:", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 4, 0) });
            options.Children.Add(_folderBy);
            options.Children.Add(new TextBlock { Text = "Файлы:", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 4, 0) });
            options.Children.Add(_fileBy);
            // The folder choice matters only for FoldersAndFiles. The file choice matters for that
            // mode and for SeparateFilesAndCharacteristics. SingleFile and SeparateFolders disable
            // both.
            void UpdateSplit()
            {
                _folderBy.IsEnabled = SaveMode == PdfSaveMode.FoldersAndFiles;
                _fileBy.IsEnabled = SaveMode is PdfSaveMode.FoldersAndFiles or PdfSaveMode.SeparateFilesAndCharacteristics;
            }
            _mode.SelectionChanged += (_, _) => UpdateSplit();
            // SelectedValue was set before the handler was attached, so the first state is applied
            // here.
            UpdateSplit();
        }

        var labels = new WrapPanel();
        // For example, with 350 items, 200 labels are drawn and the note "Показаны первые 200 из
        // 350" is added.
        var shown = Math.Min(items.Count, PreviewLimit);
        for (var i = 0; i < shown; i++)
        {
            var item = items[i];
            var card = new StackPanel { Margin = new(0, 0, 12, 12) };
            FrameworkElement label;
            // A label that can't be drawn shows why, so the rest of the batch can still be looked at.
            try { label = LabelVisualFactory.Create(item, layout); }
            catch (Exception ex) { label = new TextBlock { Text = AppErrorLog.ForUser(ex), TextWrapping = TextWrapping.Wrap, Width = layout.WidthMm * LabelVisualFactory.DipPerMm, Foreground = Brushes.DarkRed }; }
            card.Children.Add(new Border { Child = label, BorderBrush = (Brush)Application.Current.FindResource("THEME_BORDER_BRUSH"), BorderThickness = new(1), Background = Brushes.White });
            card.Children.Add(new TextBlock { Text = $"№ {item.SequenceNumber} · {item.Gtin}", FontSize = 11, Foreground = (Brush)Application.Current.FindResource("THEME_TEXT_SECONDARY_BRUSH"), Margin = new(0, 3, 0, 0) });
            labels.Children.Add(card);
        }
        if (items.Count > shown)
        {
            var more = new TextBlock { Text = $"Показаны первые {shown} из {items.Count} этикеток.", Margin = new(0, 8, 0, 0) };
            DockPanel.SetDock(more, Dock.Top);
            root.Children.Add(more);
        }
        root.Children.Add(new ScrollViewer { Content = labels, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = new SolidColorBrush(Color.FromRgb(232, 236, 234)), Padding = new(12) });
        // Closing the window stops a PDF save that is running.
        Closed += (_, _) => _pdfCancellation?.Cancel();
    }

    /// <summary>Cancelled by the "Остановить" button or by closing the window; fresh for each save.</summary>
    public CancellationToken PdfCancellation => _pdfCancellation?.Token ?? CancellationToken.None;

    /// <summary>The last status text of the PDF save.</summary>
    public string PdfStatus { get; private set; } = "";

    /// <summary>
    /// When the options were not built, _mode has no items and its SelectedValue is null, so this
    /// falls back to SingleFile.
    /// </summary>
    public PdfSaveMode SaveMode => _mode.SelectedValue is PdfSaveMode mode ? mode : PdfSaveMode.SingleFile;

    public SplitChoice FolderBy => _folderBy.SelectedItem as SplitChoice ?? NoSplit;

    public SplitChoice FileBy => _fileBy.SelectedItem as SplitChoice ?? NoSplit;

    /// <summary>
    /// Static, so it is set before any constructor runs and SplitChoices can put it first.
    /// </summary>
    private static readonly SplitChoice NoSplit = new("Не разделять", null);

    public void SetStatus(string text)
    {
        PdfStatus = text;
        _status.Text = text;
        // Any new status hides the open-folder button, so the folder of an earlier save is not
        // offered. ShowSavedPdf shows it again.
        _openFolder.Visibility = Visibility.Collapsed;
    }

    /// <summary>Shows the result and, when there is a folder, a button that opens it.</summary>
    public void ShowSavedPdf(string message, string? folder)
    {
        SetStatus(message);
        // A blank folder is stored too, but the button stays hidden.
        _savedFolder = folder;
        if (!string.IsNullOrWhiteSpace(folder)) _openFolder.Visibility = Visibility.Visible;
    }

    /// <summary>No split, the product, GTIN, size, article and every column the labels carry a value in.</summary>
    private static List<SplitChoice> SplitChoices(IReadOnlyList<LabelCodeItem> items)
    {
        var choices = new List<SplitChoice>
        {
            NoSplit,
            new("Товар", item => PdfSavePlan.BaseName(item.ProductName, item.Size, item.Gtin)),
            new("GTIN", item => item.Gtin),
            new("Размер", item => item.Size),
            new("Артикул", item => item.Article),
        };
        foreach (var column in items.SelectMany(item => item.GroupValues.Where(v => !string.IsNullOrWhiteSpace(v.Value)).Select(v => v.Key)).Distinct(StringComparer.Ordinal))
            choices.Add(new(column, item => item.GroupValues.GetValueOrDefault(column, "")));
        return choices;
    }

    /// <summary>
    /// Exceptions are caught here because an async void method cannot pass them to its caller.
    /// </summary>
    private async void SavePdf()
    {
        using var cancellation = new CancellationTokenSource();
        // The field is cleared in finally before the using disposes the source, so Stop and Close
        // never cancel a disposed source.
        _pdfCancellation = cancellation;
        // Print, edit and a second save cannot start while the callback is awaited.
        _actions.ForEach(button => button.IsEnabled = false);
        _cancelPdf.Visibility = Visibility.Visible;
        // Non-null, because this method is wired only when savePdf was given.
        try { await _savePdf!(this); }
        catch (Exception ex)
        {
            SetStatus("PDF не сохранён.");
            MessageBox.Show(this, AppErrorLog.ForUser(ex), "Сохранение PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _pdfCancellation = null;
            _cancelPdf.Visibility = Visibility.Collapsed;
            _actions.ForEach(button => button.IsEnabled = true);
        }
    }

    /// <summary>
    /// Non-primary buttons get the compact style. An exception from a synchronous action is shown
    /// in a message box under the window's title. An async action such as SavePdf handles its own
    /// exceptions.
    /// </summary>
    private void Action(Panel panel, string title, Action action, bool primary = false)
    {
        var button = new Button { Content = title, Margin = new(8, 0, 0, 0), IsDefault = primary };
        if (!primary) button.Style = (Style)Application.Current.FindResource("THEME_COMPACT_BUTTON_STYLE");
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
        };
        panel.Children.Add(button);
        // Registered so SavePdf can disable and re-enable it.
        _actions.Add(button);
    }
}
