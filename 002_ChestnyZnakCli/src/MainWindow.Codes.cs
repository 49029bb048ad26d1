using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace ChestnyZnakCli;

public partial class MainWindow
{
    /// <summary>
    /// The documents list stops reading pages once this many rows would be shown: the largest page
    /// the documents list serves (GetAllDocumentsAsync, the archive's refresh).
    /// </summary>
    private const int DocumentsDisplayTarget = 1000;

    /// <summary>
    /// The key of the search columns' first entry, "everywhere": a search with it looks through
    /// every other column (IsCodeRowVisible); it is also what an empty choice means.
    /// </summary>
    private static string CodeColumnAllKey => CodeColumnFilters[0].Key;

    private static bool ReachedDisplayTarget(int shown) => shown >= DocumentsDisplayTarget;

    /// <summary>
    /// The codes table's Excel menu: the visible rows exported for editing (a workbook with a
    /// "Код маркировки" column, which the import reads back with its other columns as the rows' file
    /// fields) and that import.
    /// </summary>
    private void MoreCodeActionsButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement button)
        {
            return;
        }

        var export = new MenuItem { Header = L.T("Export_ForEditing"), IsEnabled = _results.Count > 0 };
        export.Click += (_, _) => ExportCodesForEditing();
        var import = new MenuItem { Header = ImportEditedExcelButton.Content };
        import.Click += LoadCisCodesButton_Click;
        button.ContextMenu = new ContextMenu
        {
            PlacementTarget = button,
            Placement = PlacementMode.Bottom,
            Items = { export, import },
        };
        button.ContextMenu.IsOpen = true;
    }

    private void ExportCodesForEditing()
    {
        var rows = GetVisibleCodeRows().ToList();
        if (rows.Count == 0)
        {
            MessageBox.Show(this, L.T("Export_EmptyMessage"), L.T("Export_EmptyTitle"));
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = L.T("Export_Filter"),
            FileName = $"{L.T("Export_FileNameCodes")}_{rows.Count}{L.T("Export_FileNameSuffix")}"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            ExcelHelper.ExportResultsToExcel(rows, dialog.FileName);
            MessageBox.Show(this, L.T("Export_Saved") + dialog.FileName, L.T("Common_DoneTitle"));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, AppErrorLog.ForUser(ex), L.T("Export_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>The documents list as the grid shows it (its sort order), saved as a workbook.</summary>
    private void ExportDocumentsButton_Click(object sender, RoutedEventArgs e)
    {
        var documents = DocumentsGrid.Items.OfType<TrueApiDocument>().ToList();
        if (documents.Count == 0)
        {
            MessageBox.Show(this, L.T("Export_EmptyMessage"), L.T("Export_EmptyTitle"));
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = L.T("Export_Filter"),
            FileName = $"{L.T("Export_FileNameDocuments")}_{documents.Count}{L.T("Export_FileNameSuffix")}"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            ExcelHelper.ExportDocumentsToExcel(documents, dialog.FileName);
            MessageBox.Show(this, L.T("Export_Saved") + dialog.FileName, L.T("Common_DoneTitle"));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, AppErrorLog.ForUser(ex), L.T("Export_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
