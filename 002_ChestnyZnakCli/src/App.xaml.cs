using System.Windows;

namespace ChestnyZnakCli;

/// <summary>
/// The start. App.xaml holds the application resources, which MainWindow and the pages look up
/// through Application.Current. The arguments the program passes to itself ("--open-tab key
/// environment INN group" from a workspace tab's new-window button, "--check") are read where
/// they are used: MainWindow once the saved connection is restored, MarkingRequirementCheck for
/// the check button.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ContextHelp.Enable();
        ClipboardCodes.Enable();
        // Toasts, the SUZ pages and the document wizard find the main window through
        // Application.MainWindow.
        var window = new MainWindow(true);
        MainWindow = window;
        window.Show();
    }
}
