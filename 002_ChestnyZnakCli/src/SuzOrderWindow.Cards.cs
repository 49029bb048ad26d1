using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ChestnyZnakCli;

// The created-order cards' buttons and steps: each action selects the card's order (and its
// codes) in the orders list first, then runs the list's own action on it.
public partial class SuzOrderWindow
{
    private Button MakeOrderButton(string text, string? icon, RoutedEventHandler click)
    {
        var button = new Button
        {
            Content = text,
            Style = (Style)FindResource("CompactActionButton"),
            Margin = new Thickness(0, 0, 8, 8)
        };
        if (icon is not null) ButtonIcon.SetIcon(button, (Geometry)FindResource(icon));
        button.Click += click;
        return button;
    }

    /// <summary>A step of the card's check list: done in green, pending in the given brush or amber.</summary>
    private static void AddCardStep(CreatedOrderCard card, bool done, string text, Brush? pendingBrush)
    {
        card.Steps.Children.Add(new TextBlock
        {
            Text = (done ? "✓ " : "○ ") + text,
            Margin = new Thickness(0, 1, 0, 1),
            TextWrapping = TextWrapping.Wrap,
            Foreground = done ? Brushes.SeaGreen : pendingBrush ?? new SolidColorBrush(Color.FromRgb(178, 106, 0)),
            FontWeight = done ? FontWeights.Normal : FontWeights.SemiBold
        });
    }

    private async void PrintCardCodes(CreatedOrderCard card)
    {
        if (await ActivateCardAsync(card)) await PrintLoadedOrderCodesAsync();
    }

    private async void ExportCardCodes(CreatedOrderCard card)
    {
        if (await ActivateCardAsync(card)) await SaveCodesToExcelAsync();
    }

    private async Task CreateCardReportAsync(CreatedOrderCard card)
    {
        if (!await ActivateCardAsync(card) || OrdersGrid.SelectedItem is not OrderInfo order) return;
        OpenUtilisationReport(order);
    }

    private async Task IntroduceCardCodesAsync(CreatedOrderCard card)
    {
        if (await ActivateCardAsync(card)) CreateIntroductionMenuItem_Click(card.Intro, new RoutedEventArgs());
    }

    private async Task ApplyNtinCardCodesAsync(CreatedOrderCard card)
    {
        if (await ActivateCardAsync(card)) CreateRemarkMenuItem_Click(card.Remark, new RoutedEventArgs());
    }

    private async Task CreateCardSetsAsync(CreatedOrderCard card)
    {
        if (!await ActivateCardAsync(card) || OrdersGrid.SelectedItem is not OrderInfo order) return;
        await FormSetsAsync(order, card.Sets, card.SetsBusy, card.SetsBusyText, card.SetsResult);
    }

    /// <summary>
    /// Rereads the order from SUZ and opens it on the order codes tab, with its status and how
    /// many of its codes are issued.
    /// </summary>
    private async Task TransferCardOrderAsync(CreatedOrderCard card)
    {
        try
        {
            await RefreshOrdersAsync();
            if (!await ActivateCardAsync(card) || OrdersGrid.SelectedItem is not OrderInfo order) return;
            OrderTabs.SelectedIndex = 1;
            StatusText.Text = $"Заказ {order.OrderId}: {order.OrderStatusRu}"
                + (order.CodesProgressDisplay.Length == 0 ? "." : $", коды выданы: {order.CodesProgressDisplay}.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Заказ кодов", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void PrepareUtilisationReport() => UtilisationReportButton_Click(this, new RoutedEventArgs());
}
