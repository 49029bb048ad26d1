/*
 * Asks, through the app's own MessageBox wrapper, whether to resend a request already sent; the
 * Yes/No warning defaults to No, and only Yes returns true.
 */
using System.Windows;

namespace ChestnyZnakCli;

internal static class MarketplaceRepeatConfirmation
{
    public static bool Ask(DependencyObject owner, string previous) =>
        MessageBox.Show(Window.GetWindow(owner), $"Заявка уже была отправлена: {previous}.\nОтправить эту же заявку повторно?", "Повторная заявка", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
}
