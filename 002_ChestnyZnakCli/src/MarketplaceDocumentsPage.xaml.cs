/*
 * Presentation helpers of the same page: restoring the default layout, filtering rows by review
 * decision, sizing grid columns, and the sent state with on-demand status lookup. They share
 * _review, _sentId and _sentConnection with the main part, and ShowSent expects to be called with
 * the id returned by a completed send.
 */
using System.Windows;
using System.Windows.Controls;

namespace ChestnyZnakCli;

public partial class MarketplaceDocumentsPage
{
    /// <summary>
    /// Set only by PrepareWbDraftAsync; while it is null, the row filter falls back to each item's
    /// Problem text.
    /// </summary>
    WbAcceptanceCheck? _review;
    /// <summary>
    /// Together with _sentConnection, identifies the last sent document; a change of _sentId tells
    /// CheckSent_Click that its result is stale.
    /// </summary>
    string? _sentId;
    MarketplaceConnection? _sentConnection;

    void ResetPresentation()
    {
        _sendPreparedXml = null;
        // XmlDocumentHost can still be null when PlatformChanged runs during InitializeComponent,
        // so the layout is restored only when it exists.
        if (XmlDocumentHost is not null) { XmlDocumentHost.Content = null; XmlDocumentHost.Visibility = Visibility.Collapsed; SendXmlButton.Visibility = Visibility.Collapsed; ResultsArea.Visibility = Visibility.Visible; SourceHint.Visibility = StepsText.Visibility = Visibility.Visible; }
        _review = null; _sentId = null; _sentConnection = null;
        if (SentCard is null) return; PageHeading.Visibility = FileText.Visibility = Visibility.Visible; FileCard.Padding = new(16); FileCard.Margin = new(0,0,0,12);
        SentCard.Visibility = Visibility.Collapsed; ContinueButton.Visibility = Visibility.Visible;
        LoadButton.Visibility = PlatformCombo.SelectedIndex == 2 ? Visibility.Collapsed : Visibility.Visible;
        IssuesText.Visibility = Visibility.Visible;
        TableTools.Visibility = Visibility.Collapsed; RowFilter.SelectedIndex = 0; CheckSentButton.IsEnabled = true;
    }
    void RowFilter_Changed(object sender, SelectionChangedEventArgs e) => ApplyRowFilter();
    void ApplyRowFilter()
    {
        if (ItemsGrid?.ItemsSource is null || RowFilter is null) return;
        // SourceRow values of rows the review marked Ready; null when no review has run.
        var ready = _review?.Rows.Where(x => x.Decision == WbCodeDecision.Ready).Select(x => x.SourceRow).ToHashSet();
        int filter = RowFilter.SelectedIndex;
        // Index 0 shows all rows, 1 only Ready rows (none before a review), and any other index
        // rows that are not Ready, or rows with a Problem when no review exists.
        System.Windows.Data.CollectionViewSource.GetDefaultView(ItemsGrid.ItemsSource).Filter = value => value is MarketplaceItem item && filter switch
        {
            0 => true,
            1 => ready?.Contains(item.SourceRow) == true,
            _ => ready is null ? !string.IsNullOrWhiteSpace(item.Problem) : !ready.Contains(item.SourceRow)
        };
        // ItemsGrid.Items reflects the filtered view, so the count drops with the filter.
        RowCountText.Text = $"Позиций: {ItemsGrid.Items.Count:N0}" + (_review is null && _wb is not null ? " · проверка маркировки проводится при подготовке" : "");
    }
    void TechnicalDetails_Changed(object sender, RoutedEventArgs e)
    {
        // Columns 5 and 6 are shown or hidden together; with fewer than seven columns nothing
        // changes.
        if (ItemsGrid is null || ItemsGrid.Columns.Count < 7) return;
        var code = ItemsGrid.Columns[5]; var reason = ItemsGrid.Columns[6];
        reason.Visibility = code.Visibility = TechnicalDetails.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        FitReviewColumns();
    }
    void FitReviewColumns()
    {
        if (ItemsGrid.ActualWidth < 1 || ItemsGrid.Columns.Count < 8) return;
        // Subtracts fixed space, plus 425 when the technical columns are shown. At width 1200
        // without details, available is 850, giving column 1 a width of 357 and column 7 a width
        // of 493; the minimums 160 and 230 apply on narrow grids.
        double available = ItemsGrid.ActualWidth - 50 - 300 - (TechnicalDetails.IsChecked == true ? 425 : 0);
        ItemsGrid.Columns[1].Width = new DataGridLength(Math.Max(160, available * .42));
        ItemsGrid.Columns[7].Width = new DataGridLength(Math.Max(230, available * .58));
    }
    void ShowSent(string id, MarketplaceConnection connection)
    {
        _sentId = id; _sentConnection = connection;
        // Clearing both sources disables Continue, so the sent document cannot be prepared again
        // from the same state.
        _wb = null; _xml = null;
        SentCard.Visibility = Visibility.Visible;
        SentStatusText.Text = "Счёт-фактура передана в Диадок/ЧЗ";
        SentIdText.Text = "Идентификатор: " + id;
        ContinueButton.Visibility = ViewXmlButton.Visibility = Visibility.Collapsed;
        LoadButton.Visibility = IssuesText.Visibility = Visibility.Collapsed;
        StepsText.Text = "Документ отправлен"; StatusText.Text = XmlDocumentHost.Visibility == Visibility.Visible ? "Документ передан; сведения о приёмке можно обновить через проверку статуса" : "Заявка из отчёта передана; документ покажет сервер";
        IssuesText.Text = "";
        UpdateActions();
    }
    async void CheckSent_Click(object sender, RoutedEventArgs e)
    {
        var connection = _sentConnection; var id = _sentId;
        if (connection is null || string.IsNullOrWhiteSpace(id)) return;
        // A changed profile would query another account, so the check is refused.
        if (!IsCurrent(connection)) { SentStatusText.Text = "Подключение изменилось; запустите проверку сами"; return; }
        CheckSentButton.IsEnabled = false; SentStatusText.Text = "Проверяем статус…";
        try
        {
            // The document list request is abandoned after 45 seconds.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            var documents = await connection.Client.GetAllEdoDocumentsAsync(false, cancellation: timeout.Token);
            // The page may have been reset or moved on to a new document during the await; a stale
            // result is dropped.
            if (_sentId != id || !IsCurrent(connection)) return;
            var document = documents.FirstOrDefault(x => x.Id == id);
            SentStatusText.Text = document is null ? "Документ пока не найден в списке Диадока" : $"№{document.Number}, статус: {document.StatusDisplay}";
        }
        catch (Exception ex) { if (_sentId == id) SentStatusText.Text = "Не удалось проверить: " + ex.Message; }
        finally { if (_sentId == id) CheckSentButton.IsEnabled = true; }
    }
}
