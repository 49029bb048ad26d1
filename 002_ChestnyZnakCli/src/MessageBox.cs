using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;

namespace ChestnyZnakCli;

public static class MessageBox
{
    // Failure-sounding dialogs are routed to the error log. Both shapes are caught:
    // the Error icon and failure wording in the caption or body
    // (validators that use the Warning icon).
    private static readonly Regex FailureWords = new(
        "ошиб|не удал|не получ|не найден|не загруз|не сохран|не распознан|невозмож|не выбран|не указан|не заполн|недопуст|валидац|парсинг|разбор",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Every overload funnels into the last one. The OK-only forms default to OK, and the others
    /// default to None.
    /// </summary>
    public static MessageBoxResult Show(string messageBoxText) => Show(null, messageBoxText, DesktopExtras.CurrentAppName(), MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
    public static MessageBoxResult Show(string messageBoxText, string caption) => Show(null, messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button) => Show(null, messageBoxText, caption, button, MessageBoxImage.Information, MessageBoxResult.None);
    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon) => Show(null, messageBoxText, caption, button, icon, MessageBoxResult.None);
    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult) => Show(null, messageBoxText, caption, button, icon, defaultResult);
    public static MessageBoxResult Show(Window? owner, string messageBoxText) => Show(owner, messageBoxText, DesktopExtras.CurrentAppName(), MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
    public static MessageBoxResult Show(Window? owner, string messageBoxText, string caption) => Show(owner, messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
    public static MessageBoxResult Show(Window? owner, string messageBoxText, string caption, MessageBoxButton button) => Show(owner, messageBoxText, caption, button, MessageBoxImage.Information, MessageBoxResult.None);
    public static MessageBoxResult Show(Window? owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon) => Show(owner, messageBoxText, caption, button, icon, MessageBoxResult.None);
    public static MessageBoxResult Show(Window? owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
    {
        // Validators and parsers call this off the UI thread.
        // Marshal the whole thing onto the dispatcher so the dialog is built and run on the Application thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Re-enters this method on the UI thread, so the logging and toast checks run once, there.
        // Without an Application, the dialog is shown on the calling thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
            return dispatcher.Invoke(() => Show(owner, messageBoxText, caption, button, icon, defaultResult));

        // Single-button dialogs with an error icon or failure wording are logged first; the user-facing
        // dialog then gets a short plain-Russian summary instead of the raw text.
        if ((icon == MessageBoxImage.Error || icon == MessageBoxImage.Stop || icon == MessageBoxImage.Hand ||
             FailureWords.IsMatch(messageBoxText) || FailureWords.IsMatch(caption)) &&
            button == MessageBoxButton.OK)
        {
            AppErrorLog.WriteMessage(caption, messageBoxText);
            // The raw text is logged before this replacement, so the log keeps the original
            // wording.
            messageBoxText = AppErrorLog.ExplainForUser(messageBoxText);
        }
        // Short single-button notifications on the main window are shown as non-blocking toasts
        // instead of a modal dialog.
        if (TryShowAsToast(owner, messageBoxText, caption, button, icon)) return MessageBoxResult.OK;
        // If the styled window cannot be built or shown, the stock WPF dialog is used instead,
        // with the owner when one was passed.
        try
        {
            var window = new StyledMessageBoxWindow(messageBoxText, caption, button, icon, defaultResult);
            // With no owner, the active application window is used. That can still be null.
            return window.ShowStyledDialog(owner ?? System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive));
        }
        catch
        {
            return owner is null ? System.Windows.MessageBox.Show(messageBoxText, caption, button, icon, defaultResult) : System.Windows.MessageBox.Show(owner, messageBoxText, caption, button, icon, defaultResult);
        }
    }

    // Promote a single-button dialog into a toast notification. Restricted
    // to: single button (OK only), short message (≤ 240 chars, ≤ 3 line breaks), no failure words (those keep the
    // detailed error-log path), no Error or Question icon. Targets the current MainWindow
    // only — never popping a toast on top of an unrelated sub-window.
    private static bool TryShowAsToast(Window? owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon)
    {
        // Error, Hand and Stop share one enum value, so this check excludes all three.
        if (button != MessageBoxButton.OK || icon == MessageBoxImage.Error || icon == MessageBoxImage.Question) return false;
        // Empty or whitespace-only text never becomes a toast.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 240) return false;
        // Cheap line-count guard — long multi-clause notifications stay as modal dialogs.
        if (text.Count(c => c == '\n') > 3) return false;
        if (FailureWords.IsMatch(text) || FailureWords.IsMatch(caption)) return false;
        // Only the main window gets toasts — every other window keeps its modal dialog.
        var main = System.Windows.Application.Current?.MainWindow as MainWindow;
        if (main is null) return false;
        // Any active window other than the main one blocks the toast, even when no owner was
        // passed.
        var anchor = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        if ((owner is not null && !ReferenceEquals(owner, main)) || (anchor is not null && !ReferenceEquals(anchor, main)))
            return false;
        // A toast always reports OK. If Toasts declines, the false return sends the caller to the
        // modal dialog.
        return Toasts.TryShow(text, caption, icon == MessageBoxImage.Warning ? Toasts.Kind.Warning : Toasts.Kind.Information);
    }
}
