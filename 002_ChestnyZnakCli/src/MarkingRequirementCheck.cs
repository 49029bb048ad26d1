/*
 * Opens the checking-codes page in the default browser through the shell and shows a warning
 * dialog if the launch throws; TestVisibility shows test UI only when the command line contains
 * --check, in any letter case.
 */
using System.Diagnostics;
using System.Windows;

namespace ChestnyZnakCli;

public static class MarkingRequirementCheck
{
    internal const string Url = "https://честныйзнак.рф/checking_codes/";
    public static Visibility TestVisibility => Environment.GetCommandLineArgs().Contains("--check", StringComparer.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
    internal static void Open(DependencyObject source)
    {
        try { Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(source), "Не удалось открыть сервис проверки: " + ex.Message, "Проверка", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}
