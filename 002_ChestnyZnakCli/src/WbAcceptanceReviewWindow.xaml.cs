/*
 * Dialog that shows an acceptance check: a summary, the most common non-ready reasons and a grid
 * of the non-ready rows. It returns DialogResult true only when the check allows a draft. In
 * codes-only mode it changes the title and rewrites the summary, button and hint texts.
 */
namespace ChestnyZnakCli;

using System.Windows;

public partial class WbAcceptanceReviewWindow : Window
{
    private readonly WbAcceptanceCheck _review;
    public WbAcceptanceReviewWindow(WbAcceptanceCheck review, bool codesOnly = false)
    {
        InitializeComponent();
        _review = review;
        SummaryText.Text = review.Summary;
        // Reasons are grouped in order of first appearance, and only the first six groups are
        // listed, each with its summed quantity.
        ReasonText.Text = string.Join("; ", review.Rows.Where(x => x.Decision != WbCodeDecision.Ready).GroupBy(x => x.Reason).Take(6).Select(g => $"{g.Key} — {g.Sum(x => x.Quantity):#,0.###} шт."));
        IssuesGrid.ItemsSource = review.Rows.Where(x => x.Decision != WbCodeDecision.Ready).ToList();
        ApplyButton.IsEnabled = review.CanCreateDraft;
        if (review.ExcludedQuantity == 0) ApplyButton.Content = "Сформировать документ";
        HintText.Text = review.RetryCount > 0 ? "Повторите проверку строк со сбоями проверки. Строки не подтвержденной оборотоспособности пока исключены." : review.ReadyCount == 0 ? "Нет кодов, которые выполняют условия для поступления." : "Будет сформированы документы: основной и отдельный возврат.";
        if (codesOnly)
        {
            Title = "Статусы кодов";
            SummaryText.Text = $"Проверено: {review.Rows.Count:#,0.###}. Подтверждены: {review.ReadyCount:#,0.###}. Требуют проверки: {review.ExcludedQuantity:#,0.###} и строк — {review.RetryCount:#,0.###}.";
            ApplyButton.Content = review.ExcludedQuantity > 0 ? "Применить результаты и сформировать документ" : "Сформировать документ";
            if (review.CanCreateDraft) HintText.Text = "Проверка кодов завершена: можно формировать документ на подтвержденные коды.";
        }
    }
    /// <summary>
    /// The condition is checked again so the dialog cannot confirm a check that forbids a draft,
    /// whatever the button state.
    /// </summary>
    private void Apply_Click(object sender, RoutedEventArgs e) { if (_review.CanCreateDraft) DialogResult = true; }
}
